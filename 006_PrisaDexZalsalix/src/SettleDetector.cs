using System;
using System.Diagnostics;
using MCSPlatformCommon.Drivers;
using PrisaDex.MLInfrastructure.Enums;

namespace PrisaDex.Zalsalix
{
    /// <summary>
    /// Reports that the field has settled once the averaged field stays inside the settle band for
    /// the minimum assertion time, or reports a timeout.
    /// </summary>
    public class SettleDetector : ISettleDetector
    {
        private readonly IFieldAverager fieldAverager;

        private double destinationSetpoint;
        private Stopwatch timeoutTimer;
        private Stopwatch minimumAssertionTimer;
        private double timeoutTime;
        private bool disposed;
        private IFieldControllerConfiguration fieldControllerConfiguration;
        public SettleDetector(IFieldAverager fieldAverager, IFieldControllerConfiguration fieldControllerConfiguration)
        {
            this.fieldAverager = fieldAverager;
            FieldControllerConfiguration = fieldControllerConfiguration;
        }

        public event EventHandler<FieldSettledEventArgs> FieldSettled;

        public IFieldControllerConfiguration FieldControllerConfiguration
        {
            get => fieldControllerConfiguration;
            set
            {
                fieldControllerConfiguration = value;
                fieldAverager.FieldControllerConfiguration = value;
            }
        }

        public bool IsRunning { get; private set; }

        public void Start(double setpoint)
        {
            destinationSetpoint = setpoint;
            // The timeout includes the assertion time, so a field that enters the band just before
            // the settle timeout can still finish asserting.
            timeoutTime = FieldControllerConfiguration.FieldSettleCriteria.SettleTimeoutTime + FieldControllerConfiguration.FieldSettleCriteria.MinimumAssertionTime;
            timeoutTimer = Stopwatch.StartNew();
            minimumAssertionTimer = null;
            // A second Start without Stop restarts the timers but keeps a single subscription.
            if (!IsRunning)
            {
                fieldAverager.FieldAveragingDone += FieldAverager_FieldAveragingDone;
                fieldAverager.FieldOverload += FieldAverager_FieldOverload;
            }
            IsRunning = true;

        }

        public void Stop()
        {
            if (!IsRunning)
            {
                return;
            }
            IsRunning = false;
            timeoutTimer.Reset();
            fieldAverager.FieldAveragingDone -= FieldAverager_FieldAveragingDone;
            fieldAverager.FieldOverload -= FieldAverager_FieldOverload;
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
                Stop();
                fieldAverager.Dispose();
                disposed = true;
            }
        }

        protected virtual void OnFieldSettled(FieldSettledEventArgs e)
        {
            FieldSettled?.Invoke(this, e);
        }

        private void FieldAverager_FieldAveragingDone(object sender, FieldAveragingDoneEventArgs e)
        {
            if (!IsRunning)
            {
                return;
            }

            // On timeout the event is raised with the timed-out flag set to true, and it reports
            // the last averaged field.
            if (timeoutTimer.Elapsed > TimeSpan.FromSeconds(timeoutTime))
            {
                Stop();
                OnFieldSettled(new FieldSettledEventArgs(destinationSetpoint, e.AveragedField, e.DateTime, true));
                return;
            }

            var settleBandInGauss = FieldControllerConfiguration.FieldSettleCriteria.GetFieldSettleBandInGauss(e.FieldRange);
            var settleBandInOersted = FieldUnitsExtensions.ConvertTo(FieldUnits.Gauss, FieldUnits.Oersted, settleBandInGauss);
            // For a setpoint of 1000 and a band of 5, the field must stay between 995 and 1005.
            double maximum = destinationSetpoint + settleBandInOersted;
            double minimum = destinationSetpoint - settleBandInOersted;

            if (e.AveragedField < minimum || maximum < e.AveragedField)
            {
                // Leaving the band restarts the assertion time from zero.
                minimumAssertionTimer = null;
            }
            else
            {
                if (minimumAssertionTimer == null)
                {
                    minimumAssertionTimer = Stopwatch.StartNew();
                }
                
                if (minimumAssertionTimer.Elapsed > TimeSpan.FromSeconds(FieldControllerConfiguration.FieldSettleCriteria.MinimumAssertionTime))
                {
                    Stop();
                    OnFieldSettled(new FieldSettledEventArgs(destinationSetpoint, e.AveragedField, e.DateTime, false));
                }
            }
        }

        /// <summary>
        /// An overload resets the assertion time in the same way as leaving the band.
        /// </summary>
        private void FieldAverager_FieldOverload(object sender, EventArgs e)
        {
            minimumAssertionTimer = null;
        }
    }
}
