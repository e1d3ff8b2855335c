/*
 * Holds the options for one analysis run: a date window, fitness list, walk-forward layout,
 * commission and reporting switches, and a CPU-core choice. The walk-forward layout is kept in two
 * generic integers, Param1 and Param2, and WalkForwardType decides what they mean. The derived
 * properties pick them out for the matching mode and return 0 otherwise. The text methods turn the
 * same mode and parameters into labels, and the file-name methods add Anchored to build report
 * file names, so changing the mode changes every label and file name together.
 */
using System;

namespace DataIO
{
    public class Settings
    {
        /// <summary>
        /// The defaults span 1970 to 2070, so with no dates set the window is very wide;
        /// HasDateFilter is a separate flag and is not worked out from these values.
        /// </summary>
        public DateTime From { get; set; } = new DateTime(1970, 1, 1);
        public DateTime To { get; set; } = new DateTime(2070, 1, 1);

        /// <summary>
        /// Starts with one default Fitness, so the list holds an entry unless a caller replaces it.
        /// </summary>
        public Fitness[] FitenessList { get; set; } = new Fitness[] { new Fitness() };

        public int NthBestRun { get; set; } = 1;

        public bool HasDateFilter { get; set; }

        public WalkForwardType WalkForwardType { get; set; }
        public bool Anchored { get; set; }
        public bool UseTruePeriods { get; set; }
        /// <summary>
        /// Param1 and Param2 only have meaning together with WalkForwardType. In the Runs modes
        /// Param1 is a percent and Param2 a run count; in Days and Bars they are the in-sample and
        /// out-of-sample lengths, as the members below read them.
        /// </summary>
        public int Param1 { get; set; }
        public int Param2 { get; set; }

        /// <summary>
        /// Each of these four returns its parameter only in its own mode and 0 otherwise. For
        /// example, Days with Param1 30 and Param2 10 gives IsDays 30 and OosDays 10, while both
        /// Bars properties are 0.
        /// </summary>
        public int WalkForwardIsBars => WalkForwardType == WalkForwardType.Bars ? Param1 : 0;
        public int WalkForwardOosBars => WalkForwardType == WalkForwardType.Bars ? Param2 : 0;
        public int WalkForwardIsDays => WalkForwardType == WalkForwardType.Days ? Param1 : 0;
        public int WalkForwardOosDays => WalkForwardType == WalkForwardType.Days ? Param2 : 0;

        /// <summary>
        /// Returns Param1 for all six Runs modes, including the RunsIs ones, where GetIsOosText and
        /// the file-name methods treat the value as the in-sample percent; any other mode gives 0.
        /// </summary>
        public int WalkForwardOosPercent
        {
            get
            {
                switch (WalkForwardType)
                {
                    case WalkForwardType.RunsOos:
                    case WalkForwardType.RunsOosBkwd:
                    case WalkForwardType.RunsIs:
                    case WalkForwardType.RunsIsBkwd:
                    case WalkForwardType.RunsIsFullPeriod:
                    case WalkForwardType.RunsIsFullPeriodBkwd:
                        return Param1;
                }

                return 0;
            }
        }

        /// <summary>
        /// Uses the same six Runs modes as WalkForwardOosPercent but returns the run count from
        /// Param2; any other mode gives 0.
        /// </summary>
        public int WalkForwardRuns
        {
            get
            {
                switch (WalkForwardType)
                {
                    case WalkForwardType.RunsOos:
                    case WalkForwardType.RunsOosBkwd:
                    case WalkForwardType.RunsIs:
                    case WalkForwardType.RunsIsBkwd:
                    case WalkForwardType.RunsIsFullPeriod:
                    case WalkForwardType.RunsIsFullPeriodBkwd:
                        return Param2;
                }

                return 0;
            }
        }
 
        public int PearsonOosIsPercent { get; set; } = 50;

        public float CommissionAndSlippagOptimization { get; set; }
        public float CommissionAndSlippagReports { get; set; }


        public FitnessWeightModes FitnessWeightMode { get; set; }

        public DrawdownModes DrawdownMode { get; set; }

        public bool FitnessStabilityScoresEnabled { get; set; }

        public string[] StabilityFitnesses { get; set; }

        public bool TestCriteriaEnabled { get; set; }
        public bool ClusterAnalysisEnabled { get; set; }

        public bool ExcludePartialPeriods { get; set; }
        public int MinRequiredTrades { get; set; }

        public bool SQNMetricsEnabled { get; set; }

        public CPUCoresMode CpuCoresMode { get; set; }
        /// <summary>
        /// Nullable, so an unset count stays distinct from any number, 0 included.
        /// </summary>
        public int? CpuCores { get; set; }

