/*
 * Holds the outcome of a walk-forward optimization (per-step summaries, the best optimization run
 * with its walk-forward run, settings, prices and result tables) and derives metrics and text
 * reports from it. Every derived metric is computed afresh on each property read, with no caching,
 * so BestOptimizationRun, WalkForwardRun, Summaries, BestSummary and Settings must be set before
 * any metric or report is used. Report methods turn the same data into fixed-text tables, either
 * written to a file in a given folder or returned as a string. Test-result methods score each
 * enabled criterion against this object, and the periodic-statistics methods rebuild Min/Max/Avg
 * rows in the yearly and monthly tables.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;

namespace DataIO
{
    public class Result
    {
        /// <summary>
        /// Total in-sample net profit over total in-sample days, scaled to a year: summaries
        /// earning 1000 and 500 over 180 and 185 days give 1500 / 365 * 365 = 1500. This is float
        /// division, so a zero day total yields infinity or NaN instead of throwing.
        /// </summary>
        public float AnnualizedPnlIs => Summaries.Sum(s => s.InSamplePerformance.NetProfit) / Summaries.Sum(s => s.InSamplePerformance.DaysCount) * 365;
        public float AnnualizedPnlOos => Summaries.Sum(s => s.OutOfSamplePerformance.NetProfit) / Summaries.Sum(s => s.OutOfSamplePerformance.DaysCount) * 365;
        /// <summary>
        /// Ratio of annualized out-of-sample to in-sample P/L: 1500 against 3000 gives 0.5, which
        /// the OOS report prints as 50.00%.
        /// </summary>
        public float WalkForwardEfficiency => AnnualizedPnlOos / AnnualizedPnlIs;

        /// <summary>
        /// Same ratio as above, but taken from the single best run pair over the MinDate..MaxDate
        /// window, not from the step summaries.
        /// </summary>
        public float WalkForwardEfficiencyBestRun => WalkForwardPerformance.NetProfit / OptimizationPerformance.NetProfit;
        public int CurrentStabilityScoresRolling { get; set; }
        public int CurrentStabilityScoresAnchored { get; set; }

        public Parameter[] Parameters { get; set; }
        public Run BestOptimizationRun { get; set; }
        public Run WalkForwardRun { get; set; }
        public Run[] BestOptimizationRuns { get; set; }
        public Run[] WalkForwardRunArray { get; set; }
        /// <summary>
        /// The window bounds come from the best optimization run's first trade entry and last trade
        /// exit, so its trades must be non-empty; indexing or Last() throws on an empty list.
        /// </summary>
        public DateTime MinDate => BestOptimizationRun.Trades[0].EntryDateTime;
        public DateTime MaxDate => BestOptimizationRun.Trades.Last().ExitDateTime;
        /// <summary>
        /// Both runs are measured over the window taken from the best optimization run's trades, so
        /// walk-forward trades outside it are outside both figures.
        /// </summary>
        public PerformanceMetrics OptimizationPerformance => BestOptimizationRun.GetPerofmance(MinDate, MaxDate);
        public PerformanceMetrics WalkForwardPerformance => WalkForwardRun.GetPerofmance(MinDate, MaxDate);
        public RunBars[] RunsBars { get; internal set; }
        public Summary[] Summaries { get; internal set; }
        public Summary BestSummary { get; set; }

        /// <summary>
        /// The two ints are added and divided as integers before the float conversion, so scores 3
        /// and 4 give 3.
        /// </summary>
        public float AverageStabilityScores => (CurrentStabilityScoresAnchored + CurrentStabilityScoresRolling) / 2;
        public int PearsonOosIsPercent { get; set; }
        public float OptimzationCommisionSlippage { get; set; }
        /// <summary>
        /// Doubles the per-side cost into a round trip: 5 becomes 10.
        /// </summary>
        public float RoundtripCommissionAndSlippagOptimization => 2 * OptimzationCommisionSlippage;
        public float ISOOSRatio
        {
            get
            {
                // Each access to these properties reruns GetPerofmance, so both are read once into
                // locals.
                PerformanceMetrics optimization = OptimizationPerformance;
                PerformanceMetrics walkForward = WalkForwardPerformance;
                // Net profit times cost-adjusted average trade, optimization over walk-forward:
                // 10000 * (100 - 10) / 5000 / (60 - 10) = 3.6.
                return optimization.NetProfit * (optimization.AvgTrade - RoundtripCommissionAndSlippagOptimization) /
                    walkForward.NetProfit / (walkForward.AvgTrade - RoundtripCommissionAndSlippagOptimization);
            }
        }
        /// <summary>
        /// Builds a date-to-net-profit series for each run's trades, net of the round-trip cost,
        /// and hands both series with the Pearson percent to Utils.CalcEquityMatchDegree.
        /// </summary>
        public float EquityMatchDegree =>
            (float)Utils.CalcEquityMatchDegree(TradeHelper.GetTradesDatesNetProfit(BestOptimizationRun.Trades, RoundtripCommissionAndSlippagOptimization),
                TradeHelper.GetTradesDatesNetProfit(WalkForwardRun.Trades, RoundtripCommissionAndSlippagOptimization), PearsonOosIsPercent);
        /// <summary>
        /// Enumerable.Average throws on an empty sequence, so Summaries needs at least one entry.
        /// </summary>
        public float CustomFitnessFunction => Summaries.Average(s => s.CustomFitnessFunction);
        /// <summary>
        /// Last segment of DataFolderPath; used as the name in report headers and passed to the
        /// Settings file-name builders.
        /// </summary>
        public string System => Path.GetFileName(DataFolderPath);
        public string DataFolderPath { get; set; }
        public string OutputFolder { get; set; }
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        public Settings Settings { get; set; }
        public Dictionary<DateTime, PriceBar> Prices { get; set; }

        public List<DateTime> TradeDateRanges { get; set; }
        public List<float> TradeNumberRanges { get; set; }
        public DataTable InSampleSummary { get; set; }
        public DataTable OutOfSampleSummary { get; set; }
        public double[] GetTradesClosingPrices(IEnumerable<Trade> trades) => TradeHelper.GetTradesClosingPrices(Prices, trades);
        public DataTable MonthlyPerformance { get; set; }
        public DataTable YearlyPerformance { get; set; }
        /// <summary>
        /// Both trade tables are rebuilt from the run's trades on every read.
        /// </summary>
        public DataTable InSampleTrades => TableHelper.GetTrades(BestOptimizationRun.Trades, DataFormat.TradeStation);
        public DataTable OutOfSampleTrades => TableHelper.GetTrades(WalkForwardRun.Trades, DataFormat.TradeStation);
        public DataTable GetInputRangesTable() => TableHelper.GetInputRangesTable(Parameters);
        /// <summary>
        /// Writes one in-sample row per summary, then the best summary's in-sample row, then its
        /// inputs as the recommendation for the next span, whose length is the best summary's
        /// out-of-sample day count. WriteAllText replaces any existing file.
        /// </summary>
        public void WriteWFReportFileIs(string folderPath)
        {
            string path = Path.Combine(folderPath, Settings.GetWFReportFileNameIs(System));
            string walkForwardType = Settings.Anchored ? "Anchored" : "Rolling";
            string isOosText = Settings.GetIsOosText();
            // Dates use the current culture's short format.
            string dateRange = !Settings.HasDateFilter ? "All trades" : From.ToShortDateString() + "-" + To.ToShortDateString();

            var sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine(System + "   " + walkForwardType + " Walk-Forward Optimization (" + isOosText + "): " + dateRange);
            sb.AppendLine();
            sb.AppendLine(
                "Run  Period                  Days  Bars     NetProfit   MaxDD  MaxDD%  #Trades  %Prof  Avg W/L     AvgTrd    StdDev    Median   PFact  Parameters");
            for (int i = 0; i < Summaries.Length; i++)  // In the IS walk-forward report (before selecting out of sample runs), maintain order of summaries to match run numbering
            {
                var s = Summaries[i];
                PerformanceMetrics p = s.InSamplePerformance;
                // P01 multiplies by 100 and keeps one decimal, so a drawdown ratio of 0.125 prints
                // as 12.5%. Fields are joined by fixed spaces only, so alignment under the header
                // depends on value widths.
                sb.AppendLine(string.Format("{0} {1}  {2:F0}   {3}  {4}  {5} {6:P01} {7}  {8:P01}  {9}  {10}  {11}  {12}  {13}  {14}",
                    i + 1, p.Period, p.DaysCount, p.BarsCount, p.NetProfit, p.MaxDrawdown, p.MaxDrawdownRatio,
                    p.TradesCount, p.PercentProfitable, p.RatioAvgWinAvgLoss, p.AvgTrade, p.TradeStdev, p.MedianTrade, p.ProfitFactor, s.Run.Inputs));
            }

            sb.AppendLine("Current run");
            PerformanceMetrics pref = BestSummary.InSamplePerformance;
            sb.AppendLine(string.Format("   {0}  {1:F0}   {2}   {3}  {4}  {5:P01}  {6}  {7:P01}  {8}  {9}  {10}  {11}  {12}",
                    pref.Period, pref.DaysCount, pref.BarsCount, pref.NetProfit, pref.MaxDrawdown, pref.MaxDrawdownRatio,
                    pref.TradesCount, pref.PercentProfitable, pref.RatioAvgWinAvgLoss, pref.AvgTrade, pref.TradeStdev, pref.MedianTrade, pref.ProfitFactor));
            float days = BestSummary.OutOfSamplePerformance.DaysCount;
            sb.AppendLine(string.Format("Recommended parameters for next {0:F0} days:", days));
            sb.AppendLine(BestSummary.Run.Inputs);
            File.WriteAllText(path, sb.ToString());
        }
		
		
        /// <summary>
        /// Same header as the in-sample report, but rows come from each summary's out-of-sample
        /// metrics, and the report ends with annualized OOS P/L and walk-forward efficiency instead
        /// of a current-run block.
        /// </summary>
        public void WriteWFReportFileOos(string folderPath)
        {
            string path = Path.Combine(folderPath, Settings.GetWFReportFileNameOos(System));
            string walkForwardType = Settings.Anchored ? "Anchored" : "Rolling";
            string isOosText = Settings.GetIsOosText();
            string dateRange = !Settings.HasDateFilter ? "All trades" : From.ToShortDateString() + "-" + To.ToShortDateString();

            var sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine(System + "   " + walkForwardType + " Walk-Forward Optimization (" + isOosText + "): " + dateRange);
            sb.AppendLine();
            sb.AppendLine(
                "Run  Period                  Days  Bars     NetProfit   MaxDD  MaxDD%  #Trades  %Prof  Avg W/L     AvgTrd    StdDev    Median   PFact  Parameters");
            for (int i = 0; i < Summaries.Length; i++)
            {
                var s = Summaries[i];
                PerformanceMetrics p = s.OutOfSamplePerformance;
                sb.AppendLine(string.Format("{0} {1}  {2:F0}   {3}  {4}  {5}  {6:P01}  {7}  {8:P01}  {9}  {10}  {11}  {12}  {13}  {14}",
					  i + 1, p.Period, p.DaysCount, p.BarsCount, p.NetProfit, p.MaxDrawdown, p.MaxDrawdownRatio, p.TradesCount,
                    p.PercentProfitable, p.RatioAvgWinAvgLoss, p.AvgTrade, p.TradeStdev, p.MedianTrade, p.ProfitFactor, s.Run.Inputs));
            }
            sb.AppendLine();
            sb.AppendLine(string.Format("                  Annualized P/L    {0}", AnnualizedPnlOos));
            sb.AppendLine(string.Format("                  Walk-Forward Efficiency   {0:P2}", WalkForwardEfficiency));
            File.WriteAllText(path, sb.ToString());
        }
        /// <summary>
        /// Returns the in-sample report as a string instead of writing it; unlike the file version,
        /// its rows leave out the drawdown ratio.
        /// </summary>
        public string WalkForwardSummaryToString()
        {
            string walkForwardType = Settings.Anchored ? "Anchored" : "Rolling";
            string isOosText = Settings.GetIsOosText();
            string dateRange = !Settings.HasDateFilter ? "All trades" : From.ToShortDateString() + "-" + To.ToShortDateString();

            var sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine(System + "   " + walkForwardType + " Walk-Forward Optimization (" + isOosText + "): " + dateRange);
            sb.AppendLine();
            sb.AppendLine(
                "Run  Period                  Days  Bars     NetProfit   MaxDD  MaxDD%  #Trades  %Prof  Avg W/L     AvgTrd    StdDev    Median   PFact  Parameters");
            for (int i = 0; i < Summaries.Length; i++)
            {
                var s = Summaries[i];
                PerformanceMetrics p  = s.InSamplePerformance;
                sb.AppendLine(string.Format("{0} {1}  {2:F0}   {3}   {4}  {5}  {6}  {7:P01}  {8}  {9}  {10}  {11}  {12}  {13}",
                    i + 1, p.Period, p.DaysCount, p.BarsCount, p.NetProfit, p.MaxDrawdown, p.TradesCount,
                    p.PercentProfitable, p.RatioAvgWinAvgLoss, p.AvgTrade, p.TradeStdev, p.MedianTrade, p.ProfitFactor, s.Run.Inputs));
            }

            sb.AppendLine("Current run");
            PerformanceMetrics pref = BestSummary.InSamplePerformance;
            sb.AppendLine(string.Format("   {0}  {1:F0}   {2}   {3}  {4}  {5}  {6:P01}  {7}  {8}  {9}  {10}  {11}",
                pref.Period, pref.DaysCount, pref.BarsCount, pref.NetProfit, pref.MaxDrawdown, pref.TradesCount,
                pref.PercentProfitable, pref.RatioAvgWinAvgLoss, pref.AvgTrade, pref.TradeStdev, pref.MedianTrade, pref.ProfitFactor));
            float days = BestSummary.OutOfSamplePerformance.DaysCount;
            sb.AppendLine(string.Format("Recommended parameters for next {0:F0} days:", days));
            sb.AppendLine(BestSummary.Run.Inputs);

            return sb.ToString();
        }
        /// <summary>
        /// Scores each enabled criterion against this result, lists it as Pass or Fail, and lets
        /// TestResults decide the overall verdict from the collected outcomes.
        /// </summary>
        public void WriteTestResultsFile(string folderPath)
        {
            string path = Path.Combine(folderPath, Settings.GetWFTestResultsFileName(System));
            string dateRange = !Settings.HasDateFilter ? "All trades" : From.ToShortDateString() + "-" + To.ToShortDateString();

            var sb = new StringBuilder();
            sb.AppendLine("Walk-Forward Analysis Results:  " + dateRange + "   " + System);
            sb.AppendLine("   Test Criteria            Result   Comment");

            ITestCriteria[] criterias = TestCriteriaSettings.Default.Criterias;
            var results = new Dictionary<ITestCriteria, bool>();
            // Numbering counts only enabled criteria, so disabled ones leave no gaps.
            int n = 0;
            foreach (ITestCriteria criteria in criterias)
            {
                if (criteria.Enabled)
                {
                    n++;
                    // A criterion passes unless IsFailed reports failure for this result.
                    bool pass = !criteria.IsFailed(this);
                    // Dictionary.Add throws if the same criterion object appears twice in the
                    // list.
                    results.Add(criteria, pass);
                    string resultStr = pass ? "Pass" : "Fail";
                    sb.AppendLine(string.Format("{0}  {1}  {2}    {3}", n, criteria.Name, resultStr, criteria.Description));
                }
            }

            var tr = new TestResults
            {
                WalkForwardResult = this,
                Results = results
            };
            string overallResult = tr.Passed ? "PASS" : "FAIL";

            sb.AppendLine("OVERALL RESULT           "+ overallResult);
            sb.AppendLine();
            File.WriteAllText(path, sb.ToString());
        }
        /// <summary>
        /// Same scoring as the file version, but padded into columns: number to 3, name to 30,
        /// result to 10. PadRight never truncates, so a longer name pushes the later columns right.
        /// </summary>
        public string TestResultsFileToString()
        {
            string dateRange = !Settings.HasDateFilter ? "All trades" : From.ToShortDateString() + "-" + To.ToShortDateString();

            var sb = new StringBuilder();
            sb.AppendLine("Walk-Forward Analysis Results:  " + dateRange + "   " + System);
            sb.AppendLine();
            sb.Append("   Test Criteria".PadRight(33));
            sb.Append("Result".PadRight(10));
            sb.Append("Comment");
            sb.AppendLine();
            sb.AppendLine();

            ITestCriteria[] criterias = TestCriteriaSettings.Default.Criterias;
            var results = new Dictionary<ITestCriteria, bool>();
            int n = 0;
            foreach (ITestCriteria criteria in criterias)
            {
                if (criteria.Enabled)
                {
                    n++;
                    bool pass = !criteria.IsFailed(this);
                    results.Add(criteria, pass);
                    string resultStr = pass ? "Pass" : "Fail";
                    sb.AppendLine(n.ToString().PadRight(3)
                         + "  " + criteria.Name.PadRight(30)
                         + resultStr.PadRight(10)
                         + criteria.Description);
                }
            }

            var tr = new TestResults
            {
                WalkForwardResult = this,
                Results = results
            };
            string overallResult = tr.Passed ? "PASS" : "FAIL";

            sb.AppendLine();
            sb.Append("   OVERALL RESULT".PadRight(33));
            sb.Append(overallResult);
            sb.AppendLine();

            return sb.ToString();
        }
        /// <summary>
        /// Returns the in-sample table without the bar count and drawdown ratio, followed by the
        /// current run and the recommended inputs.
        /// </summary>
        public string OptimizationSummaryToString()
        {
            string walkForwardType = Settings.Anchored ? "Anchored" : "Rolling";
            string isOosText = Settings.GetIsOosText();
            string dateRange = !Settings.HasDateFilter ? "All trades" : From.ToShortDateString() + "-" + To.ToShortDateString();

            var sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine(System + "   " + walkForwardType + " Walk-Forward Optimization (" + isOosText + "): " + dateRange);
            sb.AppendLine();
            sb.AppendLine(
                "Run  Period                  Days  Bars     NetProfit   MaxDD  MaxDD%  #Trades  %Prof  Avg W/L     AvgTrd    StdDev    Median   PFact  Parameters");
            for (int i = 0; i < Summaries.Length; i++)
            {
                var s = Summaries[i];
                PerformanceMetrics p = s.InSamplePerformance;
                sb.AppendLine(string.Format("{0} {1}  {2:F0}   {3}  {4}  {5}  {6:P01}  {7}  {8}  {9}  {10}  {11}  {12}",
                    i + 1, p.Period, p.DaysCount, p.NetProfit, p.MaxDrawdown, p.TradesCount, p.PercentProfitable,
                    p.RatioAvgWinAvgLoss, p.AvgTrade, p.TradeStdev, p.MedianTrade, p.ProfitFactor, s.Run.Inputs));
            }

            sb.AppendLine("Current run");
            PerformanceMetrics pref = BestSummary.InSamplePerformance;
            sb.AppendLine(string.Format("   {0}  {1:F0}   {2}  {3}  {4}  {5:P01}  {6}  {7}  {8}  {9}  {10}",
                pref.Period, pref.DaysCount, pref.NetProfit, pref.MaxDrawdown, pref.TradesCount, pref.PercentProfitable,
                pref.RatioAvgWinAvgLoss, pref.AvgTrade, pref.TradeStdev, pref.MedianTrade, pref.ProfitFactor));
            float days = BestSummary.OutOfSamplePerformance.DaysCount;
            sb.AppendLine(string.Format("Recommended parameters for next {0:F0} days:", days));
            sb.AppendLine(BestSummary.Run.Inputs);

            return sb.ToString();
        }
        /// <summary>
        /// Recomputes the summary rows of the yearly table first, then the monthly one.
        /// </summary>
        public void BuildPeriodicalStatisticsRow()
        {
            BuildPeriodicalStatisticsRows(YearlyPerformance);
            BuildPeriodicalStatisticsRows(MonthlyPerformance);
        }
        /// <summary>
        /// Expects column 0 to hold the period label, the last column the "Stats" flag, and every
        /// column between them a numeric metric. Null or empty tables are skipped.
        /// </summary>
        private void BuildPeriodicalStatisticsRows(DataTable table)
        {
            if (table == null || table.Rows.Count == 0)
                return;
            
            // Clears old Min/Max/Avg rows and sets the edge-period flags first, so the selection
            // below sees only real periods.
            ResetPeriodicalStatisticsRows(table);

            DataRow[] rows = table.AsEnumerable().Where(r => (bool)r["Stats"]).ToArray();
            int c = table.Columns.Count;
            float[][] metrics = new float[c][];
            for (int i = 1; i < c - 1; ++i)
                metrics[i] = rows.Select(r => new {r, d = Convert.ToSingle(r[i], DataManager.NumbersFormat)}).Where(a => !float.IsPositiveInfinity(a.d)).Select(a => a.d).ToArray();

            object[] minRow = new object[c], maxRow = new object[c], avgRow = new object[c];
            minRow[0] = "Min";
            maxRow[0] = "Max";
            avgRow[0] = "Avg";

            // New summary rows get Stats false, so a later rebuild never counts them as periods.
            minRow[c - 1] = maxRow[c - 1] = avgRow[c - 1] = false;
            for (int i = 1; i < c - 1; ++i)
            {
                float[] row = metrics[i];
                // A column with no usable values gets null in all three summary rows instead of
                // throwing on Min of an empty array.
                if (row.Length > 0)
                {
                    minRow[i] = row.Min();
                    maxRow[i] = row.Max();
                    avgRow[i] = row.Average();
                }
                else
                {
                    minRow[i] = null;
                    maxRow[i] = null;
                    avgRow[i] = null;
                }
            }
            table.Rows.Add(minRow);
            table.Rows.Add(maxRow);
            table.Rows.Add(avgRow);
        }
        /// <summary>
        /// Removes earlier Min/Max/Avg rows and decides whether the edge periods count toward the
        /// statistics.
        /// </summary>
        private void ResetPeriodicalStatisticsRows(DataTable table)
        {
            // Walking from the end keeps the remaining indexes valid when a deleted row leaves the
            // collection.
            for (int i = table.Rows.Count - 1; i >= 0; --i)
            {
                DataRow row = table.Rows[i];
                string period = (string)row["Period"];
                if (period == "Min" || period == "Max" || period == "Avg")
                {
                    row.Delete();
                }
            }

            // The first edge row is the second row, or row 0 when only one row remains: five rows
            // give edges 1 and 4, one row gives 0 and 0.
            int firstIndex = Math.Min(table.Rows.Count - 1, 1);
            int lastIndex = table.Rows.Count - 1;
            if (Settings.ExcludePartialPeriods)
            {
                float minNumTradesIS = float.MaxValue;
                float minNumTradesOOS = float.MaxValue;
                // Finds the smallest IS and OOS trade counts among rows firstIndex..lastIndex.
                for (int i = firstIndex; i <= lastIndex; ++i)
                {
                    minNumTradesIS = Math.Min(minNumTradesIS, (int)table.Rows[i]["# Trades (IS)"]);
                    minNumTradesOOS = Math.Min(minNumTradesOOS, (int)table.Rows[i]["# Trades (OOS)"]);
                }
                // An edge row is excluded when either of its counts equals that minimum. With IS
                // counts 10, 12, 12, 4, the last row (4) is excluded and the first (10) is kept
                // unless its OOS count is the minimum.
                if ((int)table.Rows[firstIndex]["# Trades (IS)"] == minNumTradesIS
                    || (int)table.Rows[firstIndex]["# Trades (OOS)"] == minNumTradesOOS)
                {
                    table.Rows[firstIndex]["Stats"] = false;
                }
                if ((int)table.Rows[lastIndex]["# Trades (IS)"] == minNumTradesIS
                    || (int)table.Rows[lastIndex]["# Trades (OOS)"] == minNumTradesOOS)
                {
                    table.Rows[lastIndex]["Stats"] = false;
                }
            }
            else
            {
                // With exclusion off, both edge rows are counted again, undoing an exclusion from
                // an earlier call.
                table.Rows[firstIndex]["Stats"] = true;
                table.Rows[lastIndex]["Stats"] = true;
            }
        }
    }
}
