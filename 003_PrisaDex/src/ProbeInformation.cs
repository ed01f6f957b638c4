using PrisaDex.MLInfrastructure;

namespace PrisaDex
{
	/// <summary>
	/// Probe details exposed to scripting. Every property is settable, and the shown code applies
	/// no checks to them.
	/// </summary>
	[Scriptable]
	public class ProbeInformation
	{
		[Scriptable]
		public int AxisCount { get; set; }

		[Scriptable]
		public string CalibrationDate { get; set; }

		[Scriptable]
		public string ModelNumber { get; set; }

		[Scriptable]
		public string ProbeType { get; set; }

		[Scriptable]
		public string SerialNumber { get; set; }

		[Scriptable]
		public string SensorOrientation { get; set; }

		[Scriptable]
		public string SensorType { get; set; }

		[Scriptable]
		public bool TemperatureCompensated { get; set; }
	}
}
