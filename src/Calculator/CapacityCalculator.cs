/*
 * Schedules the products of a phase tree day by day through an ordered list of departments, using
 * up each day's hour capacity per department. When a CapacityDto is supplied, it records per-day
 * and per-phase results on it. Configure must run first: it validates the input, flattens the
 * phase tree, works out what fraction of weight is left after finished or outsourced work, and
 * derives each product's hours per department. CalculateAsync then steps forward one day at a
 * time, picks the eligible products in priority order and passes them to FillDate, which walks the
 * departments and calls FillDepartments to use up hours and stamp start and finish times. After
 * each day the phase status for that date is stored. Once every product has finished in every
 * department, start and end times and optional optimal availability dates are rolled up from leaf
 * phases to their ancestors.
 */
using CapacPackage.Model;
using Newtonsoft.Json;

using NLog;

namespace CapacPackage.Calculator
{
    /// <summary>
    /// Instances carry state between calls. CalculateAsync uses up product hours in place, so after
    /// a run _productDictionary holds the leftover hours, while _initialProducts keeps the copies
    /// taken at the end of Configure.
    /// </summary>
    internal class CapacityCalculator
    {
        readonly string _id;
        private double _progressPercent;
        /// <summary>
        /// Copies of the products, each with its own HoursInDepartments list, taken at the end of
        /// Configure, so each product's original hours per department stay available after
        /// FillDepartments decrements the working lists.
        /// </summary>
        private Dictionary<string, Product> _initialProducts = new Dictionary<string, Product>();
        /// <summary>
        /// Working products keyed by id. Their HoursInDepartments shrink as capacity is used, and
        /// their StartInDepartment and FinishedInDepartment lists grow by one entry per department,
        /// in department order.
        /// </summary>
        private Dictionary<string, Product> _productDictionary = new Dictionary<string, Product>();
        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Leaf phases (those without subphases) keyed by id, filled by LoadPhaseStructures; only
        /// these supply the products that get scheduled.
        /// </summary>
        private Dictionary<string, Phase> _bottomLevelPhaseDict = new Dictionary<string, Phase>();
        private List<Dictionary<string, Dictionary<string, DateTime>>> _unfinishedProductsByDepartments = new List<Dictionary<string, Dictionary<string, DateTime>>>();
        private List<Dictionary<string, DateTime>> _phaseEndsByDepartments = new List<Dictionary<string, DateTime>>();

        private Phase _rootPhase = new Phase();
        /// <summary>
        /// Every phase in the tree keyed by id, including the root and inner nodes;
        /// CalculatePhaseSummary looks parents up here while climbing the tree.
        /// </summary>
        private Dictionary<string, Phase> _flatPhaseDictionary = new Dictionary<string, Phase>();
        /// <summary>
        /// Per product, the hours per department as derived in Configure; GetBottomLevelPhaseStatus
        /// divides a day's used hours by these to turn hours into processed weight.
        /// </summary>
        private readonly Dictionary<string, List<double>> _initialProductHoursInDepartments = new Dictionary<string, List<double>>();
        private List<string> _workingProductKeys = new List<string>();
        private CapacDateInformation _dateCapacities = new CapacDateInformation();
        private List< DateTime > _calculatedDateTimes = new List< DateTime >();
        /// <summary>
        /// Per calculated date, the capacity hours each department left unused after FillDate, in
        /// department order.
        /// </summary>
        private Dictionary<DateTime, List<double>> _processedDateCapacities = new Dictionary<DateTime, List<double>>();
        /// <summary>
        /// Per leaf phase id, the fraction of the phase weight still to produce in each department
        /// after finished and outsourced weight are subtracted, never below 0.
        /// </summary>
        private Dictionary<string, List<double>> _remainingWeightPercentsFromOutsourcing = new Dictionary<string, List<double>>();
        /// <summary>
        /// Per leaf phase id, one outsource deadline per department; SetProcessEndTime does not let
        /// a finish time fall before it.
        /// </summary>
        private Dictionary<string, List<DateTime?>> _outsourceDeadlines = new Dictionary<string, List<DateTime?>>();
        /// <summary>
        /// Days a product must wait after its material or design availability, or after finishing
        /// in one department, before it can be scheduled again.
        /// </summary>
        private int _transportDays = 2;
        private bool _ignoreMeterialAvailability = false;
        private bool _ignoreDesignAvailability = false;
        private bool _isConfigured = false;
        /// <summary>
        /// Overwritten in Configure with the length of the first default capacity list.
        /// </summary>
        private int _numberOfDepartments = 3;
        /// <summary>
        /// One minute after DateTime.MinValue, so it differs from default and counts as a set time
        /// in the ElementAtOrDefault checks. It stamps departments where a product needs no hours
        /// and is filtered out when optimal availability dates are computed.
        /// </summary>
        private DateTime _defaultDepartmentDateTime = new DateTime().AddMinutes(1);
        /// <summary>
        /// May be null; every write to it is guarded, so the calculator can also run without
        /// reporting results.
        /// </summary>
        private CapacityDto _capacityDto;

