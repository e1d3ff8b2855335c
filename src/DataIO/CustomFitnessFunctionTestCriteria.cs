/*
 * Fails a result whose CustomFitnessFunction is below Value, which defaults to zero, so any
 * negative fitness fails until Value is changed; Type stays -1 because there are no variants.
 */
using System;
using Newtonsoft.Json;

namespace DataIO
{
    public class CustomFitnessFunctionTestCriteria : ITestCriteria
    {
        // default settings
        public string Name => "Custom Fitness Function";

        [JsonIgnore]
        public string Description => string.Format("Fail if Custom Fitness Function is less than {0}", Value);

        public bool Enabled { get; set; } = true;

        public float Value { get; set; }

        public int Type { get; set; } = -1;

        public bool IsFailed(Result result)
        {
            return result.CustomFitnessFunction < Value;
        }

        public string GetTypeText() { return null; }
    }
}
