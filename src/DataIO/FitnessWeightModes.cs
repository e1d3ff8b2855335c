namespace DataIO
{
    // INSCRAMBLE Weighting Mode
    public enum FitnessWeightModes
    {
        /// <summary>
        /// How fitness results are weighted: an enhanced mode or the TradeStation manner.
        /// </summary>
        Enhanced,
        TradeStation
    }
}
