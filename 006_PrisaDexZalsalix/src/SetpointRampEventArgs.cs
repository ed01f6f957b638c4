using System;

namespace PrisaDex.Zalsalix
{
    /// <summary>
    /// Describes a ramp request. The constructor that takes only a setpoint leaves RampRate at zero
    /// and FieldRampMode at its default value.
    /// </summary>
    public class SetpointRampEventArgs : EventArgs
    {
        public SetpointRampEventArgs(double setpoint)
        {
            Setpoint = setpoint;
        }

        public SetpointRampEventArgs(double setpoint, double rampRate, FieldRampMode fieldRampMode)
        {
            Setpoint = setpoint;
            RampRate = rampRate;
            FieldRampMode = fieldRampMode;
        }

        public double Setpoint { get; }
        public double RampRate { get; }
        public FieldRampMode FieldRampMode { get; }
    }
}