        internal CapacityCalculator()
        { }

        public CapacityCalculator(CapacityDto capacityDto) {
            _capacityDto = capacityDto;
        }

        internal void Configure(CapacDateInformation capacities, Phase phase)
        {
            // A result code of 1 means failure; the message is copied to the DTO's Error before
            // the throw so the caller can read the reason.
            var validationResult = new ConfigurationValidator().ValidateConfiguration(capacities, phase);

            if (validationResult.code == 1) { 
                if (_capacityDto != null)
                    _capacityDto.Error = validationResult.message;
                throw new Exception("Configuration validation failed!");
            }

            _dateCapacities = capacities;
            _rootPhase = phase;
            // Fills the leaf and flat phase dictionaries and creates an empty summary entry per
            // phase on the DTO; everything below depends on these.
            LoadPhaseStructures(null, _rootPhase, _bottomLevelPhaseDict);
            // The department count comes from the first (Monday) default list. The same count is
            // assumed for every capacity list, every weight list and every product's hours list.
            _numberOfDepartments = _dateCapacities.DefaultDepartmentCapacities.First().Count;

            // Only leaves with finished weights, or with both outsourced weights and outsource
            // deadlines, get a fraction entry. Leaves without one are treated as fraction 1 (full
            // weight) in GetDerivedProducts and GetBottomLevelPhaseStatus.
            foreach (var bl in _bottomLevelPhaseDict) {
                if ((bl.Value.FinishedWeights != null && bl.Value.FinishedWeights.Any()) ||
                (bl.Value.OutsourcedWeights != null && bl.Value.OutsourcedWeights.Any() && bl.Value.OutsourceDeadlines != null && bl.Value.OutsourceDeadlines.Any())) {
                    _outsourceDeadlines[bl.Key] = bl.Value.OutsourceDeadlines;
                    List<double> weightPercents = new List<double>();
                    double totalWeight = (double)bl.Value.Weight;

                    double remainingWeight = 0;
                    for (int i = 0; i < _numberOfDepartments; ++i) {
                        // The weight lists are indexed per department, so when present they need
                        // at least _numberOfDepartments entries.
                        double finishedWeight = bl.Value.FinishedWeights?[i] ?? 0;
                        double outsourcedWeight = bl.Value.OutsourcedWeights?[i] ?? 0;

                        // Example: weight 10, finished 3 and outsourced 2 leave 5, so the fraction
                        // is 0.5. If finished plus outsourced reaches 10, the fraction is 0. With
                        // weight 0, the remainder is never positive, so no division happens and 0
                        // is stored.
                        remainingWeight = totalWeight - (finishedWeight + outsourcedWeight);

                        if (remainingWeight > 0) {
                            weightPercents.Add(remainingWeight / totalWeight);
                        } else { 
                            weightPercents.Add(0);
                        }
                    }
                    _remainingWeightPercentsFromOutsourcing[bl.Key] = weightPercents.ToList();

                }
            }

            // Must come after the fraction loop, because GetDerivedProducts reads
            // _remainingWeightPercentsFromOutsourcing while converting weights into hours.
            var derivedProducts = GetDerivedProducts(_bottomLevelPhaseDict);

            foreach (Product product in derivedProducts) {
                if (product.HoursInDepartments == null) {
                    throw new Exception("Product hours in departments is null for product " + product.Id + "!");
                }

                // ToList takes a separate list, so later decrements of the working hours don't
                // change these recorded values.
                _initialProductHoursInDepartments[product.Id] = product.HoursInDepartments.ToList();
                _productDictionary[product.Id] = product;
                _workingProductKeys.Add(product.Id);
            }

            // A with-expression copies members shallowly. Without the extra ToList, each copy
            // would share the hours list that FillDepartments decrements.
            _initialProducts = _productDictionary.ToDictionary(o => o.Key, o => o.Value with { HoursInDepartments = o.Value.HoursInDepartments.ToList() });
            _isConfigured = true;
        }

