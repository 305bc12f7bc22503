// Reads a CapacConfiguration document, plans it through Capac and prints the CapacityDto as JSON.
using CapacPackage.Interface;
using CapacPackage.Model;
using Newtonsoft.Json;

var configuration = JsonConvert.DeserializeObject<CapacConfiguration>(File.ReadAllText(args[0]));
var dto = new CapacityDto();
using var capac = new Capac(dto);
try
{
    capac.Configure(configuration.Capacities, configuration.Phase);
}
catch (Exception ex)
{
    Console.Error.WriteLine(ex.Message + " " + dto.Error);
    return 1;
}

// Calculate returns at once; the run is finished when every phase summary has an end time.
capac.Calculate(configuration.TransportDays, configuration.IgnoreMaterialAvailability, configuration.IgnoreDesignAvailability);
while (dto.PhaseSummary.Values.Any(o => o.EndTime == null))
    Thread.Sleep(50);

Console.WriteLine(JsonConvert.SerializeObject(dto, Formatting.Indented));
return 0;
