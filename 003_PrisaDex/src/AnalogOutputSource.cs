using System.ComponentModel;
using PrisaDex.MLInfrastructure;

namespace PrisaDex
{
	/// <summary>
	/// Teslameter Analog Output Sources.
	/// </summary>
	[Scriptable()]
	public enum AnalogOutputSource
	{
		/// <summary>
		/// Values 0-2 are raw Hall voltages and 3-6 corrected fields; keep the numbers stable
		/// because scripts and settings may store them.
		/// </summary>
		[Description("Raw X-axis Hall voltage")]
		RawXAxisHallVoltage = 0,

		[Description("Raw Y-axis Hall voltage")]
		RawYAxisHallVoltage = 1,

		[Description("Raw Z-axis Hall voltage")]
		RawZAxisHallVoltage = 2,

		[Description("Corrected X-axis field")]
		CorrectedXAxisField = 3,

		[Description("Corrected Y-axis field")]
		CorrectedYAxisField = 4,

		[Description("Corrected Z-axis field")]
		CorrectedZAxisField = 5,

		[Description("Corrected field magnitude")]
		CorrectedMagnitudeField = 6
	}
}
