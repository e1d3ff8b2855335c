using System;
using System.Collections.Generic;
using System.Linq;

namespace DataIO
{
    /// <summary>
    /// Series built from trades in the order given, with each trade's profit net of the given
    /// round-trip commission.
    /// </summary>
    public static class TradeHelper
    {
        public static float GetTradesNetProfit(List<Trade> trades, float commission)
        {
            return trades.Sum(t => t.GetNetProfit(commission));
        }

        /// <summary>
        /// 1, 2, … n: the x axis of the Pearson measure.
        /// </summary>
        public static double[] GetTradesNumbers(List<Trade> trades)
        {
            return Enumerable.Range(1, trades.Count).Select(i => (double)i).ToArray();
        }

        public static DateTime[] GetTradesDates(IEnumerable<Trade> trades)
        {
            return trades.Select(t => t.ExitDateTime).ToArray();
        }

        /// <summary>
        /// Closed-trade equity: the running sum of net profit after each trade.
        /// </summary>
        public static double[] GetTradesEquity(List<Trade> trades, float commission)
        {
            double equity = 0;
            return trades.Select(t => equity += t.GetNetProfit(commission)).ToArray();
        }

        /// <summary>
        /// Net profit per exit time, one point per distinct exit time, ascending.
        /// </summary>
        public static DateTimePointPair[] GetTradesDatesNetProfit(List<Trade> trades, float commission)
        {
            return trades.GroupBy(t => t.ExitDateTime).OrderBy(g => g.Key)
                .Select(g => new DateTimePointPair { DateTime = g.Key, Value = g.Sum(t => t.GetNetProfit(commission)) }).ToArray();
        }

        /// <summary>
        /// The close of the bar at each trade's exit time; a trade with no bar at that time is
        /// left out.
        /// </summary>
        public static double[] GetTradesClosingPrices(Dictionary<DateTime, PriceBar> prices, IEnumerable<Trade> trades)
        {
            return trades.Where(t => prices.ContainsKey(t.ExitDateTime)).Select(t => (double)prices[t.ExitDateTime].Close).ToArray();
        }

        /// <summary>
        /// A period's value in a periodical table column is bad when it lies below the average
        /// row's value by more than badPeriods percent of the average's size.
        /// </summary>
        public static bool IsBadPeriod(float value, float average, float badPeriods, int column)
        {
            return value < average - Math.Abs(average) * badPeriods / 100;
        }
    }
}
