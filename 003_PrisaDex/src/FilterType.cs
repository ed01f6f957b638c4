using System.ComponentModel;
using PrisaDex.MLInfrastructure;

namespace PrisaDex
{
	/// <summary>
	/// Teslameter filter types.
	/// </summary>
	[Scriptable()]
	public enum FilterType
	{
		/// <summary>
		/// Numeric values can be persisted or scripted, so keep them stable.
		/// </summary>
		[Description("Low-pass")] LowPass = 0,

		[Description("High-pass")] HighPass = 1,

		[Description("Band-pass")] BandPass = 2
	}
}
