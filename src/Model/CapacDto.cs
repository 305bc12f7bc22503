/*
 * Data shapes for the capacity planner: input phases that nest through Phases and hold their
 * Products, per-product working state, and the per-day and per-phase result DTOs. A Product
 * gathers its department start and finish dates and the hours it used per department and day in
 * internal lists. GetResultInfo then reduces that state for one department and day to a
 * ProductResultInfo. Newtonsoft.Json maps only public members by default, so the internal members
 * here are not filled from JSON.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace CapacPackage.Model
{
    /// <summary>
    /// As a struct, reading an element from a list returns a copy, so setting RemainingHours on
    /// that copy does not change the stored element. Products is still a shared list reference.
    /// </summary>
    public struct Department
    {
        public int DepartmentNumber { get; set; }
        public double RemainingHours { get; set; }
        public List<ProductResultInfo> Products { get; set; }
    }

    public class CapacityDto
    {
        public string Error { get; set; }
        public double Progress { get; set; }
        public Dictionary<string, PhaseSummaryDto> PhaseSummary { get; set; } = new Dictionary<string, PhaseSummaryDto>();
        /// <summary>
        /// A ConcurrentDictionary keyed by DateOnly, so the per-day entries can be added from
        /// several threads.
        /// </summary>
        public ConcurrentDictionary<DateOnly, CapacityItemDto> Capacities { get; set; } = new ConcurrentDictionary<DateOnly, CapacityItemDto>();
    }
    public class CapacityItemDto
    {
        public List<double> RemainingDepartmentHours { get; set; }
        public Dictionary<string, PhaseStatus> PhaseStatus { get; set; }
    }

    public class DepartmentStatus
    {
        /// <summary>
        /// Both counters start at zero and grow as work is booked against a department.
        /// </summary>
        public double UsedHour = 0;
        public double UsedWeight = 0;
    }

    public class ItemStatus
    {
        public string Id = null;
        public List<DepartmentStatus> ProductionCapacity { get; set; } = new List<DepartmentStatus>();
        /// <summary>
        /// Both stay null until a production start or end is set.
        /// </summary>
        public DateTime? ProductionStart = null;
        public DateTime? ProductionEnd = null;
    }

    public class PhaseStatus
    {
        public string Id = null;
        public List<DepartmentStatus> ProductionCapacity { get; set; } = new List<DepartmentStatus>();
    }

    public class PhasesOnDate
    {
        public DateTime Date;
        public List<PhaseStatus> Phases { get; set; } = new List<PhaseStatus>();
    }

    public class CapacPhaseResult
    {
        public double Progress = 0;
        public int TransportDays;
        public bool IgnoringMeterialAvailability;
        public bool IgnoringDesignAvailability;
        public List<PhasesOnDate> PhaseStatusByDate { get; set; } = new List<PhasesOnDate>();
    }

    /// <summary>
    /// Forms a tree: Phases holds child phases and Products holds the phase's products, both keyed
    /// by string and null unless supplied.
    /// </summary>
    public class Phase
    {
        public string Id { get; set; }
        internal string ParentId { get; set; } = null;
        public bool IsWithoutDesign { get; set; } = false;
        public string Name { get; set; } = null;
        public string Description { get; set; } = null;
        public double? Weight { get; set; } = null;
        public double? AverageProductWeight { get; set; } = null;
        public List<double> AverageProductHoursPerTon { get; set; } = null;
        public List<double> FinishedWeights { get; set; } = null;
        public List<double> OutsourcedWeights { get; set; } = null;
        public List<DateTime?> OutsourceDeadlines { get; set; } = null;
        public Dictionary<string, Product> Products { get; set; } = null;
        public Dictionary<string, Phase> Phases { get; set; } = null;
        public int Priority { get; set; } = 0;
        /// <summary>
        /// Unset dates hold default(DateTime), that is DateTime.MinValue, rather than null; only
        /// the Optimal dates below are nullable.
        /// </summary>
        public DateTime StartTime { get; set; } = default;
        public DateTime EndTime { get; set; } = default;
        public DateTime Deadline { get; set; } = default;
        public DateTime MaterialAvailability { get; set; } = default;
        public DateTime DesignAvailability { get; set; } = default;
        public DateTime? OptimalMaterialAvailability { get; set; } = null;
        public DateTime? OptimalDesignAvailability { get; set; } = null;
    }

    public class PhaseSummaryDto 
    {
        public DateTime OptimalDesignAvailability { get; set; }
        public DateTime OptimalMaterialAvailability { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
    }

    /// <summary>
    /// The explicit empty constructor is needed so that "new Product()" runs the field
    /// initialisers; default(Product) skips them and leaves the lists null. The JSON serializer
    /// is pointed at it for the same reason.
    /// </summary>
    public struct Product
    {
        [Newtonsoft.Json.JsonConstructor]
        public Product()
        {
        }

        public string Id { get; set; } = null;
        internal string PhaseId { get; set; } = null;
        internal int Priority { get; set; } = 0;
        internal string Project { get; set; } = null;
        internal string Building { get; set; } = null;
        public double Weight { get; set; } = 0;
        public List<double> HoursPerTonInDepartments { get; set; } = null;
        internal List<double> HoursInDepartments { get; set; } = null;
        internal DateTime MaterialAvailability { get; set; } = default;
        internal DateTime DesignAvailability { get; set; } = default;
        internal DateTime? OptimalMaterialAvailability { get; set; } = null;
        internal DateTime? OptimalDesignAvailability { get; set; } = null;
        internal DateTime Deadline { get; set; } = default;
        /// <summary>
        /// These lists exist only when a constructor ran, which is why the struct declares the
        /// empty constructor described above.
        /// </summary>
        internal List<DateTime> StartInDepartment { get; set; } = new List<DateTime>();
        internal List<DateTime> FinishedInDepartment { get; set; } = new List<DateTime>();
        /// <summary>
        /// One entry per booking, holding the department index, the hours used and the day.
        /// </summary>
        internal List<(int departmentIndex, double capacity, DateTime date)> UsedCapacityInDepartmentOnDay { get; set; } = new List<(int departmentIndex, double capacity, DateTime date)>();
        internal bool IsWithoutDesign { get; set; } = false;

        /// <summary>
        /// Builds the result for one department and day from the product's identity, its deadline
        /// and the tracking lists.
        /// </summary>
        internal ProductResultInfo GetResultInfo(int department, DateTime day)
        {
            var productResultInfo = new ProductResultInfo();
            productResultInfo.Id = Id;
            productResultInfo.PhaseId = PhaseId;
            productResultInfo.Deadline = Deadline;
            // Matches on department and exact DateTime, and uses only the first match. With no
            // match, FirstOrDefault returns a default tuple, so UsedHours is 0. For example, with
            // the entry (1, 3.5, d), department 1 on day d gives 3.5 and department 2 gives 0.
            productResultInfo.UsedHours = UsedCapacityInDepartmentOnDay.Where(o => o.departmentIndex == department && o.date == day).FirstOrDefault().capacity;
            // ElementAtOrDefault returns DateTime.MinValue when the list has fewer entries than
            // the department index. Started keeps that value, while Finished is turned into null
            // by the check below.
            productResultInfo.Started = StartInDepartment.ElementAtOrDefault(department);
            productResultInfo.Finished = FinishedInDepartment.ElementAtOrDefault(department);
            if (productResultInfo.Finished == default(DateTime))
                productResultInfo.Finished = null;
            return productResultInfo;
        }
    }

    /// <summary>
    /// Flattened output for one product in one department on one day; a null Finished means no
    /// finish date was recorded for that department.
    /// </summary>
    public class ProductResultInfo
    {
        public string Id { get; set; }
        public string PhaseId { get; set; }
        public double UsedHours { get; set; }
        public DateTime Started { get; set; }
        public DateTime? Finished { get; set; }
        public DateTime Deadline { get; set; }
    }
}
