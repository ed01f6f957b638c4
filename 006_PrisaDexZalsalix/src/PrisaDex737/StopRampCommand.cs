using MCSPlatformCommon.Communicators;
using static PrisaDex.Zalsalix.PrisaDex737.Constants.ScpiCommands;

namespace PrisaDex.Zalsalix.PrisaDex737
{
	/// <summary>
	/// Sends the bare stop-ramp command, with no arguments.
	/// </summary>
	public class StopRampCommand : IStopRampCommand
	{
		private readonly ICommunicator communicator;

		public StopRampCommand(ICommunicator communicator)
		{
			this.communicator = communicator;
		}
		public void StopRamp()
		{
			communicator.Write(Constants.ScpiCommands.StopRamp);
		}
	}
}
