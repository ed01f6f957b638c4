// Stand-in for SciChart's WPF surface (commercial, not served): the chart control that a view
// places (its data series stand-ins are in stubs/Platform/SciChart.cs).
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "SciChart.Charting.Visuals")]

namespace SciChart.Charting.Visuals
{
    public class SciChartSurface : Control
    {
    }
}
