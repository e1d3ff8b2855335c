/*
 * Holds the optimizer's run options: walk-forward type, trade and run counts, fitness and drawdown
 * modes, sound cues and the CPU core choice. DetermineCpuCores resolves the core setting against
 * the machine. Clone copies each property into a new instance, so a caller can edit the copy and
 * leave the original unchanged.
 */
using System;

namespace DataIO
{
    public class AdvancedSettings
    {
        public WalkForwardType WalkForwardType { get; set; }
        public int MinRequiredTrades { get; set; } = 30;
        public int NthBestRun { get; set; } = 1;

        public FitnessWeightModes FitnessWeightMode { get; set; }

        public DrawdownModes DrawdownMode { get; set; }

        public string WFSound { get; set; }= "DING.wav";
        public string CASound { get; set; }= @"Chimes.wav";

        public CPUCoresMode CpuCoresMode { get; set; }

        public int? CpuCores { get; set; }
        public bool SQNMetricsEnabled { get; set; }
        public bool SoundCAEnabled { get; set; }
        public bool SoundWFEnabled { get; set; }
        public string HeaderText { get; set; }

        public int DetermineCpuCores()
        {
            var max = Environment.ProcessorCount;
            // The custom count is used only when the mode is Custom, a count is set and it is no
            // more than the logical processor count: on 8 processors a custom 12 gives 8 and a
            // custom 4 gives 4.
            if (CpuCoresMode == CPUCoresMode.Custom && CpuCores != null && CpuCores <= max)
                return CpuCores.Value;
            return max;
        }

        public AdvancedSettings Clone()
        {
            return new AdvancedSettings
            {
                WalkForwardType = WalkForwardType,
                MinRequiredTrades = MinRequiredTrades,
                NthBestRun = NthBestRun,
                FitnessWeightMode = FitnessWeightMode,
                DrawdownMode = DrawdownMode,
                SoundWFEnabled = SoundWFEnabled,
                SoundCAEnabled = SoundCAEnabled,
                WFSound = WFSound,
                CASound = CASound,
                SQNMetricsEnabled = SQNMetricsEnabled,
                CpuCoresMode = CpuCoresMode,
                CpuCores = CpuCores,
                HeaderText = HeaderText
            };

        }
    }
}
