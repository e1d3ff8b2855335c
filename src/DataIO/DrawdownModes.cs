/*
 * Two drawdown modes; ClosedTradeDrawdown is the zero value and so the default.
 */
namespace DataIO
{
    public enum DrawdownModes
    {
        ClosedTradeDrawdown,
        OpenTradeDrawdown
    }
}