        internal async Task CalculateAsync(CancellationToken token, int transportDays = 2, bool ignoreMeterialAvailability = false, bool ignoreDesignAvailability = false)
        {
            var calculateStartTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (!_isConfigured) { throw new Exception("Capac not configured!"); }

            _progressPercent = 0;

            List< Task > tasks = new List<Task>();

            _transportDays = transportDays;
            _ignoreMeterialAvailability = ignoreMeterialAvailability;
            _ignoreDesignAvailability = ignoreDesignAvailability;

            // Each day is represented by 8:00 PM on that date. All per-day keys, such as capacity
            // usage and processed capacities, use this exact DateTime, so lookups must use it too.
            DateTime currentCapacityDate = _dateCapacities.StartDate.ToDateTime(TimeOnly.Parse("8:00 PM"));
            bool finished = false;
            double remainingItems = GetRemainingProductIds().Count();
            double productsToCalculate = _productDictionary.Keys.Count;

            while (!finished && !token.IsCancellationRequested)
            {
                logger.Debug("Processing date " + currentCapacityDate.ToString());

                // A product is eligible when it has not finished every department and its material
                // and design became available more than _transportDays before this date (unless
                // ignored). Its last finished department must also lie more than _transportDays
                // back. Products without design come first, then earliest deadline, lower priority
                // value, larger remaining hours, and id as a final tie-break.
                List<string> productIds = _productDictionary.Values
                    .Where(o => o.FinishedInDepartment.Count < _numberOfDepartments)
                    .Where(o => o.MaterialAvailability.AddDays(_transportDays) < currentCapacityDate || _ignoreMeterialAvailability)
                    .Where(o => o.DesignAvailability.AddDays(_transportDays) < currentCapacityDate || _ignoreDesignAvailability)
                    .Where(o => !o.FinishedInDepartment.Any() || o.FinishedInDepartment.Last().AddDays(_transportDays) < currentCapacityDate)
                    .OrderByDescending(o => o.IsWithoutDesign)
                    .ThenBy(o => o.Deadline)
                    .ThenBy(o => o.Priority)
                    .ThenByDescending(o => o.HoursInDepartments.Sum())
                    .ThenBy(o => o.Id)
                    .Select(o => o.Id)
                    .ToList();

                FillDate(currentCapacityDate, productIds);
                // Must follow FillDate, since it reads _processedDateCapacities and the usage
                // entries written for this same date.
                PersistPhasesForDate(currentCapacityDate);

                _calculatedDateTimes.Add(currentCapacityDate);
                currentCapacityDate = currentCapacityDate.AddDays(1);
                remainingItems = GetRemainingProductIds().Count();
                // The loop ends when every product has a finish time in every department, or when
                // cancellation is requested.
                finished = remainingItems == 0;
                if (_capacityDto != null)
                    _capacityDto.Progress = productsToCalculate > 0 ? Math.Abs(remainingItems - productsToCalculate) / productsToCalculate : 1;
                logger.Debug("Processing " + _progressPercent.ToString());
            }

            await Task.WhenAll(tasks);
            // On cancellation the phase summaries are not computed; per-day results already
            // written to the DTO stay in place.
            if (token.IsCancellationRequested)
                return;

            CalculatePhaseSummary();
            PersistPhaseSummary();

            var calculateEndTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Console.WriteLine("Calculation time is: " + (calculateEndTime - calculateStartTime).ToString());
        }

        /// <summary>
        /// Writes the DTO as JSON into a fixed folder. When a second file name is set, it compares
        /// the text of both files and writes OK or KO to a result file next to them.
        /// </summary>
        private async Task TEMPSaveToFileAsync() {
            string path = "C:\\Users\\alrovan\\OneDrive\\Documents\\CapacTest\\prodData\\";
            string afilename = "CapacResult1.json";
            string testfilename = "";

            // For comparison with backend result
            using (TextWriter text = File.CreateText(path + afilename)) {
                JsonSerializer serializer = new JsonSerializer();
                serializer.Serialize(text, _capacityDto);
            }

            if (testfilename != "") {
                var calcedResult = File.ReadAllText(path + afilename);
                var backendResult = File.ReadAllText(path + testfilename);
                await File.WriteAllTextAsync(path + afilename + "_" + testfilename + "_compare_result.txt", calcedResult == backendResult ? "OK" : "KO");
            }
        }

        /// <summary>
        /// Walks the tree depth-first. It stores each phase's parent id, registers every phase in
        /// the flat dictionary and the DTO summary, and adds only leaves to the given dictionary.
        /// Dictionary.Add throws on a duplicate leaf id, while the flat dictionary overwrites
        /// quietly.
        /// </summary>
        private void LoadPhaseStructures(string? parentId, Phase phase, Dictionary<string, Phase> phases)
        {
            // The root gets a null parent, which is where CalculatePhaseSummary stops climbing.
            phase.ParentId = parentId;
            _flatPhaseDictionary[phase.Id] = phase;

            if (_capacityDto != null) {
                _capacityDto.PhaseSummary[phase.Id] = new PhaseSummaryDto();   
            }

            if (phase.Phases != null && phase.Phases.Any())
            {
                foreach (Phase p in phase.Phases.Values)
                {
                    LoadPhaseStructures(phase.Id, p, phases);
                }
            }
            else
            {
                phases.Add(phase.Id, phase);
            }
        }

