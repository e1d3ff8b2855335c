using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DataIO;

namespace DataIO.Tests
{
    /// <summary>
    /// Builds the optimizer's records in code: trades as 68-byte records read back with
    /// Trade.FromBytes, and one daily bar per bar number.
    /// </summary>
    public static class TestData
    {
        public static readonly DateTime FirstDay = new DateTime(2020, 1, 1);

        /// <summary>The day of a bar number: bar 1 is FirstDay.</summary>
        public static DateTime Day(int bar) => FirstDay.AddDays(bar - 1);

        public static byte[] TradeRecord(int entryBar, int exitBar, double profit, Positions position = Positions.Long, double maxDrawdown = 0)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write((int)(Day(entryBar) - Trade.DateOffset).TotalDays);
                writer.Write(0);
                writer.Write(100.0);
                writer.Write((int)(Day(exitBar) - Trade.DateOffset).TotalDays);
                writer.Write(0);
                writer.Write(101.0);
                writer.Write(1);
                writer.Write((int)position);
                writer.Write(profit);
                writer.Write(maxDrawdown);
                writer.Write(exitBar - entryBar);
                writer.Write(exitBar);
                writer.Write(0);
                return stream.ToArray();
            }
        }

        public static Trade MakeTrade(int entryBar, int exitBar, double profit, Positions position = Positions.Long, double maxDrawdown = 0)
            => Trade.FromBytes(TradeRecord(entryBar, exitBar, profit, position, maxDrawdown), 0);

        /// <summary>A run whose trades are (entry bar, exit bar, profit) triples.</summary>
        public static Run MakeRun(string inputs, params (int entry, int exit, double profit)[] trades)
            => new Run { Inputs = inputs, Trades = trades.Select(t => MakeTrade(t.entry, t.exit, t.profit)).ToList() };

        /// <summary>
        /// Runs on every input pair: a trade every 5 bars up to lastBar, whose profit depends on
        /// the inputs and the time, so that different runs lead in different windows.
        /// </summary>
        public static Run[] MakeRuns(int lastBar)
        {
            var runs = new List<Run>();
            foreach (var a in new[] { 1, 2, 3 })
                foreach (var b in new[] { 10, 20 })
                {
                    var trades = new List<(int, int, double)>();
                    for (int bar = 1; bar + 3 <= lastBar; bar += 5)
                        trades.Add((bar, bar + 3, Math.Round(100 * Math.Sin(bar / (20.0 * a) + b) + 10 * a, 2)));
                    runs.Add(MakeRun(a + " " + b, trades.ToArray()));
                }
            return runs.ToArray();
        }

        /// <summary>One daily bar per bar number, keyed by time.</summary>
        public static Dictionary<DateTime, PriceBar> MakePrices(int lastBar)
            => Enumerable.Range(1, lastBar).ToDictionary(Day, b => new PriceBar { Time = Day(b), High = 102 + b % 3, Low = 99, Close = 100 + b % 5 });

        public static Parameter[] Parameters => new[]
        {
            new Parameter { Name = "A", Start = 1, Stop = 3, Increment = 1, Index = 0 },
            new Parameter { Name = "B", Start = 10, Stop = 20, Increment = 10, Index = 1 },
        };

        public static string TempFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "wfa-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
