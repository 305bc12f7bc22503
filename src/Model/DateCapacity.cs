/*
 * Pairs a date with per-department capacity values.
 */
using System;
using System.Collections.Generic;

namespace CapacPackage.Model;


public struct DateCapacity
{
    public DateTime Date;
    public List<double>? CapacityByDepartments;
}