        /// <summary>
        /// This method will give an array of those products that belongs to a item or subitems in phase 1.
        /// During the process it will set the calculated (weight*hour percentage) hours for the given phase
        /// </summary>
        /// <returns></returns>
        private List<Product> GetDerivedProducts(Dictionary<string, Phase> phases)
        {
            double outSourcedWeightRemainingPercent = 1.0;
            // Each product takes priority, deadline, phase id, availability dates and the design
            // flag from its leaf phase before it is returned, so the ordering in CalculateAsync
            // works on phase-level values.
            return phases.Values.SelectMany(o => o.Products.Values.Select(u =>
            {
                u.Priority = o.Priority;
                u.Deadline = o.Deadline;
                u.PhaseId = o.Id;
                u.MaterialAvailability = o.MaterialAvailability;
                u.DesignAvailability = o.DesignAvailability;
                u.IsWithoutDesign = o.IsWithoutDesign;

                // Hours given directly are kept. Otherwise they are derived from the per-ton
                // rates. With neither, or with zero weight and no given hours, configuration
                // fails.
                if (u.HoursInDepartments == null && u.Weight != 0 && u.HoursPerTonInDepartments != null) {
                    u.HoursInDepartments = new List<double>();

                    for (int i = 0; i < u.HoursPerTonInDepartments.Count; ++i) {
                        // Hours = weight × remaining fraction × hours per ton; for example, weight
                        // 4, fraction 0.5 and 3 hours per ton give 6 hours. A phase without a
                        // fraction entry uses 1.
                        outSourcedWeightRemainingPercent = _remainingWeightPercentsFromOutsourcing.GetValueOrDefault(u.PhaseId)?[i] ?? 1;
                        u.HoursInDepartments.Add(u.HoursPerTonInDepartments[i] == 0 ? 0 : u.Weight * outSourcedWeightRemainingPercent * u.HoursPerTonInDepartments[i]);
                    }
                } else if (u.HoursInDepartments == null) {
                    if (_capacityDto != null)
                        _capacityDto.Error = "Invalid parameters are given for item at id " + u.PhaseId;
                    throw new Exception("Configuration validation failed!");
                }

                return u;
            })).ToList();
        }

        /// <summary>
        /// Records a start only once per department; if one is already set, nothing changes. For
        /// later departments, if the previous department finished at or after dateTime, the start
        /// is moved to that finish time. Insert needs departmentIndex to be at most the list's
        /// count, which holds because departments are filled in order.
        /// </summary>
        private void SetProcessStartTime(DateTime dateTime, string productId, int departmentIndex)
        {
            if (_productDictionary[productId].StartInDepartment.ElementAtOrDefault(departmentIndex) == default)
            {
                if (departmentIndex > 0)
                    if (_productDictionary[productId].FinishedInDepartment[departmentIndex - 1] >= dateTime) 
                    {
                        _productDictionary[productId].StartInDepartment.Insert(departmentIndex, _productDictionary[productId].FinishedInDepartment[departmentIndex - 1]);
                        return;
                    }

                _productDictionary[productId].StartInDepartment.Insert(departmentIndex, dateTime);
            }
        }

        /// <summary>
        /// The finish time is the latest of three: the given date, the department's outsource
        /// deadline, and the start plus the product's initial hours for that department. Example: a
        /// start at 8 PM with 30 initial hours gives 2 AM two days later, which wins over a given
        /// date of the next evening.
        /// </summary>
        private void SetProcessEndTime(DateTime dateTime, string productId, string phaseId, int departmentIndex)
        {
            Product initialProduct = _initialProducts.GetValueOrDefault(productId);
            DateTime globalDate = dateTime;

            DateTime? outsourceDeadline = _outsourceDeadlines.GetValueOrDefault(phaseId)?[departmentIndex];
            if (outsourceDeadline != null)
            {
                globalDate = outsourceDeadline.Value > globalDate ? outsourceDeadline.Value : globalDate;
            }

            if (!initialProduct.Equals(null))
            {
                DateTime localDate = _productDictionary[productId].StartInDepartment[departmentIndex];
                localDate = localDate.AddHours(initialProduct.HoursInDepartments[departmentIndex]);
                if (localDate > globalDate)  // There is a difference between the memory wise productDictionary && initialProducts
                {
                    _productDictionary[productId].FinishedInDepartment.Insert(departmentIndex, localDate);
                    return;
                }
            }

            _productDictionary[productId].FinishedInDepartment.Insert(departmentIndex, globalDate);
        }

