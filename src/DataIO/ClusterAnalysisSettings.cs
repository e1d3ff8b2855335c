/*
 * Describes a cluster analysis as two integer parameter ranges plus walk-forward flags, and
 * expands it into one Settings object per combination of the two ranges. A shared static Default
 * instance holds preset ranges. Because Default is a single mutable object, callers that want to
 * change values without affecting everyone else can work on a Clone, which copies the ranges into
 * new WFInput objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataIO {
    public class ClusterAnalysisSettings {
        public WalkForwardOptimizer.WFInput Parameter1 { get; set; }

        public WalkForwardOptimizer.WFInput Parameter2 { get; set; }

        public bool IsAnchored { get; set; } = true;
        public bool IsInSample { get; set; }
        public bool IsBackward { get; set; }
        public WalkForwardType Type { get; set; }

        /// <summary>
        /// Builds the grid with Parameter1 in the outer loop, so Parameter2 varies fastest. With
        /// the default ranges, p1 takes 15, 17, 19, 21 and 23, and p2 takes 7, 9, 11, 13 and 15,
        /// giving 25 entries. IsInSample and IsBackward are not passed into the Settings.
        /// </summary>
        public Settings[] GetWalkForwardSettingsList(bool hasDateFilter, bool useTruePeriods,
            int minRequiredTrades, bool SQNMetricsEnabled) {
            var wfSettingsList = new List<Settings>();

            // Start and Increment are cast to int, which drops any fractional part, while Stop is
            // compared uncast and the bound is inclusive.
            for (var p1 = (int) Parameter1.Start; p1 <= Parameter1.Stop; p1 += (int) Parameter1.Increment) {
                for (var p2 = (int) Parameter2.Start; p2 <= Parameter2.Stop; p2 += (int) Parameter2.Increment) {
                    wfSettingsList.Add(new Settings {
                        HasDateFilter = hasDateFilter,
                        WalkForwardType = Type,
                        Anchored = IsAnchored,
                        UseTruePeriods = useTruePeriods,
                        MinRequiredTrades = minRequiredTrades,
                        SQNMetricsEnabled = SQNMetricsEnabled,
                        Param1 = p1,
                        Param2 = p2
                    });
                }
            }

            return wfSettingsList.ToArray();
        }

        private static ClusterAnalysisSettings defaultSettings = new ClusterAnalysisSettings {
            Parameter1 = new WalkForwardOptimizer.WFInput {
                Start = 15,
                Stop = 23,
                Increment = 2
            },
            Parameter2 = new WalkForwardOptimizer.WFInput {
                Start = 7,
                Stop = 15,
                Increment = 2
            },
            Type = WalkForwardType.RunsOos,
            IsAnchored = true
        };


        public static ClusterAnalysisSettings Default {
            get { return defaultSettings; }
            set { defaultSettings = value; }
        }


        public ClusterAnalysisSettings Clone() {
            return new ClusterAnalysisSettings {
                Parameter1 = new WalkForwardOptimizer.WFInput {
                    Start = Parameter1.Start,
                    Stop = Parameter1.Stop,
                    Increment = Parameter1.Increment
                },
                Parameter2 = new WalkForwardOptimizer.WFInput {
                    Start = Parameter2.Start,
                    Stop = Parameter2.Stop,
                    Increment = Parameter2.Increment
                },
                Type = Type,
                IsAnchored = IsAnchored,
                IsInSample = IsInSample,
                IsBackward = IsBackward
            };
        }
    }
}
