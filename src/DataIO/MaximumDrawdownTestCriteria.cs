/*
 * Fails when any single out-of-sample run's drawdown exceeds Value percent of a base chosen by
 * Type: the global initial capital alone, or that capital plus run equity figures. The capital is
 * read from TestCriteriaSettings.Default on each check, so a later LoadFrom changes results.
 */
using System;
using System.Linq;
using Newtonsoft.Json;

namespace DataIO
{
    /// <summary>
    /// Fail if maximum drawdown in any run exceeded X% of Y
    /// </summary>
    public class MaximumDrawdownTestCriteria : ITestCriteria
    {
        public static readonly string[] ValueTypeTextList =
        {
            "Initial Capital", "Cumulative equity at beginning of run",
            "Cumulative equity at start of drawdown"
        };

        // default settings
        public string Name => "Maximum Drawdown %";

        [JsonIgnore]
        public string Description =>
            string.Format("Fail if maximum drawdown in any single run exceeded {0}% of {1}", Value, GetTypeText());

        public float Value { get; set; } = 50.0f;

        public bool Enabled { get; set; } = true;

        public bool IsFailed(Result result)
        {
            return
                result.Summaries.Any(s =>
                {
                    var initial = (float)TestCriteriaSettings.Default.InitialCapital;

                    // Type 1 adds the equity at the start of the run, and Type 2 also adds the
                    // equity at the drawdown's start; any other Type uses the capital alone,
                    // matching GetTypeText's fallback to index 0.
                    if (Type == 1)
                        initial += s.OutOfSamplePerformance.EquityAtBeginningOfRun;
                    else if(Type == 2)
                        initial += s.OutOfSamplePerformance.EquityAtBeginningOfRun +
                                   s.OutOfSamplePerformance.EquityAtStartDrawdown;

                    // Abs treats negative drawdown figures as magnitudes, so 60000 against 100000
                    // gives 60, which fails at 50.
                    return Math.Abs(s.OutOfSamplePerformance.MaxDrawdown) / initial * 100f > Value;
                });
        }

        public int Type { get; set; }

        public string GetTypeText()
        {
            var index = Type < 0 || Type >= ValueTypeTextList.Length ? 0 : Type;
            return ValueTypeTextList[index];
        }
    }
}
