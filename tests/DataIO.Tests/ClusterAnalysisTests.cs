/*
 * Runs ClusterAnalysis over runs and prices generated by TestData. The tests check the windows it
 * lays out, the summaries and their joined out-of-sample periods, the stitched walk-forward run,
 * the static progress and time texts, and a report file. Each analysis is preceded by
 * ClusterAnalysis.Reset, because counters such as DoneWF and Progress live in static state across
 * runs. Analyse is also the source of the results CriteriaTests checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DataIO;
using WalkForwardOptimizer;
using Xunit;

namespace DataIO.Tests
{
    public class ClusterAnalysisTests
    {
        /// <summary>
        /// The positional arguments after the parameters match what Program passes: a flag, the
        /// date range, the true-periods flag (off here), a Pearson out-of-sample/in-sample percent
        /// of 50, 10 minimum trades, SQN metrics and sound off, and no sound file. The default
        /// folder's last name, System1, is the name the report file names are checked against.
        /// </summary>
        public static Dictionary<Settings, Result> RunAnalysis(ClusterAnalysisSettings caSettings, Run[] runs, int lastBar, string folder = "/data/System1")
        {
            ClusterAnalysis.Reset();
            return new ClusterAnalysis { CpuCores = 2 }.Run(caSettings, folder, runs, TestData.MakePrices(lastBar), TestData.Parameters,
                false, DateTime.MinValue, DateTime.MaxValue, false, 50, 10, false, false, null);
        }

        /// <summary>One setting's result over runs of 400 bars, with a date range set for the reports.</summary>
        public static Result Analyse(WalkForwardType type, bool anchored, int param1, int param2)
        {
            // The grid holds one setting, so Single takes its result; it throws when that setting
            // gave no windows.
            var result = RunAnalysis(Grid(type, anchored, param1, param1, param2, param2), TestData.MakeRuns(400), 400).Values.Single();
            result.From = new DateTime(2020, 2, 1);
            result.To = new DateTime(2021, 1, 31);
            return result;
        }

        /// <summary>
        /// Parameter1 steps by 10 and Parameter2 by 1, both including Stop. For example, 20 to 30
        /// with 4 to 5 gives the four settings (20,4), (20,5), (30,4) and (30,5). Param2 is the
        /// number of windows, which the first test checks against Summaries.Length.
        /// </summary>
        static ClusterAnalysisSettings Grid(WalkForwardType type, bool anchored, int start1, int stop1, int start2, int stop2) => new ClusterAnalysisSettings
        {
            Parameter1 = new WFInput { Start = start1, Stop = stop1, Increment = 10 },
            Parameter2 = new WFInput { Start = start2, Stop = stop2, Increment = 1 },
            Type = type,
            IsAnchored = anchored
        };

        [Fact]
        public void RunGivesAResultPerSettingWithSummariesReportsAndTheWalkForwardRun()
        {
            var runs = TestData.MakeRuns(400);
            var folder = TestData.TempFolder();
            var results = RunAnalysis(Grid(WalkForwardType.RunsOos, true, 20, 30, 4, 5), runs, 400);

            Assert.Equal(4, results.Count);
            Assert.Equal(4, ClusterAnalysis.DoneWF);
            foreach (var pair in results)
            {
                var result = pair.Value;
                Assert.Equal(pair.Key.Param2, result.Summaries.Length);
                Assert.Contains(result.BestSummary.Run.Inputs, runs.Select(r => r.Inputs));
                foreach (var s in result.Summaries)
                {
                    // A trade belongs to a window's out-of-sample period when its exit bar lies
                    // within the inclusive bounds, and each such trade must appear in the stitched
                    // walk-forward run.
                    var oosTrades = s.Run.Trades.Where(t => t.BarsOnExit >= s.RunBars.OutOfSampleStartBar && t.BarsOnExit <= s.RunBars.OutOfSampleEndBar);
                    Assert.All(oosTrades, t => Assert.Contains(t, result.WalkForwardRun.Trades));
                }
            }

            var first = results.Values.First();
            first.WriteWFReportFileOos(folder);
            var lines = File.ReadAllLines(Path.Combine(folder, first.Settings.GetWFReportFileNameOos("System1")));
            var p = first.Summaries[0].OutOfSamplePerformance;
            // The out-of-sample report has a line per window, numbered from 1, that starts with
            // the period and ends with the chosen run's inputs.
            Assert.Contains(lines, l => l.StartsWith("1 " + p.Period) && l.EndsWith(first.Summaries[0].Run.Inputs));
        }

        [Fact]
        public void BarLayoutsGiveTheWindowsAndJoinedOutOfSamplePeriods()
        {
            // 1000 bars, 20 % out-of-sample, 4 runs: anchored gives 500 in-sample and 125 out-of-sample bars.
            var anchored = RunAnalysis(Grid(WalkForwardType.RunsOos, true, 20, 20, 4, 4), TestData.MakeRuns(1000), 1000).Values.Single();
            Assert.Equal(new[] { 1, 500, 501, 625 }, Bars(anchored.RunsBars[0]));
            Assert.Equal(new[] { 1, 875, 876, 1000 }, Bars(anchored.RunsBars[3]));
            // Rolling keeps the 500-bar in-sample length and shifts each window by the 125
            // out-of-sample bars. Window 1 therefore has in-sample bars 126 to 625 and
            // out-of-sample bars 626 to 750.
            var rolling = RunAnalysis(Grid(WalkForwardType.RunsOos, false, 20, 20, 4, 4), TestData.MakeRuns(1000), 1000).Values.Single();
            Assert.Equal(new[] { 126, 625, 626, 750 }, Bars(rolling.RunsBars[1]));

            var s = anchored.Summaries;
            // The first out-of-sample period starts where its in-sample period ended, each later one where the one before it ended.
            Assert.Equal(s[0].InSamplePerformance.EndDate, s[0].OutOfSamplePerformance.StartDate);
            for (int i = 1; i < s.Length; i++)
                Assert.Equal(s[i - 1].OutOfSamplePerformance.EndDate, s[i].OutOfSamplePerformance.StartDate);
            // The in-sample period starts at its first trade exit.
            Assert.Equal(TestData.Day(4), s[0].InSamplePerformance.StartDate);

            // A backward layout takes no start from the period before: its out-of-sample window lies before the in-sample one.
            var backward = RunAnalysis(Grid(WalkForwardType.RunsOosBkwd, true, 20, 20, 4, 4), TestData.MakeRuns(1000), 1000).Values.Single();
            var b = backward.Summaries[1];
            // Summary 1 starts its out-of-sample period at its own first trade exit inside the
            // window, not where summary 0 ended, because Summary passes no start date for backward
            // layouts.
            Assert.Equal(b.Run.Trades.First(t => t.BarsOnExit >= b.RunBars.OutOfSampleStartBar).ExitDateTime, b.OutOfSamplePerformance.StartDate);
        }

        [Fact]
        public void DayLayoutGivesTheWindowsAndJoinedOutOfSamplePeriods()
        {
            var result = RunAnalysis(Grid(WalkForwardType.Days, false, 100, 100, 50, 50), TestData.MakeRuns(400), 400).Values.Single();

            // 400 days of prices, 100 in-sample and 50 out-of-sample days: (400 - 100) / 50 = 6 windows,
            // the last one ending on the last price day.
            Assert.Equal(6, result.Summaries.Length);
            // Day windows end one second before the next day starts, so the last window ends a
            // second before Day(401).
            Assert.Equal(TestData.Day(401).AddSeconds(-1), result.RunsBars[5].OutOfSampleEndDay);
            var w = result.RunsBars[1];
            // Rolling window 1 is shifted by the 50 out-of-sample days: in-sample from 50 to 150
            // days after FirstDay, out-of-sample from 150 to 200.
            Assert.Equal(TestData.FirstDay.AddDays(50), w.InSampleStartDay);
            Assert.Equal(TestData.FirstDay.AddDays(150).AddSeconds(-1), w.InSampleEndDay);
            Assert.Equal(TestData.FirstDay.AddDays(150), w.OutOfSampleStartDay);
            Assert.Equal(TestData.FirstDay.AddDays(200).AddSeconds(-1), w.OutOfSampleEndDay);

            var s = result.Summaries;
            // In the day layout the in-sample period starts on the window's first day, not at a
            // trade exit.
            Assert.Equal(w.InSampleStartDay, s[1].InSamplePerformance.StartDate);
            Assert.Equal(s[0].InSamplePerformance.EndDate, s[0].OutOfSamplePerformance.StartDate);
            Assert.Equal(s[0].OutOfSamplePerformance.EndDate, s[1].OutOfSamplePerformance.StartDate);
            // The fitness that chose the run (net profit), kept after the run's AdHoc values move on.
            Assert.Equal(s[1].InSamplePerformance.NetProfit, s[1].CustomFitnessFunction);
            Assert.NotEqual(s[1].Run.AdHocFitness, s[1].CustomFitnessFunction);
        }

        [Fact]
        public void EveryLayoutRunsAnchoredAndRollingWithTruePeriodsAndReportsProgress()
        {
            // Each layout comes with its Param1. Bars takes a Param2 of 50 and the others 4 runs,
            // so every layout yields four windows.
            var types = new[] { (WalkForwardType.Bars, 200), (WalkForwardType.RunsIs, 70), (WalkForwardType.RunsIsBkwd, 70),
                (WalkForwardType.RunsIsFullPeriod, 40), (WalkForwardType.RunsIsFullPeriodBkwd, 40), (WalkForwardType.RunsOosBkwd, 20) };
            foreach (var (type, param1) in types)
                foreach (var anchored in new[] { true, false })
                {
                    ClusterAnalysis.Reset();
                    var analysis = new ClusterAnalysis { CpuCores = 2 };
                    // True periods, SQN metrics and sound are all on, with a sound file that does
                    // not exist; the run must still complete with a result.
                    var result = analysis.Run(Grid(type, anchored, param1, param1, type == WalkForwardType.Bars ? 50 : 4, type == WalkForwardType.Bars ? 50 : 4),
                        "/data/S", TestData.MakeRuns(400), TestData.MakePrices(400), TestData.Parameters, false, DateTime.MinValue, DateTime.MaxValue,
                        true, 50, 10, true, true, "missing.wav").Values.Single();

                    // Bars: the 400 price bars hold (400 - 200) / 50 windows.
                    Assert.Equal(4, result.Summaries.Length);
                    Assert.All(result.Summaries, s => Assert.True(s.InSamplePerformance.TradesCount > 0, $"{type} {anchored}"));
                    // With true periods each window is dated by the bars' own times.
                    Assert.Equal(TestData.Day(result.RunsBars[0].InSampleStartBar), result.Summaries[0].InSamplePerformance.StartDate);
                    // BarsNumberDate maps each of the 400 price bars to its time.
                    Assert.Equal(400, analysis.BarsNumberDate.Count);
                    // Progress reaches 100 at the end of each run.
                    Assert.Equal(100f, ClusterAnalysis.Progress);
                }

            Assert.Matches(@"^Cluster Analysis Time: \d\d:\d\d:\d\d$", ClusterAnalysis.ElaspedTimeText);
            Assert.Matches(@"^Time: \d\d:\d\d:\d\d  Est Remaining: 00:00:00$", ClusterAnalysis.CurrentTimeText);
            // The settings text ends with the run count of the last setting analysed.
            Assert.Equal("Runs = 4", ClusterAnalysis.CurrentSettingsText.Substring(ClusterAnalysis.CurrentSettingsText.Length - 8));
            // Reset clears the static progress: the remaining time goes back to pending and
            // Progress to NaN.
            ClusterAnalysis.Reset();
            Assert.Equal("Est Remaining: pending", ClusterAnalysis.CurrentRemainingTimeText);
            Assert.True(float.IsNaN(ClusterAnalysis.Progress));
        }

        [Fact]
        public void ASettingWithoutWindowsGivesNoResultAndTruePeriodsNumberBarsBeforeTheFirstTrade()
        {
            // Trades from bar 6 on 400 bars, and a run with none: 300 in-sample bars give two
            // windows, 500 give none.
            var runs = TestData.MakeRuns(400);
            // Dropping each run's first trade leaves the first bars without trades, and the date
            // map must still number them.
            foreach (var run in runs)
                run.Trades.RemoveAt(0);
            // A run with no trades at all must not stop the analysis.
            runs = runs.Append(new Run { Inputs = "0 0" }).ToArray();
            var caSettings = new ClusterAnalysisSettings
            {
                Parameter1 = new WFInput { Start = 300, Stop = 500, Increment = 200 },
                Parameter2 = new WFInput { Start = 50, Stop = 50, Increment = 1 },
                Type = WalkForwardType.Bars,
                IsAnchored = false
            };
            ClusterAnalysis.Reset();
            var analysis = new ClusterAnalysis { CpuCores = 2 };
            var results = analysis.Run(caSettings, "/data/S", runs, TestData.MakePrices(400), TestData.Parameters, false,
                DateTime.MinValue, DateTime.MaxValue, true, 50, 10, false, false, null);

            // Only the 300-bar setting has a result: (400 - 300) / 50 gives 2 windows, while 500
            // in-sample bars exceed the 400 price bars.
            Assert.Equal(300, results.Keys.Single().Param1);
            Assert.Equal(2, results.Values.Single().Summaries.Length);
            // DoneWF counts the settings processed, including the one without windows, so it is 2
            // while the results hold one entry.
            Assert.Equal(2, ClusterAnalysis.DoneWF);
            // Bar 1 is dated from the prices even though no trade exits there.
            Assert.Equal(TestData.Day(1), analysis.BarsNumberDate[1]);
            Assert.Equal(400, analysis.BarsNumberDate.Count);
        }

        /// <summary>
        /// The bounds in the order the assertions list them: in-sample start and end, then
        /// out-of-sample start and end.
        /// </summary>
        static int[] Bars(RunBars r) => new[] { r.InSampleStartBar, r.InSampleEndBar, r.OutOfSampleStartBar, r.OutOfSampleEndBar };
    }
}
