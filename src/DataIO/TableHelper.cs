/*
 * Builds System.Data tables that lay out trading results for display: side-by-side IS/OOS metric
 * summaries, parameter ranges, test criteria outcomes, stability scores, per-period breakdowns and
 * trade lists. Each public method takes already computed objects, adds columns in a fixed order
 * and then adds rows whose values must follow that same order, because DataRowCollection.Add fills
 * columns by position. Number formatting uses a cloned en-US NumberFormatInfo, so output does not
 * follow the machine culture. The stability score table reads the global
 * DataFilter.CurrentDataFilters and rewrites each score's Run.Inputs text before listing it; the
 * periodical tables are built in two steps: an empty layout, rows added one by one, then the
 * statistics pass.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace DataIO
{
    /// <summary>
    /// Holds no instance state; only StabilityScoresDataColumns is shared, and it ties the
    /// stability table's columns to the field lookup used for filtering.
    /// </summary>
    public static class TableHelper
    {
        /// <summary>
        /// Returns a schema-only table with 22 base columns, plus 12 float columns when
        /// SQNMetricsEnabled is set. Code that fills it must supply values in this column order and
        /// include the trailing SQN values only when the flag was set.
        /// </summary>
        public static DataTable GetEmptySummaryTable(bool SQNMetricsEnabled)
        {
            DataTable table = new DataTable("Summary");
            table.Columns.Add("Run", typeof(string));
            table.Columns.Add("Inputs", typeof(string));
            table.Columns.Add("Period", typeof(string));
            table.Columns.Add("Days", typeof(int));
            table.Columns.Add("Bars", typeof(int));
            // Added without a type, so this column defaults to string, unlike the typed numeric
            // columns around it.
            table.Columns.Add("Net Profit");
            table.Columns.Add("Drawdown", typeof(float));
            table.Columns.Add("% Drawdown", typeof(float));
            table.Columns.Add("ClosedDrawdown", typeof(float));
            table.Columns.Add("IntradayDrawdown", typeof(float));
            table.Columns.Add("# Trades", typeof(int));
            table.Columns.Add("% Profitable", typeof(float));
            table.Columns.Add("Avg Trade", typeof(float));
            table.Columns.Add("Avg W/L", typeof(float));
            table.Columns.Add("Median", typeof(float));
            table.Columns.Add("StdDev", typeof(float));
            table.Columns.Add("PFact", typeof(float));
            table.Columns.Add("Pearson", typeof(float));
            table.Columns.Add("Pearson Date", typeof(float));
            table.Columns.Add("Sharpe", typeof(float));
            table.Columns.Add("# Wins", typeof(int));
            table.Columns.Add("# Losses", typeof(int));

            // The SQN columns go after "# Losses", so enabling them leaves the positions of the
            // base columns unchanged.
            if (SQNMetricsEnabled)
            {
                table.Columns.Add("Min NP/DD", typeof(float));
                table.Columns.Add("Min SQN", typeof(float));
                table.Columns.Add("Rank", typeof(float));
                table.Columns.Add("SQNG1", typeof(float));
                table.Columns.Add("SQNG2", typeof(float));
                table.Columns.Add("SQNG3", typeof(float));
                table.Columns.Add("NPDDG1", typeof(float));
                table.Columns.Add("NPDDG2", typeof(float));
                table.Columns.Add("NPDDG3", typeof(float));
                table.Columns.Add("SQNScoreG1", typeof(float));
                table.Columns.Add("SQNScoreG2", typeof(float));
                table.Columns.Add("SQNScoreG3", typeof(float));
            }

            return table;
        }

        /// <summary>
        /// Computes both metric sets with GetPerofmance on each Run for the same date range and
        /// optional position filter, then delegates to the PerformanceMetrics overload. The
        /// stability scores, SQN flag and drawdown mode pass through unchanged.
        /// </summary>
        public static DataTable GetPerformanceSummaryTable(Run i, Run o, DateTime from, DateTime to, Positions? position, int CurrentStabilityScoresAnchored, int CurrentStabilityScoresRolling, bool SQNMetricsEnabled, DrawdownModes drawdownMode)
        {
            return GetPerformanceSummaryTable(i.GetPerofmance(@from, to, position), o.GetPerofmance(@from, to, position), CurrentStabilityScoresAnchored, CurrentStabilityScoresRolling, SQNMetricsEnabled, drawdownMode);
        }

        /// <summary>
        /// Builds a vertical report of three columns: a label, then the first metrics object's
        /// value under "IS" and the second's under "OOS". The value columns are untyped, so they
        /// are string columns and hold formatted text. When either metrics object is null, it
        /// returns the three-column table with no rows rather than null.
        /// </summary>
        public static DataTable GetPerformanceSummaryTable(PerformanceMetrics i, PerformanceMetrics o, int CurrentStabilityScoresAnchored, int CurrentStabilityScoresRolling, bool SQNMetricsEnabled, DrawdownModes drawdownMode)
        {
            DataTable table = new DataTable("Performance Summary");
            table.Columns.Add(" ", typeof(string));
            table.Columns.Add("IS");
            table.Columns.Add("OOS");
            if (i == null || o == null)
                return table;
            // Clones the en-US format so the shared read-only culture instance is left untouched.
            // Pattern 1 writes negative currency with a leading minus, e.g. -1234.5 as
            // "-$1,234.50" instead of parentheses.
            NumberFormatInfo nfi = (CultureInfo.GetCultureInfo("en-US").NumberFormat.Clone() as NumberFormatInfo);
            nfi.CurrencyNegativePattern = 1;
            // Only key membership is read from this dictionary. It decides which of the three
            // VBase rows appear.
            Dictionary<FitnessType, float> fitnesses = PerformanceMetrics.Fitnesses;

            table.Rows.Add("Net Profit", i.NetProfit.ToString("C", nfi), o.NetProfit.ToString("C", nfi));
            table.Rows.Add("Gross Profit", i.GrossProfit.ToString("C", nfi), o.GrossProfit.ToString("C", nfi));
            table.Rows.Add("Gross Loss", i.GrossLoss.ToString("C", nfi), o.GrossLoss.ToString("C", nfi));
            // "F" uses en-US's two decimal digits, so a profit factor of 1.6667 shows as "1.67";
            // "F3" below keeps three for the correlation and Sharpe rows.
            table.Rows.Add("PFact", i.ProfitFactor.ToString("F", nfi), o.ProfitFactor.ToString("F", nfi));
            // Counts are passed as raw integers; the string-typed IS/OOS columns store them as
            // text.
            table.Rows.Add("# Trades", i.TradesCount, o.TradesCount);
            // "P" multiplies by 100, so 0.45 shows as 45.00 with a percent sign.
            table.Rows.Add("% Profitable", i.PercentProfitable.ToString("P", nfi), o.PercentProfitable.ToString("P", nfi));
            table.Rows.Add("# Wins", i.WinningTradesCount, o.WinningTradesCount);
            table.Rows.Add("# Losses", i.LosingTradesCount, o.LosingTradesCount);
            table.Rows.Add("Avg Dist b/w NHs", i.AvgDistanceBetweenNewHighs.ToString("F", nfi), o.AvgDistanceBetweenNewHighs.ToString("F", nfi));
            table.Rows.Add("Avg Trade", i.AvgTrade.ToString("C", nfi), o.AvgTrade.ToString("C", nfi));
            table.Rows.Add("Median trade", i.MedianTrade.ToString("C", nfi), o.MedianTrade.ToString("C", nfi));
            table.Rows.Add("StdDev", i.TradeStdev.ToString("C", nfi), o.TradeStdev.ToString("C", nfi));
            table.Rows.Add("Avg Win", i.AvgWinningTrade.ToString("C", nfi), o.AvgWinningTrade.ToString("C", nfi));
            table.Rows.Add("Avg Loss", i.AvgLosingTrade.ToString("C", nfi), o.AvgLosingTrade.ToString("C", nfi));
            // This ratio is formatted with the currency specifier like the profit rows, so it
            // shows a dollar sign.
            table.Rows.Add("Ratio Win / Loss", i.RatioAvgWinAvgLoss.ToString("C", nfi), o.RatioAvgWinAvgLoss.ToString("C", nfi));
            table.Rows.Add("Largest Win", i.LargestWinningTrade.ToString("C", nfi), o.LargestWinningTrade.ToString("C", nfi));
            table.Rows.Add("Largest Loss", i.LargestLosingTrade.ToString("C", nfi), o.LargestLosingTrade.ToString("C", nfi));
            table.Rows.Add("Max Cons Wins", i.MaxConsecWinners, o.MaxConsecWinners);
            table.Rows.Add("Max Cons Losses", i.MaxConsecLosers, o.MaxConsecLosers);
            table.Rows.Add("Avg Bars in Win", i.AvgBarsInWinners.ToString("F", nfi), o.AvgBarsInWinners.ToString("F", nfi));
            table.Rows.Add("Avg Bars in Loss", i.AvgBarsInLosers.ToString("F", nfi), o.AvgBarsInLosers.ToString("F", nfi));
            table.Rows.Add("Commission", i.Commission.ToString("C", nfi), o.Commission.ToString("C", nfi));
            table.Rows.Add("Drawdown", i.MaxDrawdown.ToString("F", nfi), o.MaxDrawdown.ToString("F", nfi));
            table.Rows.Add("ClosedDrawdown", i.MaxDrawdownClosed.ToString("F", nfi), o.MaxDrawdownClosed.ToString("F", nfi));
            table.Rows.Add("IntradayDrawdown", i.MaxDrawdownIntraday.ToString("F", nfi), o.MaxDrawdownIntraday.ToString("F", nfi));
            table.Rows.Add("Avg (Top 5 DDs)", i.AvgOfTopFiveDrawdowns.ToString("F", nfi), o.AvgOfTopFiveDrawdowns.ToString("F", nfi));
            table.Rows.Add("Sum (Area (DD))", i.SumOfAreasOfDrawdown.ToString("F", nfi), o.SumOfAreasOfDrawdown.ToString("F", nfi));
            table.Rows.Add("Pearson", i.Pearson.ToString("F3", nfi), o.Pearson.ToString("F3", nfi));
            table.Rows.Add("Pearson Date", i.PearsonDate.ToString("F3", nfi), o.PearsonDate.ToString("F3", nfi));
            table.Rows.Add("Sharpe Ratio", i.SharpeRatio.ToString("F3", nfi), o.SharpeRatio.ToString("F3", nfi));
            float fitness;
            // Each VBase row is added only when its FitnessType key is present in
            // PerformanceMetrics.Fitnesses; the looked-up value itself is not used.
            if (fitnesses.TryGetValue(FitnessType.VBasePlusMinusShort, out fitness))
                    table.Rows.Add($"VBase+- (S)", i.VBasePlusMinusShort.ToString("F", nfi), o.VBasePlusMinusShort.ToString("F", nfi));
            if (fitnesses.TryGetValue(FitnessType.VBasePlusMinusMedium, out fitness))
                    table.Rows.Add($"VBase+- (M)", i.VBasePlusMinusMedium.ToString("F", nfi), o.VBasePlusMinusMedium.ToString("F", nfi));
            if (fitnesses.TryGetValue(FitnessType.VBasePlusMinusLong, out fitness))
                    table.Rows.Add($"VBase+- (L)", i.VBasePlusMinusLong.ToString("F", nfi), o.VBasePlusMinusLong.ToString("F", nfi));
            table.Rows.Add("Annualized PnL", i.AnnualizedPnl.ToString("C", nfi), o.AnnualizedPnl.ToString("C", nfi));
            // Shows only an OOS value: OOS annualized P/L divided by IS annualized P/L as a
            // percentage, e.g. 10000 / 20000 = 0.5, shown as 50.00%.
            table.Rows.Add("AN P/L RO (OOS/IS)", "", (o.AnnualizedPnl / i.AnnualizedPnl).ToString("P", nfi));
            // Both stability scores are run-level numbers, so they go in the IS column with the
            // OOS cell left empty.
            table.Rows.Add("Stability (Anchored)", CurrentStabilityScoresAnchored.ToString(), "");
            table.Rows.Add("Stability (Rolling)", CurrentStabilityScoresRolling.ToString(), "");
            // Mirrors the SQN columns of GetEmptySummaryTable in the same order, here as rows.
            if (SQNMetricsEnabled)
            {
                table.Rows.Add("Min NP/DD", i.MinNetProfitDrawdown.ToString("F", nfi), o.MinNetProfitDrawdown.ToString("F", nfi));
                table.Rows.Add("Min SQN", i.MinSQN.ToString("F", nfi), o.MinSQN.ToString("F", nfi));
                table.Rows.Add("Rank", i.Rank.ToString("F", nfi), o.Rank.ToString("F", nfi));
                table.Rows.Add("SQNG1", i.SQNGroup1.ToString("F", nfi), o.SQNGroup1.ToString("F", nfi));
                table.Rows.Add("SQNG2", i.SQNGroup2.ToString("F", nfi), o.SQNGroup2.ToString("F", nfi));
                table.Rows.Add("SQNG3", i.SQNGroup3.ToString("F", nfi), o.SQNGroup3.ToString("F", nfi));
                table.Rows.Add("NPDDG1", i.NetProfitDrawdownSQNGroup1.ToString("F", nfi), o.NetProfitDrawdownSQNGroup1.ToString("F", nfi));
                table.Rows.Add("NPDDG2", i.NetProfitDrawdownSQNGroup2.ToString("F", nfi), o.NetProfitDrawdownSQNGroup2.ToString("F", nfi));
                table.Rows.Add("NPDDG3", i.NetProfitDrawdownSQNGroup3.ToString("F", nfi), o.NetProfitDrawdownSQNGroup3.ToString("F", nfi));
                table.Rows.Add("SQNScoreG1", i.SQNScoreGroup1.ToString("F", nfi), o.SQNScoreGroup1.ToString("F", nfi));
                table.Rows.Add("SQNScoreG2", i.SQNScoreGroup2.ToString("F", nfi), o.SQNScoreGroup2.ToString("F", nfi));
                table.Rows.Add("SQNScoreG3", i.SQNScoreGroup3.ToString("F", nfi), o.SQNScoreGroup3.ToString("F", nfi));
            }
            return table;
        }

        /// <summary>
        /// Same layout as the other PerformanceMetrics overload, except that the annualized P/L,
        /// walk-forward efficiency and rolling stability rows are read from the Result object. Only
        /// the metrics objects are null-checked, so r must be non-null once both are present.
        /// </summary>
        public static DataTable GetPerformanceSummaryTable(PerformanceMetrics i, PerformanceMetrics o, Result r, bool SQNMetricsEnabled, DrawdownModes drawdownMode)
        {
            DataTable table = new DataTable("Performance Summary");
            table.Columns.Add(" ", typeof(string));
            table.Columns.Add("IS");
            table.Columns.Add("OOS");
            if (i == null || o == null)
                return table;
            NumberFormatInfo nfi = (CultureInfo.GetCultureInfo("en-US").NumberFormat.Clone() as NumberFormatInfo);
            nfi.CurrencyNegativePattern = 1;
            Dictionary<FitnessType, float> fitnesses = PerformanceMetrics.Fitnesses;

            table.Rows.Add("Net Profit", i.NetProfit.ToString("C", nfi), o.NetProfit.ToString("C", nfi));
            table.Rows.Add("Gross Profit", i.GrossProfit.ToString("C", nfi), o.GrossProfit.ToString("C", nfi));
            table.Rows.Add("Gross Loss", i.GrossLoss.ToString("C", nfi), o.GrossLoss.ToString("C", nfi));
            table.Rows.Add("PFact", i.ProfitFactor.ToString("F", nfi), o.ProfitFactor.ToString("F", nfi));
            table.Rows.Add("# Trades", i.TradesCount, o.TradesCount);
            table.Rows.Add("% Profitable", i.PercentProfitable.ToString("P", nfi), o.PercentProfitable.ToString("P", nfi));
            table.Rows.Add("# Wins", i.WinningTradesCount, o.WinningTradesCount);
            table.Rows.Add("# Losses", i.LosingTradesCount, o.LosingTradesCount);
            table.Rows.Add("Avg Dist b/w NHs", i.AvgDistanceBetweenNewHighs.ToString("F", nfi), o.AvgDistanceBetweenNewHighs.ToString("F", nfi));
            table.Rows.Add("Avg Trade", i.AvgTrade.ToString("C", nfi), o.AvgTrade.ToString("C", nfi));
            table.Rows.Add("Median trade", i.MedianTrade.ToString("C", nfi), o.MedianTrade.ToString("C", nfi));
            table.Rows.Add("StdDev", i.TradeStdev.ToString("C", nfi), o.TradeStdev.ToString("C", nfi));
            table.Rows.Add("Avg Win", i.AvgWinningTrade.ToString("C", nfi), o.AvgWinningTrade.ToString("C", nfi));
            table.Rows.Add("Avg Loss", i.AvgLosingTrade.ToString("C", nfi), o.AvgLosingTrade.ToString("C", nfi));
            table.Rows.Add("Ratio Win / Loss", i.RatioAvgWinAvgLoss.ToString("C", nfi), o.RatioAvgWinAvgLoss.ToString("C", nfi));
            table.Rows.Add("Largest Win", i.LargestWinningTrade.ToString("C", nfi), o.LargestWinningTrade.ToString("C", nfi));
            table.Rows.Add("Largest Loss", i.LargestLosingTrade.ToString("C", nfi), o.LargestLosingTrade.ToString("C", nfi));
            table.Rows.Add("Max Cons Wins", i.MaxConsecWinners, o.MaxConsecWinners);
            table.Rows.Add("Max Cons Losses", i.MaxConsecLosers, o.MaxConsecLosers);
            table.Rows.Add("Avg Bars in Win", i.AvgBarsInWinners.ToString("F", nfi), o.AvgBarsInWinners.ToString("F", nfi));
            table.Rows.Add("Avg Bars in Loss", i.AvgBarsInLosers.ToString("F", nfi), o.AvgBarsInLosers.ToString("F", nfi));
            table.Rows.Add("Commission", i.Commission.ToString("C", nfi), o.Commission.ToString("C", nfi));
            table.Rows.Add("Drawdown", i.MaxDrawdown.ToString("F", nfi), o.MaxDrawdown.ToString("F", nfi));
            table.Rows.Add("ClosedDrawdown", i.MaxDrawdownClosed.ToString("F", nfi), o.MaxDrawdownClosed.ToString("F", nfi));
            table.Rows.Add("IntradayDrawdown", i.MaxDrawdownIntraday.ToString("F", nfi), o.MaxDrawdownIntraday.ToString("F", nfi));
            table.Rows.Add("Avg (Top 5 DDs)", i.AvgOfTopFiveDrawdowns.ToString("F", nfi), o.AvgOfTopFiveDrawdowns.ToString("F", nfi));
            table.Rows.Add("Sum (Area (DD))", i.SumOfAreasOfDrawdown.ToString("F", nfi), o.SumOfAreasOfDrawdown.ToString("F", nfi));
            table.Rows.Add("Pearson", i.Pearson.ToString("F3", nfi), o.Pearson.ToString("F3", nfi));
            table.Rows.Add("Pearson Date", i.PearsonDate.ToString("F3", nfi), o.PearsonDate.ToString("F3", nfi));
            table.Rows.Add("Sharpe Ratio", i.SharpeRatio.ToString("F3", nfi), o.SharpeRatio.ToString("F3", nfi));
            float fitness;
            if (fitnesses.TryGetValue(FitnessType.VBasePlusMinusShort, out fitness))
                    table.Rows.Add($"VBase+- (S)", i.VBasePlusMinusShort.ToString("F", nfi), o.VBasePlusMinusShort.ToString("F", nfi));
            if (fitnesses.TryGetValue(FitnessType.VBasePlusMinusMedium, out fitness))
                    table.Rows.Add($"VBase+- (M)", i.VBasePlusMinusMedium.ToString("F", nfi), o.VBasePlusMinusMedium.ToString("F", nfi));
            if (fitnesses.TryGetValue(FitnessType.VBasePlusMinusLong, out fitness))
                    table.Rows.Add($"VBase+- (L)", i.VBasePlusMinusLong.ToString("F", nfi), o.VBasePlusMinusLong.ToString("F", nfi));
            // Unlike the other overload, both annualized values come from the Result rather than
            // from the metrics objects.
            table.Rows.Add("Annualized P/L", r.AnnualizedPnlIs.ToString("C", nfi), r.AnnualizedPnlOos.ToString("C", nfi));
            // Efficiency has no IS counterpart, so only the OOS cell is filled, formatted as a
            // percentage.
            table.Rows.Add("Efficiency", "", r.WalkForwardEfficiency.ToString("P", nfi));
            // Only the rolling stability score is shown here, in the IS column.
            table.Rows.Add("Stability", r.CurrentStabilityScoresRolling.ToString(), "");
            if (SQNMetricsEnabled)
            {
                table.Rows.Add("Min NP/DD", i.MinNetProfitDrawdown.ToString("F", nfi), o.MinNetProfitDrawdown.ToString("F", nfi));
                table.Rows.Add("Min SQN", i.MinSQN.ToString("F", nfi), o.MinSQN.ToString("F", nfi));
                table.Rows.Add("Rank", i.Rank.ToString("F", nfi), o.Rank.ToString("F", nfi));
                table.Rows.Add("SQNG1", i.SQNGroup1.ToString("F", nfi), o.SQNGroup1.ToString("F", nfi));
                table.Rows.Add("SQNG2", i.SQNGroup2.ToString("F", nfi), o.SQNGroup2.ToString("F", nfi));
                table.Rows.Add("SQNG3", i.SQNGroup3.ToString("F", nfi), o.SQNGroup3.ToString("F", nfi));
                table.Rows.Add("NPDDG1", i.NetProfitDrawdownSQNGroup1.ToString("F", nfi), o.NetProfitDrawdownSQNGroup1.ToString("F", nfi));
                table.Rows.Add("NPDDG2", i.NetProfitDrawdownSQNGroup2.ToString("F", nfi), o.NetProfitDrawdownSQNGroup2.ToString("F", nfi));
                table.Rows.Add("NPDDG3", i.NetProfitDrawdownSQNGroup3.ToString("F", nfi), o.NetProfitDrawdownSQNGroup3.ToString("F", nfi));
                table.Rows.Add("SQNScoreG1", i.SQNScoreGroup1.ToString("F", nfi), o.SQNScoreGroup1.ToString("F", nfi));
                table.Rows.Add("SQNScoreG2", i.SQNScoreGroup2.ToString("F", nfi), o.SQNScoreGroup2.ToString("F", nfi));
                table.Rows.Add("SQNScoreG3", i.SQNScoreGroup3.ToString("F", nfi), o.SQNScoreGroup3.ToString("F", nfi));
            }
            return table;
        }

        /// <summary>
        /// Lays out parameters two per row, in a left half and a right half separated by a blank
        /// column, so five parameters produce three rows. When parameters is null, it returns a
        /// table with no columns at all.
        /// </summary>
        public static DataTable GetInputRangesTable(Parameter[] parameters)
        {
            DataTable table = new DataTable("Input Ranges");
            if (parameters == null)
                return table;

            // The leading and trailing spaces make the two halves' column names distinct, since a
            // DataTable rejects duplicate column names.
            table.Columns.Add(" Input");
            table.Columns.Add(" Min", typeof(float));
            table.Columns.Add(" Max", typeof(float));
            table.Columns.Add(" Step", typeof(float));
            table.Columns.Add(" ");
            table.Columns.Add("Input ");
            table.Columns.Add("Min ", typeof(float));
            table.Columns.Add("Max ", typeof(float));
            table.Columns.Add("Step ", typeof(float));
            // Steps by two, so parameter p fills the left half and parameter p + 1, if any, the
            // right half.
            for (int p = 0; p < parameters.Length; p += 2)
            {
                Parameter parameter = parameters[p];
                Parameter nextParameter = parameters.Length > p + 1 ? parameters[p + 1] : null;
                if (nextParameter != null)
                {
                    table.Rows.Add(parameter.Name, parameter.Start, parameter.Stop, parameter.Increment, " ",
                        nextParameter.Name, nextParameter.Start, nextParameter.Stop, nextParameter.Increment);
                }
                else
                {
                    // An odd parameter count leaves the last row's right half unset; those cells
                    // stay DBNull.
                    table.Rows.Add(parameter.Name, parameter.Start, parameter.Stop, parameter.Increment);
                }
            }
            return table;
        }

        /// <summary>
        /// Lists each criterion with a 1-based index, its name, Pass or Fail and its description,
        /// followed by an overall row. Returns null rather than an empty table when testResults is
        /// null.
        /// </summary>
        public static DataTable GetTestResultsTable(TestResults testResults)
        {
            if (testResults == null)
                return null;
            var table = new DataTable("Test Results");
            table.Columns.Add("Index", typeof(string));
            table.Columns.Add("Test Criteria", typeof(string));
            table.Columns.Add("Result", typeof(string));
            table.Columns.Add("Comment", typeof(string));
            int index = 0;
            foreach (var result in testResults.Results)
            {
                ITestCriteria criteria = result.Key;
                bool pass = result.Value;
                // The index is pre-incremented, so numbering starts at 1.
                table.Rows.Add((++index).ToString(), criteria.Name, pass ? "Pass" : "Fail", criteria.Description);
            }
            // The overall verdict comes from testResults.Passed; it is not recomputed from the
            // rows above.
            table.Rows.Add("", "OVERALL RESULT ", testResults.Passed ? "PASS" : "FAIL", "");
            return table;
        }

        /// <summary>
        /// Merges several result sets into one table. The criteria list and its order come from the
        /// first set, and a criterion passes only when it passes in every set. The sequence must
        /// contain at least one element, because First throws on an empty sequence.
        /// </summary>
        public static DataTable GetTestResultsTable(IEnumerable<TestResults> testResultsList)
        {
            if (testResultsList == null)
                return null;
            var table = new DataTable("Test Results");
            table.Columns.Add("Index", typeof(string));
            table.Columns.Add("Test Criteria", typeof(string));
            table.Columns.Add("Result", typeof(string));
            table.Columns.Add("Comment", typeof(string));
            int index = 0;
            // Criteria that appear only in later sets get no row, since the criterion list comes
            // from the first set alone.
            foreach (var result in testResultsList.First().Results)
            {
                ITestCriteria criteria = result.Key;
                // FirstOrDefault returns a default pair with Value false when a set lacks the
                // criterion, so a missing criterion makes that row Fail. Matching uses the
                // criterion's Equals.
                table.Rows.Add(
                    (++index).ToString(),
                    criteria.Name,
                    testResultsList.All(t => t.Results.FirstOrDefault(x => x.Key.Equals(criteria)).Value) ? "Pass" : "Fail",
                    criteria.Description);
            }
            // Overall is PASS only when every set's Passed is true, e.g. three sets with one
            // failing give FAIL.
            table.Rows.Add("", "OVERALL RESULT ", testResultsList.All(t => t.Passed) ? "PASS" : "FAIL", "");
            return table;
        }

        /// <summary>
        /// Thin wrapper that adds a typed column; AddTableFilterColumns uses it to add the float
        /// filter columns.
        /// </summary>
        private static void AddTableColumn(DataTable table, string column, Type type)
        {
            table.Columns.Add(column, type);
        }

        /// <summary>
        /// These names must match the case labels in GetStabilityScoreField and the value order in
        /// GetStabilityScoresTable. They become float columns between "Fitness" and "Inputs", so
        /// renaming or reordering one without the others shifts the data.
        /// </summary>
        public static string[] StabilityScoresDataColumns = new string[]
        {
            "Stability Score (anchored)",
            "Stability Score (rolling)",
            "Ratio IS/OOS (NP * (AT-Fitness Commission))",
            "Equity Match Degree",
            "In Sample Net Profit",
            "In Sample Drawdown",
            "In Sample # Trades",
            "In Sample Avg Trade",
            "In Sample PFact",
            "In Sample Pearson",
            "Out Of Sample Net Profit",
            "Out Of Sample Drawdown",
            "Out Of Sample # Trades",
            "Out Of Sample Avg Trade",
            "Out Of Sample PFact",
            "Out Of Sample Pearson",
            "Fitness OOS/IS"
        };

        /// <summary>
        /// Adds every name as a float column, in array order. GetStabilityScoresTable depends on
        /// that order to line up its positional row values.
        /// </summary>
        private static void AddTableFilterColumns(DataTable table, string[] columns)
        {
            foreach (var column in columns)
                AddTableColumn(table, column, typeof(float));
        }

        /// <summary>
        /// Returns the numeric value behind one StabilityScoresDataColumns name, so data filters
        /// can test a score by column name without a built row. Names without a case label yield 0,
        /// and the filter then tests 0 instead of a real field.
        /// </summary>
        private static float GetStabilityScoreField(StabilityScore ss, string parameter)
        {
            // The optimization metrics supply the "In Sample" fields and the walk-forward metrics
            // the "Out Of Sample" fields.
            PerformanceMetrics i = ss.OptimizationPerformance;
            PerformanceMetrics o = ss.WalkForwardPerformance;
            switch (parameter)
            {
                case "Stability Score (anchored)":
                    // The anchored and rolling scores are narrowed to float to match the float
                    // filter columns.
                    return (float)ss.ScoreAnchored;
                case "Stability Score (rolling)":
                    return (float)ss.ScoreRolling;
                case "Ratio IS/OOS (NP * (AT-Fitness Commission))":
                    return ss.ISOOSRatio;
                case "Equity Match Degree":
                    return ss.EquityMatchDegree;
                case "In Sample Net Profit":
                    return i.NetProfit;
                case "In Sample Drawdown":
                    return i.MaxDrawdown;
                case "In Sample # Trades":
                    // Trade counts widen implicitly to float here.
                    return i.TradesCount;
                case "In Sample Avg Trade":
                    return i.AvgTrade;
                case "In Sample PFact":
                    return i.ProfitFactor;
                case "In Sample Pearson":
                    return i.Pearson;
                case "Out Of Sample Net Profit":
                    return o.NetProfit;
                case "Out Of Sample Drawdown":
                    return o.MaxDrawdown;
                case "Out Of Sample # Trades":
                    return o.TradesCount;
                case "Out Of Sample Avg Trade":
                    return o.AvgTrade;
                case "Out Of Sample PFact":
                    return o.ProfitFactor;
                case "Out Of Sample Pearson":
                    return o.Pearson;
                case "Fitness OOS/IS":
                    return ss.FitnessOOSISRatio;
            }
            return 0;
        }

        /// <summary>
        /// Builds one row per stability score, sorted by descending anchored score, with a Fitness
        /// text column, the 17 float columns named in StabilityScoresDataColumns, and the Inputs
        /// text. With filtered set, a score is left out when any current data filter flags its
        /// value. Returns null when the array is null.
        /// </summary>
        public static DataTable GetStabilityScoresTable(StabilityScore[] StabilityScores, bool filtered)
        {
            if (StabilityScores == null)
                return null;
            var table = new DataTable("Stability Scores");
            table.Columns.Add("Fitness", typeof(string));
            AddTableFilterColumns(table, StabilityScoresDataColumns);
            table.Columns.Add("Inputs", typeof(string));
            // This query is lazy. The ToArray call below and the foreach loop each run the sort,
            // and both give the same descending order.
            var rows =
                StabilityScores.OrderByDescending(s => s.ScoreAnchored);
            // Pads the inputs text of every score, filtered or not, before any row is added, so
            // the Inputs column shows the padded text.
            ReformatStabilityScoresInputs(rows.ToArray());
            foreach (var ss in rows)
            {
                // A score is kept when filtering is off or when no filter in
                // DataFilter.CurrentDataFilters reports IsFiltered for the field named by that
                // filter's Parameter.
                if (!filtered || !DataFilter.CurrentDataFilters.Any(f => f.IsFiltered(GetStabilityScoreField(ss, f.Parameter))))
                {
                    PerformanceMetrics i = ss.OptimizationPerformance;
                    PerformanceMetrics o = ss.WalkForwardPerformance;
                    // Values are positional: Fitness, then the 17 values in the exact order of
                    // StabilityScoresDataColumns, then Inputs. Adding or moving a column means
                    // changing this list, the array and GetStabilityScoreField together.
                    table.Rows.Add(
                        ss.FitnessesString,
                        ss.ScoreAnchored,
                        ss.ScoreRolling,
                        ss.ISOOSRatio,
                        ss.EquityMatchDegree,
                        i.NetProfit, i.MaxDrawdown, i.TradesCount, i.AvgTrade, i.ProfitFactor, i.Pearson,
                        o.NetProfit, o.MaxDrawdown, o.TradesCount, o.AvgTrade, o.ProfitFactor, o.Pearson,
                        ss.FitnessOOSISRatio,
                        ss.BestSummary.Run.Inputs
                        );
                }
            }
            return table;
        }

        /// <summary>
        /// Lists only the fitness strings in the same descending anchored order as
        /// GetStabilityScoresTable, with no filtering and no input padding. Returns null for a null
        /// array.
        /// </summary>
        public static DataTable GetStabilityScoresFitnessesTable(StabilityScore[] StabilityScores)
        {
            if (StabilityScores == null)
                return null;
            var table = new DataTable("Stability Scores");
            table.Columns.Add("Fitness", typeof(string));
            foreach (var ss in
                StabilityScores.OrderByDescending(s => s.ScoreAnchored))
                table.Rows.Add(ss.FitnessesString);
            return table;
        }

        /// <summary>
        /// Right-aligns each space-separated input value to the widest value at the same position
        /// across all scores, then writes the joined text back to each Run.Inputs. Example: "5 10"
        /// and "12 3" give widths 2 and 2, producing " 5 10" and "12  3".
        /// </summary>
        private static void ReformatStabilityScoresInputs(StabilityScore[] stabilityScores)
        {
            // An empty array returns here, because reading inputs[0] below needs at least one
            // entry.
            if (stabilityScores.Length == 0)
                return;
            string[][] inputs = new string[stabilityScores.Length][];
            for (int i = 0; i < stabilityScores.Length; i++)
                inputs[i] = stabilityScores[i].BestSummary.Run.Inputs.Split(" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            // The number of positions comes from the first score, so every other score must have
            // at least that many values; otherwise the width lookup below indexes past the end.
            int paramsCount = inputs[0].Length;
            int[] maxParamLengths = new int[paramsCount];
            for (int i = 0; i < maxParamLengths.Length; i++)
                maxParamLengths[i] = inputs.Select(ii => ii[i].Length).Max();
            for (int i = 0; i < stabilityScores.Length; i++)
            {
                for (int p = 0; p < paramsCount; p++)
                    inputs[i][p] = inputs[i][p].PadLeft(maxParamLengths[p], ' ');
                stabilityScores[i].BestSummary.Run.Inputs = String.Join(" ", inputs[i]);
            }
        }

        /// <summary>
        /// Summarizes a cluster of settings runs. One row says the whole cluster passed, or else a
        /// grid shows every failing run. The grid has one column per distinct Param1 value and
        /// lists the failing Param2 runs under it. Returns null for a null list.
        /// </summary>
        public static DataTable GetTestResultsSummaryTable(List<KeyValuePair<Settings, TestResults>> settingsTestResultsList)
        {
            if (settingsTestResultsList == null)
                return null;
            DataTable table = new DataTable("Test Results Summary");
            table.Columns.Add("summary", typeof(string));
            // All on an empty list returns true, so an empty list also reports PASS.
            if (settingsTestResultsList.All(kv => kv.Value.Passed))
                table.Rows.Add("Entire Cluster Result is PASS");
            else
            {
                // Groups only the failing runs by Param1, in ascending key order. The query is
                // deferred and is re-evaluated each time it is enumerated below.
                var fails =
                    from kv in settingsTestResultsList
                    where !kv.Value.Passed
                    group kv by kv.Key.Param1 into v
                    orderby v.Key
                    select v;
                // The largest group size sets the number of grid rows. For example, groups of 3
                // and 1 failures give 3 rows, and the smaller group's cells are null in rows 2 and
                // 3.
                int maxParam2Count = fails.Max(g => g.Count());
                foreach (var grp in fails)
                    table.Columns.Add(grp.First().Key.GetParam1Text());
                var rows = new List<string>();
                // The first row's label cell carries the caption; later rows leave it null.
                rows.Add("Entire Cluster Result fail due to");
                foreach (var grp in fails)
                {
                    var kv = grp.First();
                    Settings s = kv.Key;
                    var failedCriteria = kv.Value.Results.Where(r => !r.Value).ToArray();
                    // Each cell shows the run's Param2 text followed by one " - <criterion> fail"
                    // line per failed criterion, joined with CRLF, e.g. "X\r\n - A fail\r\n - B
                    // fail".
                    var strResults = String.Join("\r\n - ", failedCriteria.Select(r => $"{r.Key.Name} fail").ToArray());
                    rows.Add(s.GetParam2Text() + "\r\n - " + strResults);
                }
                table.Rows.Add(rows.ToArray());
                // Starts at 1 because index 0 of each group already filled the first row.
                for (int i = 1; i < maxParam2Count; i++)
                {
                    rows = new List<string>();
                    rows.Add(null);
                    foreach (var grp in fails)
                        if (grp.Count() > i)
                        {
                            var kv = grp.ElementAt(i);
                            Settings s = kv.Key;
                            var failedCriteria = kv.Value.Results.Where(r => !r.Value).ToArray();
                            var strResults = String.Join("\r\n - ", failedCriteria.Select(r => $"{r.Key.Name} fail").ToArray());
                            rows.Add(s.GetParam2Text() + "\r\n - " + strResults);
                        }
                        else
                            rows.Add(null);
                    table.Rows.Add(rows.ToArray());
                }
            }
            return table;
        }

        /// <summary>
        /// Defines the per-period layout: a string Period column, five IS metrics, the same five
        /// OOS metrics, and a trailing bool Stats flag. GetPeriodicalTable treats the first and
        /// last columns as label and flag and computes statistics only on the columns between them.
        /// </summary>
        public static DataTable GetEmptyPeriodicalTable()
        {
            return new DataTable("Periodical")
            {
                Columns =
                {
                    "Period",
                    { "Net Profit (IS)", typeof(float) },
                    { "# Trades (IS)", typeof(int) },
                    { "% Profitable (IS)", typeof(float) },
                    { "Avg Trade (IS)", typeof(float) },
                    { "PFact (IS)", typeof(float) },
                    { "Net Profit (OOS)", typeof(float) },
                    { "# Trades (OOS)", typeof(int) },
                    { "% Profitable (OOS)", typeof(float) },
                    { "Avg Trade (OOS)", typeof(float) },
                    { "PFact (OOS)", typeof(float) },
                    { "Stats", typeof(bool) }
                }
            };
        }

        /// <summary>
        /// Appends one period row in the column order of GetEmptyPeriodicalTable, unless neither
        /// sample has trades. Both metrics objects must be non-null, because their trade counts are
        /// read first.
        /// </summary>
        public static void AddPeriodicalRow(DataTable table, string period, PerformanceMetrics i, PerformanceMetrics o, bool stats)
        {
            // A period is skipped only when both samples are empty; a period with trades on only
            // one side is still added.
            if (i.TradesCount == 0 && o.TradesCount == 0)
                return;
            // stats goes into the Stats column, which decides whether GetPeriodicalTable counts
            // this row.
            table.Rows.Add(
                period,
                i.NetProfit, i.TradesCount, i.PercentProfitable, i.AvgTrade, i.ProfitFactor,
                o.NetProfit, o.TradesCount, o.PercentProfitable, o.AvgTrade, o.ProfitFactor,
                stats);
        }

        /// <summary>
        /// Returns a copy of the period table with three rows appended: "Bad Min", "Bad Max" and
        /// "Bad Avg". For each metric column, these summarize the Stats-flagged values that
        /// TradeHelper.IsBadPeriod selects. Returns null for a null or empty table, and the input
        /// table is not modified.
        /// </summary>
        public static DataTable GetPeriodicalTable(DataTable periodsTable, float badPeriods)
        {
            if (periodsTable == null || periodsTable.Rows.Count == 0)
                return null;
            DataTable table = periodsTable.Copy();
            // The last row of the table supplies the reference value passed as dAvg for each
            // column.
            DataRow avgRow = table.Rows[table.Rows.Count - 1];
            // Rows are cast to bool directly, so every row's Stats cell must hold a bool and not
            // DBNull.
            var statsRows = table.AsEnumerable().Where(r => (bool)r["Stats"]).ToArray();
            int colsCount = table.Columns.Count;
            float[][] statColumns = new float[colsCount][];

            // Skips column 0 (Period) and the last column (Stats); those statColumns entries stay
            // null and are never read.
            for (int c = 1; c < colsCount - 1; c++)
                statColumns[c] =
                    (from r in statsRows
                        let d = Convert.ToSingle(r[c], DataManager.NumbersFormat)
                        let dAvg = Convert.ToSingle(avgRow[c], DataManager.NumbersFormat)
                        where TradeHelper.IsBadPeriod(d, dAvg, badPeriods, c)
                        select d).ToArray();

            object[] MinRow = new object[colsCount];
            object[] MaxRow = new object[colsCount];
            object[] AvgRow = new object[colsCount];

            MinRow[0] = "Bad Min";
            MaxRow[0] = "Bad Max";
            AvgRow[0] = "Bad Avg";

            // The summary rows get Stats set to false, so they are not themselves flagged for
            // statistics.
            MinRow[colsCount - 1] = false;
            MaxRow[colsCount - 1] = false;
            AvgRow[colsCount - 1] = false;

            for (int c = 1; c < colsCount - 1; c++)
            {
                var values = statColumns[c];
                // A column with no selected values gets null cells, which the table stores as
                // DBNull rather than a misleading 0.
                if (values.Length != 0)
                {
                    MinRow[c] = values.Min();
                    MaxRow[c] = values.Max();
                    // Average over float values returns a float, which fits the float metric
                    // columns; integer columns convert the value when the row is added.
                    AvgRow[c] = values.Average();
                }
                else
                {
                    MinRow[c] = null;
                    MaxRow[c] = null;
                    AvgRow[c] = null;
                }
            }

            table.Rows.Add(MinRow);
            table.Rows.Add(MaxRow);
            table.Rows.Add(AvgRow);
            return table;
        }

        /// <summary>
        /// Builds one row per trade with 1-based numbering. A Drawdown column after Net Profit is
        /// included only for the TradeStation format, and the row values follow the matching column
        /// set. Returns null for a null list.
        /// </summary>
        public static DataTable GetTrades(List<Trade> trades, DataFormat dataFormat)
        {
            if (trades == null)
                return null;
            var table = new DataTable("Trades");
            table.Columns.Add("#", typeof(int));
            table.Columns.Add("Entry Time", typeof(DateTime));
            table.Columns.Add("Exit Time", typeof(DateTime));
            table.Columns.Add("Contracts", typeof(int));
            table.Columns.Add("Position");
            table.Columns.Add("Net Profit", typeof(float));
            // The column set and the row branch below must test the same condition, or the row
            // values would land in the wrong columns.
            if (dataFormat == DataFormat.TradeStation)
                table.Columns.Add("Drawdown", typeof(float));
            table.Columns.Add("Bars in Market", typeof(int));
            for (int i = 0; i < trades.Count; i++)
            {
                Trade t = trades[i];
                if (dataFormat == DataFormat.TradeStation)
                    table.Rows.Add(
                        i + 1,
                        t.EntryDateTime,
                        t.ExitDateTime,
                        t.Contracts,
                        t.Position.ToString(),
                        t.NetProfit,
                        t.MaxDrawdown,
                        t.BarsInMarket
                    );
                else
                    table.Rows.Add(
                        i + 1,
                        t.EntryDateTime,
                        t.ExitDateTime,
                        t.Contracts,
                        t.Position.ToString(),
                        t.NetProfit,
                        t.BarsInMarket
                    );
            }

            return table;
        }

    }
}
