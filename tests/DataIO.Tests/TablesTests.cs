/*
 * Checks the DataTables that TableHelper and Result build for display: performance summaries,
 * input ranges, trades, test results, the cluster pass/fail grid and periodical statistics.
 * Walk-forward results come from ClusterAnalysisTests.Analyse and small runs from TestData. Cells
 * are found through the Cell helper by the row label in column 0, so the tests don't depend on row
 * positions. Money cells are expected as currency text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DataIO;
using Xunit;

namespace DataIO.Tests
{
    public class TablesTests
    {
        /// <summary>
        /// Single throws if the label is missing or repeated, so each lookup also asserts that the
        /// row appears exactly once.
        /// </summary>
        static string Cell(DataTable table, string rowName, string column)
            => table.AsEnumerable().Single(r => (string)r[0] == rowName)[column].ToString();

        [Fact]
        public void PerformanceSummaryTablesShowBothSidesInDollars()
        {
            var r = ClusterAnalysisTests.Analyse(WalkForwardType.RunsOos, true, 20, 4);
            var i = TestData.MakeRun("1", (1, 2, 100), (3, 4, -50));
            var o = TestData.MakeRun("2", (1, 2, -80), (3, 4, 20), (5, 6, 10));

            // The range from day 1 to day 5 drops the out-of-sample trade that exits on bar 6. OOS
            // therefore shows −80 + 20 = −60 over 2 trades, while IS keeps 100 − 50 = 50. The
            // false flag leaves out the SQNG1 and VBase rows.
            var table = TableHelper.GetPerformanceSummaryTable(i, o, TestData.Day(1), TestData.Day(5), null, 7, 9, false, DrawdownModes.ClosedTradeDrawdown);
            Assert.Equal("$50.00", Cell(table, "Net Profit", "IS"));
            Assert.Equal("-$60.00", Cell(table, "Net Profit", "OOS"));
            Assert.Equal("2", Cell(table, "# Trades", "OOS"));
            Assert.Equal("7", Cell(table, "Stability (Anchored)", "IS"));
            Assert.DoesNotContain(table.AsEnumerable(), row => (string)row[0] == "SQNG1" || (string)row[0] == "VBase+- (S)");
            // With Positions.Short the long test trades are not counted, which leaves 0, and the
            // true flag adds the SQNG1 row.
            var longOnly = TableHelper.GetPerformanceSummaryTable(i, o, TestData.Day(1), TestData.Day(5), Positions.Short, 7, 9, true, DrawdownModes.ClosedTradeDrawdown);
            Assert.Equal("0", Cell(longOnly, "# Trades", "IS"));
            Assert.Contains(longOnly.AsEnumerable(), row => (string)row[0] == "SQNG1");

            // The overload that takes a Result fills Efficiency from WalkForwardEfficiency as an
            // en-US percentage and Stability from CurrentStabilityScoresRolling. A null in-sample
            // run gives an empty table, not an exception.
            var withResult = TableHelper.GetPerformanceSummaryTable(r.OptimizationPerformance, r.WalkForwardPerformance, r, false, DrawdownModes.ClosedTradeDrawdown);
            Assert.Equal(r.WalkForwardEfficiency.ToString("P", System.Globalization.CultureInfo.GetCultureInfo("en-US")), Cell(withResult, "Efficiency", "OOS"));
            Assert.Equal(r.CurrentStabilityScoresRolling.ToString(), Cell(withResult, "Stability", "IS"));
            Assert.Equal(0, TableHelper.GetPerformanceSummaryTable(null, r.WalkForwardPerformance, r, false, DrawdownModes.ClosedTradeDrawdown).Rows.Count);
            // Setting the flag adds 12 columns to the empty summary table.
            Assert.Equal(22, TableHelper.GetEmptySummaryTable(false).Columns.Count);
            Assert.Equal(34, TableHelper.GetEmptySummaryTable(true).Columns.Count);
        }

        [Fact]
        public void InputRangesAndTradesTables()
        {
            var r = ClusterAnalysisTests.Analyse(WalkForwardType.RunsOos, true, 20, 4);
            // A third parameter, C, is appended so the range table has to wrap. Each row holds two
            // parameters side by side with a " " separator column, and C's row leaves the second
            // half as DBNull.
            r.Parameters = TestData.Parameters.Concat(new[] { new Parameter { Name = "C", Start = 1, Stop = 2, Increment = 1 } }).ToArray();

            var ranges = r.GetInputRangesTable();
            Assert.Equal(2, ranges.Rows.Count);
            Assert.Equal(new object[] { "A", 1f, 3f, 1f, " ", "B", 10f, 20f, 10f }, ranges.Rows[0].ItemArray);
            Assert.Equal("C", ranges.Rows[1][0]);
            Assert.Equal(DBNull.Value, ranges.Rows[1]["Input "]);

            // The trade tables have one row per trade of the best optimization run and of the
            // walk-forward run, and Position is written as text.
            var trades = r.InSampleTrades;
            Assert.Equal(r.BestOptimizationRun.Trades.Count, trades.Rows.Count);
            Assert.Equal(r.BestOptimizationRun.Trades[0].ExitDateTime, trades.Rows[0]["Exit Time"]);
            Assert.Equal("Long", trades.Rows[0]["Position"]);
            Assert.Equal(r.WalkForwardRun.Trades.Count, r.OutOfSampleTrades.Rows.Count);
            Assert.True(trades.Columns.Contains("Drawdown"));
            // The MultiCharts format drops the Drawdown column and shows BarsInMarket under "Bars
            // in Market".
            var multiCharts = TableHelper.GetTrades(r.BestOptimizationRun.Trades, DataFormat.MultiCharts);
            Assert.False(multiCharts.Columns.Contains("Drawdown"));
            Assert.Equal(r.BestOptimizationRun.Trades[0].BarsInMarket, multiCharts.Rows[0]["Bars in Market"]);
        }

        [Fact]
        public void TestResultsTablesAndTheClusterSummaryGrid()
        {
            var r = ClusterAnalysisTests.Analyse(WalkForwardType.RunsOos, true, 20, 4);
            // Results pairs the one analysed result with a pass/fail flag for each criterion,
            // always in the order profitability, then ratio.
            ITestCriteria profit = new OverallProfitabilityTestCriteria(), ratio = new RatioIsOosTestCriteria();
            TestResults Results(bool profitPasses, bool ratioPasses) => new TestResults
            {
                WalkForwardResult = r,
                Results = new Dictionary<ITestCriteria, bool> { { profit, profitPasses }, { ratio, ratioPasses } }
            };

            // A single result gives one numbered row per criterion, then an OVERALL RESULT row,
            // here FAIL because the ratio fails. The label keeps its trailing space.
            var one = TableHelper.GetTestResultsTable(Results(true, false));
            Assert.Equal(new object[] { "2", "Ratio IS/OOS", "Fail", ratio.Description }, one.Rows[1].ItemArray);
            Assert.Equal(new object[] { "", "OVERALL RESULT ", "FAIL", "" }, one.Rows[2].ItemArray);
            // For several results the Result column gives one Pass or Fail per result, then a
            // final FAIL because the second result fails.
            var many = TableHelper.GetTestResultsTable(new[] { Results(true, true), Results(true, false) });
            Assert.Equal(new[] { "Pass", "Fail", "FAIL" }, many.AsEnumerable().Select(row => (string)row["Result"]));
            Assert.Null(TableHelper.GetTestResultsTable((TestResults)null));

            // The settings differ only in Param1 and Param2, which the grid uses for its "OOS % ="
            // columns and its "Runs =" rows.
            Settings Setting(int p1, int p2) => new Settings { WalkForwardType = WalkForwardType.RunsOos, Param1 = p1, Param2 = p2 };
            var allPass = new List<KeyValuePair<Settings, TestResults>> { new KeyValuePair<Settings, TestResults>(Setting(15, 7), Results(true, true)) };
            // When every setting passes, the grid holds only a PASS message.
            Assert.Equal("Entire Cluster Result is PASS", TableHelper.GetTestResultsSummaryTable(allPass).Rows[0][0]);

            // Columns come out in ascending order (15, then 17) even though 17 is listed first. A
            // cell lists its failing criteria joined with CRLF. The setting (17, 9) passes both
            // criteria and leaves its cell DBNull, and only the first row carries the "fail due
            // to" label.
            var grid = TableHelper.GetTestResultsSummaryTable(new List<KeyValuePair<Settings, TestResults>>
            {
                new KeyValuePair<Settings, TestResults>(Setting(17, 7), Results(false, true)),
                new KeyValuePair<Settings, TestResults>(Setting(15, 7), Results(true, false)),
                new KeyValuePair<Settings, TestResults>(Setting(15, 9), Results(false, false)),
                new KeyValuePair<Settings, TestResults>(Setting(17, 9), Results(true, true)),
            });
            Assert.Equal(new[] { "summary", "OOS % = 15", "OOS % = 17" }, grid.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new object[] { "Entire Cluster Result fail due to", "Runs = 7\r\n - Ratio IS/OOS fail", "Runs = 7\r\n - Overall Profitability fail" }, grid.Rows[0].ItemArray);
            Assert.Equal(new object[] { DBNull.Value, "Runs = 9\r\n - Overall Profitability fail\r\n - Ratio IS/OOS fail", DBNull.Value }, grid.Rows[1].ItemArray);
        }

        /// <summary>
        /// AvgTrade is net profit per trade, and the helper is only called with trade counts above
        /// zero.
        /// </summary>
        static PerformanceMetrics Metrics(float netProfit, int trades) => new PerformanceMetrics { NetProfit = netProfit, TradesCount = trades, AvgTrade = netProfit / trades };

        [Fact]
        public void PeriodicalTablesGetStatisticsAndBadPeriodRows()
        {
            var table = TableHelper.GetEmptyPeriodicalTable();
            TableHelper.AddPeriodicalRow(table, "2020/01", Metrics(100, 5), Metrics(10, 2), true);
            TableHelper.AddPeriodicalRow(table, "2020/02", Metrics(200, 10), Metrics(-50, 4), true);
            TableHelper.AddPeriodicalRow(table, "2020/03", new PerformanceMetrics(), new PerformanceMetrics(), true);
            TableHelper.AddPeriodicalRow(table, "2020/04", Metrics(300, 12), Metrics(40, 5), true);
            TableHelper.AddPeriodicalRow(table, "2020/05", Metrics(50, 3), Metrics(20, 1), true);
            var result = new Result { Settings = new Settings(), MonthlyPerformance = table };

            // A period without trades is left out.
            Assert.Equal(4, table.Rows.Count);
            // The Min, Max and average rows are appended after the four periods. Min takes 50 and
            // 3 from the last period, Max takes 300 and 12, and the average of 100, 200, 300 and
            // 50 is 162.5.
            result.BuildPeriodicalStatisticsRow();
            Assert.Equal(new object[] { "Min", 50f, 3 }, table.Rows[4].ItemArray.Take(3));
            Assert.Equal(new object[] { "Max", 300f, 12 }, table.Rows[5].ItemArray.Take(3));
            Assert.Equal(false, table.Rows[6]["Stats"]);
            Assert.Equal(162.5f, table.Rows[6][1]);

            // Without partial periods the last period (fewest trades on both sides) leaves the statistics, and the old rows are replaced.
            result.Settings.ExcludePartialPeriods = true;
            // The statistics rows are rebuilt in place, so the count stays at 7. Over 100, 200 and
            // 300 the average is 200 and the minimum 100.
            result.BuildPeriodicalStatisticsRow();
            Assert.Equal(7, table.Rows.Count);
            Assert.Equal(200f, table.Rows[6][1]);
            Assert.Equal(100f, table.Rows[4][1]);

            // A period is bad when it lies more than 25 % below the average row.
            var bad = TableHelper.GetPeriodicalTable(table, 25);
            // The bad rows follow the seven existing ones. Bad Min takes each column's minimum
            // over the bad periods separately, so its cells come from different periods: 100 and 5
            // trades in sample, −50 out of sample.
            Assert.Equal(new[] { "Bad Min", "Bad Max", "Bad Avg" }, bad.AsEnumerable().Skip(7).Select(row => (string)row[0]));
            Assert.Equal(100f, bad.Rows[7][1]);
            Assert.Equal(5, bad.Rows[7]["# Trades (IS)"]);
            Assert.Equal(-50f, bad.Rows[7]["Net Profit (OOS)"]);
            // An empty table gives null rather than a table of statistics alone.
            Assert.Null(TableHelper.GetPeriodicalTable(TableHelper.GetEmptyPeriodicalTable(), 25));
        }
    }
}
