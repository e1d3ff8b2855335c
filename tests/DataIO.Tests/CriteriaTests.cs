/*
 * Checks the test criteria and TestResults against a result built by ClusterAnalysisTests.Analyse.
 * It covers each criterion's pass/fail edge against the measure recomputed here from the
 * summaries, and how TestResults combine criteria and format display values. It also checks how
 * the test results text and file number only the enabled criteria. The formulas passed to
 * AssertEdge thus record what each criterion compares.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DataIO;
using Xunit;

namespace DataIO.Tests
{
    public class CriteriaTests
    {
        /// <summary>
        /// The criterion passes with its threshold on the passing side of the measure and fails
        /// with it on the other side.
        /// </summary>
        static void AssertEdge(ITestCriteria criteria, Result result, double measure, bool failsBelow)
        {
            // The margin is 1 % of the measure plus 0.001, so the threshold moves off the measure
            // even when the measure is 0. For a measure of 250 the margin is 2.501, and with
            // failsBelow the criterion must pass at 247.499 and fail at 252.501. failsBelow true
            // means the measure must reach the threshold; false means it must stay under it.
            float margin = (float)(Math.Abs(measure) * 0.01 + 0.001);
            criteria.Value = (float)measure + (failsBelow ? -margin : margin);
            Assert.False(criteria.IsFailed(result), criteria.Name + " passes");
            criteria.Value = (float)measure + (failsBelow ? margin : -margin);
            Assert.True(criteria.IsFailed(result), criteria.Name + " fails");
        }

        [Fact]
        public void EachCriterionFailsOnItsSideOfTheThreshold()
        {
            var r = ClusterAnalysisTests.Analyse(WalkForwardType.RunsOos, true, 20, 4);
            var oos = r.Summaries.Select(s => s.OutOfSamplePerformance).ToArray();

            // Minimum thresholds: the walk-forward net profit, and the efficiency and best-run
            // efficiency as percents.
            AssertEdge(new OverallProfitabilityTestCriteria(), r, r.WalkForwardPerformance.NetProfit, true);
            AssertEdge(new WalkForwardRobustnessTestCriteria(), r, r.WalkForwardEfficiency * 100, true);
            AssertEdge(new AnnualizedPLRoOosIsTestCriteria(), r, r.WalkForwardEfficiencyBestRun * 100, true);
            // The share of out-of-sample windows with a profit, in percent.
            AssertEdge(new ConsistencyOfProfitTestCriteria(), r, oos.Count(p => p.NetProfit > 0) * 100.0 / oos.Length, true);
            // Maximum thresholds: the largest out-of-sample profit as a percent of the total
            // walk-forward profit (Type 0) or of the sum of the profitable windows (Type 1).
            AssertEdge(new DistributionOfProfitTestCriteria { Type = 0 }, r, oos.Max(p => p.NetProfit) / r.WalkForwardPerformance.NetProfit * 100, false);
            AssertEdge(new DistributionOfProfitTestCriteria { Type = 1 }, r, oos.Max(p => p.NetProfit) / oos.Where(p => p.NetProfit > 0).Sum(p => p.NetProfit) * 100, false);
            // The worst out-of-sample drawdown as a percent of 100000 (Type 0), or taken per
            // window against 100000 plus the equity at the run's start (Type 1).
            AssertEdge(new MaximumDrawdownTestCriteria { Type = 0 }, r, oos.Max(p => Math.Abs(p.MaxDrawdown)) / 100000.0 * 100, false);
            AssertEdge(new MaximumDrawdownTestCriteria { Type = 1 }, r, oos.Max(p => Math.Abs(p.MaxDrawdown) / (100000.0 + p.EquityAtBeginningOfRun) * 100), false);
            AssertEdge(new ParameterStabilityTestCriteria(), r, r.AverageStabilityScores, true);
            // The ratio and equity-match criteria measure the distance from 1 and fail above the
            // threshold.
            AssertEdge(new RatioIsOosTestCriteria(), r, Math.Abs(r.ISOOSRatio - 1), false);
            AssertEdge(new EquityMatchDegreeTestCriteria(), r, Math.Abs(1 - r.EquityMatchDegree), false);
            // The fitness criterion uses the average of the fitness values kept in the summaries.
            AssertEdge(new CustomFitnessFunctionTestCriteria(), r, r.Summaries.Average(s => s.CustomFitnessFunction), true);
        }

        [Fact]
        public void TestResultsPassOnlyWhenEveryCriterionPassesAndShowTheirMeasures()
        {
            var r = ClusterAnalysisTests.Analyse(WalkForwardType.RunsOos, true, 20, 4);
            var pass = new TestResults { WalkForwardResult = r, Results = new Dictionary<ITestCriteria, bool> { { new ParameterStabilityTestCriteria(), true } } };
            var fail = new TestResults { WalkForwardResult = r, Results = new Dictionary<ITestCriteria, bool> { { new ParameterStabilityTestCriteria(), true }, { new RatioIsOosTestCriteria(), false } } };

            // Passed needs every entry to be true; with no Results it is false, and with an empty
            // dictionary it is true.
            Assert.True(pass.Passed);
            Assert.False(fail.Passed);
            Assert.False(new TestResults { WalkForwardResult = r }.Passed);
            Assert.True(new TestResults { WalkForwardResult = r, Results = new Dictionary<ITestCriteria, bool>() }.Passed);
            Assert.Equal("PASS", pass.GetDisplayValue(EnumClusterDisplayType.WalkForwardOverallResult));
            Assert.Equal("FAIL", fail.GetDisplayValue(EnumClusterDisplayType.WalkForwardOverallResult));

            // Consistency is built with integer division here, which is exact for four windows.
            // The drawdown percent divides by 100000 and uses the P01 format, so both sides follow
            // the current culture.
            var expected = new Dictionary<EnumClusterDisplayType, string>
            {
                { EnumClusterDisplayType.ReOptimizedPL, r.WalkForwardPerformance.NetProfit.ToString("F02") },
                { EnumClusterDisplayType.ReOptimizedPLAnnualized, r.AnnualizedPnlOos.ToString("F02") },
                { EnumClusterDisplayType.WalkForwardEfficiency, (r.WalkForwardEfficiency * 100).ToString("F02") },
                { EnumClusterDisplayType.AnnualizedPLRoOosIs, (r.WalkForwardEfficiencyBestRun * 100).ToString("F02") },
                { EnumClusterDisplayType.ConistencyOfProfits, (r.Summaries.Count(s => s.OutOfSamplePerformance.NetProfit > 0) * 100 / 4).ToString("F02") },
                { EnumClusterDisplayType.MaxDrawdownPercent, (r.Summaries.Max(s => Math.Abs(s.OutOfSamplePerformance.MaxDrawdown)) / 100000f).ToString("P01") },
                { EnumClusterDisplayType.ReOptimizationIntervalDays, r.BestSummary.OutOfSamplePerformance.DaysCount.ToString("F0") },
                { EnumClusterDisplayType.ReOptimizationIntervalBars, r.BestSummary.OutOfSamplePerformance.BarsCount.ToString() },
                { EnumClusterDisplayType.InSampleDays, r.BestSummary.InSamplePerformance.DaysCount.ToString("F0") },
                { EnumClusterDisplayType.InSampleBars, r.BestSummary.InSamplePerformance.BarsCount.ToString() },
                { EnumClusterDisplayType.ParameterStabilityAnchored, r.CurrentStabilityScoresAnchored.ToString() },
                { EnumClusterDisplayType.ParameterStabilityRolling, r.CurrentStabilityScoresRolling.ToString() },
                { EnumClusterDisplayType.ParameterStabilityAverage, r.AverageStabilityScores.ToString() },
                { EnumClusterDisplayType.RatioISOOS, r.ISOOSRatio.ToString("F02") },
                { EnumClusterDisplayType.EquityMatchDegree, r.EquityMatchDegree.ToString("F02") },
                { EnumClusterDisplayType.CustomFitnessFunction, r.CustomFitnessFunction.ToString("F02") },
            };
            foreach (var e in expected)
                Assert.Equal(e.Value, pass.GetDisplayValue(e.Key));
            // One of three out-of-sample runs made a profit.
            var three = new TestResults { WalkForwardResult = ClusterAnalysisTests.Analyse(WalkForwardType.RunsOos, true, 20, 3) };
            // With three windows the value is 33.33, so the display does not round the share to a
            // whole percent.
            Assert.Equal((100f / 3).ToString("F02"), three.GetDisplayValue(EnumClusterDisplayType.ConistencyOfProfits));
            // The "Current" window is projected past the last trade: bars and days of the average out-of-sample window.
            Assert.Equal((int)Math.Round(r.Summaries.Average(s => s.OutOfSamplePerformance.BarsCount)), r.BestSummary.OutOfSamplePerformance.BarsCount);
        }

        [Fact]
        public void TestResultsFileNumbersOnlyTheEnabledCriteria()
        {
            var r = ClusterAnalysisTests.Analyse(WalkForwardType.RunsOos, true, 20, 4);
            // TestCriteriaSettings.Default is shared static state read by other tests, so the
            // criteria switched off here are switched back on in finally.
            var criterias = TestCriteriaSettings.Default.Criterias;
            try
            {
                criterias[1].Enabled = false;
                criterias[2].Enabled = false;
                var lines = r.TestResultsFileToString().Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                // Numbered rows are the lines that start with a digit. With two criteria off there
                // are eight, numbered 1 to 8 without gaps, so Consistency of Profit takes number
                // 2.
                var rows = lines.Where(l => l.Length > 0 && char.IsDigit(l[0])).ToArray();
                Assert.Equal(8, rows.Length);
                Assert.StartsWith("1    Overall Profitability", rows[0]);
                Assert.StartsWith("2    Consistency of Profit", rows[1]);
                Assert.StartsWith("8    Custom Fitness Function", rows[7]);
                // The overall result counts only the enabled criteria.
                var overall = criterias.Where(c => c.Enabled).All(c => !c.IsFailed(r)) ? "PASS" : "FAIL";
                Assert.Contains("   OVERALL RESULT".PadRight(33) + overall, lines);

                var folder = TestData.TempFolder();
                r.WriteTestResultsFile(folder);
                // The file name is built from the folder's System1, the 20 % out-of-sample setting
                // and the 4 runs. The file pads less than the text form, and it keeps row 2 and
                // the overall result on fixed lines.
                var file = File.ReadAllLines(Path.Combine(folder, "WFAP_System1_OOS20%_4runs_OverallResult.txt"));
                Assert.StartsWith("2  Consistency of Profit  ", file[3]);
                Assert.Equal("OVERALL RESULT           " + overall, file[10]);
            }
            finally
            {
                // Set back to enabled whether or not the assertions passed.
                criterias[1].Enabled = true;
                criterias[2].Enabled = true;
            }
        }
    }
}
