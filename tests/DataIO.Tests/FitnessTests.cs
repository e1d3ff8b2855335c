/*
 * Checks how PerformanceMetrics turns a run's results into one fitness score, for a single fitness
 * type and for several weighted ones. It also checks how DataManager's average ranges feed the
 * VBase fitness. Fitnesses, FitnessWeightMode and the average ranges are static. WithFitnesses
 * therefore sets them for one body and restores them in finally. Runs are built through TestData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataIO;
using Xunit;

namespace DataIO.Tests
{
    public class FitnessTests
    {
        /// <summary>Runs the body with the given fitnesses and weight mode, then puts the static state back.</summary>
        static void WithFitnesses(Dictionary<FitnessType, float> fitnesses, FitnessWeightModes mode, Action body)
        {
            var savedFitnesses = PerformanceMetrics.Fitnesses;
            var savedMode = PerformanceMetrics.FitnessWeightMode;
            PerformanceMetrics.Fitnesses = fitnesses;
            PerformanceMetrics.FitnessWeightMode = mode;
            try
            {
                body();
            }
            finally
            {
                PerformanceMetrics.Fitnesses = savedFitnesses;
                PerformanceMetrics.FitnessWeightMode = savedMode;
                // Recomputes the average ranges from an empty price set, so ranges built inside
                // body are not left for later tests.
                DataManager.CalcAverageRanges(new Dictionary<DateTime, PriceBar>());
            }
        }

        static PriceBar Bar(int bar, int hour, float high, float low, float close)
            => new PriceBar { Time = TestData.Day(bar).AddHours(hour), High = high, Low = low, Close = close };

        [Fact]
        public void VBaseFitnessDividesEachTradeByTheShortAverageRangeOfItsExitDate()
        {
            var run = TestData.MakeRun("1", (1, 2, 30), (2, 3, 40));
            WithFitnesses(new Dictionary<FitnessType, float> { { FitnessType.VBasePlusMinusShort, 1 } }, FitnessWeightModes.Enhanced, () =>
            {
                // With no average ranges computed yet, the VBase fitness is 0.
                Assert.Equal(0, run.GetPerofmance(1, 3, null, 0).GetFitness(null, null));

                // Day 1: high 11, low 8, close 10, so 3; day 2: gap to 13, so 3; day 3: 12 - 6 = 6.
                var bars = new[] { Bar(1, 10, 10, 8, 9), Bar(1, 14, 11, 9, 10), Bar(2, 10, 13, 12, 12), Bar(3, 10, 12, 6, 7) };
                var prices = new Dictionary<DateTime, PriceBar>();
                foreach (var b in bars) prices.Add(b.Time, b);
                DataManager.CalcAverageRanges(prices);

                // The short averages for days 1, 2 and 3 are 3, (3 + 3) / 2 = 3 and (3 + 3 + 6) /
                // 3 = 4. The long average on day 3 is also 4.
                Assert.Equal(new[] { 3f, 3f, 4f }, DataManager.AverageRangesShort.Values);
                Assert.Equal(4f, DataManager.AverageRangesLong[TestData.Day(3)]);
                var performance = run.GetPerofmance(1, 3, null, 0);
                // Each trade is divided by the short average on its exit day. The 30 exits on day
                // 2 at 3 and the 40 on day 3 at 4, so 10 + 10 = 20.
                Assert.Equal(30f / 3 + 40f / 4, performance.VBasePlusMinusShort);
                Assert.Equal(performance.VBasePlusMinusShort, performance.GetFitness(null, null));
            });
        }

        /// <summary>Equity 100, 50, 250, 150; adverse excursions -20, -60, -10, -120.</summary>
        static Run FourTrades()
        {
            var run = TestData.MakeRun("1 2");
            run.Trades = new[] { (1, 3, 100.0, -20.0), (4, 6, -50, -60), (7, 9, 200, -10), (10, 12, -100, -120) }
                .Select(t => TestData.MakeTrade(t.Item1, t.Item2, t.Item3, Positions.Long, t.Item4)).ToList();
            return run;
        }

        [Fact]
        public void GetFitnessScoresOneFitnessRawAndSeveralByWeightMode()
        {
            var run = FourTrades();
            var p = run.GetPerofmance(1, 12, null, 0);
            WithFitnesses(new Dictionary<FitnessType, float> { { FitnessType.NetProfit, 1 } }, FitnessWeightModes.TradeStation, () =>
                Assert.Equal(150, p.GetFitness(null, null)));

            var two = new Dictionary<FitnessType, float> { { FitnessType.NetProfit, 1 }, { FitnessType.ProfitFactor, 3 } };
            WithFitnesses(two, FitnessWeightModes.Enhanced, () =>
            {
                // Weighted geometric mean with the sign of net profit.
                Assert.Equal(Math.Pow(150, 0.25) * Math.Pow(2, 0.75), p.GetFitness(null, null), 3);
                var loser = TestData.MakeRun("3", (1, 2, -100), (3, 4, 50)).GetPerofmance(1, 4, null, 0);
                // The loser nets −50 with a profit factor of 50 / 100 = 0.5. The magnitude 50 goes
                // into the mean and the minus sign is put back afterwards.
                Assert.Equal(-Math.Pow(50, 0.25) * Math.Pow(0.5, 0.75), loser.GetFitness(null, null), 3);
                // The overload with its own table weighs the same way.
                Assert.Equal(p.GetFitness(null, null), p.GetFitness(null, null, two));
            });

            WithFitnesses(two, FitnessWeightModes.TradeStation, () =>
            {
                // Each metric placed between the min and max runs: (150 - 50) / (250 - 50) and (2 - 1) / (5 - 1).
                var min = new PerformanceMetrics { NetProfit = 50, ProfitFactor = 1 };
                var max = new PerformanceMetrics { NetProfit = 250, ProfitFactor = 5 };
                // With weights 1/4 and 3/4, the score is 0.125 + 0.1875 = 0.3125.
                Assert.Equal(0.5f * 1 / 4 + 0.25f * 3 / 4, p.GetFitness(min, max), 5);
            });
        }

        [Fact]
        public void SqnFitnessNeedsSqnMetricsAndDrawdownFollowsTheMode()
        {
            var run = FourTrades();
            WithFitnesses(new Dictionary<FitnessType, float> { { FitnessType.SQNGroup1, 1 } }, FitnessWeightModes.Enhanced, () =>
            {
                // Until SQNMetricsEnabled is set, the SQN fitness is 0.
                Assert.Equal(0, run.GetPerofmance(1, 12, null, 0).GetFitness(null, null));
                run.SQNMetricsEnabled = true;
                // 10 × mean 37.5 over the sample deviation of 100, -50, 200, -100.
                Assert.Equal(10 * 37.5 / Math.Sqrt(56875 / 3.0), run.GetPerofmance(1, 12, null, 0).GetFitness(null, null), 4);
            });

            // GetPerofmance reads DrawdownMode, so each mode gets its own call.
            run.DrawdownMode = DrawdownModes.ClosedTradeDrawdown;
            var closed = run.GetPerofmance(1, 12, null, 0);
            run.DrawdownMode = DrawdownModes.OpenTradeDrawdown;
            var open = run.GetPerofmance(1, 12, null, 0);
            // Closed trades fall from the high of 250 to 150.
            Assert.Equal(-100, closed.MaxDrawdown);
            // The closed drawdown before the last trade (0) plus its excursion (-120).
            Assert.Equal(-120, open.MaxDrawdown);
            Assert.Equal(-100, open.MaxDrawdownClosed);
            // The drawdown starts at the equity high of 250.
            Assert.Equal(250, closed.EquityAtStartDrawdown);
        }
    }
}
