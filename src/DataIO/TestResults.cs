/*
 * Pairs a walk-forward Result with a pass/fail outcome per criterion and turns them into display
 * strings. Passed folds the outcome dictionary, and GetDisplayValue formats one metric selected by
 * EnumClusterDisplayType, reading the global initial capital for the drawdown percentage.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataIO
{
    /// <summary>
    /// Contains WF result and test results.
    /// </summary>
    public class TestResults
    {
        /// <summary>
        /// It's always not null.
        /// </summary>
        public Result WalkForwardResult { get; set; }

        /// <summary>
        /// If empty, all test criterias were passed.
        /// </summary>
        public Dictionary<ITestCriteria, bool> Results { get; set; }


        public bool Passed
        {
            get
            {
                // A null dictionary reports failure, while an empty one passes because All is true
                // over no values.
                if (Results != null)
                {
                    return Results.Values.All(v => v);
                }
                else
                {
                    return false;
                }
            }
        }

        public string GetDisplayValue(EnumClusterDisplayType displayType)
        {
            // Numeric values use F02, two decimal places in the current culture; ratios stored as
            // fractions are multiplied by 100 first so they read as percentages.
            switch (displayType)
            {
                case EnumClusterDisplayType.ReOptimizedPL:
                    return WalkForwardResult.WalkForwardPerformance.NetProfit.ToString("F02");

                case EnumClusterDisplayType.ReOptimizedPLAnnualized:
                    return WalkForwardResult.AnnualizedPnlOos.ToString("F02");

                case EnumClusterDisplayType.WalkForwardEfficiency:
                    return (WalkForwardResult.WalkForwardEfficiency*100).ToString("F02");

                case EnumClusterDisplayType.AnnualizedPLRoOosIs:
                    return (WalkForwardResult.WalkForwardEfficiencyBestRun*100).ToString("F02");

                case EnumClusterDisplayType.ConistencyOfProfits:
                    // Computes the same profitable-run share as ConsistencyOfProfitTestCriteria;
                    // with no summaries the float division yields NaN instead of throwing.
                    return
                        (WalkForwardResult.Summaries.Count(s => s.OutOfSamplePerformance.NetProfit > 0) * 100f /
                        WalkForwardResult.Summaries.Count()).ToString("F02");

                case EnumClusterDisplayType.MaxDrawdownPercent:// FS_OOS_Max_DD as a % of Initial Capital = abs(FS_OOS_Max_DD)/AA1
                    // P01 multiplies by 100 and appends the percent sign itself, so the raw ratio
                    // is passed: a worst drawdown of 25000 on 100000 capital shows as 25.0
                    // percent. Unlike MaximumDrawdownTestCriteria, it always divides by the
                    // initial capital alone.
                    return (WalkForwardResult.Summaries.Max(s => Math.Abs(s.OutOfSamplePerformance.MaxDrawdown)) / (float)TestCriteriaSettings.Default.InitialCapital).ToString("P01");

                case EnumClusterDisplayType.ReOptimizationIntervalDays:
                    // Interval and in-sample sizes come from BestSummary, so they describe that
                    // one run rather than all runs.
                    return WalkForwardResult.BestSummary.OutOfSamplePerformance.DaysCount.ToString("F0");

                case EnumClusterDisplayType.ReOptimizationIntervalBars:
                    return WalkForwardResult.BestSummary.OutOfSamplePerformance.BarsCount.ToString();

                case EnumClusterDisplayType.InSampleDays:
                    return WalkForwardResult.BestSummary.InSamplePerformance.DaysCount.ToString("F0");

                case EnumClusterDisplayType.InSampleBars:
                    return WalkForwardResult.BestSummary.InSamplePerformance.BarsCount.ToString();

                case EnumClusterDisplayType.ParameterStabilityAnchored:
                    // Stability scores use their type's default ToString, without the fixed two
                    // decimals.
                    return WalkForwardResult.CurrentStabilityScoresAnchored.ToString();

                case EnumClusterDisplayType.ParameterStabilityRolling:
                    return WalkForwardResult.CurrentStabilityScoresRolling.ToString();

                case EnumClusterDisplayType.ParameterStabilityAverage:
                    return WalkForwardResult.AverageStabilityScores.ToString();

                case EnumClusterDisplayType.RatioISOOS:
                    return WalkForwardResult.ISOOSRatio.ToString("F02");

                case EnumClusterDisplayType.EquityMatchDegree:
                    return WalkForwardResult.EquityMatchDegree.ToString("F02");

                case EnumClusterDisplayType.CustomFitnessFunction:
                    return WalkForwardResult.CustomFitnessFunction.ToString("F02");

                case EnumClusterDisplayType.WalkForwardOverallResult:
                default:
                    // WalkForwardOverallResult and any unlisted display type both fall through to
                    // the overall PASS or FAIL verdict.
                    if (!Passed)
                    {
                        return "FAIL";
                    }
                    return "PASS";
            }
        }
    }
}
