/*
 * Two core-count modes; Max is the zero value, so an unset field reads as Max.
 */
namespace DataIO
{
    public enum CPUCoresMode
    {
        Max,
        Custom
    }
}
