/*
 * Runs a walk-forward cluster analysis over a set of optimization runs, once for each walk-forward
 * setting that the cluster settings produce. For each setting it lays out in-sample and
 * out-of-sample windows over bar numbers or calendar days. It picks the best run in each window's
 * in-sample span and joins those runs' out-of-sample trades into one composite run. It also picks
 * the best run over the whole period. The steps must run in this order: BuildRunsBars,
 * BuildSummary, BuildBestRuns, BuildBestSummary. They pass data through each run's
 * AdHocPerformance and AdHocFitness, the instance BarsNumberDate map and the static progress
 * counters, all of which each step overwrites.
 */
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.Statistics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DataIO
{
    /// <summary>
    /// Holds the window builders, the per-window selection and the progress reporting.
    /// BarsNumberDate and CpuCores are per instance. The progress and timing fields are static, so
    /// every instance shares them.
    /// </summary>
    public class ClusterAnalysis
    {
        /// <summary>
        /// Returns how many walk-forward windows BuildSummary should iterate. Null input, or input
        /// whose runs all lack trades, gives 0. The Days and Bars cases recompute the span the same
        /// way their layout builders do. The Runs* cases return the configured count.
        /// </summary>
        private int GetWalkForwardRuns(Run[] runs, Dictionary<DateTime, PriceBar> prices, Settings settings)
        {
            // Runs with no trades are left out, as in BuildRunsBars.
            runs = runs?.Where(r => r.Trades.Count > 0).ToArray();
            if (runs == null || runs.Length == 0)
                return 0;
            switch (settings.WalkForwardType)
            {
                case WalkForwardType.Days:
                    GetDaysCount(runs, prices, out DateTime _, out int days);
                    int isDays = settings.WalkForwardIsDays;
                    int oosDays = settings.WalkForwardOosDays;
                    // Must agree with BuildRunsBarsByDays, because BuildSummary indexes RunsBars
                    // up to this count, so both measure the same span.
                    return (days - isDays) / oosDays;
                case WalkForwardType.Bars:
                    GetBarsCount(runs, prices, settings.HasDateFilter, out int _, out int _, out int bars);
                    int isBars = settings.WalkForwardIsBars;
                    int oosBars = settings.WalkForwardOosBars;
                    // The same bar count as BuildRunsBarsByBars.
                    return (bars - isBars) / oosBars;
                // For every percentage-based layout, the window count is the configured run count,
                // which is also the length of the array those builders allocate.
                case WalkForwardType.RunsOos:
                case WalkForwardType.RunsOosBkwd:
                case WalkForwardType.RunsIs:
                case WalkForwardType.RunsIsBkwd:
                case WalkForwardType.RunsIsFullPeriod:
                case WalkForwardType.RunsIsFullPeriodBkwd:
                    return settings.WalkForwardRuns;
                // Any other walk-forward type gives no windows, so BuildSummary builds an empty
                // array.
                default:
                    return 0;
            }
        }
        /// <summary>
        /// Filters out runs without trades, then sends the rest to the layout builder chosen by the
        /// walk-forward type. It returns null when there are no runs or none have trades. It also
        /// rebuilds BarsNumberDate from the same filtered runs.
        /// </summary>
        private RunBars[] BuildRunsBars(Run[] Runs, Dictionary<DateTime, PriceBar> prices, Settings settings)
        {
            if (Runs == null || Runs.Length == 0)
                return null; // no runs
            // Every builder goes through GetFirstAndLastBar, which reads Trades[0] and the last
            // trade of each run. An empty trade list would throw there.
            Run[] runsWithTrades = Runs.Where(r => r.Trades.Count > 0).ToArray(); // for sure runs have at least 1 trade
            if (runsWithTrades.Length == 0)
                return null; // no runs
            // Stays null if the walk-forward type matches none of the cases below.
            RunBars[] runsBars = null;
            switch (settings.WalkForwardType)
            {
                case WalkForwardType.RunsOos:
                    runsBars = BuildRunsBarsForRunsOos(runsWithTrades, prices, settings.Anchored, settings.WalkForwardOosPercent, settings.WalkForwardRuns, settings.HasDateFilter);
                    break;
                case WalkForwardType.RunsOosBkwd:
                    runsBars = BuildRunsBarsForRunsOosBkwd(runsWithTrades, prices, settings.Anchored, settings.WalkForwardOosPercent, settings.WalkForwardRuns, settings.HasDateFilter);
                    break;
                case WalkForwardType.RunsIs:
                    runsBars = BuildRunsBarsForRunsIs(runsWithTrades, prices, settings.Anchored, settings.WalkForwardOosPercent, settings.WalkForwardRuns, settings.HasDateFilter);
                    break;
                case WalkForwardType.RunsIsBkwd:
                    runsBars = BuildRunsBarsForRunsIsBkwd(runsWithTrades, prices, settings.Anchored, settings.WalkForwardOosPercent, settings.WalkForwardRuns, settings.HasDateFilter);
                    break;
                case WalkForwardType.RunsIsFullPeriod:
                    runsBars = BuildRunsBarsForRunsIsFullPeriod(runsWithTrades, prices, settings.Anchored, settings.WalkForwardOosPercent, settings.WalkForwardRuns, settings.HasDateFilter);
                    break;
                case WalkForwardType.RunsIsFullPeriodBkwd:
                    runsBars = BuildRunsBarsForRunsIsFullPeriodBkwd(runsWithTrades, prices, settings.Anchored, settings.WalkForwardOosPercent, settings.WalkForwardRuns, settings.HasDateFilter);
                    break;
                case WalkForwardType.Days:
                    runsBars = BuildRunsBarsByDays(runsWithTrades, prices, settings.Anchored, settings.WalkForwardIsDays, settings.WalkForwardOosDays, settings.HasDateFilter);
                    break;
                case WalkForwardType.Bars:
                    runsBars = BuildRunsBarsByBars(runsWithTrades, prices, settings.Anchored, settings.WalkForwardIsBars, settings.WalkForwardOosBars, settings.HasDateFilter);
                    break;
            }
            // Runs after the layout and before the caller reaches BuildSummary, which passes
            // this.BarsNumberDate into every Summary. On the early null returns above, the map
            // keeps its value from the previous setting.
            BuildBarsNumberDate(runsWithTrades, prices, settings.UseTruePeriods);
            return runsBars;
        }
        /// <summary>
        /// Builds a map from bar number to timestamp, using the bar numbers that the trades record
        /// at their entry and exit times. When true periods are off, the shared dictionary is
        /// emptied in place instead.
        /// </summary>
        private void BuildBarsNumberDate(Run[] runs, Dictionary<DateTime, PriceBar> prices, bool useTruePeriods)
        {
            if (!useTruePeriods)
            {
                this.BarsNumberDate.Clear();
                return;
            }

            // A timestamp seen on several trades keeps the bar number of the first trade met, in
            // run order and then trade order.
            Dictionary<DateTime, long> dateBarsNumberLookup = new Dictionary<DateTime, long>();
            foreach (var run in runs)
                foreach (var trade in run.Trades)
                {
                    if(!dateBarsNumberLookup.ContainsKey(trade.EntryDateTime))
                        dateBarsNumberLookup.Add(trade.EntryDateTime, trade.BarsOnEntry);
                    if (!dateBarsNumberLookup.ContainsKey(trade.ExitDateTime))
                        dateBarsNumberLookup.Add(trade.ExitDateTime, trade.BarsOnExit);
                }

            long lastBarsNumber = 0;
            var barsNumberDate = new Dictionary<long, DateTime>();
            // Walks the price keys in the dictionary's enumeration order. The numbering is only
            // sequential if that order is chronological.
            var sortedDates = prices.Keys.ToArray();

            for (int i = 0; i < sortedDates.Length; i++)
            {
                var dateTime = sortedDates[i];
                // Example: keys t1 to t5, where the first match is t3 with bar 10. Then 10 maps to
                // t3 and the backfill adds 9 to t2 and 8 to t1. t4 has no match and gets 11. t5
                // matches bar 12 and gets 12.
                if (dateBarsNumberLookup.TryGetValue(dateTime, out long barsNumber))
                {
                    lastBarsNumber = barsNumber;
                    barsNumberDate.Add(lastBarsNumber, dateTime);
                    // The first matched timestamp may carry a bar number above 1. The numbers
                    // below it are filled backward from earlier price keys, stopping at bar 1 or
                    // at index 0.
                    if (barsNumberDate.Count == 1 && barsNumber > 1)
                    {
                        // ensure we fill full range from the beginning
                        long l = lastBarsNumber - 1;
                        for (int j = i - 1; j >= 0; j--)
                        {
                            barsNumberDate.Add(l--, sortedDates[j]);
                            if (l <= 0)
                                break;
                        }
                    }
                }
                else
                {
                    // Price keys before the first matched timestamp are skipped here, because
                    // lastBarsNumber is still 0. Only the backfill above can number them.
                    if (lastBarsNumber > 0)
                    {
                        lastBarsNumber++;
                        barsNumberDate.Add(lastBarsNumber, dateTime);
                    }
                }
            }
            // Swaps in a new dictionary rather than mutating the old one.
            this.BarsNumberDate = barsNumberDate;
        }

        /// <summary>
        /// Builds windows of fixed bar lengths. Each run steps forward by the out-of-sample length,
        /// so out-of-sample windows are consecutive and do not overlap.
        /// </summary>
        private RunBars[] BuildRunsBarsByBars(Run[] runs, Dictionary<DateTime, PriceBar> prices, bool anchored, int WalkForwardIsBars, int WalkForwardOosBars, bool HasDateFilter)
        {
            GetBarsCount(runs, prices, HasDateFilter, out int firstBar, out int lastBar, out int totalBarsCount);
            int barsPerRunIS = WalkForwardIsBars;
            int barsPerRunOOS = WalkForwardOosBars;
            // Integer division drops any partial trailing window. Example: 1000 bars, 300
            // in-sample and 100 out-of-sample give (1000 - 300) / 100 = 7 runs. A zero OOS length
            // throws; an in-sample length beyond the bars gives no runs.
            int nRuns = Math.Max(0, (totalBarsCount - barsPerRunIS) / barsPerRunOOS);

            RunBars[] runsBars = new RunBars[nRuns];
            for (int i = 0; i < nRuns; i++)
            {
                // Anchored runs all start their in-sample at firstBar and only the end moves.
                // Rolling runs slide the start too. Example: firstBar 1, 300 in-sample bars and
                // 100 out-of-sample bars. Run 6 has in-sample 601..900 rolling (1..900 anchored)
                // and out-of-sample 901..1000.
                int inSampleStart = anchored ? firstBar : firstBar + i * barsPerRunOOS;
                int inSampleEnd = firstBar + i * barsPerRunOOS + barsPerRunIS - 1;
                int outOfSampleStart = inSampleEnd + 1;
                int outOfSampleEnd = outOfSampleStart + barsPerRunOOS - 1;
                runsBars[i] = new RunBars(inSampleStart, inSampleEnd, outOfSampleStart, outOfSampleEnd);
            }
            return runsBars;
        }
        /// <summary>
        /// The same layout as BuildRunsBarsByBars, but in calendar days measured from the first day
        /// at midnight. Each end is the last second of its day.
        /// </summary>
        private RunBars[] BuildRunsBarsByDays(Run[] runs, Dictionary<DateTime, PriceBar> prices, bool anchored, int WalkForwardIsDays, int WalkForwardOosDays, bool HasDateFilter)
        {
            GetDaysCount(runs, prices, out DateTime firstDay, out int totalDaysCount);
            int daysPerRunIS = WalkForwardIsDays;
            int daysPerRunOOS = WalkForwardOosDays;
            // With a nonzero out-of-sample length, the count can't go below zero. An in-sample
            // span longer than the data gives an empty array.
            int nRuns = Math.Max(0, (totalDaysCount - daysPerRunIS) / daysPerRunOOS);

            RunBars[] runsBars = new RunBars[nRuns];
            for (int i = 0; i < nRuns; i++)
            {
                // Example: first day D, 30 in-sample days and 10 out-of-sample days. Run 0 has
                // in-sample from D to day D+29 at 23:59:59. Its out-of-sample starts at midnight
                // of D+30, because adding a day and taking .Date lands on the next midnight, and
                // ends at D+39 at 23:59:59.
                var inSampleStartDay = anchored ? firstDay : firstDay.AddDays(i * daysPerRunOOS);
                var inSampleEndDay = firstDay.AddDays(i * daysPerRunOOS + daysPerRunIS).AddSeconds(-1);
                var outOfSampleStartDay = inSampleEndDay.AddDays(1).Date;
                var outOfSampleEndDay = outOfSampleStartDay.AddDays(daysPerRunOOS).AddSeconds(-1);
                runsBars[i] = new RunBars(inSampleStartDay, inSampleEndDay, outOfSampleStartDay, outOfSampleEndDay);
            }
            return runsBars;
        }
        /// <summary>
        /// Splits the bar span into WalkForwardRuns windows. Each window's out-of-sample takes
        /// WalkForwardOosPercent of the window, and the out-of-sample windows run forward back to
        /// back.
        /// </summary>
        private RunBars[] BuildRunsBarsForRunsOos(Run[] runs, Dictionary<DateTime, PriceBar> prices, bool anchored, int WalkForwardOosPercent, int WalkForwardRuns, bool HasDateFilter)
        {
            GetBarsCount(runs, prices, HasDateFilter, out int firstBar, out int lastBar, out int totalBarsCount);
            double oOsPercentDbl = 0.01 * WalkForwardOosPercent;
            double inSamplePercentDbl = (1 - oOsPercentDbl);
            int barsPerRunIS, barsPerRunOOS;
            // Anchored sizing. The span must hold one in-sample plus WalkForwardRuns out-of-sample
            // lengths. Example: 1000 bars, 5 runs, 20 percent. m = 1000 / (5 * 0.2 + 0.8) =
            // 555.56, so out-of-sample is 111 bars and in-sample is 444.
            if (anchored)
            {
                double m = totalBarsCount / (WalkForwardRuns * oOsPercentDbl + inSamplePercentDbl);
                barsPerRunOOS = (int)Math.Round(m * oOsPercentDbl);
                barsPerRunIS = (int)Math.Round(m * inSamplePercentDbl);
            }
            else
            {
                double m = (inSamplePercentDbl / oOsPercentDbl);
                barsPerRunOOS = (int)Math.Round(totalBarsCount / (WalkForwardRuns + m));
                barsPerRunIS = (int)Math.Round(m * barsPerRunOOS);
            }

            // The count is taken from settings and not limited by the bar span. Rounding can make
            // the last window end a few bars before or after lastBar.
            RunBars[] runsBars = new RunBars[WalkForwardRuns];
            for (int i = 0; i < WalkForwardRuns; i++)
            {
                int inSampleStart = anchored ? firstBar : firstBar + i * barsPerRunOOS;
                int inSampleEnd = firstBar + i * barsPerRunOOS + barsPerRunIS - 1;
                int outOfSampleStart = inSampleEnd + 1;
                int outOfSampleEnd = outOfSampleStart + barsPerRunOOS - 1;
                runsBars[i] = new RunBars(inSampleStart, inSampleEnd, outOfSampleStart, outOfSampleEnd);
            }
            return runsBars;
        }
        /// <summary>
        /// Sized like BuildRunsBarsForRunsOos, but the windows are laid out backward from lastBar,
        /// with run 0 holding the latest bars.
        /// </summary>
        private RunBars[] BuildRunsBarsForRunsOosBkwd(Run[] runs, Dictionary<DateTime, PriceBar> prices, bool anchored, int WalkForwardOosPercent, int WalkForwardRuns, bool HasDateFilter)
        {
            GetBarsCount(runs, prices, HasDateFilter, out int firstBar, out int lastBar, out int totalBarsCount);
            double oOsPercentDbl = 0.01 * WalkForwardOosPercent;
            double inSamplePercentDbl = (1 - oOsPercentDbl);
            int barsPerRunIS, barsPerRunOOS;
            if (anchored)
            {
                double m = totalBarsCount / (WalkForwardRuns * oOsPercentDbl + inSamplePercentDbl);
                barsPerRunOOS = (int)Math.Round(m * oOsPercentDbl);
                barsPerRunIS = (int)Math.Round(m * inSamplePercentDbl);
            }
            else
            {
                double m = (inSamplePercentDbl / oOsPercentDbl);
                barsPerRunOOS = (int)Math.Round(totalBarsCount / (WalkForwardRuns + m));
                barsPerRunIS = (int)Math.Round(m * barsPerRunOOS);
            }

            RunBars[] runsBars = new RunBars[WalkForwardRuns];
            // Example: lastBar 1000, in-sample 444 and out-of-sample 111. Run 0 puts 557..1000 in
            // the first constructor pair and 446..556 in the second. Each later run shifts both
            // spans back by 111. When anchored, the first pair's end stays at 1000.
            for (int i = 0; i < WalkForwardRuns; i++)
            {
                int outOfSampleEnd = anchored ? lastBar : lastBar - i * barsPerRunOOS;
                int outOfSampleStart = lastBar - i * barsPerRunOOS - (barsPerRunIS - 1);
                int inSampleEnd = outOfSampleStart - 1;
                int inSampleStart = inSampleEnd - (barsPerRunOOS - 1);
                // The first pair, the positions the forward builders fill with in-sample bounds,
                // gets the later span, whose length is the in-sample length. The earlier span,
                // whose length is the out-of-sample length, goes in the second pair.
                runsBars[i] = new RunBars(outOfSampleStart, outOfSampleEnd, inSampleStart, inSampleEnd);
            }
            return runsBars;
        }        
        /// <summary>
        /// The forward layout with the two percentages in swapped roles. WalkForwardOosPercent
        /// sizes the in-sample length, and the remaining share sizes the out-of-sample step.
        /// </summary>
        private RunBars[] BuildRunsBarsForRunsIs(Run[] runs, Dictionary<DateTime, PriceBar> prices, bool anchored, int WalkForwardOosPercent, int WalkForwardRuns, bool HasDateFilter)
        {
            GetBarsCount(runs, prices, HasDateFilter, out int firstBar, out int lastBar, out int totalBarsCount);
            double oOsPercentDbl = 0.01 * WalkForwardOosPercent;
            double inSamplePercentDbl = (1 - oOsPercentDbl);
            int barsPerRunIS, barsPerRunOOS;
            // Example, anchored: 1000 bars, 5 runs, 20 percent. m = 1000 / (5 * 0.8 + 0.2) =
            // 238.1, so out-of-sample is 190 bars and in-sample is 48. Run 4 with firstBar 1 has
            // in-sample 1..808 and out-of-sample 809..998.
            if (anchored)
            {
                double m = totalBarsCount / (WalkForwardRuns * inSamplePercentDbl + oOsPercentDbl);
                barsPerRunOOS = (int)Math.Round(m * inSamplePercentDbl);
                barsPerRunIS = (int)Math.Round(m * oOsPercentDbl);
            }
            else
            {
                // Rolling: m = 0.2 / 0.8 = 0.25, so out-of-sample = round(1000 / 5.25) = 190 bars.
                // In-sample = round(47.5) = 48, because Math.Round rounds halves to even by
                // default.
                double m = (oOsPercentDbl / inSamplePercentDbl);
                barsPerRunOOS = (int)Math.Round(totalBarsCount / (WalkForwardRuns + m));
                barsPerRunIS = (int)Math.Round(m * barsPerRunOOS);
            }

            RunBars[] runsBars = new RunBars[WalkForwardRuns];
            for (int i = 0; i < WalkForwardRuns; i++)
            {
                int inSampleStart = anchored ? firstBar : firstBar + i * barsPerRunOOS;
                int inSampleEnd = firstBar + i * barsPerRunOOS + (barsPerRunIS - 1);
                int outOfSampleStart = inSampleEnd + 1;
                int outOfSampleEnd = outOfSampleStart + (barsPerRunOOS - 1);
                runsBars[i] = new RunBars(inSampleStart, inSampleEnd, outOfSampleStart, outOfSampleEnd);
            }
            return runsBars;
        }
        /// <summary>
        /// Sized like BuildRunsBarsForRunsIs and laid out backward from lastBar like
        /// BuildRunsBarsForRunsOosBkwd. The longer span goes in the first constructor pair in the
        /// same way.
        /// </summary>
        private RunBars[] BuildRunsBarsForRunsIsBkwd(Run[] runs, Dictionary<DateTime, PriceBar> prices, bool anchored, int WalkForwardOosPercent, int WalkForwardRuns, bool HasDateFilter)
        {
            GetBarsCount(runs, prices, HasDateFilter, out int firstBar, out int lastBar, out int totalBarsCount);
            double oOsPercentDbl = 0.01 * WalkForwardOosPercent;
            double inSamplePercentDbl = (1 - oOsPercentDbl);
            int barsPerRunIS, barsPerRunOOS;
            if (anchored)
            {
                double m = totalBarsCount / (WalkForwardRuns * inSamplePercentDbl + oOsPercentDbl);
                barsPerRunOOS = (int)Math.Round(m * inSamplePercentDbl);
                barsPerRunIS = (int)Math.Round(m * oOsPercentDbl);
            }
            else
            {
                double m = (oOsPercentDbl / inSamplePercentDbl);
                barsPerRunOOS = (int)Math.Round(totalBarsCount / (WalkForwardRuns + m));
                barsPerRunIS = (int)Math.Round(m * barsPerRunOOS);
            }

            RunBars[] runsBars = new RunBars[WalkForwardRuns];
            for (int i = 0; i < WalkForwardRuns; i++)
            {
                int outOfSampleEnd = anchored ? lastBar : lastBar - i * barsPerRunOOS;
                int outOfSampleStart = lastBar - i * barsPerRunOOS - (barsPerRunIS - 1);
                int inSampleEnd = outOfSampleStart - 1;
                int inSampleStart = inSampleEnd - (barsPerRunOOS - 1);
                runsBars[i] = new RunBars(outOfSampleStart, outOfSampleEnd, inSampleStart, inSampleEnd);
            }
            return runsBars;
        }
        /// <summary>
        /// The in-sample length is a fixed share of the whole span. The rest is split evenly into
        /// WalkForwardRuns out-of-sample steps.
        /// </summary>
        private RunBars[] BuildRunsBarsForRunsIsFullPeriod(Run[] runs, Dictionary<DateTime, PriceBar> prices, bool anchored, int WalkForwardOosPercent, int WalkForwardRuns, bool HasDateFilter)
        {
            GetBarsCount(runs, prices, HasDateFilter, out int firstBar, out int lastBar, out int totalBarsCount);
            int nRuns = WalkForwardRuns;
            // Example: 30 percent of 1000 bars gives floor(300) = 300 in-sample bars.
            // Out-of-sample = round(700 / 5) = 140 bars for 5 runs.
            int barsPerRunIS = (int)Math.Floor(0.01 * WalkForwardOosPercent * totalBarsCount);
            int barsPerRunOOS = (int)Math.Round((totalBarsCount - barsPerRunIS) / (double)nRuns);

            RunBars[] runsBars = new RunBars[nRuns];
            // With firstBar 1, run 4 has in-sample 561..860 rolling (1..860 anchored) and
            // out-of-sample 861..1000. The last window reaches the end of the span.
            for (int i = 0; i < nRuns; i++)
            {
                int inSampleStart = anchored ? firstBar : firstBar + i * barsPerRunOOS;
                int inSampleEnd = firstBar + i * barsPerRunOOS + (barsPerRunIS - 1);
                int outOfSampleStart = inSampleEnd + 1;
                int outOfSampleEnd = outOfSampleStart + (barsPerRunOOS - 1);
                runsBars[i] = new RunBars(inSampleStart, inSampleEnd, outOfSampleStart, outOfSampleEnd);
            }
            return runsBars;
        }
        /// <summary>
        /// The mirror of BuildRunsBarsForRunsIsFullPeriod. Each in-sample span ends at lastBar,
        /// stepped back per run, and its out-of-sample span lies just before it.
        /// </summary>
        private RunBars[] BuildRunsBarsForRunsIsFullPeriodBkwd(Run[] runs, Dictionary<DateTime, PriceBar> prices, bool anchored, int WalkForwardOosPercent, int WalkForwardRuns, bool HasDateFilter)
        {
            GetBarsCount(runs, prices, HasDateFilter, out int firstBar, out int lastBar, out int totalBarsCount);
            int nRuns = WalkForwardRuns;
            int barsPerRunIS = (int)Math.Floor(0.01 * WalkForwardOosPercent * totalBarsCount);
            int barsPerRunOOS = (int)Math.Round((totalBarsCount - barsPerRunIS) / (double)nRuns);

            RunBars[] runsBars = new RunBars[nRuns];
            for (int i = 0; i < nRuns; i++)
            {
                // Example: lastBar 1000, in-sample 300 and out-of-sample 140. Run 0 has in-sample
                // 701..1000 and out-of-sample 561..700. Run 4 has in-sample 141..440 and
                // out-of-sample 1..140. When anchored, the in-sample end stays at 1000.
                int inSampleEnd = anchored ? lastBar : lastBar - i * barsPerRunOOS;
                int inSampleStart = lastBar - i * barsPerRunOOS - (barsPerRunIS - 1);
                int outOfSampleEnd = inSampleStart - 1;
                int outOfSampleStart = outOfSampleEnd - (barsPerRunOOS - 1);
                runsBars[i] = new RunBars(inSampleStart, inSampleEnd, outOfSampleStart, outOfSampleEnd);
            }
            return runsBars;
        }
        /// <summary>
        /// Gives the bar span every bar-based layout uses. With a date filter, the span covers only
        /// the bars from the earliest trade entry to the latest trade exit.
        /// </summary>
        private void GetBarsCount(Run[] runs, Dictionary<DateTime, PriceBar> prices, bool HasDateFilter, out int firstBar, out int lastBar, out int barsCount)
        {
            GetFirstAndLastBar(runs, out firstBar, out lastBar, out DateTime firstDateTime, out DateTime lastDateTime);
            if (HasDateFilter)
            {
                barsCount = lastBar - firstBar + 1;
                return;
            }

            // Without a date filter, the span starts at bar 1 and is extended past the last trade
            // exit by the price bars that follow it. Example: last exit at bar 950 with 50 later
            // price keys gives lastBar 1000 and 1000 bars.
            firstBar = 1;
            if (prices != null)
            {
                var r = prices.Keys.Count(dt => dt > lastDateTime);
                lastBar += r;
            }

            barsCount = lastBar - firstBar + 1;
        }
        /// <summary>
        /// Gives the first day at midnight and the number of days up to the end of the last day. It
        /// uses the price keys when prices are given and the trades' first entry and last exit
        /// otherwise.
        /// </summary>
        private void GetDaysCount(Run[] runs, Dictionary<DateTime, PriceBar> prices, out DateTime firstDay, out int daysCount)
        {
            DateTime lastDay;
            if (prices == null)
            {
                GetFirstAndLastBar(runs, out int _, out int _, out DateTime firstDateTime, out DateTime lastDateTime);
                firstDay = firstDateTime.Date;
                lastDay = lastDateTime.Date;
                lastDay = lastDay.AddDays(1);
                lastDay = lastDay.AddSeconds(-1);
            }
            else
            {
                // Takes the first and last keys in the dictionary's enumeration order as the data
                // range.
                var keys = prices.Keys;
                firstDay = keys.First().Date;
                lastDay = keys.Last().Date;
                lastDay = lastDay.AddDays(1);
                lastDay = lastDay.AddSeconds(-1);
            }
            // Example: first day Jan 1 and last day Jan 10 at 23:59:59 give 9.99 days, rounded up
            // to 10.
            daysCount = (int)Math.Ceiling((lastDay - firstDay).TotalDays);
        }
        /// <summary>
        /// Scans every run for the smallest entry bar of its first trade and the largest exit bar
        /// of its last trade, and keeps each one's timestamp. With no runs, the outputs stay at the
        /// int and DateTime extremes.
        /// </summary>
        private static void GetFirstAndLastBar(Run[] runs, out int firstBar, out int lastBar, out DateTime firstDateTime, out DateTime lastDateTime)
        {
            firstBar = int.MaxValue;
            lastBar = int.MinValue;
            firstDateTime = DateTime.MaxValue;
            lastDateTime = DateTime.MinValue;
            foreach (Run run in runs)
            {
                var trades = run.Trades;
                // Needs at least one trade in every run, which BuildRunsBars and
                // GetWalkForwardRuns ensure by filtering. Each run's trades are read as if
                // ordered, with the first the earliest entry and the last the latest exit.
                var firstTrade = trades[0];

                int barsOnEntry = firstTrade.BarsOnEntry;
                if (barsOnEntry < firstBar)
                {
                    firstBar = barsOnEntry;
                    firstDateTime = firstTrade.EntryDateTime;
                }

                var lastTrade = trades[trades.Count - 1];
                int barsOnExit = lastTrade.BarsOnExit;
                if (barsOnExit > lastBar)
                {
                    lastBar = barsOnExit;
                    lastDateTime = lastTrade.ExitDateTime;
                }
            }
        }
        /// <summary>
        /// For each window, scores every run on the window's in-sample span, by bars or by days for
        /// the Days type, and records the best one in a Summary.
        /// </summary>
        private Summary[] BuildSummary(RunBars[] RunsBars, Run[] Runs, Dictionary<DateTime, PriceBar> prices, Settings settings)
        {
            if (RunsBars == null || RunsBars.Length == 0)
                return null;
            // The loop bound comes from GetWalkForwardRuns, which counts over the same span as
            // the layout builders, not from RunsBars.Length.
            int numberOFWalkForwardRuns = GetWalkForwardRuns(Runs, prices, settings);
            Summary[] summaries = new Summary[numberOFWalkForwardRuns];

            for (int i = 0; i < numberOFWalkForwardRuns; i++)
            {
                var runBars = RunsBars[i];
                // In TradeStation weighting with several fitness terms, fitness is scaled against
                // the minimum and maximum across all runs. That needs two passes: every run's
                // performance must exist before GetMinMaxPerformance reads them.
                if (PerformanceMetrics.FitnessWeightMode == FitnessWeightModes.TradeStation
                    && PerformanceMetrics.Fitnesses.Count > 1)
                {
                    // Each iteration writes only its own run, so the parallel writes don't touch
                    // the same object. CpuCores caps the number of threads.
                    Parallel.ForEach(Runs, new ParallelOptions { MaxDegreeOfParallelism = CpuCores }, r =>
                    {
                        r.AdHocPerformance = settings.WalkForwardType != WalkForwardType.Days ?
                            r.GetPerofmance(runBars.InSampleStartBar, runBars.InSampleEndBar, null, Trade.RoundtripCommissionAndSlippagOptimization) :
                            r.GetPerofmance(runBars.InSampleStartDay, runBars.InSampleEndDay, null, Trade.RoundtripCommissionAndSlippagOptimization);
                    });
                    GetMinMaxPerformance(Runs, out var minPerformance, out var maxPerformance);
                    Parallel.ForEach(Runs, new ParallelOptions { MaxDegreeOfParallelism = CpuCores }, r =>
                    {
                        r.AdHocFitness = r.AdHocPerformance.GetFitness(minPerformance, maxPerformance);
                    });
                }
                else
                {
                    // In this branch, each run's fitness depends only on its own performance, so
                    // one parallel pass does both steps.
                    Parallel.ForEach(Runs, new ParallelOptions { MaxDegreeOfParallelism = CpuCores }, r =>
                    {
                        r.AdHocPerformance = settings.WalkForwardType != WalkForwardType.Days ?
                             r.GetPerofmance(runBars.InSampleStartBar, runBars.InSampleEndBar, null, Trade.RoundtripCommissionAndSlippagOptimization) :
                             r.GetPerofmance(runBars.InSampleStartDay, runBars.InSampleEndDay, null, Trade.RoundtripCommissionAndSlippagOptimization);
                        r.AdHocFitness = r.AdHocPerformance.GetFitness(null, null);
                    });
                }
                // Runs that PromoteTrades ranks higher come first, and fitness breaks ties among
                // them. First() takes the top run, and equal keys keep the order of Runs.
                var inSampleOptimalRun = Runs.OrderByDescending(r => r.AdHocPerformance.PromoteTrades(settings.MinRequiredTrades)).ThenByDescending(r => r.AdHocFitness).First();
                // Each summary gets the one before it, so window i can refer to window i-1. The
                // first window gets null.
                Summary previousSummary = i > 0 ? summaries[i - 1] : null;
                summaries[i] = new Summary((i + 1).ToString(), inSampleOptimalRun, runBars, settings.WalkForwardType, previousSummary, this.BarsNumberDate);
            }
            return summaries;
        }
        /// <summary>
        /// Re-scores every run over the full range to find the overall best run. It then builds the
        /// walk-forward composite run from the per-window best runs.
        /// </summary>
        private Result BuildBestRuns(Summary[] Summaries, Run[] Runs, Settings settings)
        {
            if (Summaries == null || Summaries.Length == 0)
                return null;

            // An open range, bars 0 to int.MaxValue or the DateTime extremes, counts every trade.
            // This overwrites the per-window AdHoc values that BuildSummary left on the runs.
            if (PerformanceMetrics.FitnessWeightMode == FitnessWeightModes.TradeStation
                && PerformanceMetrics.Fitnesses.Count > 1)
            {
                Parallel.ForEach(Runs, new ParallelOptions { MaxDegreeOfParallelism = CpuCores }, r =>
                {
                    r.AdHocPerformance = settings.WalkForwardType != WalkForwardType.Days ?
                        r.GetPerofmance(0, int.MaxValue, null, Trade.RoundtripCommissionAndSlippagOptimization) :
                        r.GetPerofmance(DateTime.MinValue, DateTime.MaxValue, null, Trade.RoundtripCommissionAndSlippagOptimization);
                });
                GetMinMaxPerformance(Runs, out var minPerformance, out var maxPerformance);
                Parallel.ForEach(Runs, new ParallelOptions { MaxDegreeOfParallelism = CpuCores }, r =>
                {
                    r.AdHocFitness = r.AdHocPerformance.GetFitness(minPerformance, maxPerformance);
                });
            }
            else
            {
                Parallel.ForEach(Runs, new ParallelOptions { MaxDegreeOfParallelism = CpuCores }, r =>
                {
                    r.AdHocPerformance = settings.WalkForwardType != WalkForwardType.Days ?
                      r.GetPerofmance(0, int.MaxValue, null, Trade.RoundtripCommissionAndSlippagOptimization) :
                      r.GetPerofmance(DateTime.MinValue, DateTime.MaxValue, null, Trade.RoundtripCommissionAndSlippagOptimization);
                    r.AdHocFitness = r.AdHocPerformance.GetFitness(null, null);
                });
            }
            var globalOptimalRun = Runs.OrderByDescending(r => r.AdHocPerformance.PromoteTrades(settings.MinRequiredTrades)).ThenByDescending(r => r.AdHocFitness).First();


            // The composite starts with the first window's in-sample trades and then adds each
            // window's out-of-sample trades in window order. A trade counts for a window when its
            // exit bar or exit time falls inside the window, both ends included.
            Run bestRun = new Run { SQNMetricsEnabled = settings.SQNMetricsEnabled, DrawdownMode = settings.DrawdownMode };
            var isSummary = Summaries[0];
            // The filter is a deferred query. Count() runs it once and AddRange runs it again.
            var isTrades = settings.WalkForwardType != WalkForwardType.Days ?
                    isSummary.Run.Trades.Where(t => t.BarsOnExit >= isSummary.RunBars.InSampleStartBar && !(t.BarsOnExit > isSummary.RunBars.InSampleEndBar)) :
                    isSummary.Run.Trades.Where(t => t.ExitDateTime >= isSummary.RunBars.InSampleStartDay && t.ExitDateTime <= isSummary.RunBars.InSampleEndDay);
            if (isTrades.Count() > 0)
            {
                bestRun.Trades.AddRange(isTrades);
            }
            foreach (var summary in Summaries)
            {
                var oosTrd = settings.WalkForwardType != WalkForwardType.Days ?
                    summary.Run.Trades.Where(t => t.BarsOnExit >= summary.RunBars.OutOfSampleStartBar && !(t.BarsOnExit > summary.RunBars.OutOfSampleEndBar)) :
                    summary.Run.Trades.Where(t => t.ExitDateTime >= summary.RunBars.OutOfSampleStartDay && t.ExitDateTime <= summary.RunBars.OutOfSampleEndDay);
                if (oosTrd.Count() > 0)
                {
                    bestRun.Trades.AddRange(oosTrd);
                }
            }

            // BestOptimizationRun is the full-period winner and WalkForwardRun is the stitched
            // composite.
            return new Result { BestOptimizationRun = globalOptimalRun, WalkForwardRun = bestRun };
        }
        /// <summary>
        /// Finds, for each metric, the lowest and highest value across every run's
        /// AdHocPerformance. BuildSummary and BuildBestRuns use these to scale fitness.
        /// </summary>
        private void GetMinMaxPerformance(Run[] runs, out PerformanceMetrics minPerformance, out PerformanceMetrics maxPerformance)
        {
            // Each min starts at float.MaxValue and each max at float.MinValue, so the first run
            // sets both. With no runs, the extremes stay as they are.
            minPerformance = new PerformanceMetrics();
            maxPerformance = new PerformanceMetrics();

            minPerformance.NetProfit = float.MaxValue;
            maxPerformance.NetProfit = float.MinValue;
            minPerformance.AvgTrade = float.MaxValue;
            maxPerformance.AvgTrade = float.MinValue;
            minPerformance.MaxDrawdown = float.MaxValue;
            maxPerformance.MaxDrawdown = float.MinValue;
            minPerformance.AvgOfTopFiveDrawdowns = float.MaxValue;
            maxPerformance.AvgOfTopFiveDrawdowns = float.MinValue;
            minPerformance.Pearson = float.MaxValue;
            maxPerformance.Pearson = float.MinValue;
            minPerformance.PearsonDate = float.MaxValue;
            maxPerformance.PearsonDate = float.MinValue;
            minPerformance.PercentProfitable = float.MaxValue;
            maxPerformance.PercentProfitable = float.MinValue;
            minPerformance.ProfitFactor = float.MaxValue;
            maxPerformance.ProfitFactor = float.MinValue;
            minPerformance.SharpeRatio = float.MaxValue;
            maxPerformance.SharpeRatio = float.MinValue;
            minPerformance.VBasePlusMinusShort = float.MaxValue;
            maxPerformance.VBasePlusMinusShort = float.MinValue;
            minPerformance.VBasePlusMinusMedium = float.MaxValue;
            maxPerformance.VBasePlusMinusMedium = float.MinValue;
            minPerformance.VBasePlusMinusLong = float.MaxValue;
            maxPerformance.VBasePlusMinusLong = float.MinValue;
            minPerformance.NetProfitAvgTrade = float.MaxValue;
            maxPerformance.NetProfitAvgTrade = float.MinValue;
            minPerformance.NetProfitDrawdown = float.MaxValue;
            maxPerformance.NetProfitDrawdown = float.MinValue;
            minPerformance.NetProfitAvgOfTopFiveDrawDowns = float.MaxValue;
            maxPerformance.NetProfitAvgOfTopFiveDrawDowns = float.MinValue;
            minPerformance.NetProfitDrawdownPearsonProfitFactorSharpeRatio = float.MaxValue;
            maxPerformance.NetProfitDrawdownPearsonProfitFactorSharpeRatio = float.MinValue;
            minPerformance.NetProfitDrawdownProfitFactor = float.MaxValue;
            maxPerformance.NetProfitDrawdownProfitFactor = float.MinValue;
            minPerformance.NetProfitDrawdownWinners = float.MaxValue;
            maxPerformance.NetProfitDrawdownWinners = float.MinValue;
            minPerformance.NetProfitPearson = float.MaxValue;
            maxPerformance.NetProfitPearson = float.MinValue;
            minPerformance.NetProfitPearsonProfitFactorSharpeRatio = float.MaxValue;
            maxPerformance.NetProfitPearsonProfitFactorSharpeRatio = float.MinValue;
            minPerformance.NetProfitPearsonSquared = float.MaxValue;
            maxPerformance.NetProfitPearsonSquared = float.MinValue;
            minPerformance.NetProfitProfitFactor = float.MaxValue;
            maxPerformance.NetProfitProfitFactor = float.MinValue;
            minPerformance.NetProfitProfitFactorSharpeRatio = float.MaxValue;
            maxPerformance.NetProfitProfitFactorSharpeRatio = float.MinValue;
            minPerformance.NetProfitSharpeRatio = float.MaxValue;
            maxPerformance.NetProfitSharpeRatio = float.MinValue;

            for (int j = 0; j < runs.Length; j++)
            {
                var p = runs[j].AdHocPerformance;

                minPerformance.NetProfit = Math.Min(minPerformance.NetProfit, p.NetProfit);
                maxPerformance.NetProfit = Math.Max(maxPerformance.NetProfit, p.NetProfit);
                minPerformance.AvgTrade = Math.Min(minPerformance.AvgTrade, p.AvgTrade);
                maxPerformance.AvgTrade = Math.Max(maxPerformance.AvgTrade, p.AvgTrade);
                minPerformance.MaxDrawdown = Math.Min(minPerformance.MaxDrawdown, p.MaxDrawdown);
                maxPerformance.MaxDrawdown = Math.Max(maxPerformance.MaxDrawdown, p.MaxDrawdown);
                minPerformance.AvgOfTopFiveDrawdowns = Math.Min(minPerformance.AvgOfTopFiveDrawdowns, p.AvgOfTopFiveDrawdowns);
                maxPerformance.AvgOfTopFiveDrawdowns = Math.Max(maxPerformance.AvgOfTopFiveDrawdowns, p.AvgOfTopFiveDrawdowns);
                minPerformance.Pearson = Math.Min(minPerformance.Pearson, p.Pearson);
                maxPerformance.Pearson = Math.Max(maxPerformance.Pearson, p.Pearson);
                minPerformance.PearsonDate = Math.Min(minPerformance.PearsonDate, p.PearsonDate);
                maxPerformance.PearsonDate = Math.Max(maxPerformance.PearsonDate, p.PearsonDate);
                minPerformance.PercentProfitable = Math.Min(minPerformance.PercentProfitable, p.PercentProfitable);
                maxPerformance.PercentProfitable = Math.Max(maxPerformance.PercentProfitable, p.PercentProfitable);
                minPerformance.ProfitFactor = Math.Min(minPerformance.ProfitFactor, p.ProfitFactor);
                maxPerformance.ProfitFactor = Math.Max(maxPerformance.ProfitFactor, p.ProfitFactor);
                minPerformance.SharpeRatio = Math.Min(minPerformance.SharpeRatio, p.SharpeRatio);
                maxPerformance.SharpeRatio = Math.Max(maxPerformance.SharpeRatio, p.SharpeRatio);
                // The VBase pairs are only updated when the matching DataManager range list has
                // entries. Otherwise they keep their starting extremes.
                if (DataManager.AverageRangesShort.Count > 0)
                {
                    minPerformance.VBasePlusMinusShort = Math.Min(minPerformance.VBasePlusMinusShort, p.VBasePlusMinusShort);
                    maxPerformance.VBasePlusMinusShort = Math.Max(maxPerformance.VBasePlusMinusShort, p.VBasePlusMinusShort);
                }
                if (DataManager.AverageRangesMedium.Count > 0)
                {
                    minPerformance.VBasePlusMinusMedium = Math.Min(minPerformance.VBasePlusMinusMedium, p.VBasePlusMinusMedium);
                    maxPerformance.VBasePlusMinusMedium = Math.Max(maxPerformance.VBasePlusMinusMedium, p.VBasePlusMinusMedium);
                }
                if (DataManager.AverageRangesLong.Count > 0)
                {
                    minPerformance.VBasePlusMinusLong = Math.Min(minPerformance.VBasePlusMinusLong, p.VBasePlusMinusLong);
                    maxPerformance.VBasePlusMinusLong = Math.Max(maxPerformance.VBasePlusMinusLong, p.VBasePlusMinusLong);
                }
                minPerformance.NetProfitAvgTrade = Math.Min(minPerformance.NetProfitAvgTrade, p.NetProfitAvgTrade);
                maxPerformance.NetProfitAvgTrade = Math.Max(maxPerformance.NetProfitAvgTrade, p.NetProfitAvgTrade);
                minPerformance.NetProfitDrawdown = Math.Min(minPerformance.NetProfitDrawdown, p.NetProfitDrawdown);
                maxPerformance.NetProfitDrawdown = Math.Max(maxPerformance.NetProfitDrawdown, p.NetProfitDrawdown);
                minPerformance.NetProfitAvgOfTopFiveDrawDowns = Math.Min(minPerformance.NetProfitAvgOfTopFiveDrawDowns, p.NetProfitAvgOfTopFiveDrawDowns);
                maxPerformance.NetProfitAvgOfTopFiveDrawDowns = Math.Max(maxPerformance.NetProfitAvgOfTopFiveDrawDowns, p.NetProfitAvgOfTopFiveDrawDowns);
                minPerformance.NetProfitDrawdownPearsonProfitFactorSharpeRatio = Math.Min(minPerformance.NetProfitDrawdownPearsonProfitFactorSharpeRatio, p.NetProfitDrawdownPearsonProfitFactorSharpeRatio);
                maxPerformance.NetProfitDrawdownPearsonProfitFactorSharpeRatio = Math.Max(maxPerformance.NetProfitDrawdownPearsonProfitFactorSharpeRatio, p.NetProfitDrawdownPearsonProfitFactorSharpeRatio);
                minPerformance.NetProfitDrawdownProfitFactor = Math.Min(minPerformance.NetProfitDrawdownProfitFactor, p.NetProfitDrawdownProfitFactor);
                maxPerformance.NetProfitDrawdownProfitFactor = Math.Max(maxPerformance.NetProfitDrawdownProfitFactor, p.NetProfitDrawdownProfitFactor);
                minPerformance.NetProfitDrawdownWinners = Math.Min(minPerformance.NetProfitDrawdownWinners, p.NetProfitDrawdownWinners);
                maxPerformance.NetProfitDrawdownWinners = Math.Max(maxPerformance.NetProfitDrawdownWinners, p.NetProfitDrawdownWinners);
                minPerformance.NetProfitPearson = Math.Min(minPerformance.NetProfitPearson, p.NetProfitPearson);
                maxPerformance.NetProfitPearson = Math.Max(maxPerformance.NetProfitPearson, p.NetProfitPearson);
                minPerformance.NetProfitPearsonProfitFactorSharpeRatio = Math.Min(minPerformance.NetProfitPearsonProfitFactorSharpeRatio, p.NetProfitPearsonProfitFactorSharpeRatio);
                maxPerformance.NetProfitPearsonProfitFactorSharpeRatio = Math.Max(maxPerformance.NetProfitPearsonProfitFactorSharpeRatio, p.NetProfitPearsonProfitFactorSharpeRatio);
                minPerformance.NetProfitPearsonSquared = Math.Min(minPerformance.NetProfitPearsonSquared, p.NetProfitPearsonSquared);
                maxPerformance.NetProfitPearsonSquared = Math.Max(maxPerformance.NetProfitPearsonSquared, p.NetProfitPearsonSquared);
                minPerformance.NetProfitProfitFactor = Math.Min(minPerformance.NetProfitProfitFactor, p.NetProfitProfitFactor);
                maxPerformance.NetProfitProfitFactor = Math.Max(maxPerformance.NetProfitProfitFactor, p.NetProfitProfitFactor);
                minPerformance.NetProfitProfitFactorSharpeRatio = Math.Min(minPerformance.NetProfitProfitFactorSharpeRatio, p.NetProfitProfitFactorSharpeRatio);
                maxPerformance.NetProfitProfitFactorSharpeRatio = Math.Max(maxPerformance.NetProfitProfitFactorSharpeRatio, p.NetProfitProfitFactorSharpeRatio);
                minPerformance.NetProfitSharpeRatio = Math.Min(minPerformance.NetProfitSharpeRatio, p.NetProfitSharpeRatio);
                maxPerformance.NetProfitSharpeRatio = Math.Max(maxPerformance.NetProfitSharpeRatio, p.NetProfitSharpeRatio);
            }
        }
        /// <summary>
        /// Builds the "Current" summary for the run passed in. Its in-sample span runs from bar 1
        /// to that run's last trade exit, and its out-of-sample span is projected forward by the
        /// average out-of-sample length of the windows.
        /// </summary>
        private Summary BuildBestSummary(Summary[] summaries, Run bestRun, Settings settings)
        {
            int workspaceLastBar = bestRun.Trades.Last().BarsOnExit;
            // Example: out-of-sample bar counts of 100, 110 and 105 average 105. With a last exit
            // at bar 2000, the projected out-of-sample is 2001..2105. An empty summaries array
            // would make Average throw.
            int oosBarsLen = (int)Math.Round(summaries.Select(s => s.OutOfSamplePerformance.BarsCount).Average());

            var lastDateTime = bestRun.Trades.Last().ExitDateTime;
            int daysInOosPeriod = (int)Math.Round(summaries.Select(s => s.OutOfSamplePerformance.DaysCount).Average());

            // The day fields follow the same pattern. The in-sample starts at the first trade
            // entry, and the out-of-sample covers the next day through the average out-of-sample
            // day count after the last exit.
            RunBars runBars = new RunBars(
                1,
                workspaceLastBar,
                workspaceLastBar + 1,
                workspaceLastBar + oosBarsLen,
                bestRun.Trades[0].EntryDateTime,
                lastDateTime,
                lastDateTime.AddDays(1),
                lastDateTime.AddDays(daysInOosPeriod)
                );

            // Gets no previous summary and no bar-number map, unlike the window summaries built in
            // BuildSummary.
            return new Summary("Current", bestRun, runBars, settings.WalkForwardType, null, null);
        }
        /// <summary>
        /// Percent of settings finished. Example: 3 of 12 done gives 25.
        /// </summary>
        public static float Progress
        {
            get { return (float)DoneWF / TotalWF * 100f; }
        }
        /// <summary>
        /// Only meaningful after Run sets EndTime.
        /// </summary>
        public static TimeSpan ElaspedTime
        {
            get { return EndTime - StartTime; }
        }
        public static string ElaspedTimeText
        {
            get { var timeElapsed = ElaspedTime; return $"Cluster Analysis Time: {timeElapsed.Hours:D02}:{timeElapsed.Minutes:D02}:{timeElapsed.Seconds:D02}"; }
        }
        /// <summary>
        /// Time since StartTime, measured now, so it keeps growing while Run is working.
        /// </summary>
        public static TimeSpan ConsumedTime
        {
            get { return DateTime.Now - StartTime; }
        }
        /// <summary>
        /// Projects the average time per finished setting onto the settings still left. Example:
        /// 120 seconds for 3 of 12 gives 120 * 9 / 3 = 360 seconds.
        /// </summary>
        public static TimeSpan RemainingTime
        {
            get { return TimeSpan.FromSeconds(ConsumedTime.TotalSeconds * (TotalWF - DoneWF) / DoneWF); }
        }

        /// <summary>
        /// Caps the parallelism of every Parallel.ForEach in this class.
        /// </summary>
        public int CpuCores { get; set; } = 4;
        /// <summary>
        /// Run sets this to the text of the setting being processed and puts it in each log line.
        /// </summary>
        public static string CurrentSettingsText = "";
        public static string CurrentRemainingTimeText
        {
            get
            {
                // RemainingTime divides by DoneWF, so it is only read once at least one setting
                // has finished.
                return DoneWF == 0 ?
                    "Est Remaining: pending" : $"Est Remaining: {RemainingTime.Hours:D02}:{RemainingTime.Minutes:D02}:{RemainingTime.Seconds:D02}";
            }
        }
        public static string CurrentTimeText
        {
            get { return $"Time: {ConsumedTime.Hours:D02}:{ConsumedTime.Minutes:D02}:{ConsumedTime.Seconds:D02}  {CurrentRemainingTimeText}"; }
        }
        /// <summary>
        /// Static counters shared by every instance. Run sets TotalWF and raises DoneWF once per
        /// setting, whether or not that setting gives a result.
        /// </summary>
        public static int TotalWF = 0;
        public static int DoneWF = 0;
        /// <summary>
        /// Clears the counters and the settings text. StartTime and EndTime are left as they are.
        /// </summary>
        public static void Reset()
        {
            TotalWF = 0;
            DoneWF = 0;
            CurrentSettingsText = "";
        }
        /// <summary>
        /// Run sets StartTime when it begins and EndTime when it ends. The timing properties above
        /// read them.
        /// </summary>
        public static DateTime StartTime = DateTime.MinValue;
        public static DateTime EndTime = DateTime.MinValue;

        /// <summary>
        /// Maps bar numbers to timestamps for the current setting. BuildBarsNumberDate replaces or
        /// clears it, and BuildSummary passes it to every window summary.
        /// </summary>
        public Dictionary<long, DateTime> BarsNumberDate { get; set; } = new Dictionary<long, DateTime>();

        /// <summary>
        /// Processes every walk-forward setting in turn and returns a result per setting. A setting
        /// that yields no windows is left out of the returned dictionary.
        /// </summary>
        public Dictionary<Settings, Result> Run(
            ClusterAnalysisSettings caSettings,
            string dataFolderPath,
            Run[] runs,
            Dictionary<DateTime, PriceBar> prices,
            Parameter[] parameters,
            bool HasDateFilter,
            DateTime from,
            DateTime to,
            bool useTruePeriods,
            int PearsonOosIsPercent,
            int MinRequiredTrades,
            bool SQNMetricsEnabled,
            bool SoundEnabled,
            string SoundFile)
        {
            StartTime = DateTime.Now;

            var resultsDict = new Dictionary<Settings, Result>();
            // The setting list is built from the shared options, so every setting gets the same
            // date filter, true-period, minimum-trade and SQN choices.
            var walkForwardSettings = caSettings.GetWalkForwardSettingsList(HasDateFilter, useTruePeriods, MinRequiredTrades, SQNMetricsEnabled);
            TotalWF = walkForwardSettings.Length;
            foreach (var settings in walkForwardSettings)
            {
                var startTime = DateTime.Now;
                CurrentSettingsText = settings.GetParamText();

                // Applies the setting's SQN and drawdown options to every run before any
                // performance is computed in this setting's pass.
                foreach(var r in runs)
                {
                    r.SQNMetricsEnabled = settings.SQNMetricsEnabled;
                    r.DrawdownMode = settings.DrawdownMode;
                }

                // These three calls must run in this order. Each one reads what the previous one
                // left: the windows, this.BarsNumberDate and the runs' AdHoc values.
                var runsBars = BuildRunsBars(runs, prices, settings); // Analysis part
                var summaries = BuildSummary(runsBars, runs, prices, settings); // Analysis part
                var bestRuns = BuildBestRuns(summaries, runs, settings); // Analysis part
                // BuildBestRuns returns null when there are no summaries: a setting that
                // produces no windows gives no result.
                if (bestRuns == null)
                {
                    DoneWF++;
                    continue;
                }
                bestRuns.Settings = settings;
                bestRuns.DataFolderPath = dataFolderPath;
                bestRuns.From = from;
                bestRuns.To = to;
                bestRuns.PearsonOosIsPercent = PearsonOosIsPercent;
                bestRuns.RunsBars = runsBars;
                bestRuns.Summaries = summaries;
                // Summaries is non-empty here, because BuildBestRuns returned a result. That keeps
                // the average inside BuildBestSummary from failing on an empty sequence.
                bestRuns.BestSummary = BuildBestSummary(summaries, bestRuns.BestOptimizationRun, settings);

                // Scores how the full-period best run's inputs compare with each window's chosen
                // inputs at the given parameter indexes. It does this twice, with the flag false
                // and with it true.
                int[] indexes = parameters.Select(p => p.Index).ToArray();
                bestRuns.CurrentStabilityScoresRolling = Utils.CalcStabilityScore(false, bestRuns.BestOptimizationRun.Inputs, summaries.Select(s => s.Run.Inputs).ToArray(), indexes);
                bestRuns.CurrentStabilityScoresAnchored = Utils.CalcStabilityScore(true, bestRuns.BestOptimizationRun.Inputs, summaries.Select(s => s.Run.Inputs).ToArray(), indexes);

                // Dictionary.Add throws if an equal Settings key is already present.
                resultsDict.Add(settings, bestRuns);
                DoneWF++;
                var elapsedTime = DateTime.Now - startTime;
                Log.Info($"{CurrentSettingsText} Time: {elapsedTime.Hours:D02}:{elapsedTime.Minutes:D02}:{elapsedTime.Seconds:D02} ");
            }

            // EndTime is set only after every setting is done, so ElaspedTimeText logs the whole
            // run.
            EndTime = DateTime.Now;
            Log.Info($"{ElaspedTimeText}");
            // Plays the sound only when sound is enabled and a file name is given.
            if(SoundEnabled && !string.IsNullOrEmpty(SoundFile))
            {
                Utils.PlaySound(SoundFile);
            }

            return resultsDict;
        }
    }
}