        /// <summary>
        /// Labels both parameters for the current mode. For example, RunsOos with Param1 20 and
        /// Param2 10 gives "OOS % = 20, Runs = 10". The Bkwd and FullPeriod variants share their
        /// base mode's label, and an unlisted mode gives an empty string.
        /// </summary>
        public string GetParamText()
        {
            switch (WalkForwardType)
            {
                case WalkForwardType.RunsOos:
                case WalkForwardType.RunsOosBkwd:
                    return string.Format("OOS % = {0}, Runs = {1}", Param1, Param2);
                case WalkForwardType.RunsIs:
                case WalkForwardType.RunsIsBkwd:
                case WalkForwardType.RunsIsFullPeriod:
                case WalkForwardType.RunsIsFullPeriodBkwd:
                    return string.Format("IS % = {0}, Runs = {1}", Param1, Param2);
                case WalkForwardType.Days:
                    return string.Format("IS Days = {0}, OOS Days = {1}", Param1, Param2);
                case WalkForwardType.Bars:
                    return string.Format("IS Bars = {0}, OOS Bars = {1}", Param1, Param2);
            }

            return string.Empty;
        }

        /// <summary>
        /// Labels Param1 alone, using the same grouping of modes as GetParamText.
        /// </summary>
        public string GetParam1Text()
        {
            switch (WalkForwardType)
            {
                case WalkForwardType.RunsOos:
                case WalkForwardType.RunsOosBkwd:
                    return string.Format("OOS % = {0}", Param1);
                case WalkForwardType.RunsIs:
                case WalkForwardType.RunsIsBkwd:
                case WalkForwardType.RunsIsFullPeriod:
                case WalkForwardType.RunsIsFullPeriodBkwd:
                    return string.Format("IS % = {0}", Param1);
                case WalkForwardType.Days:
                    return string.Format("IS Days = {0}", Param1);
                case WalkForwardType.Bars:
                    return string.Format("IS Bars = {0}", Param1);
            }

            return string.Empty;
        }


        public string GetParam2Text()
        {
            switch (WalkForwardType)
            {
                case WalkForwardType.RunsOos:
                case WalkForwardType.RunsOosBkwd:
                case WalkForwardType.RunsIs:
                case WalkForwardType.RunsIsBkwd:
                case WalkForwardType.RunsIsFullPeriod:
                case WalkForwardType.RunsIsFullPeriodBkwd:
                    return string.Format("Runs = {0}", Param2);
                case WalkForwardType.Days:
                    return string.Format("OOS Days = {0}", Param2);
                case WalkForwardType.Bars:
                    return string.Format("OOS Bars = {0}", Param2);
            }

            return string.Empty;
        }

        /// <summary>
        /// Anchored picks the anchored or rolling wording, and the mode picks percent, day or bar
        /// based text; the Bkwd and FullPeriod variants are not told apart here.
        /// </summary>
        public string GetTypeText()
        {
            switch (WalkForwardType)
            {
                case WalkForwardType.RunsOos:
                case WalkForwardType.RunsOosBkwd:
                    return Anchored ? "Anchored WFA with % based Out-Of-Sample" : "Rolling WFA with % based Out-Of-Sample";
                case WalkForwardType.RunsIs:
                case WalkForwardType.RunsIsBkwd:
                case WalkForwardType.RunsIsFullPeriod:
                case WalkForwardType.RunsIsFullPeriodBkwd:
                    return Anchored ? "Anchored WFA with % based In-Sample" : "Rolling WFA with % based In-Sample";
                case WalkForwardType.Days:
                    return Anchored ? "Anchored WFA with day based Out-Of-Sample" : "Rolling WFA with day based Out-Of-Sample";
                case WalkForwardType.Bars:
                    return Anchored ? "Anchored WFA with bar based Out-Of-Sample" : "Rolling WFA with bar based Out-Of-Sample";
            }

            return string.Empty;
        }

        /// <summary>
        /// The doubled backslash in each literal yields a single backslash between the two
        /// parameter names.
        /// </summary>
        public string GetIsOosDisplayText()
        {
            switch (WalkForwardType)
            {
                case WalkForwardType.RunsOos:
                case WalkForwardType.RunsOosBkwd:
                    return "OOS% \\ Runs";
                case WalkForwardType.RunsIs:
                case WalkForwardType.RunsIsBkwd:
                case WalkForwardType.RunsIsFullPeriod:
                case WalkForwardType.RunsIsFullPeriodBkwd:
                    return "IS% \\ Runs";
                case WalkForwardType.Days:
                    return "IS Days \\ OOS Days";
                case WalkForwardType.Bars:
                    return "IS Bars \\ OOS Bars";
            }

            return "";
        }

