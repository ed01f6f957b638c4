using System.ComponentModel;
using System.Runtime.Serialization;
using PrisaDex.MLInfrastructure;

namespace PrisaDex
{
	[Scriptable()]
	public enum DigitalInputFunction
	{
		/// <summary>
		/// The serialized name is "None", not "Manual", so stored values stay readable.
		/// </summary>
		[Description("Manual")]
		[EnumMember(Value = "None")]
		Manual = 0,

		[Description("Reset max and min")]
		ResetMaximumAndMinimumHoldValues = 1,

		[Description("Tare relative baseline")]
		Tare = 2,

		[Description("Reset qualifier latch")]
		QualifierLatchReset = 3
	}
}
