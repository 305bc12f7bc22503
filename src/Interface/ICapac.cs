using CapacPackage.Model;
using System;

namespace CapacPackage.Interface;

/// <summary>
/// Configure is expected before Calculate, with the same date information and project that the
/// validator checks.
/// </summary>
public interface ICapac : IDisposable
{
    /// <summary>
    /// Calculates the capacity and save the result to DB.
    /// </summary>
    /// <param name="transportDays">Time needed to transport material from one department to another. This duration may not be necessary if <paramref name="ignoreMeterialAvailability"/> is false.</param>
    /// <param name="ignoreMeterialAvailability">Indicates whether the meterial (steel and aluminium) availability should be considered.</param>
    /// <param name="ignoreDesignAvailability">Indicates whether the design availability should be considered.</param>
    /// <returns>This mthod will only return false if the input DateInformation or the project is invalid; If no valid result is found, this method will create an empty entry in DB.</returns>
    bool Calculate(int transportDays = 2, bool ignoreMeterialAvailability = false, bool ignoreDesignAvailability = false);
    
    /// <summary>
    /// Supplies the weekly department capacity table and the root phase of the project tree.
    /// </summary>
    bool Configure(CapacDateInformation capacities, Phase project);

}
