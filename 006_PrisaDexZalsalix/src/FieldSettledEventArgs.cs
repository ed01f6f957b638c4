using System;
namespace PrisaDex.Zalsalix
{
    /// <summary>
    /// Contains information about a "Field Settled" event.
    /// </summary>
    public class FieldSettledEventArgs : EventArgs
    {
        /// <summary>
        /// IsTimeout stays false when this overload is used.
        /// </summary>
        public FieldSettledEventArgs(double setpoint, double field, DateTime dateTime)
        {
            this.Setpoint = setpoint;
            this.Field = field;
            this.DateTime = dateTime;
        }

        /// <summary>
        /// This overload chains to the three-argument constructor first, then sets the timeout
        /// flag.
        /// </summary>
        public FieldSettledEventArgs(double setpoint, double field, DateTime dateTime, bool isTimeout) : this(setpoint, field, dateTime)
        {
            this.IsTimeout = isTimeout;
        }

        public double Setpoint { get; }

        public double Field { get; }

        public DateTime DateTime { get; }

        public bool IsTimeout { get; }
    }
}
