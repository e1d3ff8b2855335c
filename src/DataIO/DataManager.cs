using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DataIO
{
    public static class DataManager
    {
        /// <summary>
        /// The format table cells are read with.
        /// </summary>
        public static IFormatProvider NumbersFormat { get; } = CultureInfo.InvariantCulture;

        /// <summary>
        /// Average true range per calendar date, over the short, medium and long spans.
        /// </summary>
        public static Dictionary<DateTime, float> AverageRangesShort { get; } = new Dictionary<DateTime, float>();
        public static Dictionary<DateTime, float> AverageRangesMedium { get; } = new Dictionary<DateTime, float>();
        public static Dictionary<DateTime, float> AverageRangesLong { get; } = new Dictionary<DateTime, float>();

        /// <summary>
        /// Fills the average ranges from the prices: each calendar date gets the mean true range of
        /// the last 5 (short), 20 (medium) and 60 (long) days up to and including it, fewer at the
        /// start. A new call replaces what was there.
        /// </summary>
        public static void CalcAverageRanges(Dictionary<DateTime, PriceBar> prices)
        {
            var days = prices.Values.GroupBy(b => b.Time.Date).OrderBy(g => g.Key).Select(g => new
            {
                Date = g.Key,
                High = g.Max(b => b.High),
                Low = g.Min(b => b.Low),
                Close = g.OrderBy(b => b.Time).Last().Close
            }).ToArray();
            var trueRanges = days.Select((d, i) => i == 0 ? d.High - d.Low : Utils.CalcTrueRange(d.High, d.Low, days[i - 1].Close)).ToArray();

            foreach (var (ranges, length) in new[] { (AverageRangesShort, 5), (AverageRangesMedium, 20), (AverageRangesLong, 60) })
            {
                ranges.Clear();
                for (int i = 0; i < days.Length; i++)
                {
                    int first = Math.Max(0, i - length + 1);
                    ranges[days[i].Date] = trueRanges.Skip(first).Take(i - first + 1).Average();
                }
            }
        }
    }
}
