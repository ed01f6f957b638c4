using MCSPlatformCommon.Communicators;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using System;

namespace PrisaDex.Zalsalix
{
    /// <summary>
    /// Turns a failed or suspicious ramp into a typed error by reading the program output voltage,
    /// where ±10 V means the output is railed.
    /// </summary>
    public class FieldControlErrorDetector : IFieldControlErrorDetector
    {
        private readonly IDiagnosticQuery diagnosticQuery;
        private readonly IVsmControllerConfiguration vsmControllerConfiguration;
        private readonly bool isUsingSimulator;

        public FieldControlErrorDetector(IDiagnosticQuery diagnosticQuery, ICommunicator communicator, IVsmControllerConfiguration vsmControllerConfiguration)
        {
            this.diagnosticQuery = diagnosticQuery;
            this.vsmControllerConfiguration = vsmControllerConfiguration;
            isUsingSimulator = communicator.IsSimulator;
        }

        public FieldControlException DetermineFieldControlException(double setpointInPreferredUnits, FieldUnits preferredUnits, bool isTimeout)
        {
            // The voltage is read before classification so it can also be reported in the
            // exception message.
            double programVoltage = diagnosticQuery.GetDiagnostic(PrisaDex737.Diagnostics.FieldProgramVoltage);

            FieldControlError fieldControlError = DetermineFieldControlError(setpointInPreferredUnits, isTimeout, programVoltage);
            if (fieldControlError == FieldControlError.None)
            {
                // A null result means no error was found. Callers must check for null before
                // throwing.
                return null;
            }

            return new FieldControlException(
                "Field control error - " + fieldControlError.GetDescription() +
                string.Format(" with setpoint = {0}[{1}],", setpointInPreferredUnits, preferredUnits.GetDescription()) +
                string.Format(" and program output voltage = {0}[V].", programVoltage),
                fieldControlError);
        }

        private FieldControlError DetermineFieldControlError(double setpoint, bool isTimeout, double voltage)
        {
            if (isUsingSimulator)
            {
                // In the simulator the error set in configuration is returned directly, even when
                // the ramp did not time out.
                return vsmControllerConfiguration.SimulatorModeParams.FieldControlErrorOnGoToTarget;
            }

            var absVoltage = Math.Abs(voltage);
            if (!isTimeout)
            {
                // Without a timeout, the only error detected is more than 10 V of output at a zero
                // setpoint.
                return IsZeroSetpoint(setpoint) && absVoltage > 10.0
                    ? FieldControlError.DisruptiveField
                    : FieldControlError.None;
            }

            // Else - isTimeout
            if (IsZeroSetpoint(setpoint))
            {
                // absVoltage is used here, so an output railed at either +10 V or -10 V counts as
                // a misplaced probe when the setpoint is zero.
                if (IsPositiveRailed(absVoltage))
                {
                    return FieldControlError.MisplacedProbe;
                }

                if ((absVoltage > 10.0 && absVoltage < 10.0))
                {
                    return FieldControlError.UnknownError;
                }

                return FieldControlError.NoisyField;
            }

            // For nonzero setpoints the sign matters. An output railed in the same direction as
            // the setpoint means the field cannot be reached, and one railed in the opposite
            // direction means the probe is misplaced.
            if (setpoint > 0)
            {
                if (IsPositiveRailed(voltage))
                {
                    return FieldControlError.UnreachableField;
                }

                if (IsNegativeRailed(voltage))
                {
                    return FieldControlError.MisplacedProbe;
                }
                return FieldControlError.NoisyField;
            }
            // else - setpoint < 0

            if (IsPositiveRailed(voltage))
            {
                return FieldControlError.MisplacedProbe;
            }

            if (IsNegativeRailed(voltage))
            {
                return FieldControlError.UnreachableField;
            }

            return FieldControlError.NoisyField;
        }

        private bool IsZeroSetpoint(double setpoint)
        {
            // Uses MathHelper.AreEqual, so a setpoint that only rounds to zero is still treated as
            // zero.
            return MathHelper.AreEqual(setpoint, 0.0);
        }

        private bool IsPositiveRailed(double voltage)
        {
            return MathHelper.AreEqual(voltage, 10.0);
        }

        private bool IsNegativeRailed(double voltage)
        {
            return MathHelper.AreEqual(voltage, -10.0);
        }
    }
}
