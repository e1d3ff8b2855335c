/*
 * Source data formats; Unknown is the zero value, so an unset field reads as Unknown.
 */
namespace DataIO
{
    public enum DataFormat
    {
        Unknown,
        TradeStation,
        MultiCharts
    }
}
