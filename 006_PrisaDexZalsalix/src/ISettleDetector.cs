using System;

namespace PrisaDex.Zalsalix
{
    /// <summary>
    /// Instructs the 737 to detect field settling.
    /// </summary>
    /// <remarks>
    /// <para> The <see cref="IDisposable.Dispose"/> method performs the same actions as the
    /// <see cref="Stop"/> method. </para>
    /// </remarks>
    public interface ISettleDetector : IDisposable
    {
        event EventHandler<FieldSettledEventArgs> FieldSettled;

        IFieldControllerConfiguration FieldControllerConfiguration { get; set; }

        bool IsRunning { get; }

        /// <summary>
        /// Setpoint is the value to settle at; Stop or Dispose cancels detection.
        /// </summary>
        void Start(double setpoint);

        void Stop();
    }
}
