using CapacPackage.Interface;
using CapacPackage.Model;
using Newtonsoft.Json;

namespace CapacPackage.Tests;

public class CapacTests
{
    // Every plan runs in March 2026; a day is handled at 8 PM.
    static DateTime March(int day, int hour = 20) => new DateTime(2026, 3, day, hour, 0, 0);

    static CapacDateInformation Week(int startDay, params double[][] rows) => new CapacDateInformation
    {
        StartDate = new DateOnly(2026, 3, startDay),
        DefaultDepartmentCapacities = rows.Select(o => o.ToList()).ToList()
    };

    static CapacDateInformation EveryDay(int startDay, params double[] hours) => Week(startDay, Enumerable.Repeat(hours, 7).ToArray());

    // A bottom-level phase holding one product of the phase's weight and id.
    static Phase Leaf(string id, double weight, int deadlineDay, params double[] hoursPerTon) => new Phase
    {
        Id = id,
        Weight = weight,
        Deadline = March(deadlineDay, 0),
        Products = new Dictionary<string, Product> { [id] = new Product { Id = id, Weight = weight, HoursPerTonInDepartments = hoursPerTon.ToList() } }
    };

    static Phase Root(params Phase[] phases) => new Phase { Id = "project", Phases = phases.ToDictionary(o => o.Id) };

    static CapacityDto Run(CapacDateInformation capacities, Phase project, int transportDays, bool ignoreMaterial = false, bool ignoreDesign = false)
    {
        var dto = new CapacityDto();
        using var capac = new Capac(dto);
        capac.Configure(capacities, project);
        capac.Calculate(transportDays, ignoreMaterial, ignoreDesign);
        Assert.True(SpinWait.SpinUntil(() => dto.PhaseSummary.Values.All(o => o.EndTime != null), 10000));
        return dto;
    }

    static IEnumerable<List<double>> RemainingHours(CapacityDto dto) => dto.Capacities.OrderBy(o => o.Key).Select(o => o.Value.RemainingDepartmentHours);

    static (double, double) Used(CapacityDto dto, int day, string phaseId, int department)
    {
        var status = dto.Capacities[new DateOnly(2026, 3, day)].PhaseStatus[phaseId].ProductionCapacity[department];
        return (status.UsedHour, status.UsedWeight);
    }

    [Fact]
    public void PlansProjectDayByDay()
    {
        // Monday-first rows with a short Friday and an idle weekend; Monday the 9th is overridden.
        var capacities = Week(6, [8, 8], [8, 8], [8, 8], [8, 8], [4, 8], [0, 0], [0, 0]);
        capacities.ExceptionalDepartmentCapacities[March(9, 0)] = [3, 8];
        var dto = Run(capacities, Root(Leaf("A", 2, 20, 3, 2), Leaf("B", 1, 13, 4, 4)), 1);

        // B (earlier deadline) needs 4 and 4 hours, A 6 and 4. A leaves department 0 on Tuesday,
        // waits out the transport day and is done in department 1 on Thursday. A department done
        // on its first day ends its hours after that day's 8 PM start.
        List<double>[] expected = [[0, 8], [0, 0], [0, 0], [0, 4], [5, 8], [8, 8], [8, 4]];
        Assert.Equal(expected, RemainingHours(dto));
        Assert.Equal((4.0, 1.0), Used(dto, 6, "B", 0));
        Assert.Equal((3.0, 1.0), Used(dto, 9, "A", 0));
        Assert.Equal((4.0, 1.0), Used(dto, 9, "B", 1));
        Assert.Equal((3.0, 1.0), Used(dto, 9, "project", 0));
        Assert.Equal((4.0, 1.0), Used(dto, 9, "project", 1));
        Assert.Equal((3.0, 1.0), Used(dto, 10, "A", 0));
        Assert.Equal((4.0, 2.0), Used(dto, 12, "A", 1));
        Assert.Equal(1, dto.Progress);
        Assert.Equal(March(6), dto.PhaseSummary["project"].StartTime);
        Assert.Equal(March(9), dto.PhaseSummary["A"].StartTime);
        Assert.Equal(March(6), dto.PhaseSummary["B"].StartTime);
        Assert.Equal(March(10, 0), dto.PhaseSummary["B"].EndTime);
        Assert.Equal(March(13, 0), dto.PhaseSummary["project"].EndTime);
    }