        /// <summary>
        /// Fills the departments of the given day with the given items
        /// </summary>
        /// <param name="dateTime"></param>
        /// <param name="departmentIdx"></param>
        /// <param name="capacity"></param>
        /// <param name="productIds"></param>
        /// <returns></returns>
        private double FillDepartments(DateTime dateTime, int departmentIdx, double capacity, List<string> productIds)
        {
            /* Step 1: Throw away from the ordered list those items which belongs to the productIds list 
                and already started but not yet finished in the given department */
            /* Step 2: Throw away those items which belongs to the productIds parameter and is the fist 
                item in the given department or is the next only if the previous one is already finished */
            List<string> productWithDesignAndMaterialHandlingOrder = productIds
                .Where(o => _productDictionary[o].StartInDepartment.ElementAtOrDefault(departmentIdx) != default
                    && _productDictionary[o].FinishedInDepartment.ElementAtOrDefault(departmentIdx) == default)
                .ToList()
                .Concat(productIds.Where(o => _productDictionary[o].StartInDepartment.ElementAtOrDefault(departmentIdx) == default
                    && (departmentIdx == 0 || _productDictionary[o].FinishedInDepartment.ElementAtOrDefault(departmentIdx - 1) != default)))
                .ToList();

            // Capacity is used product by product in list order. The return value is the hours
            // left unused, or 0 once a product takes the rest.
            double remainingCapacity = capacity;
            int i = 0;
            while (remainingCapacity > 0) 
            {
                // With no candidates, or once every candidate has been visited, the unused hours
                // go back to FillDate.
                if (productWithDesignAndMaterialHandlingOrder.Count <= 0)
                    return remainingCapacity;

                if (i >= productWithDesignAndMaterialHandlingOrder.Count)
                    return remainingCapacity;

                string productId = productWithDesignAndMaterialHandlingOrder[i];
                string phaseId = _productDictionary[productId].PhaseId;

                // Handle without capacity
                if (_productDictionary[productId].HoursInDepartments[departmentIdx] <= 0)
                {
                    // A department needing no hours is stamped with the placeholder time and uses
                    // no capacity, so the product counts as done here and can move on to the next
                    // department.
                    SetProcessStartTime(_defaultDepartmentDateTime, productId, departmentIdx);
                    SetProcessEndTime(_defaultDepartmentDateTime, productId, phaseId, departmentIdx);
                    ++i;
                    continue;
                }

                SetProcessStartTime(dateTime, productId, departmentIdx);

                // Example: 10 hours left and the product needs 14. The product keeps 4 hours, 10
                // are logged as today's usage, and the department is full. The product stays
                // started but unfinished and comes first the next day.
                if (_productDictionary[productId].HoursInDepartments[departmentIdx] > remainingCapacity)
                {
                    _productDictionary[productId].HoursInDepartments[departmentIdx] -= remainingCapacity;
                    SetProductCapacityUsage(productId, departmentIdx, dateTime, remainingCapacity);
                    remainingCapacity = 0;
                    logger.Debug("Phase remaining capacity is " + remainingCapacity.ToString() + " hours. Product "
                        + _productDictionary[productId].Id + " remaining time in phase " + departmentIdx.ToString()
                        + " is " + _productDictionary[productId].HoursInDepartments[departmentIdx].ToString());
                    return remainingCapacity;
                }

                // Otherwise the product finishes today. Example: 10 hours available and 6 needed
                // leave 4, the finish is stamped, and the loop moves on to the next candidate.
                remainingCapacity -= _productDictionary[productId].HoursInDepartments[departmentIdx];
                SetProductCapacityUsage(
                    productId,
                    departmentIdx,
                    dateTime,
                    _productDictionary[productId].HoursInDepartments[departmentIdx]
                );
                _productDictionary[productId].HoursInDepartments[departmentIdx] = 0;
                SetProcessEndTime(dateTime, productId, phaseId, departmentIdx);

                // Optimal availability dates are worked out only when both preconditions are
                // ignored, and only when the product finishes its last department.
                if (departmentIdx == _numberOfDepartments - 1 && _ignoreDesignAvailability && _ignoreMeterialAvailability)
                {
                    Product p = _productDictionary[productId];
                    p.OptimalDesignAvailability = GetProductOptimalDesignAvailability(productId);
                    p.OptimalMaterialAvailability = GetProductOptimalMaterialAvailability(productId);
                    _productDictionary[productId] = p;
                } 

                ++i;
                logger.Debug("Phase remaining capacity is " + remainingCapacity.ToString() + " hours. Product "
                    + _productDictionary[productId].Id + " finished phase " + departmentIdx.ToString());
            }

            // Reached when a product used exactly the remaining capacity, which ends the loop at
            // 0.
            return 0;
        }

