/*
 * Builds temporary data folders and checks how WFData, FileHelper, DataLoader, Trade and PriceBar
 * read them. PriceRecord and TradeLists build the binary layouts byte by byte. OptimizerFolder
 * writes a full set of optimizer files under the prefix S, and the first two tests both read that
 * set. Each test reads only files it has just written, so it starts from known contents. Static
 * settings and the thread culture that a test changes are put back in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using DataIO;
using WalkForwardOptimizer;
using Xunit;

namespace DataIO.Tests
{
    /// <summary>Reading the optimizer's files, finding a data folder's files, and the trade and bar records.</summary>
    public class DataFilesTests
    {
        /// <summary>
        /// Lays out one price record in the machine's byte order, 56 bytes in all. It starts with
        /// five doubles: the time as days since 1 January 1900, then open, high, low and close. The
        /// up and down volumes follow as two longs.
        /// </summary>
        static byte[] PriceRecord(DateTime time, double open, double high, double low, double close, long volumeUp = 0, long volumeDown = 0)
        {
            var bytes = new[] { (time - new DateTime(1900, 1, 1)).TotalDays, open, high, low, close }.SelectMany(BitConverter.GetBytes)
                .Concat(BitConverter.GetBytes(volumeUp)).Concat(BitConverter.GetBytes(volumeDown));
            return bytes.ToArray();
        }

        /// <summary>
        /// A trade-sized block of zero bytes, which TradeLists writes in front of each run.
        /// </summary>
        static readonly byte[] Marker = new byte[Trade.SizeInBytes];

        /// <summary>Two runs, each started by a marker: three trades, then five.</summary>
        static byte[] TradeLists() => new[]
        {
            Marker, TestData.TradeRecord(1, 2, 10), TestData.TradeRecord(3, 4, 20), TestData.TradeRecord(5, 6, -5),
            Marker, TestData.TradeRecord(1, 3, 30), TestData.TradeRecord(4, 5, 40), TestData.TradeRecord(6, 7, 1), TestData.TradeRecord(8, 9, 2), TestData.TradeRecord(10, 11, 3),
        }.SelectMany(b => b).ToArray();

        /// <summary>
        /// Writes the five files WFData reads, all with the prefix S: input names, input ranges,
        /// two iteration counts, one price bar and the two runs of trades.
        /// </summary>
        static string OptimizerFolder()
        {
            var folder = TestData.TempFolder();
            // Names come as number and name pairs ending in a NUL character. The trailing "Version
            // 3" is expected not to show up among the names.
            File.WriteAllText(Path.Combine(folder, "S.input_names.bin"), "1 Fast 2 Slow Version 3\0");
            // Each input is given as number, name, start, stop and increment: Fast runs from 5 to
            // 20 by 5, and Slow from 10 to 30 by 10.
            File.WriteAllText(Path.Combine(folder, "S.input_ranges.bin"), "1 Fast 5 20 5 2 Slow 10 30 10\0");
            File.WriteAllBytes(Path.Combine(folder, "S.iterations.bin"), new[] { 7, 9 }.SelectMany(BitConverter.GetBytes).ToArray());
            File.WriteAllBytes(Path.Combine(folder, "S.pricedata.bin"), PriceRecord(new DateTime(2020, 3, 2, 16, 0, 0), 1, 4, 0.5, 3, 1200, 800));
            File.WriteAllBytes(Path.Combine(folder, "S.tradelists.bin"), TradeLists());
            return folder;
        }

        [Fact]
        public void WFDataReadsTheOptimizersFiles()
        {
            var folder = OptimizerFolder();
            var data = new WFData { FolderName = folder };

            Assert.Equal(new[] { "Fast", "Slow" }, data.GetInputNames());
            var parameters = data.GetParameters();
            Assert.Equal(new[] { 5.0, 20, 5, 10, 30, 10 }, parameters.SelectMany(p => new[] { p.Start, p.Stop, p.Increment }));
            // Steps count both ends of the range: (20 − 5) / 5 + 1 = 4 and (30 − 10) / 10 + 1 = 3.
            Assert.Equal(new[] { 4, 3 }, parameters.Select(p => p.Steps));
            // A single value is one step, and a fractional range keeps its end value.
            Assert.Equal(new[] { 1, 4 }, new[] { new WFInput { Start = 5, Stop = 5, Increment = 1 }, new WFInput { Start = 0.1, Stop = 0.7, Increment = 0.2 } }.Select(p => p.Steps));
            // The float form of the same range, 0.1 to 0.7 by 0.2, must still give four steps
            // (0.1, 0.3, 0.5, 0.7) despite float rounding.
            Assert.Equal(4, new Parameter { Start = 0.1f, Stop = 0.7f, Increment = 0.2f }.Steps);

            var inputsFile = Path.Combine(folder, "S.inputs.bin");
            // WriteInputs stores the four values in the folder's inputs file. GetInputs then reads
            // them back from the folder, and ReadInputs reads them from the explicit path.
            data.WriteInputs(inputsFile, new[] { 5.0, 10, 15, 30 });
            Assert.Equal(new[] { 5.0, 10, 15, 30 }, data.GetInputs());
            Assert.Equal(data.GetInputs(), data.ReadInputs(inputsFile));
            // The two ints written to S.iterations.bin come back in their written order.
            Assert.Equal(new[] { 7, 9 }, data.GetIterations());

            // The file holds one record, so Single also checks that no extra bar is made from it.
            var bar = data.GetPrices().Single();
            Assert.Equal(new DateTime(2020, 3, 2, 16, 0, 0), bar.DateTimeValue);
            Assert.Equal(new[] { 1, 4, 0.5, 3 }, new[] { bar.Open, bar.High, bar.Low, bar.Close });
            Assert.Equal(1200, bar.VolumeUp);
            Assert.Equal(800, bar.VolumeDown);
            // The record has seven eight-byte fields, and GetPriceData is expected to give a
            // length of seven.
            Assert.Equal(7, data.GetPriceData().Length);

            var trades = data.GetTrades();
            // There are ten trades over both runs; the two zero markers are not counted as trades.
            Assert.Equal(10, trades.Length);
            Assert.Equal(2, data.Runs);
            Assert.Equal(new[] { TestData.Day(1), TestData.Day(1) }, data.PeriodStart);
            Assert.Equal(new[] { TestData.Day(5), TestData.Day(10) }, data.PeriodStop);
            // BarsList matches the number of trades in each run, 3 and 5.
            Assert.Equal(new[] { 3, 5 }, data.BarsList);
            // Run sums: 10 + 20 − 5 = 25 and 30 + 40 + 1 + 2 + 3 = 76.
            Assert.Equal(new[] { 25.0, 76 }, data.NetProfitList);
            // Five is the trade count of the second run, whose 76 is the larger net profit.
            Assert.Equal(5, data.BestTradeGroup.Length);
            // 0.40, 0.46 … 0.94 and the whole run.
            var slices = data.WalkForwardResults[1];
            Assert.Equal(11, slices.Length);
            Assert.Equal(new[] { 2, 5 }, new[] { slices[0].Bars, slices.Last().Bars });
            // The first slice takes 0.40 of the second run's five trades, which is two trades: 30
            // + 40 = 70. Its period ends at Day(4).
            Assert.Equal(70, slices[0].NetProfit);
            Assert.Equal(TestData.Day(4), slices[0].PeriodStop);
            // A run of two trades: the first slices hold no trade.
            var shortRun = data.walkForward(trades.Skip(1).Take(2).ToArray());
            Assert.Equal((11, 0, 0.0), (shortRun.Length, shortRun[0].Bars, shortRun[0].NetProfit));
        }

        [Fact]
        public void WFDataReadsTradesInBlocksLikeTheWholeFile()
        {
            var folder = OptimizerFolder();
            var whole = new WFData { FolderName = folder };
            // A single whole-file read gives the per-run figures that every chunked read must
            // match.
            whole.GetTrades();

            // These chunk sizes do and do not line up with the runs of three and five trades, so
            // some runs are split across calls.
            foreach (var blocks in new[] { 1, 3, 4, 5 })
            {
                var data = new WFData { FolderName = folder };
                int read = 0;
                // A do loop reads the first chunk before HasMoreData is checked, then keeps going
                // until the flag turns false.
                do
                {
                    read += data.GetTradesEx(blocks).Length;
                } while (data.HasMoreData);

                Assert.Equal(10, read);
                // ReadingPercent reaches 100 once the whole file has been consumed.
                Assert.Equal(100, data.ReadingPercent);
                Assert.Equal(2, data.Runs);
                Assert.Equal(whole.PeriodStart, data.PeriodStart);
                Assert.Equal(whole.PeriodStop, data.PeriodStop);
                Assert.Equal(whole.BarsList, data.BarsList);
                Assert.Equal(whole.NetProfitList, data.NetProfitList);
                // A new chunked read starts again at the beginning of the file.
                Assert.Equal(Math.Min(blocks, 10), data.GetTradesEx(blocks).Length);
            }
        }

        [Fact]
        public void WFDataGivesNullFilesForAnUnsetOrMissingFolder()
        {
            // A WFData with no FolderName gives null for its file paths rather than throwing.
            Assert.Null(new WFData().TradeListsDataFile);
            // A fresh GUID under the temp path names a folder that does not exist. Each file
            // property and reader is then expected to return null.
            var missing = new WFData { FolderName = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) };
            Assert.Null(missing.InputNamesDataFile);
            Assert.Null(missing.GetInputNames());
            Assert.Null(missing.GetParameters());
            Assert.Null(missing.GetTrades());
            Assert.Null(missing.GetPrices());
        }

        [Fact]
        public void FileHelperFindsOneFileBySuffixAndTheFormatByExtension()
        {
            var folder = TestData.TempFolder();
            // An empty folder has no known format.
            Assert.Equal(DataFormat.Unknown, FileHelper.DetermineDataFormat(folder));
            File.WriteAllText(Path.Combine(folder, "a.trades.txt"), "");
            // A single file ending in .trades.txt is enough for MultiCharts.
            Assert.Equal(DataFormat.MultiCharts, FileHelper.DetermineDataFormat(folder));

            var loader = new DataLoader { FolderPath = folder };
            // With no .tradelists.bin file, DataLoader throws an ApplicationException, where
            // WFData returned null.
            var none = Assert.Throws<ApplicationException>(() => loader.TradeListsDataFile);
            Assert.Equal("File ending by .tradelists.bin could not be found in the selected folder. Please add the missing files and try again.", none.Message);

            File.WriteAllBytes(Path.Combine(folder, "a.tradelists.bin"), new byte[0]);
            Assert.Equal(Path.Combine(folder, "a.tradelists.bin"), loader.TradeListsDataFile);
            // With both .trades.txt and .tradelists.bin present, TradeStation is the format
            // expected.
            Assert.Equal(DataFormat.TradeStation, FileHelper.DetermineDataFormat(folder));

            File.WriteAllBytes(Path.Combine(folder, "b.tradelists.bin"), new byte[0]);
            // A second match is also an error, and the message carries the count, here 2.
            var two = Assert.Throws<ApplicationException>(() => loader.TradeListsDataFile);
            Assert.Equal("2 files ending by .tradelists.bin were found in the selected folder. Please remove the redundant files and try again.", two.Message);

            // Without a FolderPath, the file property returns null instead of throwing.
            Assert.Null(new DataLoader().InputsDataFile);
        }

        [Fact]
        public void LoadTradeStationPricesKeysBarsByTimeAndSkipsEmptyBars()
        {
            var folder = TestData.TempFolder();
            var t = new DateTime(2020, 3, 2, 16, 0, 0);
            File.WriteAllBytes(Path.Combine(folder, "S.pricedata.bin"),
                new[] { PriceRecord(t, 1, 4, 0.5, 3), PriceRecord(t.AddDays(1), 1, 1, 1, 0), PriceRecord(t, 2, 6, 1, 5) }.SelectMany(b => b).ToArray());

            var prices = new DataLoader { FolderPath = folder }.LoadTradeStationPrices();

            // The middle record, with a close of 0, is dropped. The second bar at t is kept under
            // t plus one millisecond, so both fit in the dictionary.
            Assert.Equal(new[] { t, t.AddMilliseconds(1) }, prices.Keys);
            Assert.Equal(new[] { 3f, 5f }, prices.Values.Select(b => b.Close));
            // The high of 6 and low of 0.5 show that each key holds its own record, read back as
            // floats.
            Assert.Equal(6f, prices[t.AddMilliseconds(1)].High);
            Assert.Equal(0.5f, prices[t].Low);
        }

        [Fact]
        public void TradeRecordsAndLinesReadToTradesWithTheirCosts()
        {
            // One trailing byte past the record still leaves a full record at offset 0.
            var record = TestData.TradeRecord(3, 7, 125.5, Positions.Short, -40).Concat(new byte[] { 9 }).ToArray();
            // Overwrites four bytes at offset 4 with 34,200,000. The next assertion reads this as
            // the entry time of day, since 34,200,000 ms is 9.5 hours.
            BitConverter.GetBytes(34200000).CopyTo(record, 4);
            var trade = Trade.FromBytes(record, 0);
            Assert.Equal(TestData.Day(3).AddHours(9.5), trade.EntryDateTime);
            Assert.Equal(TestData.Day(7), trade.ExitDateTime);
            Assert.Equal(Positions.Short, trade.Position);
            Assert.Equal(1, trade.Contracts);
            Assert.Equal(125.5f, trade.NetProfit);
            Assert.Equal(-40, trade.MaxAdverseExcursion);
            // Bars in market is exit minus entry: 7 − 3 = 4.
            Assert.Equal(new[] { 4, 7, 3 }, new[] { trade.BarsInMarket, trade.BarsOnExit, trade.BarsOnEntry });
            // From offset 10, fewer than SizeInBytes bytes remain, so the read fails with the
            // trades message.
            var shortRecord = Assert.Throws<ApplicationException>(() => Trade.FromBytes(record, 10));
            Assert.Equal("Corrupt or incomplete (trades) data files", shortRecord.Message);

            // Date 1200315 with time 930 reads as 15 March 2020, 09:30, and the exit as 16 March,
            // 16:00. The −2 gives two short contracts, followed by the net profit 125.5 and the
            // bar counts.
            var line = Trade.FromString("1200315 930 1200316 1600 -2 125.5 0 3 0 42");
            Assert.Equal(new DateTime(2020, 3, 15, 9, 30, 0), line.EntryDateTime);
            Assert.Equal(new DateTime(2020, 3, 16, 16, 0, 0), line.ExitDateTime);
            Assert.Equal(new object[] { 2, Positions.Short, 125.5f, 3, 42 }, new object[] { line.Contracts, line.Position, line.NetProfit, line.BarsInMarket, line.BarsOnExit });
            // Three fields are too few for a trade line.
            Assert.Equal("Corrupt or incomplete (trades) data files", Assert.Throws<ApplicationException>(() => Trade.FromString("1200315 930 1200316")).Message);

            // The cost setting is static, so it is saved here and put back in finally.
            var saved = Trade.RoundtripCommissionAndSlippageInFiles;
            try
            {
                Trade.RoundtripCommissionAndSlippageInFiles = 4;
                // GetNetProfit adds back the 4 held in the file and takes off the 10 given: 125.5
                // + 4 − 10 = 119.5.
                Assert.Equal(125.5f + 4 - 10, trade.GetNetProfit(10));
                // The file's costs are added back: (125.5 + 4) / (101 - 100) for a short is -129.5.
                Assert.Equal(-129.5, trade.PointValue);
            }
            finally
            {
                Trade.RoundtripCommissionAndSlippageInFiles = saved;
            }
        }

        [Fact]
        public void PriceLinesDropSecondsAndNeedSevenFields()
        {
            // The culture is restored in finally, so both parses run inside try and the checks run
            // after it is back.
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            PriceBar bar;
            Trade line;
            try
            {
                // Prices and profits are written with a decimal point, whatever the machine's culture.
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
                // Seven comma-separated fields. The format has no seconds, so 09:30:15 becomes
                // 09:30.
                bar = PriceBar.FromString("2020-03-15,09:30:15,1,4,0.5,3,100", "yyyy-MM-dd HH:mm");
                line = Trade.FromString("1200315 930 1200316 1600 -2 125.5 0 3 0 42");
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
            Assert.Equal(125.5f, line.NetProfit);
            Assert.Equal(new DateTime(2020, 3, 15, 9, 30, 0), bar.Time);
            Assert.Equal(new[] { 4f, 0.5f, 3f }, new[] { bar.High, bar.Low, bar.Close });
            // Six fields, missing the last one, fail with the prices message.
            var ex = Assert.Throws<ApplicationException>(() => PriceBar.FromString("2020-03-15,09:30,1,4,0.5,3", "yyyy-MM-dd HH:mm"));
            Assert.Equal("Corrupt or incomplete (prices) data files", ex.Message);
        }
    }
}
