/*
 * Checks how StabilityScore reads its fitness text, which ratios it derives, and how the stability
 * scores table sorts rows and filters them through the process-wide DataFilter list. Parsing can
 * add entries to the static FitnessDictionary, so the Parse helper removes them afterwards. The
 * table test swaps CurrentDataFilters and restores it in a finally block, so other tests see the
 * list they started with.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DataIO;
using Xunit;

namespace DataIO.Tests
{
    public class StabilityScoreTests
    {
        /// <summary>
        /// FromString may register new keys in the static FitnessDictionary. Keys that were present
        /// before the call are kept and only new ones are removed, and because this runs in
        /// finally, a parse that throws is cleaned up too.
        /// </summary>
        static StabilityScore Parse(string text)
        {
            var known = StabilityScore.FitnessDictionary.Keys.ToList();
            try
            {
                return StabilityScore.FromString(text);
            }
            finally
            {
                foreach (var added in StabilityScore.FitnessDictionary.Keys.Except(known).ToList())
                    StabilityScore.FitnessDictionary.Remove(added);
            }
        }

        [Fact]
        public void FromStringReadsTheFitnessesAndCommissionAndRejectsOtherForms()
        {
            // '|' separates fitnesses as '*' does. The commission after '//' is expected back
            // doubled, so 2.5 becomes 5. IsSQN is true because an SQN fitness is present, and
            // false when there is only NetProfit.
            var score = Parse("NetProfit^1 * SQNGroup1^0.5 | Pearson^2 // OptimizationCommission=2.5");
            Assert.Equal(new Dictionary<FitnessType, float> { { FitnessType.NetProfit, 1 }, { FitnessType.SQNGroup1, 0.5f }, { FitnessType.Pearson, 2 } }, score.Fitnesses);
            Assert.Equal(5f, score.RoundtripCommissionAndSlippagOptimization);
            Assert.True(score.IsSQN);
            // FitnessesString must parse back to the same dictionary.
            Assert.Equal(score.Fitnesses, Parse(score.FitnessesString).Fitnesses);
            Assert.False(Parse("NetProfit^1 // X=0").IsSQN);

            // Each malformed string is mapped to the exact ErrorMessage it should leave, or to
            // null where any non-empty message will do. The cases cover: no '//' part, no fitness
            // before it, no commission, a fitness without '^value', a commission without '=value',
            // a repeated fitness and an unknown name.
            var rejected = new Dictionary<string, string>
            {
                { "NetProfit^1", "The Fitness string is invalid.\n Valid fitness string is:\n <name>^<value> [* <name>^<value> ...] // OptimizationCommission=<value>" },
                { " // OptimizationCommission=2", "The Fitness string is invalid!\n Valid fitness string is:\n <name>^<value> [* <name>^<value> ...] // OptimizationCommission=<value>" },
                { "NetProfit^1 // ", "OptimizationCommission is missing in the string!" },
                { "NetProfit * Pearson^2 // OptimizationCommission=2", "'NetProfit ' is invalid!" },
                { "NetProfit^1 // OptimizationCommission", "Commission 'OptimizationCommission' is invalid!" },
                { "NetProfit^1*NetProfit^2 // OptimizationCommission=2", null },
                { "Unknown^1 // OptimizationCommission=2", null },
            };
            foreach (var r in rejected)
            {
                // IsValidFitnessString and FromString must agree: both reject the string,
                // FromString returns null instead of throwing, and the static ErrorMessage is read
                // after the last call.
                Assert.False(StabilityScore.IsValidFitnessString(r.Key), r.Key);
                Assert.Null(Parse(r.Key));
                if (r.Value != null)
                    Assert.Equal(r.Value, StabilityScore.ErrorMessage);
                else
                    Assert.NotEmpty(StabilityScore.ErrorMessage);
            }
        }

        /// <summary>
        /// The in-sample run has three trades totalling 100 − 20 + 50 = 130, and the walk-forward
        /// run has two totalling 50 + 30 = 80. Only the inputs, the anchored score and the two
        /// fitnesses vary between scores.
        /// </summary>
        static StabilityScore Score(string inputs, double scoreAnchored, float fitnessIs, float fitnessOos)
        {
            var run = TestData.MakeRun(inputs, (1, 2, 100), (3, 4, -20), (5, 6, 50));
            return new StabilityScore
            {
                BestSummary = new Summary("Current", run, new RunBars(1, 4, 5, 6), WalkForwardType.Bars, null, null),
                BestRun = run,
                WalkForwadRun = TestData.MakeRun(inputs, (1, 2, 50), (5, 6, 30)),
                ScoreAnchored = scoreAnchored,
                FitnessIS = fitnessIs,
                FitnessOOS = fitnessOos,
                OptimzationCommisionSlippage = 5,
            };
        }

        [Fact]
        public void StabilityScoresTableKeepsTheRowsNoCurrentFilterRejects()
        {
            var scores = new[] { Score("1 10", 10, 0, 3), Score("10 5", 30, 4, 2) };
            // (130 × (43.33 − 10)) / (80 × (40 − 10))
            Assert.Equal(130f * (130f / 3 - 10) / 80 / 30, scores[0].ISOOSRatio, 4);
            // FitnessIS is 0 for the first score, and its OOS/IS ratio must come out as 0 rather
            // than a division result. The second score gives 2 / 4 = 0.5.
            Assert.Equal(0, scores[0].FitnessOOSISRatio);
            Assert.Equal(0.5f, scores[1].FitnessOOSISRatio);

            var saved = DataFilter.CurrentDataFilters;
            try
            {
                // ResetDefault installs seven filters. They are then replaced by a single filter
                // that keeps anchored scores of 20 and above.
                DataFilter.ResetDefault();
                Assert.Equal(7, DataFilter.CurrentDataFilters.Count);
                DataFilter.CurrentDataFilters = new List<DataFilter> { new DataFilter { Parameter = "Stability Score (anchored)", Min = 20 } };

                // Without filtering both rows appear, with the score of 30 before the score of 10.
                // Each input is padded to width 2, so "1 10" becomes " 1 10" and "10 5" becomes
                // "10  5".
                var all = TableHelper.GetStabilityScoresTable(scores, false);
                Assert.Equal(new[] { "10  5", " 1 10" }, all.AsEnumerable().Select(r => (string)r["Inputs"]));
                Assert.Equal(130f, all.Rows[0]["In Sample Net Profit"]);
                Assert.Equal(80f, all.Rows[0]["Out Of Sample Net Profit"]);
                Assert.Equal(scores[1].FitnessesString, all.Rows[0]["Fitness"]);
                // With filtering, only the score of 30 passes Min 20.
                var filtered = TableHelper.GetStabilityScoresTable(scores, true);
                Assert.Equal(new[] { 30f }, filtered.AsEnumerable().Select(r => (float)r["Stability Score (anchored)"]));

                // A bound itself passes, and a minimum above the maximum is not valid.
                var ratio = new DataFilter { Parameter = "Fitness OOS/IS", Min = 0.6f, Max = 2 };
                Assert.True(!ratio.IsFiltered(0.6f) && !ratio.IsFiltered(2) && ratio.IsFiltered(0.5f) && ratio.IsFiltered(2.1f));
                Assert.True(ratio.Valid);
                Assert.False(new DataFilter { Min = 3, Max = 2 }.Valid);
                // The ratio filter is added to the live list, so it applies together with the
                // anchored filter. The score of 30 has an OOS/IS ratio of 0.5, below 0.6, so no
                // row is left.
                DataFilter.CurrentDataFilters.Add(ratio);
                Assert.Empty(TableHelper.GetStabilityScoresTable(scores, true).Rows);
            }
            finally
            {
                DataFilter.CurrentDataFilters = saved;
            }
        }
    }
}
