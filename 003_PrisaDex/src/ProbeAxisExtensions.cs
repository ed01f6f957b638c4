using System;

namespace PrisaDex
{
	public static class ProbeAxisExtensions
	{
		/// <summary>
		/// All, Default and Magnitude have fixed command tokens. Every other axis is sent as its
		/// enum member name.
		/// </summary>
		public static string ToScpi(this ProbeAxis probeAxis)
		{
			if (probeAxis == ProbeAxis.All)
				return "ALL";

			if (probeAxis == ProbeAxis.Default)
				return "DEF";

			if (probeAxis == ProbeAxis.Magnitude)
				return "MAGNitude";

			return Enum.GetName(typeof(ProbeAxis), probeAxis);
		}

		/// <summary>
		/// Matching is exact and case-sensitive. Magnitude is accepted in both its short and long
		/// forms, and any other text throws ArgumentException.
		/// </summary>
		public static ProbeAxis FromScpi(string command)
		{
			switch (command)
			{
				case "X":
					return ProbeAxis.X;
				case "Y":
					return ProbeAxis.Y;
				case "Z":
					return ProbeAxis.Z;
				case "ALL":
					return ProbeAxis.All;
				case "DEF":
					return ProbeAxis.Default;
				case "MAGN":
					return ProbeAxis.Magnitude;
				case "MAGNitude":
					return ProbeAxis.Magnitude;
				default:
					throw new ArgumentException("Unexpected probe axis value:  '" + command + "'");
			}
		}
	}
}
