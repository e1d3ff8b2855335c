/*
 * Keeps a list of numeric range filters, each naming a result column and an inclusive Min to Max
 * band, plus a static list of column names offered as filter candidates. The filter list is built
 * lazily: the first read of CurrentDataFilters, or any read after it is set to null, calls
 * ResetDefault. ResetDefault also registers the stability-score columns as candidates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataIO {
    public class DataFilter {
        public string Parameter { get; set; }
        public float Min { get; set; } = float.MinValue;
        public float Max { get; set; } = float.MaxValue;

        /// <summary>
        /// Returns null while Min is still at its float.MinValue default, so an unset lower bound
        /// shows as empty; MaxString does the same for Max.
        /// </summary>
        public string MinString {
            get {
                if (Min != float.MinValue) return Min.ToString();
                return null;
            }
        }

        public string MaxString {
            get {
                if (Max != float.MaxValue) return Max.ToString();
                return null;
            }
        }

        /// <summary>
        /// True when the value lies outside the band, with both ends kept: with Min 0.5 and Max 2,
        /// a value of 2 passes and 2.1 is filtered. NaN fails both comparisons, so it is never
        /// filtered.
        /// </summary>
        public bool IsFiltered(float value) {
            return value < Min || value > Max;
        }

        public bool Valid => Min <= Max;


        public static List<string> CandidateParameters = new List<string>();

        /// <summary>
        /// List.Contains uses case-sensitive string equality, so names that differ only in case are
        /// both added.
        /// </summary>
        public static void AddParameter(string name) {
            if (!CandidateParameters.Contains(name)) {
                CandidateParameters.Add(name);
            }
        }

        private static List<DataFilter> _currentDataFilters = null;

        public static List<DataFilter> CurrentDataFilters {
            get {
                if (_currentDataFilters == null) {
                    ResetDefault();
                }

                return _currentDataFilters;
            }
            set => _currentDataFilters = value;
        }


        public static void ResetDefault() {
            TableHelper.StabilityScoresDataColumns.ToList().ForEach(AddParameter);

            _currentDataFilters = new List<DataFilter>();
            _currentDataFilters.AddRange(new[] {
                new DataFilter {
                    Parameter = "Stability Score (anchored)",
                    Min = 20
                },
                new DataFilter {
                    Parameter = "Ratio IS/OOS (NP * (AT-Fitness Commission))",
                    Min = 0.5f,
                    Max = 2f
                },
                new DataFilter {
                    Parameter = "Equity Match Degree",
                    Min = 0.7f
                },
                new DataFilter {
                    Parameter = "In Sample Net Profit",
                    Min = 10000f
                },
                new DataFilter {
                    Parameter = "In Sample Drawdown",
                    Min = -10000f
                },
                new DataFilter {
                    Parameter = "In Sample # Trades",
                    Min = 100f
                },
                new DataFilter {
                    Parameter = "In Sample Avg Trade",
                    Min = 10f
                }
            });
        }
    }
}
