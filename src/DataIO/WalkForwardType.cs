/*
 * Eight walk-forward modes with explicit values spaced by 100, from 0 to 700.
 */
namespace DataIO
{
    public enum WalkForwardType
    {
        RunsOos = 0,
        RunsOosBkwd = 100,
        RunsIs = 200,
        RunsIsBkwd = 300,
        RunsIsFullPeriod = 400,
        RunsIsFullPeriodBkwd = 500,
        Days = 600,
        Bars = 700
    }
}
