using System.ComponentModel;
using PrisaDex.MLInfrastructure;

namespace PrisaDex
{
	[Scriptable()]
	public enum DigitalOutputFunction
	{
		/// <summary>
		/// Numeric values can be persisted or scripted, so existing ones should not be renumbered.
		/// </summary>
		[Description("Manual")] Manual = 0,

		[Description("Field control ramping")] FieldControlRamping = 1,

		[Description("Qualifier")] Qualifier = 2
	}
}
