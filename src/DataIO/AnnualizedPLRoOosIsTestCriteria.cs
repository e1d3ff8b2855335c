/*
 * Fails a walk-forward result when its best-run efficiency, scaled to a percent, is below Value;
 * the Name string is what TestCriteriaConverter matches to rebuild this class from JSON.
 */
using System;
using Newtonsoft.Json;

namespace DataIO
{
    public class AnnualizedPLRoOosIsTestCriteria : ITestCriteria
    {
        public static readonly string[] ValueTypeTextList = { "Ann P/L RO (OOS/IS)" };

        // default settings
        public string Name => "AN P/L RO (OOS/IS)";

        [JsonIgnore]
        public string Description => string.Format("Fail if Walk-Forward {0} < {1}%", GetTypeText(), Value);

        public float Value { get; set; } = 50.0f;

        public bool Enabled { get; set; } = true;


        public bool IsFailed(Result result)
        {
            // Efficiency is a fraction, so 0.45 becomes 45, which fails against the default 50.
            return (result.WalkForwardEfficiencyBestRun * 100) < Value;
        }

        public int Type { get; set; }

        public string GetTypeText()
        {
            var index = Type < 0 || Type >= ValueTypeTextList.Length ? 0 : Type;
            return ValueTypeTextList[index];
        }
    }
}
