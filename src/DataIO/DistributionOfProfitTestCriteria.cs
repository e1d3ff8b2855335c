using System;
using System.Linq;
using Newtonsoft.Json;

namespace DataIO
{
    /// <summary>
    /// Fail if any run accounted for more than X% of profits or gross profits
    /// </summary>
    public class DistributionOfProfitTestCriteria : ITestCriteria
    {
        public static readonly string[] ValueTypeTextList = { "Total Net Profit", "Profitable Run Total" };

        // default settings

        public string Name => "Distribution of Profit";


        [JsonIgnore]
        public string Description => string.Format("Fail if any single run contributed more than {0}% of {1}", Value, GetTypeText());

        public float Value { get; set; } = 50;

        public bool Enabled { get; set; } = true;

        public bool IsFailed(Result result)
        {
            // Largest out-of-sample net profit of any single run, compared against the total in
            // Type 0.
            var net = result.Summaries.Max(s => s.OutOfSamplePerformance.NetProfit);
            // Type 0 compares the best run with total walk-forward net profit: 600 of 1000 is 60%,
            // failing at 50. Any other Type compares it with the total of the profitable runs.
            if(Type == 0)
                return net/result.WalkForwardPerformance.NetProfit * 100.0 > Value;
            // The best run's share of the profitable runs' total, as a percent; with no profitable
            // run this yields NaN or infinity rather than throwing.
            return net / result.Summaries.Where(s => s.OutOfSamplePerformance.NetProfit > 0).Sum(s => s.OutOfSamplePerformance.NetProfit) * 100f > Value;
        }

        public int Type { get; set; }

        public string GetTypeText()
        {
            var index = Type <0 || Type >= ValueTypeTextList.Length ? 0 : Type;
            return ValueTypeTextList[index];
        }
    }
}
