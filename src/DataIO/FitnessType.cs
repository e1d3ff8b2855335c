namespace DataIO
{
    public enum FitnessType
    {
        /// <summary>
        /// Objective used to rank optimization results; members are single measures or combined
        /// ones, and their position gives their integer value.
        /// </summary>
        NetProfit,
        AvgTrade,
        MedianTrade,
        AvgDistanceBetweenNewHighs,
        Drawdown,
        AvgOfTopFiveDrawDowns,
        SumOfAreasOfDrawdown,
        Pearson,
        PearsonDate,
        PercentProfitable,
        ProfitFactor,
        SharpeRatio,
        TradesCount,
        VBasePlusMinusShort,
        VBasePlusMinusMedium,
        VBasePlusMinusLong,

        /// <summary>
        /// Members below combine net profit with one or more other measures into one score.
        /// </summary>
        NetProfitAvgDistanceBetweenNewHighs,
        NetProfitAvgTrade,
        NetProfitDrawdown,
        NetProfitAvgOfTopFiveDrawDowns,
        NetProfitSumOfAreasOfDrawdown,
        NetProfitDrawdownPearsonProfitFactorSharpeRatio, // MC: close if very similar version of TS
        NetProfitDrawdownProfitFactor, // MC: close if very similar version of TS
        NetProfitDrawdownWinners,
        NetProfitPearson,
        NetProfitPearsonProfitFactorSharpeRatio,
        NetProfitPearsonSquared,
        NetProfitProfitFactor,
        NetProfitProfitFactorSharpeRatio,
        NetProfitSharpeRatio,
        PROM,
        SQNGroup1,
        SQNGroup2,
        SQNGroup3,
        SQNScoreGroup1,
        SQNScoreGroup2,
        SQNScoreGroup3,

        // Minimum Net Profit / Max Drawdown
        MinNetProfitDrawdown,
        MinSQN,

        // Returns rank, only useful for multidimensional fitness (not in TS)
        Rank,
    }
}
