/*
 * Turns a run's list of trades into PerformanceMetrics for a window chosen by exit date or by bar
 * number. Each public GetPerofmance overload picks the trades that exit inside its window and
 * those that exited earlier. When the window holds no trades it returns a mostly empty result.
 * Otherwise it passes the window's trades, bar range, dates and commission to the private
 * GetPerofmance, then stores the earlier trades' net profit as EquityAtBeginningOfRun. The private
 * method derives trade statistics, closed and intraday drawdowns, optional SQN groups and a set of
 * fitness ratios. Every overload reads through Trades, so WalkForwardTradeType narrows all
 * results, while DrawdownMode decides which drawdown feeds MaxDrawdown and the drawdown-based
 * ratios.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.Statistics;


namespace DataIO
{
    public class Run
    {
        public Run()
        {
        }

        public float AdHocFitness { get; set; }
        public PerformanceMetrics AdHocPerformance { get; set; }
        public string Inputs { get; set; }

        /// <summary>
        /// Unfiltered backing list for Trades. Because it is public, code that reads it directly
        /// skips the WalkForwardTradeType filter, and ShallowClone hands this same list object to
        /// the clone.
        /// </summary>
        public List<Trade> _trades = new List<Trade>();

        public List<Trade> Trades
        {
            // With LongOnly or ShortOnly the getter builds a new filtered list on each access, so
            // adding to the result changes nothing stored. In any other mode it returns _trades
            // itself, so changes made through the result do reach the run.
            get
            {
                if (WalkForwardTradeType == WalkForwardTradeType.LongOnly)
                {
                    return _trades.Where(t => t.Position == Positions.Long).ToList();
                }
                
                if (WalkForwardTradeType == WalkForwardTradeType.ShortOnly)
                {
                    return _trades.Where(t => t.Position == Positions.Short).ToList();
                }

                return _trades;
            }

            // Stores the given list as is, without filtering; the filter is applied again on each
            // read.
            set { _trades = value; }
        }

        /// <summary>
        /// Sorts the filtered trades by exit time into a fresh list on each access, leaving the
        /// order of the stored list unchanged.
        /// </summary>
        public List<Trade> OrderedTrades => Trades.OrderBy(t => t.ExitDateTime).ToList();

        /// <summary>
        /// OpenTradeDrawdown makes MaxDrawdown, the area sum, the top-five average and the start
        /// equity come from the intraday calculation. ClosedTradeDrawdown makes MaxDrawdown equal
        /// MaxDrawdownClosed and uses the closed helper for the NetProfitDrawdownSQN groups; any
        /// other mode uses the intraday helper for those groups.
        /// </summary>
        public DrawdownModes DrawdownMode { get; set; }

        /// <summary>
        /// Read by the Trades getter: LongOnly keeps only long trades, ShortOnly keeps only short
        /// ones, and any other value keeps all of them.
        /// </summary>
        public WalkForwardTradeType WalkForwardTradeType { get; set; }

        /// <summary>
        /// When set, the private GetPerofmance also fills the SQN, SQN score and
        /// net-profit-to-drawdown values for all trades, for the latest two thirds and for the
        /// latest third.
        /// </summary>
        public bool SQNMetricsEnabled { get; set; }

        /// <summary>
        /// Returns a clone of the run which allows multiple clients to reference trades, but not set
        /// the same one
        /// </summary>
        /// <returns></returns>
        public Run ShallowClone()
        {
            // Only the trade filter, the SQN flag and the drawdown mode are copied; Inputs,
            // AdHocFitness and AdHocPerformance start at their defaults. The list object is
            // shared, so items added to or removed from it are seen by both runs.
            return new Run
            {
                WalkForwardTradeType = WalkForwardTradeType,
                _trades = _trades,
                SQNMetricsEnabled = SQNMetricsEnabled,
                DrawdownMode = DrawdownMode
            };
        }

        /// <summary>
        /// The window is half-open on exit time, so a trade exiting exactly at endDate falls into a
        /// window that starts at endDate and is not counted in both. Commission always comes from
        /// Trade.RoundtripCommissionAndSlippagReports. A non-null position keeps only trades on
        /// that side, both inside the window and before it.
        /// </summary>
        public PerformanceMetrics GetPerofmance(DateTime startDate, DateTime endDate, Positions? position = null)
        {
            var trades = Trades.Where(t => t.ExitDateTime >= startDate && t.ExitDateTime < endDate
                                                              && (position == null || t.Position == position)).ToList();
            var tradesBeforeRun = Trades.Where(t => t.ExitDateTime < startDate
                                                    && (position == null || t.Position == position)).ToList();

            // An empty window still reports its dates, day count and the profit of earlier trades,
            // but no trade statistics or bar count. Otherwise the bar range passed on runs from
            // the first trade's BarsOnEntry to the last trade's BarsOnExit in list order, so
            // BarsCount covers only those trades' bars.
            if (trades.Count == 0)
            {
                return new PerformanceMetrics
                {
                    StartDate = startDate,
                    EndDate = endDate,
                    DaysCount = Utils.GetDaysDifference(startDate, endDate),
                    EquityAtBeginningOfRun = TradeHelper.GetTradesNetProfit(tradesBeforeRun, Trade.RoundtripCommissionAndSlippagReports),
                };
            }

            // Doesn't add equity at the beginning of run since last trade from the previous run is already 
            // included
            var performance = GetPerofmance(trades, trades[0].BarsOnEntry, trades.Last().BarsOnExit, startDate, endDate, Trade.RoundtripCommissionAndSlippagReports);
            // Set after the call because the private GetPerofmance leaves EquityAtBeginningOfRun
            // unset. It is the net profit, at the same commission, of the trades that exited
            // before startDate.
            performance.EquityAtBeginningOfRun = TradeHelper.GetTradesNetProfit(tradesBeforeRun, Trade.RoundtripCommissionAndSlippagReports);

            return performance;

        }

        /// <summary>
        /// Uses the same exit-date window as the overload above, but without a side filter and with
        /// a given commission. A non-null isEndDate replaces startDate only as the reported
        /// StartDate and in DaysCount, while the trade filter still uses startDate. For example,
        /// with startDate on the 10th and isEndDate on the 1st, trades exiting from the 10th on are
        /// counted, yet DaysCount is measured from the 1st.
        /// </summary>
        public PerformanceMetrics GetPerofmance(DateTime startDate, DateTime endDate, DateTime? isEndDate, float commission)
        {
            
            var trades = Trades.Where(t => t.ExitDateTime >= startDate && t.ExitDateTime < endDate).ToList();
            var tradesBeforeRun = Trades.Where(t => t.ExitDateTime < startDate).ToList();

            var startingDate = isEndDate ?? startDate;

            if (trades.Count == 0)
            {
                return new PerformanceMetrics
                {
                    StartDate =  startingDate,
                    EndDate = endDate,
                    DaysCount = Utils.GetDaysDifference(startingDate, endDate),
                    EquityAtBeginningOfRun = TradeHelper.GetTradesNetProfit(tradesBeforeRun, commission),
                };
            }
            
            var performance = GetPerofmance(trades, trades[0].BarsOnEntry, trades.Last().BarsOnExit, startingDate, endDate, commission);
            
            // Doesn't add equity at the beginning of run since last trade from the previous run is already 
            // included
            performance.EquityAtBeginningOfRun = TradeHelper.GetTradesNetProfit(tradesBeforeRun, commission);

            return performance;
        }

        /// <summary>
        /// The bar window is closed at both ends on BarsOnExit. With startBar 100 and endBar 199, a
        /// trade exiting on bar 199 is included and BarsCount is 100. The optional map from bar
        /// number to date supplies StartDate and EndDate when it holds startBar or endBar.
        /// </summary>
        public PerformanceMetrics GetPerofmance(int startBar, int endBar, DateTime? isEndDate, float commission, Dictionary<long, DateTime> barsNumberDateTime = null)
        {
            var trades = Trades.Where(t => t.BarsOnExit >= startBar && t.BarsOnExit <= endBar).ToList();
            var tradesBeforeBar = Trades.Where(t => t.BarsOnExit < startBar).ToList();

            // With no trades this overload reports only the bar count and earlier equity;
            // StartDate, EndDate and DaysCount are not set here, even when the map holds both
            // bars.
            if (trades.Count == 0)
            {
                return new PerformanceMetrics
                {
                    BarsCount = endBar - startBar + 1,
                    EquityAtBeginningOfRun = TradeHelper.GetTradesNetProfit(tradesBeforeBar, commission),
                };
            }

            // These are the first and last trade in list order, used as dates only when the map
            // gives none.
            var intermediateStartDate = trades[0].ExitDateTime;
            var intermediateEndDate = trades.Last().ExitDateTime;

            DateTime? startingDate = null, endingDate = null;

            if (barsNumberDateTime != null)
            {
                if (barsNumberDateTime.TryGetValue(startBar, out DateTime sDate))
                {
                    startingDate = sDate;
                }

                if (barsNumberDateTime.TryGetValue(endBar, out DateTime eDate))
                {
                    endingDate = eDate;
                }
            }

            // Start date priority is the mapped date for startBar, then isEndDate, then the first
            // trade's exit. The end date has no isEndDate step and falls straight back to the last
            // trade's exit.
            DateTime startDate = startingDate ?? isEndDate ?? intermediateStartDate;
            DateTime endDate = endingDate ?? intermediateEndDate;

            // Doesn't add equity at the beginning of run since last trade from the previous run is already 
            // included
            var performance = GetPerofmance(trades, startBar, endBar, startDate, endDate, commission);
            performance.EquityAtBeginningOfRun = TradeHelper.GetTradesNetProfit(tradesBeforeBar, commission);

            return performance;
        }

        /// <summary>
        /// Works like the bar overload above, but also takes explicit dates and always fills
        /// StartDate, EndDate and DaysCount, even for an empty window.
        /// </summary>
        public PerformanceMetrics GetPerofmance(int startBar, int endBar, DateTime? startDate, DateTime? endDate, DateTime? isEndDate,
            float commission, Dictionary<long, DateTime> barsNumberDateTime = null)
        {
            var trades = Trades.Where(t => t.BarsOnExit >= startBar && t.BarsOnExit <= endBar).ToList();
            var tradesBeforeBar = Trades.Where(t => t.BarsOnExit < startBar).ToList();
            DateTime? startTradeDate = null, endTradeDate = null;
            // These stay null for an empty window, which lets the date chains below fall through
            // to the nearest-bar lookup.
            if (trades.Count > 0)
            {
                startTradeDate = trades[0].ExitDateTime;
                endTradeDate = trades.Last().ExitDateTime;
            }

            DateTime? startingDate = null, endingDate = null;

            if (barsNumberDateTime != null)
            {
                if (barsNumberDateTime.TryGetValue(startBar, out DateTime sDate))
                {
                    startingDate = sDate;
                }

                if (barsNumberDateTime.TryGetValue(endBar, out DateTime eDate))
                {
                    endingDate = eDate;
                }
            }

            // Start priority is the mapped date, then isEndDate, then startDate, then the first
            // trade's exit.
            DateTime? intermediateStartDate = startingDate ?? isEndDate ?? startDate ?? startTradeDate;
            if(intermediateStartDate == null)
            {
                // We don't have any trades, and we don't have valid date ranges so let's just find the closest bar
                if (barsNumberDateTime?.Count > 0)
                {
                    // Picks the map entry whose bar number is nearest to startBar. With keys 90
                    // and 105 and startBar 100 the distances are 10 and 5, so the date for bar 105
                    // is used. On equal distances OrderBy keeps enumeration order, so the entry
                    // enumerated first wins.
                    intermediateStartDate = barsNumberDateTime.OrderBy(b => Math.Abs(b.Key - startBar)).Select(b => b.Value).FirstOrDefault();
                }
                else
                {
                    // With no map entries at all the date becomes DateTime.MinValue, which then
                    // also feeds DaysCount.
                    intermediateStartDate = DateTime.MinValue;
                }
            }

            // The end date takes the mapped date for endBar, or else whatever Utils.GetMaxDate
            // returns for the given endDate and the last trade's exit.
            DateTime? intermediateEndDate = endingDate ?? Utils.GetMaxDate(endDate, endTradeDate);
            if (intermediateEndDate == null)
            {
                // We don't have any trades, and we don't have valid date ranges so let's just find the closest bar
                if (barsNumberDateTime?.Count > 0)
                {
                    // Applies the same nearest-bar rule as for the start, measured from endBar.
                    intermediateEndDate = barsNumberDateTime.OrderBy(b => Math.Abs(endBar - b.Key)).Select(b => b.Value).FirstOrDefault();
                }
                else
                {
                    intermediateEndDate = DateTime.MinValue;
                }
            }

            // Both dates have values by now, since each null case above was replaced, so the
            // .Value reads below cannot throw.
            if (trades.Count == 0)
            {
                return new PerformanceMetrics
                {
                    BarsCount = endBar - startBar + 1,
                    StartDate = intermediateStartDate.Value,
                    EndDate = intermediateEndDate.Value,
                    DaysCount = Utils.GetDaysDifference(intermediateStartDate.Value, intermediateEndDate.Value),
                    EquityAtBeginningOfRun = TradeHelper.GetTradesNetProfit(tradesBeforeBar, commission),
                };
            }

            // Doesn't add equity at the beginning of run since last trade from the previous run is already 
            // included
            var performance = GetPerofmance(trades, startBar, endBar, intermediateStartDate.Value, intermediateEndDate.Value, commission);
            performance.EquityAtBeginningOfRun = TradeHelper.GetTradesNetProfit(tradesBeforeBar, commission);

            return performance;
        }

        /// <summary>
        /// Takes in account only Trades that are closed
        /// </summary>
        /// <param name="equity"></param>
        /// <param name="dates"></param>
        /// <returns></returns>
        private double CalculateAvgDistanceBetweenNewHighs(double[] equity, DateTime[] dates)
        {
            // Expects dates to run parallel to equity, one date per equity point. Empty input
            // gives 0.
            if (equity.Length == 0)
            {
                return 0;
            }

            // The first point seeds the running high whatever its value. Only a strictly higher
            // later point counts as a new high, so merely repeating the high does not end the gap.
            var equityCurrentMax = equity[0];
            var dateOfCurrentMax = dates[0];
            var distancesBetweenMax = new List<double>();

            for (var index = 1; index < equity.Length; index++)
            {
                var current = equity[index];

                if (current > equityCurrentMax)
                {
                    var currentDate = dates[index];
                    // Records the days since the previous high. For equity 10, 5, 12, 15 on days
                    // 0, 3, 7 and 8, new highs come on day 7 (gap 7) and day 8 (gap 1), giving an
                    // average of 4.
                    distancesBetweenMax.Add(currentDate.Subtract(dateOfCurrentMax).TotalDays);
                    equityCurrentMax = current;
                    dateOfCurrentMax = currentDate;
                }
            }

            if (distancesBetweenMax.Count == 0)
            {
                // Without any new high the result is the whole span from the first to the last
                // date, for example 30 for points 30 days apart, and 0 for a single point.
                return dates.Last().Subtract(dates[0]).TotalDays;
            }

            return distancesBetweenMax.Average();
        }

        /// <summary>
        /// Splits the equity curve into stretches, each running from a high to the next strictly
        /// higher point or to the last point, and measures each as the high minus the lowest point
        /// in between. Results are zero or negative: the largest drawdown, the mean of the five
        /// largest, the sum of triangle areas, and the high where the largest drawdown began. dates
        /// must run parallel to equity.
        /// </summary>
        private static void CalculateDrawdown(double[] equity, DateTime[] dates, out double maxDrawDown, out double avgOfTopFiveDrawdowns,
            out double sumOfAreasOfDrawdown, out double equityAtStartDrawdown)
        {
            maxDrawDown = 0;
            sumOfAreasOfDrawdown = 0;
            avgOfTopFiveDrawdowns = 0;
            equityAtStartDrawdown = 0;

            if (equity.Length == 0)
            {
                return;
            }

            double? high = null;
            double? low = null;
            DateTime? startDate = null;

            var drawdownEntities = new List<DrawdownEntity>(equity.Length);
            for (var index = 0; index < equity.Length; index++)
            {
                var iequity = equity[index];
                var date = dates[index];

                // Overwritten on every point. With a single point no drawdown is recorded, so the
                // method returns with that point's equity here rather than a peak.
                equityAtStartDrawdown = iequity;

                // lets define that new equity high appears or it's the end of equity curve
                if ((high != null && iequity > high.Value) || index == equity.Length - 1)
                {
                    if (high != null && low != null)
                    {
                        var drawdown = high.Value - Math.Min(low.Value, iequity);
                        drawdownEntities.Add(new DrawdownEntity
                        {
                            Drawdown = drawdown,
                            Peak = high.Value
                        });

                        // The area is a triangle whose height is the drawdown and whose base is
                        // the days from the high to the closing point. For equity 100, 80, 90, 120
                        // on days 0 to 3, the stretch closes on day 3 with drawdown 20 and area
                        // 0.5 times 20 times 3, which is 30.
                        var daysFromHighToLow = date.Subtract(startDate.Value).TotalDays;
                        var areaOfSingleDrawdown = 0.5 * drawdown * daysFromHighToLow;
                        sumOfAreasOfDrawdown += areaOfSingleDrawdown;
                    }
                }

                // reset drawdown data
                if (high == null || iequity > high.Value)
                {
                    // This reset runs after the check above, so the closing entry still uses the
                    // old high and low before they move to the new high.
                    low = iequity;
                    high = iequity;
                    startDate = date;
                }
                else if (low == null || iequity < low.Value)
                {
                    low = iequity;
                }
            }

            if (drawdownEntities.Count == 0) return;

            // sort descending
            drawdownEntities.Sort((a, b) => b.Drawdown.CompareTo(a.Drawdown));

            // Signs are flipped here so that all outputs are zero or negative; the earlier example
            // gives maxDrawDown -20, a sum of areas of -30 and a peak of 100. List.Sort is not
            // stable, so when several drawdowns tie for largest, which peak gets reported is not
            // fixed.
            maxDrawDown = -1 * drawdownEntities[0].Drawdown;
            equityAtStartDrawdown = drawdownEntities[0].Peak;
            sumOfAreasOfDrawdown = sumOfAreasOfDrawdown * -1;
            // Zero entries count toward the top five when there are fewer than five larger ones.
            // Entries 20, 0 and 0 average to 6.67, reported as -6.67.
            avgOfTopFiveDrawdowns = -1 * drawdownEntities.Take(5).Average(d => d.Drawdown);
        }

        /// <summary>
        /// Uses the same split as the overload above, but without dates, and returns only the
        /// largest drawdown (zero or negative) and the high it started from. A single point leaves
        /// that point's equity in equityAtStartDrawdown.
        /// </summary>
        private static void CalculateDrawdown(double[] equity, out double maxDrawDown, out double equityAtStartDrawdown)
        {
            maxDrawDown = 0;
            equityAtStartDrawdown = 0;

            if (equity.Length == 0)
            {
                return;
            }

            double? high = null;
            double? low = null;
            
            var drawdownEntities = new List<DrawdownEntity>(equity.Length);
            for (var index = 0; index < equity.Length; index++)
            {
                var iequity = equity[index];
                equityAtStartDrawdown = iequity;

                // lets define that new equity high appears or it's the end of equity curve
                if ((high != null && iequity > high.Value) || index == equity.Length - 1)
                {
                    if (high != null && low != null)
                    {
                        var drawdown = high.Value - Math.Min(low.Value, iequity);
                        drawdownEntities.Add(new DrawdownEntity
                        {
                            Drawdown = drawdown,
                            Peak = high.Value
                        });
                    }
                    
                }

                // reset drawdown data
                if (high == null || iequity > high.Value)
                {
                    low = iequity;
                    high = iequity;
                }
                else if (low == null || iequity < low.Value)
                {
                    low = iequity;
                }
            }

            if(drawdownEntities.Count == 0) return;

            // sort descending
            drawdownEntities.Sort((a,b) => b.Drawdown.CompareTo(a.Drawdown));

            maxDrawDown = -1 * drawdownEntities[0].Drawdown;
            equityAtStartDrawdown = drawdownEntities[0].Peak;
        }
        /// <summary>
        /// Tracks the running high and the lowest point since it, recording a drawdown each time a
        /// new low falls below the last one, so a single decline can add several entries. For 100,
        /// 90, 95, 80 the entries are 10 and 20, giving maxDrawDown -20 and a top-five average of
        /// -15. DefaultIfEmpty makes that average 0 when there are no drawdowns.
        /// </summary>
        private void CalculateMaximumDrawdown(double[] equity, out double maxDrawDown, out double avgOfFiveMaxDrawDowns)
        {
            var maxEquity = double.NegativeInfinity;
            var minEquity = double.PositiveInfinity;
            var drawdowns = new List<double>(equity.Length);

            maxDrawDown = 0;

            foreach (var i in equity)
            {
                // New Equity Maxima
                if (i > maxEquity)
                {
                    maxEquity = i;
                    minEquity = maxEquity;
                }
                else if (i < minEquity) // New Drawdown Mimima
                {
                    minEquity = i;
                    double drawDown = maxEquity - minEquity;
                    drawdowns.Add(drawDown);
                    if (drawDown > maxDrawDown)
                    {
                        maxDrawDown = drawDown;
                    }
                }
            }

            maxDrawDown = maxDrawDown * -1.0;
            avgOfFiveMaxDrawDowns = -1 * drawdowns.OrderByDescending(dd => dd).DefaultIfEmpty().Take(5).Average();
        }

        /// <summary>
        /// Estimates the worst drawdown reached while trades were open. For each trade this is the
        /// closed drawdown from the running high after the previous trade, plus that trade's
        /// MaxAdverseExcursion. Returns the most negative of these values, the per-trade list, the
        /// mean of the five most negative, a sum of triangle areas and the running high at the
        /// worst point. All arrays must run parallel, one entry per trade.
        /// </summary>
        private static void CalculateMaxDrawdownIntraday(double[] equity, DateTime[] dates, double[] tradeMaxAdverseExcursion,
            out double maxDrawDownIntraDay, out List<double> drawDownsIntraDay, 
            out double avgOfTopFiveDrawdowns, out double sumOfAreasOfDrawdown, out double equityAtStartDrawdown)
        {
            maxDrawDownIntraDay = 0;
            drawDownsIntraDay = null;
            avgOfTopFiveDrawdowns = 0;
            sumOfAreasOfDrawdown = 0;
            equityAtStartDrawdown = 0;

            if (equity.Length == 0)
            {
                return;
            }

            var length = equity.Length;
            double? high = null;
            double closedDrawdown = 0;
            double equityMaxDrawDownInterday = 0;
            double equityMinDrawDownInterday = 0;
            var date = dates[0];
            double drawdownBeforeTrade = 0;
            drawDownsIntraDay = new List<double>();
            var intermediateDrawdowns = new List<double>();

            for (var index = 0; index < length; index++)
            {
                var iequity = equity[index];
                date = dates[index];

                if (high == null)
                {

                    high = iequity;
                }
                else if (iequity > high.Value)
                {
                    high = iequity;
                }
                // This is the closed drawdown at this trade, zero or negative, measured from a
                // high that already includes this trade's own closing equity.
                var dd = iequity - high.Value;

                if (dd < closedDrawdown)
                {
                    closedDrawdown = dd;
                }

                intermediateDrawdowns.Add(dd);

                var maxadv = tradeMaxAdverseExcursion[index];
                // drawdownBeforeTrade is the closed drawdown after the previous trade (0 for the
                // first). A prior drawdown of -50 and an excursion of -30 give -80. This assumes
                // MaxAdverseExcursion is zero or negative.
                equityMaxDrawDownInterday = drawdownBeforeTrade + maxadv;
                drawDownsIntraDay.Add(equityMaxDrawDownInterday);

                if (equityMaxDrawDownInterday < equityMinDrawDownInterday)
                {
                    equityMinDrawDownInterday = equityMaxDrawDownInterday;
                    // Records the running high at the moment of a new worst intraday value. For
                    // equity 100, 80, 120 with excursions -10, -30, -5 the values are -10, -30 and
                    // -20 - 5 = -25, so the maximum is -30 with a high of 100.
                    equityAtStartDrawdown = high.Value;
                }

                // Saved only after use, so the next trade adds its excursion to this trade's
                // closed drawdown rather than to its own.
                drawdownBeforeTrade = dd;

            }

            maxDrawDownIntraDay = equityMinDrawDownInterday;

            DateTime? startDate = null;
            double? dDown = null;

            // A stretch starts at the first negative intraday value and ends at the first value of
            // zero or above, or at the last trade. Its area is half the deepest value times the
            // days between the start and end dates, so the area is already negative. The value at
            // the closing point, including a negative last value, is not compared with the
            // deepest. A stretch that only begins on the last trade adds nothing.
            for (var index = 0; index < length; index++)
            {
                var dd = drawDownsIntraDay[index];
                var currentDate = dates[index];

                if (dd < 0 && startDate == null)
                {
                    startDate = currentDate;
                    dDown = dd;
                }
                else if (startDate != null)
                {
                    if (dd >= 0 || index == length - 1)
                    {
                        var daysFromHighToLow = currentDate.Subtract(startDate.Value).TotalDays;
                        var areaOfSingleDrawdown = 0.5 * dDown.Value * daysFromHighToLow;
                        sumOfAreasOfDrawdown += areaOfSingleDrawdown;
                        startDate = null;
                        dDown = null;
                    }
                    else if (dd < 0)
                    {
                        if (dd < dDown)
                        {
                            dDown = dd;
                        }
                    }
                }
            }

            // sort drawdowns
            var orderedD = drawDownsIntraDay.OrderBy(d => d);
            // Ascending order puts the most negative values first. Zeros fill in when there are
            // fewer than five negatives, and the list is never empty here because equity is not.
            avgOfTopFiveDrawdowns = orderedD.Take(5).Average();
        }

        /// <summary>
        /// Returns 0 rather than infinity or NaN when the divisor is exactly zero, so ratios with
        /// no losses or no drawdown come out as 0.
        /// </summary>
        private static float Divide(float x, float y)
        {
            if (y == 0f) return 0;
            return x / y;
        }

        /// <summary>
        /// Gives each trade the signed length of the streak it ends: positive for wins, negative
        /// for losses. Profits 5, 3, -2, -1, -4, 6 give 1, 2, -1, -2, -3, 1. A trade with exactly
        /// zero net profit gets 0 and breaks any streak, even though the metrics below count it as
        /// a winner.
        /// </summary>
        private int[] GetConsecProfitability(List<Trade> trades, float commission)
        {
            var consecProfitability = new int[trades.Count];

            for (var i = 0; i < trades.Count; i++)
            {
                var currentSign = Math.Sign(trades[i].GetNetProfit(commission));

                if (i == 0)
                {
                    consecProfitability[i] = currentSign;
                }
                else
                {
                    var previousConsec = consecProfitability[i - 1];
                    var concCount = Math.Sign(previousConsec) == currentSign ? previousConsec : 0;
                    consecProfitability[i] = concCount + currentSign;
                }
            }

            return consecProfitability;
        }

        /// <summary>
        /// Needs a non-empty trades list, and the public overloads call it only when their window
        /// has trades. Trades are used in the order given, and EquityAtBeginningOfRun is left for
        /// the caller to set.
        /// </summary>
        private PerformanceMetrics GetPerofmance(List<Trade> trades, int startBar, int endBar, DateTime startDate, DateTime endDate, float commission)
        {
            var performanceMetrics = new PerformanceMetrics();

            // A trade with zero net profit counts as a winner here.
            var winningTrades = trades.Where(t => t.GetNetProfit(commission) >= 0).ToArray();
            var losingTrades = trades.Where(t => t.GetNetProfit(commission) < 0).ToArray();
            var netProfitPerTrade = trades.Select(t => t.GetNetProfit(commission)).ToArray();
            // DefaultIfEmpty puts a single 0 in place of an empty profits array, so Average, Sum,
            // Max and Min still work. With no losing trades, AvgLosingTrade, GrossLoss and
            // LargestLosingTrade are therefore 0.
            var winningTradesProfits = winningTrades.Select(t => t.GetNetProfit(commission)).DefaultIfEmpty().ToArray();
            var losingTradesProfit = losingTrades.Select(t => t.GetNetProfit(commission)).DefaultIfEmpty().ToArray();
            var tradesNumbers = TradeHelper.GetTradesNumbers(trades);
            var tradesDates = TradeHelper.GetTradesDates(trades);
            var equityPoints = TradeHelper.GetTradesEquity(trades, commission);
            var consecProfitability = GetConsecProfitability(trades, commission);

            performanceMetrics.AvgBarsInWinners = (float)winningTrades.Select(t => t.BarsInMarket).DefaultIfEmpty().Average();
            performanceMetrics.AvgBarsInLosers = (float)losingTrades.Select(t => t.BarsInMarket).DefaultIfEmpty().Average();
            performanceMetrics.AvgWinningTrade = winningTradesProfits.Average();
            performanceMetrics.AvgLosingTrade = losingTradesProfit.Average();
            // Reported as a negative total with one commission per trade, so 10 trades at 5 give
            // -50.
            performanceMetrics.Commission = -trades.Count * commission;
            performanceMetrics.GrossProfit = winningTradesProfits.Sum();
            performanceMetrics.GrossLoss = losingTradesProfit.Sum();
            performanceMetrics.MedianTrade = netProfitPerTrade.Median();
            // GrossLoss is already negative, so gross profit 300 and gross loss -100 give a net
            // profit of 200.
            performanceMetrics.NetProfit = performanceMetrics.GrossProfit + performanceMetrics.GrossLoss;
            performanceMetrics.TradesCount = trades.Count;

            performanceMetrics.AvgDistanceBetweenNewHighs = (float)CalculateAvgDistanceBetweenNewHighs(equityPoints, tradesDates);
            performanceMetrics.AvgTrade = performanceMetrics.NetProfit / performanceMetrics.TradesCount;
            performanceMetrics.BarsCount = endBar - startBar + 1;
            performanceMetrics.StartDate = startDate;
            performanceMetrics.EndDate = endDate;
            performanceMetrics.DaysCount = Utils.GetDaysDifference(performanceMetrics.StartDate, performanceMetrics.EndDate);
            performanceMetrics.LargestWinningTrade = winningTradesProfits.Max();
            performanceMetrics.LargestLosingTrade = losingTradesProfit.Min();
            performanceMetrics.LosingTradesCount = losingTrades.Length;
            performanceMetrics.MaxConsecWinners = consecProfitability.Max();
            performanceMetrics.MaxConsecLosers = -consecProfitability.Min();

            {
                // Closed-trade values are written first. In OpenTradeDrawdown mode the block below
                // overwrites the area sum, top-five average and start equity, while
                // MaxDrawdownClosed keeps the closed value.
                CalculateDrawdown(equityPoints, tradesDates, out double maxDrawDown, out double avgOfTopFiveDrawdowns,
                    out double sumOfAreasOfDrawdown, out double equityAtStartDrawdown);
                performanceMetrics.MaxDrawdownClosed = (float)maxDrawDown;
                performanceMetrics.SumOfAreasOfDrawdown = (float)sumOfAreasOfDrawdown;
                performanceMetrics.AvgOfTopFiveDrawdowns = (float)avgOfTopFiveDrawdowns;
                performanceMetrics.EquityAtStartDrawdown = (float)equityAtStartDrawdown;
            }

            double maxDrawDownIntraDay;
            List<double> drawDownIntraDay;

            {
                var maxAdversesForTrades = trades.Select(t => t.MaxAdverseExcursion).ToArray();
                CalculateMaxDrawdownIntraday(equityPoints, tradesDates, maxAdversesForTrades, out maxDrawDownIntraDay,
                    out drawDownIntraDay, out double avgOfTopFiveDrawdowns, out double sumOfAreasOfDrawdown, out double equityAtStartDrawdown);

                performanceMetrics.MaxDrawdownIntraday = (float)maxDrawDownIntraDay;
                // If DrawdownMode is neither of the values checked here, MaxDrawdown keeps its
                // default.
                if (DrawdownMode == DrawdownModes.OpenTradeDrawdown)
                {
                    performanceMetrics.SumOfAreasOfDrawdown = (float)sumOfAreasOfDrawdown;
                    performanceMetrics.AvgOfTopFiveDrawdowns = (float)avgOfTopFiveDrawdowns;
                    performanceMetrics.EquityAtStartDrawdown = (float)equityAtStartDrawdown;
                    performanceMetrics.MaxDrawdown = (float)maxDrawDownIntraDay;
                }
                else if (DrawdownMode == DrawdownModes.ClosedTradeDrawdown)
                {
                    performanceMetrics.MaxDrawdown = performanceMetrics.MaxDrawdownClosed;
                }
            }

            // Correlates the equity series with the trade numbers and, for PearsonDate, with exit
            // dates as OLE Automation values.
            performanceMetrics.Pearson = (float)Correlation.Pearson(tradesNumbers, equityPoints);
            performanceMetrics.PearsonDate = (float)Correlation.Pearson(tradesDates.Select(d => d.ToOADate()), equityPoints);

            // Calculated measures
            performanceMetrics.WinningTradesCount = winningTrades.Length;
            // Multiplying by 1f forces float division, so 7 winners out of 10 give 0.7.
            performanceMetrics.PercentProfitable = 1f * performanceMetrics.WinningTradesCount / performanceMetrics.TradesCount;
            // GrossLoss is negative, so it is negated: gross profit 300 and loss -100 give a
            // profit factor of 3. Divide returns 0 when there are no losses.
            performanceMetrics.ProfitFactor = Divide(performanceMetrics.GrossProfit, -performanceMetrics.GrossLoss);
            performanceMetrics.RatioAvgWinAvgLoss = Divide(performanceMetrics.AvgWinningTrade, -performanceMetrics.AvgLosingTrade);
            // This is the population standard deviation of per-trade net profit. SharpeRatio is
            // the average trade divided by it, measured per trade.
            performanceMetrics.TradeStdev = (float)Statistics.PopulationStandardDeviation(netProfitPerTrade);
            performanceMetrics.SharpeRatio = Divide(performanceMetrics.AvgTrade, performanceMetrics.TradeStdev);
            {
                // Scales the average win by the winning count reduced by its square root, and the
                // average loss by the losing count increased by its square root. With an average
                // win of 100 over 9 winners and an average loss of -50 over 4 losers, the result
                // is 100 * (9 - 3) + -50 * (4 + 2) = 300.
                float profitTerm = performanceMetrics.AvgWinningTrade *
                                   (float)(performanceMetrics.WinningTradesCount - Math.Sqrt(performanceMetrics.WinningTradesCount));
                float lossTerm = performanceMetrics.AvgLosingTrade *
                                 (float)(performanceMetrics.LosingTradesCount + Math.Sqrt(performanceMetrics.LosingTradesCount));
                performanceMetrics.Prom = profitTerm + lossTerm;
            }

            if (SQNMetricsEnabled)
            {
                var tradesCount = trades.Count;
                // Group sizes are n*0.33+0.5 and n*0.67+0.5, rounded; for 10 trades that is 3.8
                // rounding to 4 and 7.2 rounding to 7. Math.Round rounds halves to even by
                // default.
                var oneThirdGroupSize = (int)Math.Round(tradesCount * (0.33) + 0.5);
                var twoThirdsGroupSize = (int)Math.Round(tradesCount * (0.67) + 0.5);

                // Trades are ordered newest first, so Take picks the most recent ones. These are
                // deferred queries, sorted again each time a helper enumerates them.
                var sortedTradesByDateDesc = trades.OrderByDescending(t => t.ExitDateTime);
                var lastTwoThirds = sortedTradesByDateDesc.Take(twoThirdsGroupSize);
                var lastOneThird = sortedTradesByDateDesc.Take(oneThirdGroupSize);

                performanceMetrics.SQNGroup1 = CalcSQN(sortedTradesByDateDesc, commission);
                performanceMetrics.SQNGroup2 = CalcSQN(lastTwoThirds, commission);
                performanceMetrics.SQNGroup3 = CalcSQN(lastOneThird, commission);

                performanceMetrics.SQNScoreGroup1 = CalcSQNScore(sortedTradesByDateDesc, commission);
                performanceMetrics.SQNScoreGroup2 = CalcSQNScore(lastTwoThirds, commission);
                performanceMetrics.SQNScoreGroup3 = CalcSQNScore(lastOneThird, commission);

                if (DrawdownMode == DrawdownModes.ClosedTradeDrawdown)
                {
                    // The divisor 3, 2 or 1 matches each group's share of the trades. Each helper
                    // sorts its group oldest first again before building equity.
                    performanceMetrics.NetProfitDrawdownSQNGroup1 = CalcNetProfitDrawDown(sortedTradesByDateDesc, commission, 3);
                    performanceMetrics.NetProfitDrawdownSQNGroup2 = CalcNetProfitDrawDown(lastTwoThirds, commission, 2);
                    performanceMetrics.NetProfitDrawdownSQNGroup3 = CalcNetProfitDrawDown(lastOneThird, commission, 1);
                }
                else
                {
                    performanceMetrics.NetProfitDrawdownSQNGroup1 = CalcNetProfitDrawDownIntraday(sortedTradesByDateDesc, commission, 3);
                    performanceMetrics.NetProfitDrawdownSQNGroup2 = CalcNetProfitDrawDownIntraday(lastTwoThirds, commission, 2);
                    performanceMetrics.NetProfitDrawdownSQNGroup3 = CalcNetProfitDrawDownIntraday(lastOneThird, commission, 1);
                }
            }

            // Union removes duplicates, so ToDictionary gets unique keys. The dictionary is used
            // only to test which fitness types are listed; its 0 values are not read.
            var fitnessesEnabled = PerformanceMetrics.Fitnesses.Keys.Union(StabilityScore.FitnessDictionary.Keys).ToDictionary(k => k, v => 0f);

            //Volatility fitnesses
            {
                if (DataManager.AverageRangesShort.Count > 0 && fitnessesEnabled.ContainsKey(FitnessType.VBasePlusMinusShort))
                {
                    // Each trade's net profit is divided by the average range stored for the date
                    // part of its exit time, and the results are summed.
                    performanceMetrics.VBasePlusMinusShort = trades.Select(t => t.GetNetProfit(commission) / DataManager.AverageRangesShort[t.ExitDateTime.Date]).Sum();
                }

                if (DataManager.AverageRangesMedium.Count > 0 && fitnessesEnabled.ContainsKey(FitnessType.VBasePlusMinusMedium))
                {
                    performanceMetrics.VBasePlusMinusMedium = trades.Select(t => t.GetNetProfit(commission) / DataManager.AverageRangesMedium[t.ExitDateTime.Date]).Sum();
                }

                if (DataManager.AverageRangesLong.Count > 0 && fitnessesEnabled.ContainsKey(FitnessType.VBasePlusMinusLong))
                {
                    performanceMetrics.VBasePlusMinusLong = trades.Select(t => t.GetNetProfit(commission) / DataManager.AverageRangesLong[t.ExitDateTime.Date]).Sum();
                }
            }

            // The sign * Math.Abs(...) pattern below makes a combined fitness follow the sign of
            // NetProfit alone. For NetProfitPearsonProfitFactorSharpeRatio with net profit 1000,
            // Sharpe 0.5, profit factor 2 and Pearson 0.6, the product is 1000 * 0.5 * 2 * -0.2 =
            // -200, which is reported as 200.
            var sign = Math.Sign(performanceMetrics.NetProfit);
            if (fitnessesEnabled.ContainsKey(FitnessType.NetProfitAvgDistanceBetweenNewHighs))
            {
                performanceMetrics.NetProfitAvgDistanceBetweenNewHighs =
                    Divide(performanceMetrics.NetProfit, performanceMetrics.AvgDistanceBetweenNewHighs);
            }
            if (fitnessesEnabled.ContainsKey(FitnessType.NetProfitAvgTrade))
            {
                performanceMetrics.NetProfitAvgTrade = sign * Math.Abs(performanceMetrics.NetProfit * performanceMetrics.AvgTrade);
            }
            if (fitnessesEnabled.ContainsKey(FitnessType.NetProfitDrawdown))
            {
                // MaxDrawdown is zero or negative, so it is negated: a net profit of 1000 over a
                // drawdown of -250 gives 4. Unlike the combined ratios, this one gets no sign
                // adjustment.
                performanceMetrics.NetProfitDrawdown = Divide(performanceMetrics.NetProfit, -performanceMetrics.MaxDrawdown);
            }
            if (fitnessesEnabled.ContainsKey(FitnessType.NetProfitAvgOfTopFiveDrawDowns))
            {
                performanceMetrics.NetProfitAvgOfTopFiveDrawDowns = Divide(performanceMetrics.NetProfit, -performanceMetrics.AvgOfTopFiveDrawdowns);
            }
            if (fitnessesEnabled.ContainsKey(FitnessType.NetProfitSumOfAreasOfDrawdown))
            {
                performanceMetrics.NetProfitSumOfAreasOfDrawdown = Divide(performanceMetrics.NetProfit, -performanceMetrics.SumOfAreasOfDrawdown);
            }
            if (fitnessesEnabled.ContainsKey(FitnessType.NetProfitDrawdownPearsonProfitFactorSharpeRatio))
            {
                performanceMetrics.NetProfitDrawdownPearsonProfitFactorSharpeRatio =
                    sign * Math.Abs(Divide(performanceMetrics.NetProfit * (performanceMetrics.Pearson - 0.5f) * performanceMetrics.ProfitFactor * performanceMetrics.SharpeRatio,  -performanceMetrics.MaxDrawdown));
            }
            if (fitnessesEnabled.ContainsKey(FitnessType.NetProfitDrawdownProfitFactor))
            {
                performanceMetrics.NetProfitDrawdownProfitFactor = sign * Math.Abs(Divide(performanceMetrics.NetProfit * performanceMetrics.ProfitFactor,  -performanceMetrics.MaxDrawdown));
            }
            if (fitnessesEnabled.ContainsKey(FitnessType.NetProfitDrawdownWinners))
            {
                performanceMetrics.NetProfitDrawdownWinners =sign* Math.Abs(Divide(performanceMetrics.NetProfit * performanceMetrics.WinningTradesCount, -performanceMetrics.MaxDrawdown));
            }
            if (fitnessesEnabled.ContainsKey(FitnessType.NetProfitPearson))
            {
                performanceMetrics.NetProfitPearson = sign * Math.Abs(performanceMetrics.NetProfit * performanceMetrics.Pearson);
            }
            if (fitnessesEnabled.ContainsKey(FitnessType.NetProfitPearsonProfitFactorSharpeRatio))
            {
                performanceMetrics.NetProfitPearsonProfitFactorSharpeRatio =
                    sign * Math.Abs(performanceMetrics.NetProfit * performanceMetrics.SharpeRatio * performanceMetrics.ProfitFactor * (performanceMetrics.Pearson - 0.8f));
            }
            if (fitnessesEnabled.ContainsKey(FitnessType.NetProfitPearsonSquared))
            {
                performanceMetrics.NetProfitPearsonSquared = sign * Math.Abs(performanceMetrics.NetProfit * performanceMetrics.Pearson * performanceMetrics.Pearson);
            }
            if (fitnessesEnabled.ContainsKey(FitnessType.NetProfitProfitFactor))
            {
                performanceMetrics.NetProfitProfitFactor = sign * Math.Abs(performanceMetrics.NetProfit * performanceMetrics.ProfitFactor);
            }
            if (fitnessesEnabled.ContainsKey(FitnessType.NetProfitProfitFactorSharpeRatio))
            {
                performanceMetrics.NetProfitProfitFactorSharpeRatio = sign * Math.Abs(performanceMetrics.NetProfit * performanceMetrics.ProfitFactor * performanceMetrics.SharpeRatio);
            }
            if (fitnessesEnabled.ContainsKey(FitnessType.NetProfitSharpeRatio))
            {
                performanceMetrics.NetProfitSharpeRatio = sign * Math.Abs(performanceMetrics.NetProfit * performanceMetrics.SharpeRatio);
            }

            return performanceMetrics;   
        }

        /// <summary>
        /// Computes ten times the mean over MathNet's sample standard deviation of per-trade net
        /// profit, so a mean of 50 and a deviation of 100 give 5. An empty group gives 0.
        /// </summary>
        private static float CalcSQN(IEnumerable<Trade> trades, float commission)
        {
            if (!trades.Any())
            {
                return 0;
            }

            var tradesProfits = trades.Select(t => t.GetNetProfit(commission));

            var average = tradesProfits.Average();
            var stdDev = (float)tradesProfits.StandardDeviation();

            return 10 * Divide(average, stdDev);
        }

        /// <summary>
        /// Scales the mean over the standard deviation by the square root of the trade count: 16
        /// trades with mean 50 and deviation 100 give 4 * 0.5 = 2.
        /// </summary>
        private static float CalcSQNScore(IEnumerable<Trade> trades, float commission)
        {
            if (!trades.Any())
            {
                return 0;
            }

            var tradesProfits = trades.Select(t => t.GetNetProfit(commission));

            var average = tradesProfits.Average();
            var stdDev = (float)tradesProfits.StandardDeviation();

            return (float)Math.Sqrt(trades.Count()) * Divide(average, stdDev);
        }

        /// <summary>
        /// Sorts the group oldest first, builds its equity series, and divides its net profit by
        /// the negated closed maximum drawdown, then by division. A net profit of 600 with a
        /// drawdown of -200 and a division of 3 gives 1; with no drawdown the result is 0.
        /// </summary>
        private static float CalcNetProfitDrawDown(IEnumerable<Trade> trades, float commission, float division)
        {
            if (!trades.Any())
            {
                return 0;
            }

            var closedTrades = trades.OrderBy(t => t.ExitDateTime);
            var tradesDates = TradeHelper.GetTradesDates(closedTrades);
            var sum = closedTrades.Sum(t => t.GetNetProfit(commission));

            CalculateDrawdown(TradeHelper.GetTradesEquity(closedTrades.ToList(), commission), tradesDates, out var maxDrawDown, out var avg,  out var areasum, out var eq);

            return Divide(sum, (float)-maxDrawDown) / division;
        }

        
        /// <summary>
        /// Works like CalcNetProfitDrawDown, except the drawdown is the intraday one built from
        /// each trade's MaxAdverseExcursion.
        /// </summary>
        private static float CalcNetProfitDrawDownIntraday(IEnumerable<Trade> trades, float commission, float division)
        {
            if (!trades.Any())
            {
                return 0;
            }

            var closedTrades = trades.OrderBy(t => t.ExitDateTime);
            var tradesDates = TradeHelper.GetTradesDates(closedTrades);
            var sum = closedTrades.Sum(t => t.GetNetProfit(commission));

            var equity = TradeHelper.GetTradesEquity(closedTrades.ToList(), commission);
            var tradeMax = closedTrades.Select(t => t.MaxAdverseExcursion).ToArray();

            CalculateMaxDrawdownIntraday(equity, tradesDates, tradeMax, out var maxDrawDown,
                out var list, out var avg,  out var areasum, out var eq);

            return Divide(sum, (float)-maxDrawDown) / division;
        }

        /// <summary>
        /// Shows the run by its Inputs, or an empty string when Inputs is null.
        /// </summary>
        public override string ToString()
        {
            return Inputs ?? "";
        }
    }
}
