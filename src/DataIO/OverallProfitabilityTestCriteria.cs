/*
 * Fails when the combined walk-forward net profit is below Value dollars; Value defaults to zero,
 * so any overall loss fails, and TestCriteriaConverter also creates this class for any
 * unrecognized name.
 */
using System;
using Newtonsoft.Json;

namespace DataIO
{
    /// <summary>
    /// Fail if Total Profit was less than $X
    /// </summary>
    public class OverallProfitabilityTestCriteria : ITestCriteria
    {
        // default settings
        public string Name => "Overall Profitability";


        [JsonIgnore]
        public string Description => string.Format("Fail if Total Profit < $ {0}", Value);

        public bool Enabled { get; set; } = true;

        public float Value { get; set; }

        public int Type { get; set; } = -1;

        public bool IsFailed(Result result)
        {
            return result.WalkForwardPerformance.NetProfit < Value;
        }

        public string GetTypeText()
        {
            return null;
        }
    }
}
