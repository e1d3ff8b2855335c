/*
 * Fails when the share of walk-forward runs with positive out-of-sample net profit is below Value
 * percent; it has no Type variants, so GetTypeText returns null.
 */
using System;
using System.Linq;
using Newtonsoft.Json;

namespace DataIO
{
    /// <summary>
    /// Fail if less than X% of walk-forward optimization runs were profitable
    /// </summary>
    public class ConsistencyOfProfitTestCriteria : ITestCriteria
    {
        // default settings
        public string Name => "Consistency of Profit";


        [JsonIgnore]
        public string Description => string.Format("Fail if less than {0}% of walk-forward runs were profitable", Value);

        public float Value { get; set; } = 50.0f;

        public bool Enabled { get; set; } = true;

        public bool IsFailed(Result result)
        {
            // Three profitable runs out of four give 75, passing at 50; with no summaries the
            // division yields NaN, the comparison is false and the criterion passes.
            return result.Summaries.Count(s => s.OutOfSamplePerformance.NetProfit > 0) *100.0 / result.Summaries.Count() < Value;
        }

        public string GetTypeText()
        {
            return null;
        }

        public int Type { get; set; } = -1;
    }
}
