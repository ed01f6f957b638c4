using PrisaDex.MLInfrastructure;
using System;
using System.Collections.Concurrent;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.InstrumentDriverCore;

namespace PrisaDex.Zalsalix
{
    /// <summary>
    /// Starts and stops field setpoint ramps, and works out from the streamed setpoints when the
    /// setpoint has started to change and when the ramp is done.
    /// </summary>
    public class RampController : IRampController
    {
        private readonly IStartRampCommand startRampCommand;
        private readonly IStopRampCommand stopRampCommand;
        private readonly IVsmControllerMonitor vsmControllerMonitor;
        private readonly IVsmControllerConfiguration vsmControllerConfiguration;
        private readonly ITimestamp timestamp;


        private SetpointRampEventArgs currentSetpointRampEventArgs;

        private DateTime rampStartedTimestamp;

        private double startingSetpoint;
        private double currentSetpoint;
        private double previousSetpoint;

        private volatile bool hasInitiatedRamping;

        private int count;
        private bool raiseSetpointStartedChanging;
        
        private bool forceRampDone;
        private bool flagSetpointRampDone;
        private bool disposed;

        public RampController(IStartRampCommand startRampCommand, IStopRampCommand stopRampCommand, IVsmControllerMonitor vsmControllerMonitor, IVsmControllerConfiguration vsmControllerConfiguration, ITimestamp timestamp)
        {
            this.startRampCommand = startRampCommand;
            this.stopRampCommand = stopRampCommand;
            this.vsmControllerMonitor = vsmControllerMonitor;
            this.vsmControllerConfiguration = vsmControllerConfiguration;
            this.timestamp = timestamp;
            // The configured minimum setpoint also serves as the tolerance for treating two
            // setpoints as equal.
            MinimumSetpoint = FieldUnitsExtensions.ConvertTo(FieldUnits.Gauss, FieldUnits.Oersted, vsmControllerConfiguration.MinimumSetpointInGauss);

            this.vsmControllerMonitor.VsmControllerMeasurementUpdating += VsmControllerMonitor_VsmControllerMeasurementUpdating;
        }

        public event EventHandler<SetpointRampEventArgs> SetpointRampDone;

        public event EventHandler SetpointStartedChanging;

        private double MinimumSetpoint { get; }

        public void StartRamp(SetpointRampEventArgs setpointRampEventArgs)
        {
            DoStartRamp(setpointRampEventArgs);
        }

        public void StopRamp()
        {
            stopRampCommand.StopRamp();
            hasInitiatedRamping = false;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }
            if (disposing)
            {
                vsmControllerMonitor.VsmControllerMeasurementUpdating -= VsmControllerMonitor_VsmControllerMeasurementUpdating;
                disposed = true;
            }
        }

        protected virtual void OnSetpointRampDone(SetpointRampEventArgs e)
        {
            SetpointRampDone?.Invoke(this, e);
        }

        protected virtual void OnSetpointStartedChanging()
        {
            SetpointStartedChanging?.Invoke(this, EventArgs.Empty);
        }

        private void DoStartRamp(SetpointRampEventArgs setpointRampEventArgs)
        {
            var preferredFieldUnits = this.vsmControllerMonitor.CurrentVsmControllerMeasurement.FieldMeasurement.PreferredUnits;
            startingSetpoint = FieldUnitsExtensions.ConvertTo(preferredFieldUnits, FieldUnits.Oersted, vsmControllerMonitor.CurrentVsmControllerMeasurement.FieldMeasurement.FieldSetpointInPreferredUnits);

            count = 0;
            // If the setpoint is already within tolerance of the target, the ramp is reported as
            // done on the first measurement after the start.
            forceRampDone = IsCurrentSetpointAlmostEqualTo(setpointRampEventArgs.Setpoint);

            currentSetpointRampEventArgs = setpointRampEventArgs;

            startRampCommand.StartRamp(startingSetpoint, currentSetpointRampEventArgs.Setpoint, currentSetpointRampEventArgs.RampRate, currentSetpointRampEventArgs.FieldRampMode);
            // Measurements created before this moment are ignored, so stale packets cannot end the
            // new ramp.
            rampStartedTimestamp = timestamp.SystemTimestamp;
            // This is set last, so the measurement handler does not begin tracking until the ramp
            // command has been sent.
            hasInitiatedRamping = true;
        }

        private void VsmControllerMonitor_VsmControllerMeasurementUpdating(object sender, VsmControllerMeasurementEventArgs e)
        {
            ProcessVsmControllerMeasurement(e.VsmControllerMeasurement);

            // The measurement that raises SetpointStartedChanging returns early here, so the done
            // flag is applied one measurement later at the earliest.
            if (raiseSetpointStartedChanging)
            {
                raiseSetpointStartedChanging = false;
                OnSetpointStartedChanging();
                return;
            }
            else if (flagSetpointRampDone)
            {
                flagSetpointRampDone = false;
                e.VsmControllerMeasurement.FieldMeasurement.RampDone = true;
            }
            //Whenever any measurement shows ramp done, keep the hardware report ramp done.
            if (IsRampDone(e.VsmControllerMeasurement.FieldMeasurement))
            {
                OnSetpointRampDone(currentSetpointRampEventArgs);
            }
        }

        private bool IsRampDone(FieldMeasurement measurement)
        {
            return measurement.RampDone;
        }

        private void ProcessVsmControllerMeasurement(VsmControllerMeasurement measurement)
        {
            // The setpoint history is updated for every measurement, even when no ramp is active,
            // so a new ramp compares against a current value.
            previousSetpoint = currentSetpoint;
            currentSetpoint = FieldUnitsExtensions.ConvertTo(measurement.FieldMeasurement.PreferredUnits, FieldUnits.Oersted, measurement.FieldMeasurement.FieldSetpointInPreferredUnits);
            if (!hasInitiatedRamping)
            {
                return;
            }
            if (measurement.CreationTimestamp < rampStartedTimestamp)
            {
                return;
            }
            // Nothing is counted until the reported setpoint moves away from the start value.
            if (!forceRampDone && currentSetpoint == startingSetpoint)
            {
                return;
            }
            if (count == 0)
            {
                raiseSetpointStartedChanging = true;
            }
            count++;
            if (!IsRampDone())
            {
                return;
            }
            hasInitiatedRamping = false;
            flagSetpointRampDone = true;
        }

        private bool IsRampDone()
        {
            // The ramp is done when the setpoint is within tolerance of the target and has not
            // changed since the previous measurement.
            return forceRampDone || IsCurrentSetpointAlmostEqualTo(currentSetpointRampEventArgs.Setpoint) && currentSetpoint == previousSetpoint;
        }

        private bool IsCurrentSetpointAlmostEqualTo(double setpoint)
        {
            return Math.Abs(currentSetpoint - setpoint) < MinimumSetpoint;
        }
    }
}
