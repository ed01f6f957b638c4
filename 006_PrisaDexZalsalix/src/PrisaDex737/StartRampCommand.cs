using PrisaDex.MLInfrastructure.Enums;
using MCSPlatformCommon.Communicators;
using static PrisaDex.Zalsalix.PrisaDex737.Constants.ScpiCommands;

namespace PrisaDex.Zalsalix.PrisaDex737
{
	/// <summary>
	/// Builds the start-ramp command, with rate and target converted from oersted to tesla.
	/// </summary>
	public class StartRampCommand : IStartRampCommand
	{
		private readonly ICommunicator communicator;
		private readonly ITimeConstantProvider timeConstantProvider;

		public StartRampCommand(ICommunicator communicator, ITimeConstantProvider timeConstantProvider)
		{
			this.communicator = communicator;
			this.timeConstantProvider = timeConstantProvider;
		}

		public void StartRamp(double fromSetpoint, double toSetpoint, double rampRate, FieldRampMode fieldRampMode)
		{
			// Only the target is converted. fromSetpoint goes to the time-constant provider
			// unconverted, in the caller's units.
			double toSetpointInTesla = FieldUnitsExtensions.ConvertTo(FieldUnits.Oersted, FieldUnits.Tesla, toSetpoint);
			double rampRateInTeslaPerSec = FieldUnitsExtensions.ConvertTo(FieldUnits.Oersted, FieldUnits.Tesla, rampRate);
			double timeConstant = timeConstantProvider.GetTimeConstant(fromSetpoint, toSetpoint, rampRate, fieldRampMode);
			double alpha = timeConstantProvider.GetAlpha(fieldRampMode);
			// The argument order is rate, setpoint, time constant, alpha. The simulator's
			// StartRamp parses them by position in the same order.
			string command = $"{Constants.ScpiCommands.StartRampCommand} {rampRateInTeslaPerSec:0.000000E+00}," +
							 $"{toSetpointInTesla:0.000000000E+00}," +
							 $"{timeConstant:0.000000E+00}," +
							 $"{alpha:0.000000E+00}";
			communicator.Write(command);
		}
	}
}
