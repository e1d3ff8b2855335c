/*
 * Weights one fitness type, default 1; the type serializes to JSON by enum name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace DataIO {
    public class Fitness {
        [JsonConverter(typeof(StringEnumConverter))]
        public FitnessType FitnessType { get; set; }

        public float Weight { get; set; } = 1.0f;
    }
}
