using System;

namespace PrisaDex.Zalsalix.PrisaDex737.InstrumentSimulator
{
	/// <summary>
	/// Splits a ramp into a linear part and an exponential tail, and tracks the current setpoint
	/// between ramps.
	/// </summary>
	public class SetpointRamper : ISetpointRamper
	{
		private readonly ILinearRampCalculator linearRampCalculator;
		private readonly IExponentialTailCalculator exponentialTailCalculator;
		private readonly IVsmControllerConfiguration vsmControllerConfiguration;

		private double linearRampStartingSetpoint;
		private double destinationSetpoint;
		private double currentSetpoint;
		private double startTimestamp;
		private bool isAscending;
		private double linearRampDuration;

		public SetpointRamper(ILinearRampCalculator linearRampCalculator, IExponentialTailCalculator exponentialTailCalculator, IVsmControllerConfiguration vsmControllerConfiguration)
		{
			this.linearRampCalculator = linearRampCalculator;
			this.exponentialTailCalculator = exponentialTailCalculator;
			this.vsmControllerConfiguration = vsmControllerConfiguration;
			currentSetpoint = this.vsmControllerConfiguration.SimulatorModeParams.StartupSetpointInGauss;
		}

		public bool IsSetpointRamping { get; private set; }

		public void Start(double setpoint, double rampRate, double timeConstant, double alpha, double hardwareTimestamp)
		{
			// A new ramp starts from wherever the previous one reached, which can be mid-ramp.
			linearRampStartingSetpoint = currentSetpoint;
			destinationSetpoint = setpoint;
			startTimestamp = hardwareTimestamp;
			isAscending = linearRampStartingSetpoint < destinationSetpoint;
			// The tail takes over one time constant before a pure linear ramp would arrive.
			// Example: 0 to 1000 at 100/s with tau 2 gives 10 - 2 = 8 s linear. Distances shorter
			// than tau skip the linear part entirely.
			double durationWithoutTimeConstant = Math.Abs((linearRampStartingSetpoint - setpoint) / rampRate) - timeConstant;
			linearRampDuration = Math.Max(durationWithoutTimeConstant, 0);
			double linearRampDistance = linearRampDuration * rampRate;
			// The tail starts from where the linear part ends, so the setpoint curve has no jump
			// at the hand-off.
			double midPoint = linearRampStartingSetpoint + (isAscending ? linearRampDistance : -linearRampDistance);
			linearRampCalculator.Start(linearRampStartingSetpoint, rampRate, hardwareTimestamp, isAscending);
			exponentialTailCalculator.Start(timeConstant, alpha, midPoint, setpoint, hardwareTimestamp + linearRampDuration);
			IsSetpointRamping = true;
		}

		public void Stop()
		{
			IsSetpointRamping = false;
		}

		public double CalculateCurrentSetpoint(double hardwareTimestamp)
		{
			currentSetpoint = CalculateSetpoint(hardwareTimestamp);
			// Once the setpoint reaches or passes the target, it is pinned to the target and
			// ramping ends.
			if (IsRampDone())
			{
				currentSetpoint = destinationSetpoint;
				IsSetpointRamping = false;
			}

			return currentSetpoint;
		}

		/// <summary>
		/// The field follows the setpoint delayed by FieldLagInSeconds. The lagged time can fall
		/// before the tail's start, which makes the tail calculator throw.
		/// </summary>
		public double CalculateCurrentField(double hardwareTimestamp)
		{
			double field = CalculateSetpoint(hardwareTimestamp - vsmControllerConfiguration.SimulatorModeParams.FieldLagInSeconds);
			// The field is clamped so it never overshoots the current setpoint in the ramp
			// direction.
			field = isAscending ? Math.Min(field, currentSetpoint) : Math.Max(field, currentSetpoint);
			return field;
		}

		private double CalculateSetpoint(double hardwareTimestamp)
		{
			if (!IsSetpointRamping)
			{
				return currentSetpoint;
			}

			if (hardwareTimestamp - startTimestamp <= linearRampDuration)
			{
				return linearRampCalculator.CalculateSetpoint(hardwareTimestamp);
			}

			return exponentialTailCalculator.CalculateSetpoint(hardwareTimestamp);
		}

		private bool IsRampDone()
		{
			return (isAscending && currentSetpoint >= destinationSetpoint) ||
				   (!isAscending && currentSetpoint <= destinationSetpoint);
		}
	}
}
