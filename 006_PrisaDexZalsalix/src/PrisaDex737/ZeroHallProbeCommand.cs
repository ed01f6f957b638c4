using MCSPlatformCommon.Communicators;
using static PrisaDex.Zalsalix.PrisaDex737.Constants.ScpiCommands;

namespace PrisaDex.Zalsalix.PrisaDex737
{
	/// <summary>
	/// Sends the bare zero-Hall-probe command, with no arguments.
	/// </summary>
	public class ZeroHallProbeCommand : IZeroHallProbeCommand
	{
		private readonly ICommunicator communicator;

		public ZeroHallProbeCommand(ICommunicator communicator)
		{
			this.communicator = communicator;
		}

		public void ZeroHallProbe()
		{
			communicator.Write(Constants.ScpiCommands.ZeroHallProbe);
		}
	}
}
