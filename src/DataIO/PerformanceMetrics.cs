/*
 * Holds the scalar results of one algorithm run and reduces a chosen set of them to a single
 * fitness score. GetFitness looks up each selected FitnessType through a switch over the
 * properties. With one type selected it returns that raw value; with several it combines them by
 * the static FitnessWeightMode: Enhanced takes a weighted geometric mean of absolute values signed
 * by NetProfit, and TradeStation takes a weighted sum of values rescaled between a minimum and a
 * maximum run. The selected types, their weights and the mode are static, so every instance shares
 * them, while Period, MinSQN, Rank and the Derived values are recomputed on each read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DataIO
{
  /// <summary>
  /// Collection of the metrics returned after a full algorithm run.
  /// </summary>
  public class PerformanceMetrics
  {
    #region Capabilities

    public float AvgBarsInLosers { get; set; }
    public float AvgBarsInWinners { get; set; }
    public float AvgDistanceBetweenNewHighs { get; set; }
    public float AvgLosingTrade { get; set; }

    public float AvgOfTopFiveDrawdowns { get; set; }

    public float AvgTrade { get; set; }

    public float AvgWinningTrade { get; set; }

    /// <summary>
    /// Static and shared by every instance: keys are the fitness types to combine and values are
    /// their weights. The default holds only NetProfit, so the overload that reads this dictionary
    /// returns NetProfit unchanged.
    /// </summary>
    public static Dictionary<FitnessType, float> Fitnesses = new Dictionary<FitnessType, float>{{FitnessType.NetProfit, 1}};

    public int BarsCount { get; set; }
    public float Commission { get; set; }
    public float DaysCount { get; set; }

    public DateTime EndDate { get; set; }

    public float GrossLoss { get; set; }

    public float GrossProfit { get; set; }

    public float LargestLosingTrade { get; set; }

    public float LargestWinningTrade { get; set; }

    public int LosingTradesCount { get; set; }
    public int MaxConsecLosers { get; set; }

    public int MaxConsecWinners { get; set; }
    public float MaxDrawdown { get; set; }

    public float MaxDrawdownClosed { get; set; }

    public float MaxDrawdownIntraday { get; set; }

    public float MedianTrade { get; set; }

    public float NetProfit { get; set; }

    public float NetProfitAvgDistanceBetweenNewHighs { get; set; }

    public float NetProfitAvgOfTopFiveDrawDowns { get; set; }

    public float NetProfitAvgTrade { get; set; }

    public float NetProfitDrawdown { get; set; }

    public float NetProfitDrawdownPearsonProfitFactorSharpeRatio { get; set; }

    public float NetProfitDrawdownProfitFactor { get; set; }

    public float NetProfitDrawdownWinners { get; set; }
    public float NetProfitPearson { get; set; }
    public float NetProfitPearsonProfitFactorSharpeRatio { get; set; }

    public float NetProfitPearsonSquared { get; set; }
    public float NetProfitProfitFactor { get; set; }
    public float NetProfitProfitFactorSharpeRatio { get; set; }

    public float NetProfitSharpeRatio { get; set; }

    public float NetProfitSumOfAreasOfDrawdown { get; set; }
    public float Pearson { get; set; }

    public float PearsonDate { get; set; }
    public float PercentProfitable { get; set; }

    /// <summary>
    /// Both dates are passed through Normalize before formatting, so each shown date is two days
    /// earlier than the stored one, and the invariant culture keeps the slashes fixed whatever the
    /// current culture.
    /// </summary>
    public string Period => $"{Normalize(StartDate).ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)} - {Normalize(EndDate).ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)}";

    /// <summary>
    /// An unset (default) DateTime equals MinValue and is returned unchanged, because AddDays(-2)
    /// on MinValue would throw ArgumentOutOfRangeException.
    /// </summary>
    DateTime Normalize(DateTime date)
    {
      if (date > DateTime.MinValue)
      {
        return date.AddDays(-2);
      }

      return date;
    }

    public float ProfitFactor { get; set; }

    public float Prom { get; set; }

    public float SQNGroup1 { get; set; }

    public float SQNGroup2 { get; set; }

    public float SQNGroup3 { get; set; }

    public float SQNScoreGroup1 { get; set; }

    public float SQNScoreGroup2 { get; set; }

    public float SQNScoreGroup3 { get; set; }

    public float NetProfitDrawdownSQNGroup1 { get; set; }

    public float NetProfitDrawdownSQNGroup2 { get; set; }

    public float NetProfitDrawdownSQNGroup3 { get; set; }

    /// <summary>
    /// Takes the lowest of the three group values, and Rank below multiplies it by MinSQN; for
    /// example, minima of 2 and 1.5 give a Rank of 3.
    /// </summary>
    public float MinNetProfitDrawdown=> new[] {NetProfitDrawdownSQNGroup1, NetProfitDrawdownSQNGroup2, NetProfitDrawdownSQNGroup3}.Min();

    public float MinSQN => new[] {SQNGroup1, SQNGroup2, SQNGroup3}.Min();

    public float Rank => MinNetProfitDrawdown * MinSQN;

    public float RatioAvgWinAvgLoss { get; set; }

    public float SharpeRatio { get; set; }

    public DateTime StartDate { get; set; }

    public float SumOfAreasOfDrawdown { get; set; }

    public int TradesCount { get; set; }

    public float TradeStdev { get; set; }

    public float VBasePlusMinusLong { get; set; }
    public float VBasePlusMinusMedium { get; set; }
    public float VBasePlusMinusShort { get; set; }

    public int WinningTradesCount { get; set; }

    #region IS AND OS

    public float EquityAtBeginningOfRun { get; internal set; }

    public float EquityAtStartDrawdown { get; internal set; }

    #endregion

    #endregion

    /// <summary>
    /// With one entry in Fitnesses the raw value is returned, and the weights, the mode and both
    /// bounding runs are ignored. Otherwise each weight is divided by the sum of all weights. The
    /// minPerformance and maxPerformance runs are read only in TradeStation mode, and any mode that
    /// is not handled returns 0.
    /// </summary>
    public float GetFitness(PerformanceMetrics minPerformance, PerformanceMetrics maxPerformance)
    {
      if (Fitnesses.Count == 1)
      {
        return GetFitness(this, Fitnesses.First().Key);
      }

      var sumOfWeights = Fitnesses.Sum(f => f.Value);

      switch (FitnessWeightMode)
      {
        case FitnessWeightModes.Enhanced:
          // Each factor is |value|^(weight/sum): NetProfit 100 and ProfitFactor 4 with weights 1
          // and 1 give 100^0.5 × 4^0.5 = 20. The absolute value keeps Math.Pow from returning NaN
          // for a negative base with a fractional exponent. A zero weight sum makes every exponent
          // 0 through Divide, so every factor is 1. An empty dictionary makes Aggregate throw
          // InvalidOperationException.
          var product = Fitnesses.Select(f => new { f, norm = Math.Abs(GetNormalizedFitness(this, f.Key)) }).Select(a => Math.Pow(a.norm, Divide(a.f.Value, sumOfWeights))).Aggregate((a, f) => a * f);

          // The sign of the result comes from NetProfit alone, so a losing run scores negative
          // whatever the other values are, and a NetProfit of exactly 0 scores 0.
          return Math.Sign(NetProfit) * (float)product;

        case FitnessWeightModes.TradeStation:
          // Each value is scaled to 0..1 between the min and max runs, then weighted; with weights
          // 1 and 3 and scaled values 0.5 and 1, the result is 0.5×0.25 + 1×0.75 = 0.875. An empty
          // dictionary sums to 0.
          return Fitnesses.Sum(f => GetNormalizedFitness(this, minPerformance, maxPerformance, f.Key) * f.Value / sumOfWeights);
      }

      return 0;
    }
    
    /// <summary>
    /// Works the same way but combines the caller's dictionary instead of the static Fitnesses; the
    /// mode still comes from the static FitnessWeightMode.
    /// </summary>
    public float GetFitness(PerformanceMetrics minPerformance, PerformanceMetrics maxPerformance, Dictionary<FitnessType, float> fitnesses)
    {
      if (fitnesses.Count == 1)
      {
        return GetFitness(this, fitnesses.First().Key);
      }

      var sumOfWeights = fitnesses.Sum(f => f.Value);

      switch (FitnessWeightMode)
      {
        case FitnessWeightModes.Enhanced:
          var product = fitnesses.Select(f => new { f, norm = Math.Abs(GetNormalizedFitness(this, f.Key)) }).Select(a => Math.Pow(a.norm, Divide(a.f.Value, sumOfWeights))).Aggregate((a, f) => a * f);

          return Math.Sign(NetProfit) * (float)product;

        case FitnessWeightModes.TradeStation:
          return fitnesses.Sum(f => GetNormalizedFitness(this, minPerformance, maxPerformance, f.Key) * f.Value / sumOfWeights);
      }

      return 0;
    }

    /// <summary>
    /// Returns 0 instead of infinity or NaN when the divisor is zero. Weight shares, reciprocals
    /// and min-max ranges all go through it.
    /// </summary>
    float Divide(float x, float y)
    {
      if (y == 0)
      {
        return 0;
      }
      return x / y;
    }

    /// <summary>
    /// Returns the stored or computed property for the type, unchanged except for
    /// AvgDistanceBetweenNewHighs, which is inverted so that a shorter distance scores higher: 4
    /// becomes 0.25, and 0 becomes 0. A type with no case throws.
    /// </summary>
    float GetFitness(PerformanceMetrics performance, FitnessType fitnessType)
    {
      switch (fitnessType)
      {
        case FitnessType.NetProfit:
          return performance.NetProfit;
        case FitnessType.AvgTrade:
          return performance.AvgTrade;
        case FitnessType.MedianTrade:
          return performance.MedianTrade;
        case FitnessType.AvgDistanceBetweenNewHighs:
          return Divide(1, performance.AvgDistanceBetweenNewHighs);
        case FitnessType.Drawdown:
          return performance.MaxDrawdown;
        case FitnessType.AvgOfTopFiveDrawDowns:
          return performance.AvgOfTopFiveDrawdowns;
        case FitnessType.SumOfAreasOfDrawdown:
          return performance.SumOfAreasOfDrawdown;
        case FitnessType.Pearson:
          return performance.Pearson;
        case FitnessType.PearsonDate:
          return performance.PearsonDate;
        case FitnessType.PercentProfitable:
          return performance.PercentProfitable;
        case FitnessType.ProfitFactor:
          return performance.ProfitFactor;
        case FitnessType.SharpeRatio:
          return performance.SharpeRatio;
        case FitnessType.TradesCount:
          return performance.TradesCount;
        case FitnessType.VBasePlusMinusShort:
          return performance.VBasePlusMinusShort;
        case FitnessType.VBasePlusMinusMedium:
          return performance.VBasePlusMinusMedium;
        case FitnessType.VBasePlusMinusLong:
          return performance.VBasePlusMinusLong;

        case FitnessType.NetProfitAvgDistanceBetweenNewHighs:
          return performance.NetProfitAvgDistanceBetweenNewHighs;
        case FitnessType.NetProfitAvgTrade:
          return performance.NetProfitAvgTrade;
        case FitnessType.NetProfitDrawdown:
          return performance.NetProfitDrawdown;
        case FitnessType.NetProfitAvgOfTopFiveDrawDowns:
          return performance.NetProfitAvgOfTopFiveDrawDowns;
        case FitnessType.NetProfitSumOfAreasOfDrawdown:
          return performance.NetProfitSumOfAreasOfDrawdown;
        case FitnessType.NetProfitDrawdownPearsonProfitFactorSharpeRatio:
          return performance.NetProfitDrawdownPearsonProfitFactorSharpeRatio;
        case FitnessType.NetProfitDrawdownProfitFactor:
          return performance.NetProfitDrawdownProfitFactor;
        case FitnessType.NetProfitDrawdownWinners:
          return performance.NetProfitDrawdownWinners;
        case FitnessType.NetProfitPearson:
          return performance.NetProfitPearson;
        case FitnessType.NetProfitPearsonProfitFactorSharpeRatio:
          return performance.NetProfitPearsonProfitFactorSharpeRatio;
        case FitnessType.NetProfitPearsonSquared:
          return performance.NetProfitPearsonSquared;
        case FitnessType.NetProfitProfitFactor:
          return performance.NetProfitProfitFactor;
        case FitnessType.NetProfitProfitFactorSharpeRatio:
          return performance.NetProfitProfitFactorSharpeRatio;
        case FitnessType.NetProfitSharpeRatio:
          return performance.NetProfitSharpeRatio;
        case FitnessType.PROM:
          return performance.Prom;
        case FitnessType.SQNGroup1:
          return performance.SQNGroup1;
        case FitnessType.SQNGroup2:
          return performance.SQNGroup2;
        case FitnessType.SQNGroup3:
          return performance.SQNGroup3;
        case FitnessType.SQNScoreGroup1:
          return performance.SQNScoreGroup1;
        case FitnessType.SQNScoreGroup2:
          return performance.SQNScoreGroup2;
        case FitnessType.SQNScoreGroup3:
          return performance.SQNScoreGroup3;
        case FitnessType.MinNetProfitDrawdown:
          return performance.MinNetProfitDrawdown;
        case FitnessType.MinSQN:
          return performance.MinSQN;
        case FitnessType.Rank:
          return performance.Rank;
        default:
          throw new Exception($"Unknown fitness type ({fitnessType})");
      }
    }


    /// <summary>
    /// Used only by Enhanced mode. The three drawdown types become -1/value, so a larger drawdown
    /// gives a smaller magnitude: 200 gives -0.005, and Enhanced then takes 0.005. A drawdown of 0
    /// gives 0, which makes the whole product 0 when its weight is positive.
    /// </summary>
    float GetNormalizedFitness(PerformanceMetrics performanceMetrics, FitnessType fitnessType)
    {
      var fitness = GetFitness(performanceMetrics, fitnessType);

      switch (fitnessType)
      {
        case FitnessType.Drawdown:
        case FitnessType.AvgOfTopFiveDrawDowns:
        case FitnessType.SumOfAreasOfDrawdown:
          fitness = Divide(-1, fitness);
          break;
      }

      return fitness;
    }

    /// <summary>
    /// Min-max scaling: a value of 30 between a min of 10 and a max of 50 gives 0.5, a value at min
    /// gives 0, and a value at max gives 1. When min equals max, Divide returns 0.
    /// </summary>
    float GetNormalizedFitness(PerformanceMetrics performance, PerformanceMetrics minPerformance, PerformanceMetrics maxPerformance, FitnessType type)
    {
      var value = GetFitness(performance, type);
      var min = GetFitness(minPerformance, type);
      var max = GetFitness(maxPerformance, type);

      return Divide(value - min, max - min);
    }

    #region Derived

    /// <summary>
    /// Scales NetProfit to a 365-day year: 500 over 730 days gives 250. Because this is float
    /// division, a DaysCount of 0 yields infinity or NaN instead of throwing.
    /// </summary>
    public float AnnualizedPnl => NetProfit / DaysCount * 365;

    /// <summary>
    /// The drawdown magnitude as a fraction of the InitialCapital held in the shared
    /// TestCriteriaSettings; for example, -2500 against a capital of 10000 gives 0.25.
    /// </summary>
    public float MaxDrawdownRatio => Math.Abs(MaxDrawdown) / (float)TestCriteriaSettings.Default.InitialCapital;
    #endregion

    public override string ToString()
    {
      return $"P = {Period}, NP = {NetProfit}, TC = {TradesCount}";
    }

    /// <summary>
    /// Returns 1 when TradesCount reaches minRequiredTrades, counting an equal count as reaching
    /// it, and 0 otherwise.
    /// </summary>
    public int PromoteTrades(int minRequiredTrades)
    {
      if (TradesCount < minRequiredTrades)
        return 0;
      return 1;
    }

    /// <summary>
    /// Static and shared, and read by both GetFitness overloads to choose how several fitness types
    /// are combined; changing it affects every instance at once.
    /// </summary>
    public static  FitnessWeightModes FitnessWeightMode = FitnessWeightModes.Enhanced;

  }
}