        /// <summary>
        /// Adds up hours per (department, day) pair, keeping one tuple per pair. The tuple is
        /// copied out, updated and written back, because a value-type list element can't be changed
        /// through the indexer.
        /// </summary>
        private void SetProductCapacityUsage (string productId, int department, DateTime day, double capacity) {
            var usageIdx = _productDictionary[productId].UsedCapacityInDepartmentOnDay.FindIndex(o => { return o.departmentIndex == department && o.date == day; });

            if (usageIdx == -1) {
                _productDictionary[productId].UsedCapacityInDepartmentOnDay.Add((department, capacity, day));
            } else {
                var usage = _productDictionary[productId].UsedCapacityInDepartmentOnDay[usageIdx];
                usage.capacity += capacity;
                _productDictionary[productId].UsedCapacityInDepartmentOnDay[usageIdx] = usage;
            }
        }

        private void FillDate(DateTime dateTime, List<string> productIds)
        {
            List<double> capacities = GetCapacityByDepartments(dateTime);
            var orderedProductIds = productIds;
            List<double> remainingTimes = new List<double>();

            for (int i = 0; i < capacities.Count; i++)
            {
                double capacity = capacities[i];
                // Throwing away the production of that items that are finished in the given department (in the phase) or have to wait
                orderedProductIds = productIds.Where(o => !_productDictionary[o].FinishedInDepartment.Any()
                    || _productDictionary[o].FinishedInDepartment.Last().AddDays(_transportDays) <= dateTime).ToList();
                // Departments are processed in index order on the same day. A product that
                // finished department 0 today is filtered out for later departments until
                // _transportDays have passed. Example: with 2 days, a finish on Monday at 8 PM is
                // eligible again on Wednesday at 8 PM.
                var remainingTime = FillDepartments(dateTime, i, capacity, orderedProductIds);
                remainingTimes.Add(remainingTime);
            }

            // Unused hours per department for this date, read by PersistPhasesForDate.
            _processedDateCapacities[dateTime] = remainingTimes;
        }

        /// <summary>
        /// Counts the capacity in each department for the given date
        /// </summary>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        private List<double> GetCapacityByDepartments(DateTime dateTime)
        {
            // A dated exception, matched on the date part, overrides the weekday default for that
            // day.
            if (_dateCapacities.ExceptionalDepartmentCapacities != null && _dateCapacities.ExceptionalDepartmentCapacities.ContainsKey(dateTime.Date))
            {
                return _dateCapacities.ExceptionalDepartmentCapacities[dateTime.Date];
            }

            // The defaults are Monday-first: Monday (1) maps to 0 and Saturday (6) to 5, while
            // Sunday (0) gives −1 and is mapped to 6. DefaultDepartmentCapacities therefore needs
            // seven entries.
            int index = (int)dateTime.DayOfWeek - 1;
            if (index == -1)
            {
                index = 6;
            }
            return _dateCapacities.DefaultDepartmentCapacities.ElementAt(index);
        }

        /// <summary>
        /// Rolls up in two stages. Each leaf's start is the earliest first-department start of its
        /// products and its end is the latest last-department finish. Parents are then handled
        /// through a growing list of parent ids, each taking the earliest start and latest end over
        /// all its children.
        /// </summary>
        private void CalculatePhaseSummary()
        {
            bool arePreconditionsIgnored = _ignoreDesignAvailability && _ignoreMeterialAvailability;

            List<string?> parentIds = new List<string?>();
            foreach (Phase p in _bottomLevelPhaseDict.Values)
            {
                var products = p.Products.Keys.Where(k => _productDictionary.ContainsKey(k)).Select(k => _productDictionary[k]);
                if (products.Any())
                {
                    // Optimal dates were only set on products when both preconditions were
                    // ignored, so they are only aggregated in that case.
                    if (arePreconditionsIgnored)
                    {
                        _flatPhaseDictionary[p.Id].OptimalDesignAvailability = products
                            .Min(o => o.OptimalDesignAvailability);
                        _flatPhaseDictionary[p.Id].OptimalMaterialAvailability = products
                            .Min(o => o.OptimalMaterialAvailability);
                    }

                    _flatPhaseDictionary[p.Id].StartTime = products
                            .Min(o => o.StartInDepartment[0]);
                    _flatPhaseDictionary[p.Id].EndTime = products
                            .Max(o => o.FinishedInDepartment[_numberOfDepartments - 1]);

                    if (p.ParentId != null)
                        parentIds.Add(p.ParentId);
                }
            }

            int i = 0;
            List<string> checkedParents = new List<string>();
            // Parent ids are appended as they are visited, so the list keeps growing until the
            // null parent of the root is reached.
            while (i < parentIds.Count)
            {
                var pid = parentIds.ElementAt(i);
                if (checkedParents.Contains(pid))
                {
                    ++i;
                    continue;
                }

                if (arePreconditionsIgnored)
                {
                    _flatPhaseDictionary[pid].OptimalDesignAvailability = _flatPhaseDictionary[pid].Phases.Values
                        .Min(o => o.OptimalDesignAvailability);
                    _flatPhaseDictionary[pid].OptimalMaterialAvailability = _flatPhaseDictionary[pid].Phases.Values
                            .Min(o => o.OptimalMaterialAvailability);
                }

                _flatPhaseDictionary[pid].StartTime = _flatPhaseDictionary[pid].Phases.Values
                    .Min(o => o.StartTime);
                _flatPhaseDictionary[pid].EndTime = _flatPhaseDictionary[pid].Phases.Values
                    .Max(o => o.EndTime);


                if (_flatPhaseDictionary[pid].ParentId != null) {
                    parentIds.Add(_flatPhaseDictionary[pid].ParentId);
                }
                ++i;
            }
        }

