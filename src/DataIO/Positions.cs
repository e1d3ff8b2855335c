namespace DataIO
{
    /// <summary>
    /// NinjaTrader: http://www.ninjatrader.com/support/helpGuides/nt8/?marketposition.htm
    /// Flat - MC = 0, TS = 162
    /// Long - MC = 1, TS = 163
    /// Short - MC = -1, TS = 164
    /// </summary>
    public enum Positions : sbyte
    {
        /// <summary>
        /// Values follow the MultiCharts signs, so the cast from Math.Sign in Trade.FromString maps
        /// straight to the side.
        /// </summary>
        Long = +1,
        Short = -1
    }
}
