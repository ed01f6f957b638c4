using System;

namespace PrisaDex.Zalsalix
{
    /// <summary>
    /// Performs a ramp from one setpoint to another.
    /// </summary>
    /// <remarks>
    /// <para> The <see cref="IDisposable.Dispose"/> method performs the same actions as the 
    /// <see cref="StopRamp"/> method. </para>
    /// </remarks>
    public interface IRampController : IDisposable
    {
        event EventHandler<SetpointRampEventArgs> SetpointRampDone;

        event EventHandler SetpointStartedChanging;

        /// <summary>
        /// Stops through StopRamp; Dispose does the same.
        /// </summary>
        void StartRamp(SetpointRampEventArgs setpointRampEventArgs);

        void StopRamp();
    }
}