    [Fact]
    public void PlansProjectWhoseRootHoldsProducts()
    {
        // 12 hours at 8 a day: the only phase starts on the 2nd and is done on the 3rd.
        var dto = Run(EveryDay(2, 8), Leaf("A", 2, 31, 6), 0);
        Assert.Equal((March(2), March(3)), (dto.PhaseSummary["A"].StartTime, dto.PhaseSummary["A"].EndTime));
    }

    [Fact]
    public void WaitsForMaterialAndDesignUnlessIgnored()
    {
        Phase Plan()
        {
            var material = Leaf("M", 1, 31, 8);
            material.MaterialAvailability = March(3, 0);
            var design = Leaf("D", 1, 31, 8);
            design.DesignAvailability = March(4, 0);
            return Root(material, design);
        }

        // An availability date plus the transport day must fall before the day's 8 PM.
        var dto = Run(EveryDay(2, 16), Plan(), 1, ignoreDesign: true);
        Assert.Equal((March(4), March(2)), (dto.PhaseSummary["M"].StartTime, dto.PhaseSummary["D"].StartTime));
        dto = Run(EveryDay(2, 16), Plan(), 1, ignoreMaterial: true);
        Assert.Equal((March(2), March(5)), (dto.PhaseSummary["M"].StartTime, dto.PhaseSummary["D"].StartTime));
    }

    [Fact]
    public void OrdersCandidatesByDesignDeadlinePriorityHoursAndId()
    {
        var withoutDesign = Leaf("f", 1, 30, 1);
        withoutDesign.IsWithoutDesign = true;
        var lowPriority = Leaf("a", 1, 20, 1);
        lowPriority.Priority = 1;

        // One hour a day: f, then e (earliest deadline), d (two hours), b and c by id, a last.
        var dto = Run(EveryDay(2, 1), Root(lowPriority, Leaf("b", 1, 20, 1), Leaf("c", 1, 20, 1), Leaf("d", 2, 20, 1), Leaf("e", 1, 10, 1), withoutDesign), 0);
        Assert.Equal([2, 3, 4, 6, 7, 8], new[] { "f", "e", "d", "b", "c", "a" }.Select(o => dto.PhaseSummary[o].StartTime.Value.Day));
    }

    [Fact]
    public void RejectsInvalidConfiguration()
    {
        void Rejected(CapacDateInformation capacities, Phase project, string error)
        {
            var dto = new CapacityDto();
            using var capac = new Capac(dto);
            Assert.Equal("Configuration validation failed!", Assert.Throws<Exception>(() => capac.Configure(capacities, project)).Message);
            Assert.Equal(error, dto.Error);
        }

        Rejected(Week(2, [8, 8], [8, 8], [8, 8], [8, 8], [8, 8], [0, 0]), Root(Leaf("A", 1, 20, 1, 1)), "Number of weekdays is not 7!");
        Rejected(EveryDay(2, 8, 8), Root(Leaf("A", 1, 20, 1)), "Product HoursPerTonInDepartments count is not equal to the department count! Product id: A");
        var mixed = Leaf("A", 1, 20, 1, 1);
        mixed.Phases = new Dictionary<string, Phase> { ["B"] = Leaf("B", 1, 20, 1, 1) };
        Rejected(EveryDay(2, 8, 8), Root(mixed), "One of the phases contains products and phases!");
        Rejected(EveryDay(2, 8, 8), Root(Leaf("A", 0, 20, 1, 1)), "Invalid parameters are given for item at id A");
    }

    [Fact]
    public void DerivesOptimalDesignAndMaterialDates()
    {
        // Y (16 hours, due on the 3rd at midnight) runs on the 2nd and 3rd and ends 20 hours late;
        // X follows on the 4th, in time. Each date is the first start less 7 days, less the delay.
        var dto = Run(EveryDay(2, 8), Root(Leaf("X", 1, 31, 8), Leaf("Y", 2, 3, 8)), 0, true, true);
        Assert.Equal(new DateTime(2026, 2, 25, 20, 0, 0), dto.PhaseSummary["X"].OptimalDesignAvailability);
        Assert.Equal(new DateTime(2026, 2, 23), dto.PhaseSummary["Y"].OptimalMaterialAvailability);
        Assert.Equal(new DateTime(2026, 2, 23), dto.PhaseSummary["project"].OptimalDesignAvailability);
        Assert.Equal(new DateTime(2026, 2, 23), dto.PhaseSummary["project"].OptimalMaterialAvailability);
    }