        /// <summary>
        /// Copies the rolled-up values into the summary entries created in LoadPhaseStructures;
        /// optimal dates are copied only when set.
        /// </summary>
        private void PersistPhaseSummary() {
            if (_capacityDto != null) {
                foreach (Phase phase in _flatPhaseDictionary.Values)
                {
                    if (phase.OptimalMaterialAvailability != null)
                    {
                        _capacityDto.PhaseSummary[phase.Id].OptimalMaterialAvailability = phase.OptimalMaterialAvailability.Value;
                    }
                    if (phase.OptimalDesignAvailability != null)
                    {
                        _capacityDto.PhaseSummary[phase.Id].OptimalDesignAvailability = phase.OptimalDesignAvailability.Value;
                    }

                    _capacityDto.PhaseSummary[phase.Id].StartTime = phase.StartTime;
                    _capacityDto.PhaseSummary[phase.Id].EndTime = phase.EndTime;
                }
            }
        }

        /// <summary>
        /// Calcualtes an approximation for the given product availability date: one week before its first
        /// department start, moved earlier by the delay if the product finishes after its deadline.
        /// </summary>
        /// <param name="productId"></param>
        /// <returns></returns>
        private DateTime GetProductOptimalDesignAvailability(string productId)
        {
            int preconditionPuffer = 7;
            return GetProductOptimalPreconditionAvailabilityDate(preconditionPuffer, productId);
        }

        private DateTime GetProductOptimalMaterialAvailability(string productId)
        {
            int preconditionPuffer = 7;
            return GetProductOptimalPreconditionAvailabilityDate(preconditionPuffer, productId);
        }

        /// <summary>
        /// Skips placeholder entries, using the first real start and the last real finish. Example:
        /// first start on day 20 gives day 13; if the deadline is 3 days before the last finish,
        /// the difference is −3 and the result is day 10.
        /// </summary>
        private DateTime GetProductOptimalPreconditionAvailabilityDate(int preconditionPuffer, string productId)
        {
            var startInDepartment = _productDictionary[productId].StartInDepartment
                .Where(o => o != _defaultDepartmentDateTime).FirstOrDefault();
            var finishedInDepartment = _productDictionary[productId].FinishedInDepartment
                .Where(o => o != _defaultDepartmentDateTime).LastOrDefault();
            var optimalDateTime = startInDepartment
                .AddDays(-preconditionPuffer);

            // A deadline is required, because the late-finish shift is measured against it.
            if (_productDictionary[productId].Deadline == DateTime.MinValue) {
                throw new Exception("Product optimal precondition availability calculation failed due to missing Product Deadline DateTime property!");
            }

            try
            {

                if (_productDictionary[productId].Deadline < finishedInDepartment)
                {
                    var diff = (_productDictionary[productId].Deadline - finishedInDepartment).TotalDays;
                    return optimalDateTime.AddDays(diff);
                }
                else
                {
                    return optimalDateTime;
                }
            }
            catch (Exception ex) {
                logger.Warn("Optimal precondition calculation exception! Incorrect date " + startInDepartment.ToString() + " - "
                    + preconditionPuffer.ToString() + " day cannot be calculated! " + ex.Message);
                logger.Warn("Usually the first department start date is not defined. This could happen if <=0 weight should be processed by the first department(due to outsource or it's already finished). In this case optimal start date cannot be determined. :/");
                return new DateTime();
            }
        }

        /// <summary>
        /// Summarizes the given date phases production status
        /// </summary>
        /// <param name="dateTime"></param>
        private void PersistPhasesForDate(DateTime dateTime)
        {
            // Results are keyed by date only; any failure here is logged and not rethrown, so the
            // day loop keeps running.
            try
            {
                if (_capacityDto != null)
                    _capacityDto.Capacities[DateOnly.FromDateTime(dateTime.Date)] = new CapacityItemDto() {
                    PhaseStatus = GetPhaseStatus(dateTime),
                    RemainingDepartmentHours = _processedDateCapacities[dateTime] ?? new List<double>()
                };

            }
            catch (Exception ex)
            {
                logger.Error(ex.Message);
            }
        }

