/*
 * Builds walk-forward results through ClusterAnalysisTests.Analyse and checks the text of the
 * summary, optimization and results reports, and of the two report files. The first line naming
 * System1 serves as the header. The tests compare that header with and without a date filter. They
 * then check the window lines, the closing recommendation and the file names built from Settings.
 */
using System;
using System.IO;
using System.Linq;
using DataIO;
using Xunit;

namespace DataIO.Tests
{
    public class ReportTests
    {
        [Fact]
        public void ReportsHeadTheDateRangeOnlyWithADateFilter()
        {
            var result = ClusterAnalysisTests.Analyse(WalkForwardType.RunsOos, true, 20, 4);
            var range = result.From.ToShortDateString() + "-" + result.To.ToShortDateString();
            var folder = TestData.TempFolder();
            Func<string>[] reports =
            {
                result.WalkForwardSummaryToString,
                result.OptimizationSummaryToString,
                result.TestResultsFileToString,
                () => { result.WriteWFReportFileIs(folder); return File.ReadAllText(Path.Combine(folder, "WFAP_System1_IS80%_4runs.txt")); },
                () => { result.WriteWFReportFileOos(folder); return File.ReadAllText(Path.Combine(folder, "WFAP_System1_OOS20%_4runs.txt")); },
            };

            foreach (var report in reports)
            {
                // HasDateFilter is switched on the shared Settings before each report call, so the
                // same result yields both headers.
                result.Settings.HasDateFilter = false;
                var header = report().Split('\n').First(l => l.Contains("System1"));
                Assert.Contains("All trades", header);
                Assert.DoesNotContain(range, header);

                result.Settings.HasDateFilter = true;
                header = report().Split('\n').First(l => l.Contains("System1"));
                Assert.Contains(range, header);
                Assert.DoesNotContain("All trades", header);
            }
        }

        [Fact]
        public void ReportsListEachWindowAndTheRecommendedInputs()
        {
            var result = ClusterAnalysisTests.Analyse(WalkForwardType.Days, false, 100, 50);
            var text = result.WalkForwardSummaryToString();

            Assert.Contains("System1   Rolling Walk-Forward Optimization (IS Days: 100, OOS Days: 50): All trades", text);
            foreach (var s in result.Summaries.Select((s, i) => (s, i)))
                Assert.Contains($"{s.i + 1} {s.s.InSamplePerformance.Period}", text);
            // The day count is the best summary's out-of-sample days, formatted without decimals.
            Assert.EndsWith("Recommended parameters for next " + result.BestSummary.OutOfSamplePerformance.DaysCount.ToString("F0") + " days:"
                + Environment.NewLine + result.BestOptimizationRun.Inputs + Environment.NewLine, text);
            Assert.Equal("WFRP_System1_OOS_50days_OverallResult.txt", result.Settings.GetWFTestResultsFileName(result.System));
            // RunsOosBkwd writes OOSB in place of OOS. The RunsIs name uses Param1 as the
            // in-sample percent.
            Assert.Equal("WFAP_S_OOSB20%_4runs.txt", new Settings { WalkForwardType = WalkForwardType.RunsOosBkwd, Anchored = true, Param1 = 20, Param2 = 4 }.GetWFReportFileNameOos("S"));
            Assert.Equal("WFAP_S_IS70%_4runs.txt", new Settings { WalkForwardType = WalkForwardType.RunsIs, Anchored = true, Param1 = 70, Param2 = 4 }.GetWFReportFileNameIs("S"));
        }
    }
}
