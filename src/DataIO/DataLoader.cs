/*
 * Locates the binary data files of a run inside FolderPath by their suffix and reads the price
 * file into bars keyed by time.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DataIO {
    public class DataLoader {
        public string FolderPath { get; set; } = string.Empty;


        #region file paths

        public string InputNamesSuffix => ".input_names.bin";

        public string InputRangesSuffix => ".input_ranges.bin";

        public string InputsSuffix => ".inputs.bin";

        public string IterationsSuffix => ".iterations.bin";

        public string PriceDataSuffix => ".pricedata.bin";

        public string TradeListsSuffix => ".tradelists.bin";


        /// <summary>
        /// Each path property calls FileHelper.GetFile on every read. So it rescans the folder,
        /// gives null when FolderPath is blank or missing, and throws when no file or more than one
        /// file has the suffix.
        /// </summary>
        public string InputNamesDataFile => FileHelper.GetFile(FolderPath, InputNamesSuffix);


        public string InputRangesDataFile => FileHelper.GetFile(FolderPath, InputRangesSuffix);


        public string InputsDataFile => FileHelper.GetFile(FolderPath, InputsSuffix);


        public string IterationsDataFile => FileHelper.GetFile(FolderPath, IterationsSuffix);


        public string TradeStationPriceDataFile => FileHelper.GetFile(FolderPath, PriceDataSuffix);


        public string TradeListsDataFile => FileHelper.GetFile(FolderPath, TradeListsSuffix);

        #endregion


        /// <summary>
        /// Returns null when no folder is set. Bars with Close at or below zero are skipped. Equal
        /// timestamps are pushed forward one millisecond until unique, so three bars at
        /// 10:00:00.000 become .000, .001 and .002.
        /// </summary>
        public Dictionary<DateTime, PriceBar> LoadTradeStationPrices() {
            var barDict = new Dictionary<DateTime, PriceBar>();
            if (string.IsNullOrEmpty(TradeStationPriceDataFile)) return null;

            var bytes = File.ReadAllBytes(TradeStationPriceDataFile);
            for (var i = 0; i < bytes.Length; i += PriceBar.SizeInBytes) {
                var bar = PriceBar.FromBytes(bytes, i);
                if (bar.Close > 0) {
                    while (barDict.ContainsKey(bar.Time)) {
                        Log.Instance.Warn("duplicated bar ({1}): {0}", bar, bar.Time.Millisecond);
                        bar.Time = bar.Time.AddMilliseconds(1);
                    }

                    barDict.Add(bar.Time, bar);
                }
            }

            return barDict;
        }
    }
}