    [Fact]
    public void CutsHoursToInHouseShareAndWaitsForOutsourcing()
    {
        // Of A's 2 tons, 1 is outsourced in department 0 (back on the 5th); in department 1, 0.5
        // is finished and 0.5 outsourced (back on the 12th). 4 hours are left in each.
        var outsourced = Leaf("A", 2, 31, 4, 4);
        outsourced.FinishedWeights = [0, 0.5];
        outsourced.OutsourcedWeights = [1, 0.5];
        outsourced.OutsourceDeadlines = [March(5, 0), March(12, 0)];
        var dto = Run(EveryDay(2, 8, 8), Root(outsourced), 0);

        List<double>[] expected = [[4, 8], [8, 8], [8, 8], [8, 4]];
        Assert.Equal(expected, RemainingHours(dto));
        Assert.Equal((4.0, 1.0), Used(dto, 2, "A", 0));
        Assert.Equal((4.0, 1.0), Used(dto, 5, "A", 1));
        Assert.Equal(March(12, 0), dto.PhaseSummary["A"].EndTime);
    }

    [Fact]
    public void ReadsAndWritesSettingsDocument()
    {
        var configuration = JsonConvert.DeserializeObject<CapacConfiguration>("""
            {
              "Capacities": {
                "StartDate": "2026-03-02",
                "DefaultDepartmentCapacities": [[8], [8], [8], [8], [8], [0], [0]],
                "ExceptionalDepartmentCapacities": { "2026-03-02": [2] }
              },
              "Phase": { "Id": "project", "Phases": { "A": { "Id": "A", "Weight": 1,
                "Products": { "A1": { "Id": "A1", "Weight": 1, "HoursPerTonInDepartments": [4] } } } } }
            }
            """);
        Assert.Equal((2, 7, 7), (configuration.TransportDays, configuration.StartPhaseDaysAfterOptimalMeterialAvailable, configuration.StartPhaseDaysAfterOptimalDesignAvailable));
        Assert.Contains("\"StartDate\":\"2026-03-02\"", JsonConvert.SerializeObject(configuration));

        // The override leaves 2 hours on Monday; the other 2 are done on Tuesday.
        var dto = Run(configuration.Capacities, configuration.Phase, configuration.TransportDays);
        List<double>[] expected = [[0], [6]];
        Assert.Equal(expected, RemainingHours(dto));
    }

    [Fact]
    public void DisposeStopsRun()
    {
        // A million hours at one hour a day: the run ends only when it is cancelled.
        var dto = new CapacityDto();
        var capac = new Capac(dto);
        capac.Configure(EveryDay(2, 1), Root(Leaf("A", 1000, 31, 1000)));
        capac.Calculate(0);
        Assert.True(SpinWait.SpinUntil(() => dto.Capacities.Count > 3, 10000));
        capac.Dispose();
        Thread.Sleep(100);
        var days = dto.Capacities.Count;
        Thread.Sleep(200);
        Assert.Equal(days, dto.Capacities.Count);
        Assert.Null(dto.PhaseSummary["A"].EndTime);
    }

    [Fact]
    public void RunsWithoutResultObject()
    {
        using var rejected = new Capac();
        Assert.Equal("Configuration validation failed!", Assert.Throws<Exception>(() => rejected.Configure(Week(2, [8]), Root(Leaf("A", 1, 31, 1)))).Message);
        // Calculating after the rejection fails in the background run without ending the process.
        rejected.Calculate(0);

        // With nothing to write into, the end of the run shows only as its printed calculation time.
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            using var capac = new Capac();
            capac.Configure(EveryDay(2, 8), Root(Leaf("A", 1, 31, 16)));
            capac.Calculate(0);
            Assert.True(SpinWait.SpinUntil(() => output.ToString().Contains("Calculation time is"), 10000));
        }
        finally
        {
            Console.SetOut(console);
        }
    }
}
