using System;
using System.Collections.Generic;
using System.Linq;
using PrisaDex.MLInfrastructure.Enums;

namespace PrisaDex.Zalsalix
{
    /// <summary>
    /// Calculates moving average of field as read from the hall probe.
    /// </summary>
    public class FieldAverager : IFieldAverager, IDisposable
    {
        #region Fields

        private readonly IVsmControllerMonitor vsmControllerMonitor;

        private readonly Queue<double> fields = new Queue<double>();
        private readonly object lockObject = new object();
        private IFieldControllerConfiguration fieldControllerConfiguration;

        private int numberOfAverages;
        private bool isRunning;
        private bool disposed;

        #endregion

        #region Constructor

        /// <summary>
        /// The configuration setter also subscribes to the monitor, so the averager is already
        /// collecting readings once it is constructed.
        /// </summary>
        public FieldAverager(IVsmControllerMonitor vsmControllerMonitor, IFieldControllerConfiguration fieldControllerConfiguration)
        {
            this.vsmControllerMonitor = vsmControllerMonitor;
            FieldControllerConfiguration = fieldControllerConfiguration;
        }
        #endregion

        #region Properties

        public IFieldControllerConfiguration FieldControllerConfiguration
        {
            get { return fieldControllerConfiguration; }

            set
            {
                lock (lockObject)
                {
                    fieldControllerConfiguration = value;

                    // Assumes at most one reading per 0.01 s. For example, a FieldAveragingTime of
                    // 0.5 s gives 50 readings per average.
                    const double VsmControllerMaximumPollingRateInSeconds = 0.01;
                    double averagingTime = fieldControllerConfiguration.FieldSettleCriteria.FieldAveragingTime;
                    // The cast truncates toward zero. A time under 0.01 s gives 0, and then Count,
                    // which is at least 1 after an Enqueue, never equals it, so no average is ever
                    // raised.
                    numberOfAverages = (int)(averagingTime / VsmControllerMaximumPollingRateInSeconds);

                    // Stop followed by Start clears the window, so readings taken under the old
                    // count are never mixed with the new ones.
                    Stop();
                    Start();
                }
            }
        }

        #endregion

        #region Events

        public event EventHandler<FieldAveragingDoneEventArgs> FieldAveragingDone;
        public event EventHandler FieldOverload;

        #endregion

        #region Methods

        /// <summary>
        /// Start subscribes only when not already running. Calling it twice clears the window but
        /// keeps a single subscription.
        /// </summary>
        public void Start()
        {
            fields.Clear();
            if (!isRunning)
                vsmControllerMonitor.VsmControllerMeasurementUpdating += VsmControllerMonitor_VsmControllerMeasurementUpdating;
            isRunning = true;
        }

        public void Stop()
        {
            if (isRunning)
            {
                vsmControllerMonitor.VsmControllerMeasurementUpdating -= VsmControllerMonitor_VsmControllerMeasurementUpdating;
                isRunning = false;
            }
        }
        #endregion

        #region IDisposable
       
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing)
            {
                Stop();
                disposed = true;
            }
        }

        #endregion

        #region OnEvent

        protected virtual void OnFieldAveragingDone(FieldAveragingDoneEventArgs e)
        {
            FieldAveragingDone?.Invoke(this, e);
        }

        protected virtual void OnFieldOverload()
        {
            FieldOverload?.Invoke(this, EventArgs.Empty);
        }
        #endregion
        #region VsmControllerMonitor

        /// <summary>
        /// Readings arrive on the monitor's thread. The lock keeps the queue from being rebuilt by
        /// a configuration change in the middle of a reading.
        /// </summary>
        private void VsmControllerMonitor_VsmControllerMeasurementUpdating(object sender, VsmControllerMeasurementEventArgs e)
        {
            lock (lockObject)
            {
                AverageFieldReading(e);
            }
        }

        private void AverageFieldReading(VsmControllerMeasurementEventArgs e)
        {
            ReadingStatus fieldReadingStatus = e.VsmControllerMeasurement.FieldMeasurement.FieldReadingStatus;
            if (fieldReadingStatus == ReadingStatus.Overload)
            {
                // Clear out any previously averaged readings.  Possible extreme field settling is 
                // disturbing field which causes the hall probe to overload.
                fields.Clear();
                OnFieldOverload();
                return;
            }

            // Readings taken while the probe settles are dropped, but the window is kept, unlike
            // an overload which clears it.
            if (fieldReadingStatus == ReadingStatus.SettleInProgress)
            {
                return;
            }

            FieldUnits units = e.VsmControllerMeasurement.FieldMeasurement.PreferredUnits;
            double fieldInPreferredUnits = e.VsmControllerMeasurement.FieldMeasurement.FieldInPreferredUnits;
            double fieldInOersted = units.ConvertTo(FieldUnits.Oersted, fieldInPreferredUnits);
            fields.Enqueue(fieldInOersted);
            // Equality is tested rather than >=. After the first full window each new reading adds
            // one and removes one, so Count stays one below the target and a rolling average is
            // raised for every reading.
            if (fields.Count == numberOfAverages)
            {
                // Average the existing readings and then remove the oldest.
                double fieldAverage = fields.Average();
                fields.Dequeue();
                OnFieldAveragingDone(new FieldAveragingDoneEventArgs(
                    fieldAverage, e.VsmControllerMeasurement.FieldMeasurement.FieldRange, e.VsmControllerMeasurement.Timestamp));
            }
        }

        #endregion
    }
}
