using System;
using System.Threading;
using System.Threading.Tasks;
using PrisaDex.Zalsalix.FieldStateMachine;
using PrisaDex.MLInfrastructure.Enums;
using MCSPlatformCommon.Drivers;

namespace PrisaDex.Zalsalix
{
    public class NullVsmController : IVsmController
    {
        public event EventHandler<VsmControllerMeasurementEventArgs> VsmControllerMeasurementUpdated;

        public event EventHandler<FieldControlStateChangedEventArgs> FieldControlStateChanged;

        public event System.IO.ErrorEventHandler ErrorDetectedWhileMonitoring;

        public event EventHandler SetpointStartedChanging;

        public event EventHandler<SetpointRampEventArgs> SetpointRampDone;

        /// <summary>
        /// Stored without effect on any other member.
        /// </summary>
        public string FieldConfigurationName { get; set; }

        /// <summary>
        /// Callers must check for null, since there is no communicator.
        /// </summary>
        public IDiagnosticCommunicator Communicator => null;

        public FieldUnits PreferredFieldUnits { get; set; }

        public double DestinationSetpointInPreferredUnits => 0.0;

        /// <summary>
        /// Each read returns a new instance.
        /// </summary>
        public IFieldControllerConfiguration FieldControllerConfiguration => new NullFieldControllerConfiguration();

        public FieldControlState FieldControlState => FieldControlState.Off;

        public VsmControllerMeasurement CurrentVsmControllerMeasurement => new VsmControllerMeasurement() { FieldMeasurement = new FieldMeasurement() };

        public bool IsSimulator => false;

        public bool IsNullDriver => true;

        public bool IsFieldAutoRange => false;

        public IVsmControllerConfiguration VsmControllerConfiguration => null;

        public void Start()
        {
        }

        public void Stop()
        {
        }

        public GoToFieldResult GoToField(double fieldInPreferredUnits, double fieldRampRateInPreferredUnitsPerSecond, FieldRampMode fieldRampMode, double pauseTimeAfterLinearRampDone, CancellationToken cancellationToken)
        {
            return new GoToFieldResult();
        }

        public GoToFieldResult GoToField(double fieldInPreferredUnits, FieldRampMode fieldRampMode, double pauseTimeAfterLinearRampDone, CancellationToken cancellationToken)
        {
            return new GoToFieldResult();
        }

        /// <summary>
        /// The returned task is already completed with a default result.
        /// </summary>
        public Task<GoToFieldResult> GoToFieldAsync(double fieldInPreferredUnits, double fieldRampRateInPreferredUnitsPerSecond, FieldRampMode fieldRampMode, double pauseTimeAfterLinearRampDone, CancellationToken cancellationToken)
        {
            return Task.FromResult(new GoToFieldResult());
        }

        public Task<GoToFieldResult> GoToFieldAsync(double fieldInPreferredUnits, FieldRampMode fieldRampMode, double pauseTimeAfterLinearRampDone, CancellationToken cancellationToken)
        {
            return Task.FromResult(new GoToFieldResult());
        }

        public VsmControllerMeasurement GetLatestVsmControllerMeasurement()
        {
            return VsmControllerMeasurement.Default;
        }

        public void SetFieldControllerConfiguration(string filename)
        {
        }

        public void TurnOffField()
        {
        }

        public void SetFieldManualRange(int range)
        {
        }

        public void SetFieldAutoRange()
        {
        }

        public void ZeroHallProbe()
        {
        }

        public double GetFieldLagTime()
        {
            return 0.0;
        }

        public void WaitUsingPacket(double seconds, CancellationToken cancellationToken)
        {
        }

        /// <summary>
        /// Returns a completed task with a result of zero.
        /// </summary>
        public Task<int> WaitUsingPacketAsync(double seconds, CancellationToken cancellationToken)
        {
            return Task.FromResult(0);
        }

        public int GetCurrentFieldRange()
        {
            return 0;
        }

        public void ThrowIfInvalidFieldSetpoint(double fieldInPreferredUnits)
        {
        }

        public void ThrowIfInvalidFieldRampRate(double fieldRampRateInPreferredUnitsPerSecond)
        {
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// The event raisers are never called within this class, so subscribers receive no events.
        /// </summary>
        protected virtual void OnVsmControllerMeasurementUpdated(VsmControllerMeasurementEventArgs e)
        {
            VsmControllerMeasurementUpdated?.Invoke(this, e);
        }

        protected virtual void OnFieldControlStateChanged(FieldControlStateChangedEventArgs e)
        {
            FieldControlStateChanged?.Invoke(this, e);
        }

        protected virtual void OnErrorDetectedWhileMonitoring(System.IO.ErrorEventArgs e)
        {
            ErrorDetectedWhileMonitoring?.Invoke(this, e);
        }

        protected virtual void OnSetpointStartedChanging()
        {
            SetpointStartedChanging?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnSetpointRampDone(SetpointRampEventArgs e)
        {
            SetpointRampDone?.Invoke(this, e);
        }
    }
}
