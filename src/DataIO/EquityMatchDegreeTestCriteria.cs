/*
 * Fails when the result's EquityMatchDegree lies farther from 1 than Value, a fraction that the P0
 * format in Description shows as a percent.
 */
using System;
using Newtonsoft.Json;

namespace DataIO
{ /// <summary>
    /// Fail if Equity Match Degree is not in 1 +/- x%
    /// </summary>
    public class EquityMatchDegreeTestCriteria : ITestCriteria
    {
        // default settings
        public string Name => "Equity Match Degree";


        [JsonIgnore]
        public string Description => string.Format("Fail if Equity Match Degree is not in 1 +/- {0:P0}", Value);

        public string GetTypeText()
        {
            return null;
        }

        public bool IsFailed(Result result)
        {
            // With the default 0.2, a degree of 0.75 is 0.25 away from 1 and fails.
            return Math.Abs(1 - result.EquityMatchDegree) > Value;
        }

        public float Value { get; set; } = 0.2f;
        public bool Enabled { get; set; } = true;

        public int Type { get; set; } = -1;
    }
}
