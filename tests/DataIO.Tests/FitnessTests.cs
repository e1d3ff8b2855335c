using System;
using System.Collections.Generic;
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
                Assert.Equal(0, run.GetPerofmance(1, 3, null, 0).GetFitness(null, null));

                // Day 1: high 11, low 8, close 10, so 3; day 2: gap to 13, so 3; day 3: 12 - 6 = 6.
                var bars = new[] { Bar(1, 10, 10, 8, 9), Bar(1, 14, 11, 9, 10), Bar(2, 10, 13, 12, 12), Bar(3, 10, 12, 6, 7) };
                var prices = new Dictionary<DateTime, PriceBar>();
                foreach (var b in bars) prices.Add(b.Time, b);
                DataManager.CalcAverageRanges(prices);

                Assert.Equal(new[] { 3f, 3f, 4f }, DataManager.AverageRangesShort.Values);
                Assert.Equal(4f, DataManager.AverageRangesLong[TestData.Day(3)]);
                var performance = run.GetPerofmance(1, 3, null, 0);
                Assert.Equal(30f / 3 + 40f / 4, performance.VBasePlusMinusShort);
                Assert.Equal(performance.VBasePlusMinusShort, performance.GetFitness(null, null));
            });
        }
    }
}
