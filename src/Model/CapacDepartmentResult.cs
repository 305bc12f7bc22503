/*
 * Holds one calculation result: progress, the transport days and ignore flags used, and per-date
 * department lists.
 */
using System;
using System.Collections.Generic;

namespace CapacPackage.Model;

public struct CapacDepartmentResult
{
    public double Progress;
    public int TransportDays;
    public bool IgnoringMeterialAvailability;
    public bool IgnoringDesignAvailability;

    public Dictionary<DateTime, List<Department>>? DepartmentCapacityByDate;
}
