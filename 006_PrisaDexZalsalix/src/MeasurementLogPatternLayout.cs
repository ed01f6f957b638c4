using log4net.Layout;

namespace PrisaDex.Zalsalix
{
    /// <summary>
    /// Writes a CSV header line ending in a newline at the start of each measurement log.
    /// </summary>
    public class MeasurementLogPatternLayout : PatternLayout
    {
        public MeasurementLogPatternLayout(string conversionPattern) : base(conversionPattern)
        {
        }

        /// <summary>
        /// The column order here has to match the order of values the measurement logger writes.
        /// </summary>
        public override string Header => $"Timestamp,Control state,Field[G],Setpoint[G],Field range,Field status,No Hall probe,MPS current limit,MPS current rate of change limit active,Ramping,Ramp done{System.Environment.NewLine}";
    }
}