        private List<string> GetRemainingProductIds()
        {
            // Uses the same department count as _numberOfDepartments, taken from the first default
            // capacity list.
            return _productDictionary.Values.Where(o => o.FinishedInDepartment.Count < _dateCapacities.DefaultDepartmentCapacities.First().Count)
                .Select(o => o.Id)
                .ToList();
        }

        /// <summary>
        /// To be able to fill out the phases working on the given products, this method does the mapping between the
        /// working products and the phase capacities
        /// </summary>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        private Dictionary<string, PhaseStatus> GetPhaseStatus(DateTime dateTime)
        {
            // Leaf statuses are built first, then inner phases are filled in from them.
            Dictionary<string, PhaseStatus> phaseStatuses = GetBottomLevelPhaseStatus(dateTime);

            LoadDerivedPhaseStatus(_rootPhase, phaseStatuses);
            return phaseStatuses;
        }

        /// <summary>
        /// Post-order: every child is resolved before the parent sums its children's used hours and
        /// weights per department. Leaves already have entries and are not changed here.
        /// </summary>
        private void LoadDerivedPhaseStatus(Phase phase, Dictionary<string, PhaseStatus> phaseStatuses)
        {
            if (phase.Phases != null && phase.Phases.Any())
            {
                foreach (var subPhase in phase.Phases) {
                    LoadDerivedPhaseStatus(subPhase.Value, phaseStatuses);

                }

                var newPhaseStatus = new PhaseStatus() { Id = phase.Id, ProductionCapacity = new List<DepartmentStatus>() };
                for (int i = 0; i < _numberOfDepartments; ++i) {
                    newPhaseStatus.ProductionCapacity.Add(new DepartmentStatus());
                }

                foreach (var subPhaseId in phase.Phases.Keys)
                {
                    for (int i = 0; i < _numberOfDepartments; ++i) {
                        newPhaseStatus.ProductionCapacity[i].UsedHour += phaseStatuses[subPhaseId].ProductionCapacity[i].UsedHour;
                        newPhaseStatus.ProductionCapacity[i].UsedWeight += phaseStatuses[subPhaseId].ProductionCapacity[i].UsedWeight;
                    }
                }
                phaseStatuses[phase.Id] = newPhaseStatus;
            }
        }

        /// <summary>
        /// For each leaf and department, takes the hours this date used from the usage tuples; a
        /// missing tuple yields the default, so capacity 0.
        /// </summary>
        private Dictionary<string, PhaseStatus> GetBottomLevelPhaseStatus(DateTime dateTime)
        {
            Dictionary < string, PhaseStatus > phaseStatuses = new Dictionary<string, PhaseStatus>();

            foreach (Phase p in _bottomLevelPhaseDict.Values)
            {
                PhaseStatus ps = new PhaseStatus() { 
                    Id = p.Id,
                    ProductionCapacity = new List<DepartmentStatus>() 
                };

                for (int i = 0; i < _numberOfDepartments; ++i) { 
                    ps.ProductionCapacity.Add(new DepartmentStatus());
                }

                foreach (string productId in _bottomLevelPhaseDict[p.Id].Products.Keys.ToList())
                    {
                    Product product = _initialProducts[productId];
                    for (int departmentIndex = 0; departmentIndex < product.HoursInDepartments.Count; ++departmentIndex)
                    {

                        double pastHour = _productDictionary[product.Id].UsedCapacityInDepartmentOnDay
                            .Where(o => o.departmentIndex == departmentIndex && o.date == dateTime).FirstOrDefault().capacity;

                        ps.ProductionCapacity[departmentIndex].UsedHour += pastHour;

                        // Processed weight = weight × remaining fraction × share of initial hours
                        // used today. Example: weight 4, fraction 0.5, 6 initial hours and 3 used
                        // give 1; departments with no initial hours add 0.
                        double itemWeight = _productDictionary[product.Id].Weight * (_remainingWeightPercentsFromOutsourcing.GetValueOrDefault(product.PhaseId)?[departmentIndex] ?? 1);
                        ps.ProductionCapacity[departmentIndex].UsedWeight += _initialProductHoursInDepartments[product.Id][departmentIndex] > 0 ?
                            itemWeight * (pastHour / _initialProductHoursInDepartments[product.Id][departmentIndex]) : 0;
                    }
                }

                phaseStatuses.Add(ps.Id, ps);
                
            }

            return phaseStatuses;
        }


    }
}
