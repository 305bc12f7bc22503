/*
 * Holds the settings for one capacity run: the phase to plan, department capacities from a start
 * date with per-date overrides, switches to ignore material or design availability, and day
 * offsets that fall back to their defaults when the JSON omits them. StartDate goes through the
 * converter below so that it is read and written as a plain "yyyy-MM-dd" string.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace CapacPackage.Model
{
    public class CapacConfiguration
    {
        public CapacDateInformation Capacities { get; set; }
        public Phase Phase { get; set; }
        public bool IgnoreMaterialAvailability { get; set; }
        public bool IgnoreDesignAvailability { get; set; }
        /// <summary>
        /// Defaults to 2 when the JSON has no value for it; the next two offsets default to 7 the
        /// same way.
        /// </summary>
        public int TransportDays { get; set; } = 2;
        public int StartPhaseDaysAfterOptimalMeterialAvailable { get; set; } = 7;
        public int StartPhaseDaysAfterOptimalDesignAvailable { get; set; } = 7;
    }

    public class CapacDateInformation
    {
        [JsonConverter(typeof(DateOnlyJsonConverter))]
        public System.DateOnly StartDate { get; set; }
        public List<List<double>> DefaultDepartmentCapacities { get; set; }
        /// <summary>
        /// Starts as an empty dictionary, so a configuration without overrides has an empty map
        /// rather than null.
        /// </summary>
        public Dictionary<System.DateTime, List<double>> ExceptionalDepartmentCapacities { get; set; } = new Dictionary<System.DateTime, List<double>>();
    }

    public class DateOnlyJsonConverter : JsonConverter<System.DateOnly>
    {
        private const string Format = "yyyy-MM-dd";

        public override System.DateOnly ReadJson(JsonReader reader, System.Type objectType, System.DateOnly existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // The text must match the format exactly under the invariant culture, for example
            // "2024-03-05"; anything else, such as "5/3/2024", makes ParseExact throw.
            return System.DateOnly.ParseExact((string)reader.Value, Format, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None);
        }

        public override void WriteJson(JsonWriter writer, System.DateOnly value, JsonSerializer serializer)
        {
            writer.WriteValue(value.ToString(Format, System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
