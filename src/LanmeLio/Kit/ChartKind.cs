/*
 * Declares the chart styles, each pinned to a fixed number, zero or one.
 */
namespace LanmeLio.Kit
{
    internal enum ChartKind
    {
        Line = 0,
        Bars = 1,
    }
}
