/*
 * Seventeen display choices, numbered 0 to 16 by declaration order as the trailing comments show.
 * Inserting or reordering a member shifts every later number and changes what any integer saved
 * for these values maps to.
 */
namespace DataIO
{
    public enum EnumClusterDisplayType
    {
        WalkForwardOverallResult,  // 0
        ReOptimizedPL,            // 1
        ReOptimizedPLAnnualized,  // 2
        WalkForwardEfficiency,    // 3

        AnnualizedPLRoOosIs,      // 4
        ConistencyOfProfits,      // 5
        MaxDrawdownPercent,        // 6

        ReOptimizationIntervalDays, // 7
        ReOptimizationIntervalBars, // 8

        InSampleDays,               // 9
        InSampleBars,               // 10

        ParameterStabilityAnchored,    // 11
        ParameterStabilityRolling,     // 12
        ParameterStabilityAverage,     // 13


        RatioISOOS,  // 14
        EquityMatchDegree, // 15
        CustomFitnessFunction, // 16

    }
}
