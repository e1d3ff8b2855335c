/*
 * Loads one optimizer data folder and turns it into the inputs the cluster analysis takes, then
 * reports on the result. Main resolves the two folders and maps an ApplicationException to exit
 * code 1. Run works in a fixed order: check the files, build the parameters, cut the trade list
 * file into runs, give each run its slice of the inputs, and load prices and average ranges. It
 * then runs the analysis and prints and writes from the dictionary of settings to results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DataIO;
using WalkForwardOptimizer;

namespace WalkForwardExample
{
    /// <summary>
    /// The host's part of the main flow: reads an optimizer data folder, runs the walk-forward
    /// cluster analysis with the default settings, prints the cluster grid and writes the reports
    /// of the setting with the highest walk-forward net profit.
    /// Usage: WalkForwardExample.exe [dataFolder] [outputFolder]
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Relative arguments are resolved against the current directory. With no arguments the
        /// data comes from sample-data/MOMENTUM four folders above the executable's folder, and
        /// output goes to ./output. Only ApplicationException is caught, giving exit code 1; any
        /// other exception ends the process unhandled.
        /// </summary>
        public static int Main(string[] args)
        {
            var appFolder = AppDomain.CurrentDomain.BaseDirectory;
            var dataFolder = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(appFolder, "..", "..", "..", "..", "sample-data", "MOMENTUM"));
            var outputFolder = Path.GetFullPath(args.Length > 1 ? args[1] : "output");
            try
            {
                Run(appFolder, dataFolder, outputFolder);
                return 0;
            }
            catch (ApplicationException ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        static void Run(string appFolder, string dataFolder, string outputFolder)
        {
            var loader = new DataLoader { FolderPath = dataFolder };
            var wfData = new WFData { FolderName = dataFolder };
            // Each file name throws the libraries' own message when the folder lacks the file.
            if (new[] { loader.InputNamesDataFile, loader.InputRangesDataFile, loader.InputsDataFile, loader.TradeListsDataFile, loader.TradeStationPriceDataFile }.Contains(null))
                throw new ApplicationException("The data folder " + dataFolder + " does not exist.");

            // Each parameter keeps its position as Index, and its start, stop and increment are
            // narrowed to float.
            var parameters = wfData.GetParameters()
                .Select((p, i) => new Parameter { Name = p.Name, Start = (float)p.Start, Stop = (float)p.Stop, Increment = (float)p.Increment, Index = i })
                .ToArray();
            var runs = ReadRuns(loader.TradeListsDataFile);
            var inputs = wfData.GetInputs();
            // The inputs come as one flat list with parameters.Length values per run, in run
            // order. With 2 parameters, run 1 gets inputs 2 and 3 joined by a space, and a run
            // past the end of the list gets an empty string.
            for (int r = 0; r < runs.Count; r++)
                runs[r].Inputs = string.Join(" ", inputs.Skip(r * parameters.Length).Take(parameters.Length));
            var prices = loader.LoadTradeStationPrices();
            // Fills DataManager's static average-range tables from these prices, replacing any
            // earlier ones.
            DataManager.CalcAverageRanges(prices);
            Console.WriteLine($"{Path.GetFileName(dataFolder)}: {runs.Count} runs, {runs.Sum(r => r.Trades.Count)} trades, {prices.Count} bars; inputs {string.Join(", ", parameters.Select(p => p.ToString()))}");

            var advanced = new AdvancedSettings();
            var caSettings = ClusterAnalysisSettings.Default;
            var analysis = new ClusterAnalysis { CpuCores = advanced.DetermineCpuCores() };
            // The analysis spans the first to the last price time. Min and Max throw
            // InvalidOperationException when there are no prices, which Main does not catch. The
            // sound path is resolved against the executable's folder.
            var results = analysis.Run(caSettings, dataFolder, runs.ToArray(), prices, parameters, false, prices.Keys.Min(), prices.Keys.Max(),
                false, new Settings().PearsonOosIsPercent, advanced.MinRequiredTrades, advanced.SQNMetricsEnabled,
                advanced.SoundCAEnabled, Utils.GetLocalAbsolutePath(appFolder, advanced.CASound));
            Console.WriteLine(ClusterAnalysis.ElaspedTimeText);

            // The cluster grid: a row per Param1, a column per Param2.
            var settings = results.Keys.ToArray();
            // Columns are the distinct Param2 values in key order. Cells are written without gaps,
            // so a row lines up with the header only when it has a result for every Param2 value.
            var columns = settings.Select(s => s.Param2).Distinct().ToArray();
            Console.WriteLine();
            Console.WriteLine("OOS % \\ Runs" + string.Concat(columns.Select(c => c.ToString().PadLeft(7))));
            foreach (var row in settings.GroupBy(s => s.Param1))
                Console.WriteLine(row.Key.ToString().PadRight(12) + string.Concat(row.Select(s => TestResults(results[s]).GetDisplayValue(EnumClusterDisplayType.WalkForwardOverallResult).PadLeft(7))));

            // First throws when no setting produced a result. On equal net profit the setting
            // earlier in dictionary order wins, because the sort is stable.
            var best = results.Values.OrderByDescending(r => r.WalkForwardPerformance.NetProfit).First();
            Directory.CreateDirectory(outputFolder);
            best.WriteWFReportFileIs(outputFolder);
            best.WriteWFReportFileOos(outputFolder);
            best.WriteTestResultsFile(outputFolder);
            Console.WriteLine();
            Console.WriteLine($"Best walk-forward net profit: {best.Settings.GetParamText()}, reports in {outputFolder}");
            Console.WriteLine(best.TestResultsFileToString());
        }

        /// <summary>
        /// Trade records of Trade.SizeInBytes; a record whose entry day is 0 starts the next run.
        /// </summary>
        static List<Run> ReadRuns(string tradeListsFile)
        {
            var bytes = File.ReadAllBytes(tradeListsFile);
            var runs = new List<Run>();
            // A trailing piece shorter than a record is ignored. The marker record itself is not
            // kept as a trade.
            for (int i = 0; i + Trade.SizeInBytes <= bytes.Length; i += Trade.SizeInBytes)
            {
                if (BitConverter.ToInt32(bytes, i) == 0)
                    runs.Add(new Run());
                else
                {
                    // Trades before the first marker open a run of their own, and two markers in a
                    // row leave an empty run. Records M A B M C give runs {A, B} and {C}; A M B
                    // gives {A} and {B}.
                    if (runs.Count == 0)
                        runs.Add(new Run());
                    runs.Last().Trades.Add(Trade.FromBytes(bytes, i));
                }
            }
            return runs;
        }

        /// <summary>
        /// Checks the result against each enabled criterion of the shared default criteria
        /// settings; an entry is true when that criterion passes. The grid shows PASS when all
        /// entries are true and FAIL when one is false.
        /// </summary>
        static TestResults TestResults(Result result) => new TestResults
        {
            WalkForwardResult = result,
            Results = TestCriteriaSettings.Default.Criterias.Where(c => c.Enabled).ToDictionary(c => c, c => !c.IsFailed(result))
        };
    }
}
