// Stand-in for SciChart (a commercial charting library, not served): the one extension that
// non-view code calls.
namespace SciChart.Core.Extensions
{
    public static class DoubleExtensions
    {
        public static bool IsNaN(this double value) => double.IsNaN(value);
    }
}
