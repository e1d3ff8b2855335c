using System;
using System.Collections.Generic;

namespace DataIO
{
    /// <summary>
    /// One walk-forward window with the run chosen in-sample and its performance in both
    /// periods. Everything is fixed when the summary is made, because the run's AdHoc values
    /// change with the next window.
    /// </summary>
    public class Summary
    {
        public Summary(string name, Run run, RunBars runBars, WalkForwardType walkForwardType, Summary previous, Dictionary<long, DateTime> barsNumberDate)
        {
            Name = name;
            Run = run;
            RunBars = runBars;
            // The fitness that chose this window's run.
            CustomFitnessFunction = run.AdHocFitness;

            // The run was chosen with the optimization commission; reports use their own.
            var commission = Trade.RoundtripCommissionAndSlippagReports;
            InSamplePerformance = GetPerformance(run, walkForwardType, runBars.InSampleStartBar, runBars.InSampleEndBar,
                runBars.InSampleStartDay, runBars.InSampleEndDay, null, commission, barsNumberDate);

            // The out-of-sample period is reported from where the period before it ended, so the
            // periods join up. Backward layouts put the out-of-sample window before the in-sample one.
            DateTime isEndDate = previous?.OutOfSamplePerformance.EndDate ?? InSamplePerformance.EndDate;
            bool backward = walkForwardType == WalkForwardType.RunsOosBkwd || walkForwardType == WalkForwardType.RunsIsBkwd
                || walkForwardType == WalkForwardType.RunsIsFullPeriodBkwd;
            OutOfSamplePerformance = GetPerformance(run, walkForwardType, runBars.OutOfSampleStartBar, runBars.OutOfSampleEndBar,
                runBars.OutOfSampleStartDay, runBars.OutOfSampleEndDay, backward || isEndDate == DateTime.MinValue ? (DateTime?)null : isEndDate,
                commission, barsNumberDate);
        }

        public string Name { get; }
        public Run Run { get; }
        public RunBars RunBars { get; }
        public PerformanceMetrics InSamplePerformance { get; }
        public PerformanceMetrics OutOfSamplePerformance { get; }
        public float CustomFitnessFunction { get; }

        private static PerformanceMetrics GetPerformance(Run run, WalkForwardType walkForwardType, int startBar, int endBar,
            DateTime startDay, DateTime endDay, DateTime? isEndDate, float commission, Dictionary<long, DateTime> barsNumberDate)
        {
            if (walkForwardType == WalkForwardType.Days)
                return run.GetPerofmance(startDay, endDay, isEndDate, commission);
            return run.GetPerofmance(startBar, endBar, startDay == default ? (DateTime?)null : startDay,
                endDay == default ? (DateTime?)null : endDay, isEndDate, commission, barsNumberDate);
        }
    }
}
