using System;
using Newtonsoft.Json;

namespace DataIO
{
    /// <summary>
    /// Fail if avg(anchored, rolling) stability for the final walk-forward run is less than X.
    /// </summary>
    public class ParameterStabilityTestCriteria : ITestCriteria
    {
        // default settings
        public string Name => "Parameter Stability";


        [JsonIgnore]
        public string Description => string.Format("Fail if parameter stability average(anchored, rolling) is less than {0}", Value);

        public string GetTypeText()
        {
            return null;
        }

        public bool IsFailed(Result result)
        {
            // The average stability score is compared directly, with no percent scaling; the
            // default threshold is 30.
            return result.AverageStabilityScores < Value;
        }

        public float Value { get; set; } = 30.0f;

        public bool Enabled { get; set; } = true;

        public int Type { get; set; } = -1;
    }
}
