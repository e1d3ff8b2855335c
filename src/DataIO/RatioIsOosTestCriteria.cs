using System;
using Newtonsoft.Json;

namespace DataIO
{ /// <summary>
    /// Fail if Ratio IS/OOS ((Net Profit)*(AT - Fitness Commission)) is not in 1 +/- x%
    /// </summary>
    public class RatioIsOosTestCriteria : ITestCriteria
    {
        // default settings
        public string Name => "Ratio IS/OOS";


        /// <summary>
        /// P0 formats the fraction as a percent, so 0.3 shows as 30 %.
        /// </summary>
        [JsonIgnore]
        public string Description => string.Format("Fail if Ratio IS/OOS (NP * (AT-Fitness Commission)) is not in 1 +/- {0:P0}", Value);

        public string GetTypeText()
        {
            return null;
        }

        public bool IsFailed(Result result)
        {
            // Value is a fraction, not a percent: 0.3 allows ratios from 0.7 to 1.3, and values at
            // the bounds pass.
            return Math.Abs(result.ISOOSRatio - 1) > Value;
        }

        public float Value { get; set; } = 0.3f;

        public bool Enabled { get; set; } = true;

        public int Type { get; set; } = -1;
    }
}
