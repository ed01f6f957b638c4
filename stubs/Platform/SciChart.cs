// Stand-in for SciChart (a commercial charting library, not served): what non-view code
// calls: an extension, the XY data series that the linearization charts fill, and a visible range.
namespace SciChart.Core.Extensions
{
    public static class DoubleExtensions
    {
        public static bool IsNaN(this double value) => double.IsNaN(value);
    }
}

namespace SciChart.Charting.Model.DataSeries
{
    using System.Collections.Generic;

    /// <summary>Points of a chart line.</summary>
    public interface IDataSeries<TX, TY>
    {
        void Append(TX x, TY y);

        void Clear();

        void Clear(bool resetRange);
    }

    public class XyDataSeries<TX, TY> : IDataSeries<TX, TY>
    {
        private readonly List<(TX X, TY Y)> points;

        public XyDataSeries(int capacity) => points = new List<(TX, TY)>(capacity);

        /// <summary>False: points must come in ascending X.</summary>
        public bool AcceptsUnsortedData { get; set; }

        public void Append(TX x, TY y)
        {
            if (!AcceptsUnsortedData && points.Count > 0 && Comparer<TX>.Default.Compare(x, points[^1].X) < 0)
            {
                throw new System.InvalidOperationException("Data has been appended to a DataSeries which is unsorted in the X-Direction.");
            }

            points.Add((x, y));
        }

        public void Clear() => points.Clear();

        public void Clear(bool resetRange) => points.Clear();
    }
}

namespace SciChart.Data.Model
{
    /// <summary>A visible range of a chart axis.</summary>
    public interface IRange
    {
        object Min { get; }

        object Max { get; }
    }

    public class DoubleRange : IRange
    {
        public DoubleRange(double min, double max)
        {
            Min = min;
            Max = max;
        }

        public double Min { get; }

        public double Max { get; }

        object IRange.Min => Min;

        object IRange.Max => Max;
    }
}
