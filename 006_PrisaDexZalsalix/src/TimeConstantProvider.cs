using System;
using System.Collections.Concurrent;
using System.Linq;

namespace PrisaDex.Zalsalix
{
    public class TimeConstantProvider : ITimeConstantProvider
    {
        private readonly IVsmControllerConfiguration vsmControllerConfiguration;

        public TimeConstantProvider(IVsmControllerConfiguration vsmControllerConfiguration)
        {
            this.vsmControllerConfiguration = vsmControllerConfiguration;
        }
        public double GetAlpha(FieldRampMode fieldRampMode)
        {
            return vsmControllerConfiguration.FieldRampParameters[fieldRampMode].Alpha;
        }

        /// <summary>
        /// The Fast mode, or a disabled automatic setting, uses the configured constant; otherwise
        /// the constant is the ramp time multiplied by the tail ratio.
        /// </summary>
        public double GetTimeConstant(double fromSetpoint, double toSetpoint, double rampRate, FieldRampMode fieldRampMode)
        {
            if (fieldRampMode == FieldRampMode.Fast || !vsmControllerConfiguration.UseAutomaticTimeConstant)
            {
                return vsmControllerConfiguration.FieldRampParameters[fieldRampMode].TimeConstant;
            }

            // For example, a 1000 step at 100 per second with a ratio of 0.1 gives 1 s. A zero
            // rate gives infinity, or NaN when the step is also zero.
            var seconds = (Math.Abs(toSetpoint - fromSetpoint) / rampRate) * vsmControllerConfiguration.ExponentialTailRatio;

            // The floor of 1 ms keeps the result positive, so a zero-length step still returns
            // 0.001.
            return Math.Max(0.001, seconds);
        }

        public double GetRoundOffTime(FieldRampMode fieldRampMode)
        {
            double timeConstant = vsmControllerConfiguration.FieldRampParameters[fieldRampMode].TimeConstant;
            double alpha = vsmControllerConfiguration.FieldRampParameters[fieldRampMode].Alpha;
            // Computed from the configured constant for the mode, not from the automatic one.
            return timeConstant * alpha;
        }
    }
}