        /// <summary>
        /// Reads through the derived properties instead of Param1 and Param2, so the Runs modes
        /// show only the percent. For example, RunsIs with Param1 70 gives "In-Sample: 70%".
        /// </summary>
        public string GetIsOosText()
        {
            switch (WalkForwardType)
            {
                case WalkForwardType.RunsOos:
                    return string.Format("Out-Of-Sample: {0}%", WalkForwardOosPercent);
                case WalkForwardType.RunsOosBkwd:
                    return string.Format("Out-Of-Sample: {0}%", WalkForwardOosPercent);
                case WalkForwardType.RunsIs:
                    return string.Format("In-Sample: {0}%", WalkForwardOosPercent);
                case WalkForwardType.RunsIsBkwd:
                    return string.Format("In-Sample: {0}%", WalkForwardOosPercent);
                case WalkForwardType.RunsIsFullPeriod:
                    return string.Format("In-Sample: {0}%", WalkForwardOosPercent);
                case WalkForwardType.RunsIsFullPeriodBkwd:
                    return string.Format("In-Sample: {0}%", WalkForwardOosPercent);
                case WalkForwardType.Days:
                    return string.Format("IS Days: {0}, OOS Days: {1}", WalkForwardIsDays, WalkForwardOosDays);
                case WalkForwardType.Bars:
                    return string.Format("IS Bars: {0}, OOS Bars: {1}", WalkForwardIsBars, WalkForwardOosBars);
            }

            return "";
        }

        /// <summary>
        /// Builds the in-sample part of a report file name. In the RunsOos modes the in-sample
        /// share is 100 minus the percent, so Param1 20 and Param2 10 give "IS80%_10runs"; the
        /// RunsIs modes use Param1 directly.
        /// </summary>
        public string GetIsTextInFileName()
        {
            switch (WalkForwardType)
            {
                case WalkForwardType.RunsOos:
 
                    return $"IS{100 - WalkForwardOosPercent}%_{WalkForwardRuns}runs";
                case WalkForwardType.RunsOosBkwd:
                    return $"IS{100 - WalkForwardOosPercent}%_{WalkForwardRuns}runs";
                case WalkForwardType.RunsIs:
                    return $"IS{WalkForwardOosPercent}%_{WalkForwardRuns}runs";
                case WalkForwardType.RunsIsBkwd:
                    return $"IS{WalkForwardOosPercent}%_{WalkForwardRuns}runs";
                case WalkForwardType.RunsIsFullPeriod:
                    return $"IS{WalkForwardOosPercent}%_{WalkForwardRuns}runs";
                case WalkForwardType.RunsIsFullPeriodBkwd:
                    return $"IS{WalkForwardOosPercent}%_{WalkForwardRuns}runs";
                case WalkForwardType.Days:
                    return  $"IS_{WalkForwardIsDays}days";
                case WalkForwardType.Bars:
                    return $"IS_{WalkForwardIsBars}bars";
            }

            return "";
        }

        /// <summary>
        /// Mirrors GetIsTextInFileName for the out-of-sample part: RunsIs modes derive 100 minus
        /// the percent, so Param1 70 and Param2 5 give "OOS30%_5runs". Only RunsOosBkwd gets the
        /// "OOSB" prefix; the other Bkwd and FullPeriod modes yield the same text as their base
        /// mode.
        /// </summary>
        public string GetOosTextInFileName()
        {
            switch (WalkForwardType)
            {
                case WalkForwardType.RunsOos:
                    return $"OOS{WalkForwardOosPercent}%_{WalkForwardRuns}runs";
                case WalkForwardType.RunsOosBkwd:
                    return $"OOSB{WalkForwardOosPercent}%_{WalkForwardRuns}runs";
                case WalkForwardType.RunsIs:
                    return $"OOS{100 - WalkForwardOosPercent}%_{WalkForwardRuns}runs";
                case WalkForwardType.RunsIsBkwd:
                    return $"OOS{100 - WalkForwardOosPercent}%_{WalkForwardRuns}runs";
                case WalkForwardType.RunsIsFullPeriod:
                    return $"OOS{100 - WalkForwardOosPercent}%_{WalkForwardRuns}runs";
                case WalkForwardType.RunsIsFullPeriodBkwd:
                    return $"OOS{100 - WalkForwardOosPercent}%_{WalkForwardRuns}runs";
                case WalkForwardType.Days:
                    return $"OOS_{WalkForwardOosDays}days";
                case WalkForwardType.Bars:
                    return $"OOS_{WalkForwardOosBars}bars";
            }

            return "";
        }

        /// <summary>
        /// The prefix is WFAP when Anchored and WFRP otherwise. For example, rolling RunsOos with
        /// Param1 20, Param2 10 and system "Sys" gives "WFRP_Sys_IS80%_10runs.txt"; the system text
        /// is inserted as given.
        /// </summary>
        public string GetWFReportFileNameIs(string system)
        {
            var type = Anchored ? "WFAP" : "WFRP";
            var isText = GetIsTextInFileName();
            return $"{type}_{system}_{isText}.txt";
        }

        public string GetWFReportFileNameOos(string system)
        {
            var type = Anchored ? "WFAP" : "WFRP";
            var oosText = GetOosTextInFileName();

            return $"{type}_{system}_{oosText}.txt";
        }

        /// <summary>
        /// Differs from GetWFReportFileNameOos only by the "_OverallResult" suffix.
        /// </summary>
        public string GetWFTestResultsFileName(string system)
        {
            var type = Anchored ? "WFAP" : "WFRP";
            var oosText = GetOosTextInFileName();

            return $"{type}_{system}_{oosText}_OverallResult.txt";
        }
    }
}
