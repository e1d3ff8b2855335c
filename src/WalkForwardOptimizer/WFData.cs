/*
 * Finds one optimization's data files in FolderName by filename suffix and decodes them as raw
 * doubles, ints, whitespace-separated text, or fixed-size WFPrices and WFTrade records. Records
 * whose EntryDate is 0 split the trade stream into runs. GetTrades does this for the whole file at
 * once, and GetTradesEx does it one chunk per call, with its reader kept open until HasMoreData
 * turns false. Both fill the per-run lists and hand each closed run to updateWalkForwardResults,
 * which tracks the best run and appends its walkForward slices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace WalkForwardOptimizer
{
    public class WFData
    {

        /// <summary>
        /// Count of separator records (EntryDate 0) read. GetTrades sets it, and GetTradesEx adds
        /// each chunk's count to it.
        /// </summary>
        private int _runs;
        public int Runs
        {
            get { return _runs; }
            set { _runs = value; }
        }


        private string _folderName  = string.Empty;
        private string _distribSuffix = ".distrib.bin";
        private string _inputNamesSuffix = ".input_names.bin";
        private string _inputsSuffix = ".inputs.bin";
        private string _inputRangesSuffix = ".input_ranges.bin";
        private string _iterationsSuffix = ".iterations.bin";
        private string _priceDataSuffix = ".pricedata.bin";
        private string _sensitiveSuffix = ".sensitive.bin";
        private string _tradeListsSuffix = ".tradelists.bin";

        public string FolderName
        {
            get
            {
                return _folderName;
            }
            set
            {
                _folderName = value;
            }
        }

        public string DistribSuffix
        {
            get
            {
                return _distribSuffix;
            }
            set
            {
                _distribSuffix = value;
            }
        }


        public string InputNamesSuffix
        {
            get
            {
                return _inputNamesSuffix;
            }
            set
            {
                _inputNamesSuffix = value;
            }
        }

        public string InputsSuffix
        {
            get
            {
                return _inputsSuffix;
            }
            set
            {
                _inputsSuffix = value;
            }
        }

        public string InputRangesSuffix
        {
            get
            {
                return _inputRangesSuffix;
            }
            set
            {
                _inputRangesSuffix = value;
            }
        }

        public string IterationsSuffix
        {
            get
            {
                return _iterationsSuffix;
            }
            set
            {
                _iterationsSuffix = value;
            }
        }

        public string PriceDataSuffix
        {
            get
            {
                return _priceDataSuffix;
            }
            set
            {
                _priceDataSuffix = value;
            }
        }

        public string SensitiveSuffix
        {
            get
            {
                return _sensitiveSuffix;
            }
            set
            {
                _sensitiveSuffix = value;
            }
        }

        public string TradeListsSuffix
        {
            get
            {
                return _tradeListsSuffix;
            }
            set
            {
                _tradeListsSuffix = value;
            }
        }


        /// <summary>
        /// Returns the first file, in Directory.GetFiles order, whose full path ends with suffix.
        /// Returns null when FolderName is empty, names no existing folder, or holds no matching
        /// file.
        /// </summary>
        private string getFileOfSuffix(string suffix)
        {
            if (!(string.IsNullOrEmpty(FolderName) || !Directory.Exists(FolderName)))
            {
                return Directory.GetFiles(FolderName).FirstOrDefault(v => v.EndsWith(suffix));
            }
            else
            {
                return null;
            }
        }

        public string DistribDataFile
        {
            get { return getFileOfSuffix(DistribSuffix); }
        }

        public string InputNamesDataFile
        {
            get { return getFileOfSuffix(InputNamesSuffix); }
        }

        public string InputsDataFile
        {
            get { return getFileOfSuffix(InputsSuffix); }
        }

        public string IterationsDataFile
        {
            get { return getFileOfSuffix(IterationsSuffix); }
        }

        public string InputRangesDataFile
        {
            get { return getFileOfSuffix(InputRangesSuffix); }
        }

        public string PriceDataDataFile
        {
            get { return getFileOfSuffix(PriceDataSuffix); }
        }

        public string SensitiveDataFile
        {
            get { return getFileOfSuffix(SensitiveSuffix); }
        }

        public string TradeListsDataFile
        {
            get { return getFileOfSuffix(TradeListsSuffix); }
        }

        /**************************************************************************************************/

        private double[] ReadDoubles(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return null;
            }

            byte[] byteData = File.ReadAllBytes(fileName);

            List<double> values = new List<double>();
            // Decodes consecutive 8-byte values in machine byte order. Bytes at the end that are
            // short of a whole value are dropped, so a 20-byte file gives 2 doubles.
            for (int i = 0; i < byteData.Length / 8; i++)
            {
                values.Add(BitConverter.ToDouble(byteData, i * 8));
            }

            return values.ToArray();
        }

        private int[] ReadIntegers(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return null;
            }

            byte[] byteData = File.ReadAllBytes(fileName);

            List<int> values = new List<int>();
            // Same scheme with 4-byte ints: a 10-byte file gives 2 values, and the last 2 bytes
            // are ignored.
            for (int i = 0; i < byteData.Length / 4; i++)
            {
                values.Add(BitConverter.ToInt32(byteData, i * 4));
            }

            return values.ToArray();
        }

        private string[] ReadStrings(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return null;
            }

            byte[] byteData = File.ReadAllBytes(fileName);
            string inputNames = Encoding.Default.GetString(byteData);

            // Splitting on space, tab and NUL with empty entries removed means repeated separators
            // or NUL padding add no blank tokens.
            return inputNames.Split(new[] { ' ', '\t', '\0' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /**************************************************************************************************/

        public string[] GetInputNames()
        {
            string[] inputNames = ReadStrings(InputNamesDataFile);
            // No folder or no names file: null, as the other readers give.
            if (inputNames == null)
                return null;

            // remove 'Version' tag
            int indexVersion = Array.IndexOf(inputNames, "Version");

            // Keeps the odd-indexed tokens that come before the first "Version", so tokens a, N1,
            // b, N2, Version give N1 and N2. With no "Version" token, IndexOf returns -1, no index
            // is below it, and the result is empty.
            return inputNames.Where((_, i) => i % 2 == 1 && i < indexVersion).ToArray();
        }

        public double[] GetInputs()
        {
            return ReadDoubles(InputsDataFile);
        }

        public double[] ReadInputs(string fileName)
        {
            return ReadDoubles(fileName);
        }

        public void WriteInputs(string fileName, double[] inputs)
        {
            WriteDoubles(fileName, inputs);
        }

        /// <summary>
        /// Writes each value as 8 bytes back to back and replaces any existing file. This is the
        /// layout ReadDoubles reads, so WriteInputs followed by ReadInputs on one path returns the
        /// same values.
        /// </summary>
        public void WriteDoubles(string fileName, double[] inputs)
        {
            File.WriteAllBytes(fileName, GetBytes(inputs));
        }

        private static byte[] GetBytes(double[] values)
        {
            return values.SelectMany(value => BitConverter.GetBytes(value)).ToArray();
        }

        private static byte[] GetBytes(int[] values)
        {
            return values.SelectMany(value => BitConverter.GetBytes(value)).ToArray();
        }


        public string[] GetInputRanges()
        {
            return ReadStrings(InputRangesDataFile);
        }

        /// <summary>
        /// Builds one WFInput per name, then reads the range tokens in groups of five, taking the
        /// third, fourth and fifth token of each group as Start, Stop and Increment. With 10 tokens
        /// there are 2 groups, and the second reads indices 7, 8 and 9. Tokens left over that are
        /// short of a full group are ignored, and double.Parse uses the current culture.
        /// </summary>
        public WFInput[] GetParameters()
        {
            WFInput[] parameters = GetInputNames()?.Select(x => new WFInput { Name = x }).ToArray();
            if (parameters == null)
                return null;

            string[] ranges = GetInputRanges();
            int recordCount = ranges.Length/5;
            for (int cnt = 0; cnt < recordCount; cnt++)
            {
                parameters[cnt].Start = double.Parse(ranges[(cnt*5)+2]);
                parameters[cnt].Stop = double.Parse(ranges[(cnt*5)+3]);
                parameters[cnt].Increment = double.Parse(ranges[(cnt*5)+4]);
            }
            return parameters;
        }

        public int[] GetIterations()
        {
            return ReadIntegers(IterationsDataFile);
        }

        public double[] GetSensitive()
        {
            return ReadDoubles(SensitiveDataFile);
        }

        public double[] GetPriceData()
        {
            return ReadDoubles(PriceDataDataFile);
        }

        /// <summary>
        /// Reads the whole file into memory, then decodes back-to-back WFPrices records, stepping
        /// WFPrices.Delta (56) bytes at a time.
        /// </summary>
        public WFPrices [] GetPrices()
        {
            if (string.IsNullOrEmpty(PriceDataDataFile))
            {
                return null;
            }

            byte[] byteData = File.ReadAllBytes(PriceDataDataFile);

            List<WFPrices> wfPrices = new List<WFPrices>();
            for (int iStart = 0; iStart < byteData.Length; iStart += WFPrices.Delta)
            {
                wfPrices.Add(WFPrices.FromBytes(byteData, iStart));
            }

            return wfPrices.ToArray();
        }

        public int[] GetTradeLists()
        {
            return ReadIntegers(TradeListsDataFile);
        }

        /// <summary>
        /// Per-run lists filled by GetTrades and GetTradesEx. A run's start is the record right
        /// after a separator, and its stop is the last trade before the next separator or at the
        /// end of the stream.
        /// </summary>
        private List<DateTime> periodStart = new List<DateTime>();

        public List<DateTime> PeriodStart
        {
            get { return periodStart; }
        }

        private List<DateTime> periodStop = new List<DateTime>();

        public List<DateTime> PeriodStop
        {
            get { return periodStop; }
        }

        private List<int> barsList = new List<int>();

        public List<int> BarsList
        {
            get { return barsList; }
            set { barsList = value; }
        }

        private List<double> netProfitList = new List<double>();

        public List<double> NetProfitList
        {
            get { return netProfitList; }
            set { netProfitList = value; }
        }

        /// <summary>
        /// Run with the highest summed NetProfit seen so far on this instance, set by
        /// updateWalkForwardResults. bestNetProfit holds that sum.
        /// </summary>
        private WFTrade[] bestTradeGroup;

        public WFTrade[] BestTradeGroup
        {
            get { return bestTradeGroup; }
            set { bestTradeGroup = value; }
        }

        private double bestNetProfit;

        public List<double> WfNetProfit
        {
            get { return wfNetProfit; }
            set { wfNetProfit = value; }
        }

        /// <summary>
        /// 50 × 1024 × 1024 = 52,428,800 bytes.
        /// </summary>
        public const long LargeFileSize = 50 * 1024 * 1024;

        /// <summary>
        /// Smallest in-sample fraction walkForward tries. It steps up from here by a tenth of what
        /// remains below 1.
        /// </summary>
        private double inSampleRate = 0.4d;
        public double InSampleRate
        {
            get { return inSampleRate; }
            set { inSampleRate = value; }
        }

        private double outOfSampleRate = 0.1d;

        public double OutOfSampleRate
        {
            get { return outOfSampleRate; }
            set { outOfSampleRate = value; }
        }


        List<double> wfNetProfit = new List<double>();
        /// <summary>
        /// State of the run being read: the count of trades with a nonzero EntryDate, their summed
        /// NetProfit, and the trades themselves. They live outside the reading methods, so a run
        /// that crosses a GetTradesEx chunk boundary keeps accumulating. Each is reset when a run
        /// closes.
        /// </summary>
        List<WFTrade> currentTradeGroup = new List<WFTrade>();

        int barCount;
        double netProfit;

        /// <summary>
        /// While no best run is held, any run becomes the best. After that, a run replaces it only
        /// with strictly higher profit, so ties keep the earlier run. For an empty run, walkForward
        /// returns null, and that null is still appended.
        /// </summary>
        private void updateWalkForwardResults(WFTrade[] trades)
        {
            var netProfit = trades.Sum(x => x.NetProfit);

            if (bestTradeGroup == null || netProfit > bestNetProfit)
            {
                bestTradeGroup = trades;
                bestNetProfit = netProfit;
            }

            WalkForwardResults.Add(walkForward(trades));
        }

        /// <summary>
        /// Reads the whole trade file in one pass. Trace for records 0, T1, T2, 0, T3: starts are
        /// T1 and T3, stops are T2 and T3, BarsList is 2 and 1, and Runs is 2.
        /// </summary>
        public WFTrade[] GetTrades()
        {
            if (string.IsNullOrEmpty(TradeListsDataFile))
            {
                return null;
            }

            byte[] byteData = File.ReadAllBytes(TradeListsDataFile);

            List<WFTrade> trades = new List<WFTrade>();

            // Clears the per-run lists so this call does not append to an earlier call's entries.
            // WalkForwardResults and the best run are not cleared here.
            this.periodStart.Clear();
            this.periodStop.Clear();
            barsList.Clear();
            netProfitList.Clear();
            for (int iStart = 0; iStart < byteData.Length; iStart += WFTrade.Delta)
            {
                WFTrade trade = WFTrade.FromBytes(byteData, iStart);

                // A nonzero EntryDate marks a real trade of the current run. Zero-date records
                // only separate runs and are never added to a run's group.
                if (trade.EntryDate != 0)
                {
                    barCount ++;
                    netProfit += trade.NetProfit;
                    currentTradeGroup.Add(trade);
                }

                // check end of section
                if (trades.Count!=0 && trade.EntryDate == 0)
                {
                    // A separator closes the run. The stop time comes from the record just before
                    // the separator, not from the separator itself, whose date is 0.
                    periodStop.Add(trades.Last().EntryDateTime);
                    barsList.Add(barCount);
                    netProfitList.Add(netProfit);
                    updateWalkForwardResults(currentTradeGroup.ToArray());
                    barCount = 0;
                    netProfit = 0;
                    currentTradeGroup.Clear();
                }
                else if(iStart==byteData.Length-WFTrade.Delta)
                {
                    // If the file's final record is not a separator, it closes the last run with
                    // its own time, so a stream need not end with a separator.
                    periodStop.Add(trade.EntryDateTime);
                    barsList.Add(barCount);
                    netProfitList.Add(netProfit);
                    updateWalkForwardResults(currentTradeGroup.ToArray());
                    barCount = 0;
                    netProfit = 0;
                    currentTradeGroup.Clear();
                }

                // check start of section
                if (trades.Count != 0 && trades.Last().EntryDate == 0)
                {
                    // Checked before the current record is added, so trades.Last() is the record
                    // just before this one.
                    periodStart.Add(trade.EntryDateTime);
                }

                trades.Add(trade);
            }
            // Replaces Runs with this file's separator count.
            Runs = trades.Count(v => v.EntryDate == 0);

            return trades.ToArray();
        }

        /// <summary>
        /// Open reader for GetTradesEx. Null means the next call opens the file and starts from its
        /// beginning.
        /// </summary>
        private BinaryReader br;

        /// <summary>
        /// Set by each GetTradesEx call before it reads. It is true when more bytes remain than one
        /// chunk holds, and callers keep calling while it is true.
        /// </summary>
        public bool HasMoreData;

        /// <summary>
        /// Records returned by the previous chunk, so a separator on one side of a chunk boundary
        /// can close or open a run on the other side.
        /// </summary>
        WFTrade[] lastTrades;
        private WFTrade[] currentTrades;
        private double readingPercent;

        public double ReadingPercent
        {
            get
            {
                return readingPercent;
            }

            set
            {
                readingPercent = value;
            }
        }

        public WFTrade[] GetTradesEx(long blocks)
        {
            if (string.IsNullOrEmpty(TradeListsDataFile))
            {
                return null;
            }

            // Chunk size in bytes: for example, 100 blocks × 68 = 6,800 bytes.
            long size = WFTrade.Delta * blocks;
            if (br == null)
            {
                // FileShare.ReadWrite lets other handles keep the file open for writing while it
                // is read. The per-run lists are cleared only on this first call of a pass.
                br = new BinaryReader(new FileStream(TradeListsDataFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                lastTrades = null;
                currentTrades = null;

                this.periodStart.Clear();
                this.periodStop.Clear();
                barsList.Clear();
                netProfitList.Clear();
            }
            else
            {
                lastTrades = currentTrades;
                currentTrades = null;
            }
            long fileSize = new FileInfo(TradeListsDataFile).Length;
            List<WFTrade> trades = new List<WFTrade>();

            // For a 150-record file (10,200 bytes) read 100 blocks at a time, the first call has
            // 10,200 > 6,800 bytes left and reads 6,800. The second has 3,400 left, so it sets
            // HasMoreData false and reads those 3,400. A remainder exactly equal to one chunk also
            // ends the pass.
            HasMoreData = (fileSize - br.BaseStream.Position) > size;
            size = HasMoreData ? size : fileSize - br.BaseStream.Position;
            // Measured before this chunk is read, so it reports progress up to the previous chunk.
            // It is set to 100 once the last chunk is read.
            readingPercent = Convert.ToDouble(br.BaseStream.Position) / Convert.ToDouble(fileSize) * 100;

            if (size > 0)
            {
                byte[] byteData = br.ReadBytes((int)size);

                for (int iStart = 0; iStart < size / WFTrade.Delta; iStart++)
                {
                    WFTrade trade = WFTrade.FromBytes(byteData, iStart * WFTrade.Delta);

                    if (trade.EntryDate != 0)
                    {
                        barCount ++;
                        netProfit += trade.NetProfit;
                        currentTradeGroup.Add(trade);
                    }

                    // check end of section
                    // if items is not empty and trade is empty
                    if (trades.Count != 0 && trade.EntryDate == 0)
                    {
                        // As in GetTrades, the stop is the last record before the separator within
                        // this chunk.
                        periodStop.Add(trades.Last().EntryDateTime);
                        barsList.Add(barCount);
                        netProfitList.Add(netProfit);
                        updateWalkForwardResults(currentTradeGroup.ToArray());
                        barCount = 0;
                        netProfit = 0;
                        currentTradeGroup.Clear();
                    }
                    // check last element of last file
                    // if items is empty and last file exists and trade is empty
                    else if (trades.Count == 0 && lastTrades != null && trade.EntryDate == 0)
                    {
                        // A separator that opens a chunk closes the run still open from the
                        // previous chunk, taking its stop from that chunk's last record.
                        periodStop.Add(lastTrades.Last().EntryDateTime);
                        barsList.Add(barCount);
                        netProfitList.Add(netProfit);
                        updateWalkForwardResults(currentTradeGroup.ToArray());
                        barCount = 0;
                        netProfit = 0;
                        currentTradeGroup.Clear();
                    }
                    // check last element of file
                    // if current position is on last block and the file is fully read
                    else if (iStart == (size / WFTrade.Delta) - 1 && br.BaseStream.Position >= fileSize)
                    {
                        // The last record of the chunk that reaches the end of the file closes the
                        // final run with its own time.
                        periodStop.Add(trade.EntryDateTime);
                        barsList.Add(barCount);
                        netProfitList.Add(netProfit);
                        updateWalkForwardResults(currentTradeGroup.ToArray());
                        barCount = 0;
                        netProfit = 0;
                        currentTradeGroup.Clear();
                    }

                    // check start of section
                    if ((trades.Count != 0 && trades.Last().EntryDate == 0) || (trades.Count == 0 && lastTrades != null && lastTrades.Last().EntryDate == 0))
                    {
                        // At a chunk's first record, the previous chunk's last record decides
                        // whether a run starts here.
                        periodStart.Add(trade.EntryDateTime);
                    }

                    trades.Add(trade);
                }
            }

            Runs += trades.Count(v => v.EntryDate == 0);
            if (!HasMoreData)
            {
                readingPercent = 100;
                // The next chunked read opens the file anew from its start.
                br.Close();
                br = null;
            }
            // Kept so the next call can move it into lastTrades.
            currentTrades = trades.ToArray();
            return currentTrades;
        }

        private List<WFResult[]> _walkForwardResults = new List<WFResult[]>();

        public List<WFResult[]> WalkForwardResults
        {
            get { return _walkForwardResults; }
            set { _walkForwardResults = value; }
        }

        /// <summary>
        /// Returns one result per in-sample fraction, plus a final result for the whole run, or
        /// null for a null or empty run. With the default 0.4, the step is 0.6 × 0.1 = 0.06, giving
        /// the fractions 0.4, 0.46, …, 0.94: ten slices and eleven results in all.
        /// </summary>
        public WFResult[] walkForward(WFTrade[] trades)
        {
            if (trades == null || trades.Length == 0)
            {
                return null;
            }

            List<WFResult> results = new List<WFResult>();

            for (double start = InSampleRate; start < 0.99; start += ((1 - InSampleRate) * 0.1))
            {
                // If the run is too short, bars can truncate to 0: that slice holds no trade and
                // stops at the first one.
                int bars = (int)(trades.Length * start);
                // Sums the first bars trades. With 50 trades and fraction 0.4, bars is 20 and
                // PeriodStop is the trade at index 19.
                double netProfit = trades.Where((_, i) => i < bars).Sum(x => x.NetProfit);
                results.Add(new WFResult
                {
                    PeriodStart = trades.First().EntryDateTime,
                    PeriodStop = trades[Math.Max(bars, 1) - 1].EntryDateTime,
                    Bars = bars,
                    NetProfit = netProfit,
                    InSample = start
                });
            }
            // Appended even when the loop adds nothing, as happens when InSampleRate is 0.99 or
            // more.
            results.Add(new WFResult
            {
                PeriodStart = trades.First().EntryDateTime,
                PeriodStop = trades.Last().EntryDateTime,
                Bars = trades.Length,
                NetProfit = trades.Sum(x => x.NetProfit),
                InSample = 1
            });

            return results.ToArray();
        }
    }
}
