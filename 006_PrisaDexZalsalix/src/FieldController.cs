/*
 * Moves a magnet field to a requested setpoint and records each move as a GoToFieldResult. A move
 * is checked against the configured setpoint limit, the manual field range and the ramp-rate
 * limit, converted to oersted and handed to the state controller. The controller's StateChanged
 * and FieldSettled events, subscribed in Start, later finish it through FinishMove. The blocking
 * GoToField waits on a ManualResetEventSlim, while GoToFieldAsync returns the task of a
 * TaskCompletionSource, and FinishMove tells which caller is pending by which of those two fields
 * is non-null. A configuration must be set before any move, and measurement updates keep the
 * latest setpoint and field from which each result's start and finish values are taken.
 */
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.InstrumentDriverCore;
using PrisaDex.MLInfrastructure;
using PrisaDex.Zalsalix.FieldStateMachine;
using PrisaDex.Zalsalix.MpsErrorDetectionStateMachine;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PrisaDex.Zalsalix
{
    /// <summary>
    /// Drives the magnet field through the state controller. A GoToField call completes when the
    /// field has settled, the controller faulted or the field was turned off.
    /// </summary>
    public class FieldController : IFieldController, IDisposable
    {
        #region Fields

        private readonly IBiCurveLinearizationCommand biCurveLinearizationCommand;
        private readonly ISlewRateLimitCommand slewRateLimitCommand;
        private readonly IFieldPidParamsCommand fieldPidParamsCommand;
        private readonly IFieldRangeCommandQuery fieldRangeCommandQuery;
        private readonly IFieldModeQuery fieldModeQuery;
        private readonly IZeroHallProbeCommand zeroHallProbeCommand;
        private readonly IStateController stateController;
        private readonly ISettleDetector settleDetector;
        private readonly IVsmControllerMonitor vsmControllerMonitor;
        private readonly ITimestamp timestamp;
        private readonly IGoToFieldResultLogger goToFieldResultLogger;
        private readonly IMpsMaxCurrentDetector mpsMaxCurrentDetector;
        private readonly IPacketWaiter packetWaiter;
        private readonly IRampController rampController;
        private readonly IFieldControlErrorDetector fieldControlErrorDetector;
        private readonly ILogger logger;

        /// <summary>
        /// Replaced by SetFieldControllerConfiguration and read for the setpoint and ramp-rate
        /// limits, the lag time and the result's filename.
        /// </summary>
        private IFieldControllerConfiguration fieldControllerConfiguration;
        /// <summary>
        /// Latest values from the measurement event; a result copies them when it is created and
        /// when it is finished, so they are only as recent as the last update.
        /// </summary>
        private double currentSetpointInPreferredUnits;
        private double currentFieldInPreferredUnits;
        /// <summary>
        /// The result of the most recent move, created just before its ramp starts and completed by
        /// FinishMove; a later move replaces it.
        /// </summary>
        private GoToFieldResult goToFieldResult;
        /// <summary>
        /// Non-null only while a blocking GoToField call is between creating and disposing it.
        /// </summary>
        private ManualResetEventSlim manualResetEventSlim;
        /// <summary>
        /// Non-null while an async move is pending; Canceled or FinishGoToFieldAsync sets it back
        /// to null.
        /// </summary>
        private TaskCompletionSource<GoToFieldResult> taskCompletionSource;
        /// <summary>
        /// Holds the registration of the latest move only; each new move overwrites it.
        /// </summary>
        private CancellationTokenRegistration cancellationTokenRegistration;
        /// <summary>
        /// Carries the finishing exception from the event thread to the blocking caller, which
        /// rethrows it.
        /// </summary>
        private Exception exception;
        /// <summary>
        /// Pause and token of the latest async move; FinishMove copies them before waiting, so a
        /// later move cannot change them for an earlier one.
        /// </summary>
        private double pauseTimeForAsync;
        private CancellationToken cancellationTokenForAsync;
        private FieldUnits preferredUnits;

        /// <summary>
        /// Set only by SetFieldControllerConfiguration, not by the constructor, so moves throw
        /// until that method has been called.
        /// </summary>
        private bool isFieldControllerConfigurationSet;

        private bool disposed;

        #endregion

        #region Constructor

        /// <summary>
        /// Only stores the collaborators and the first configuration; no event is subscribed and no
        /// device command is sent until Start and SetFieldControllerConfiguration run.
        /// </summary>
        public FieldController
        (
            IBiCurveLinearizationCommand biCurveLinearizationCommand, 
            ISlewRateLimitCommand slewRateLimitCommand, 
            IFieldPidParamsCommand fieldPidParamsCommand, 
            IFieldRangeCommandQuery fieldRangeCommandQuery,
            IFieldModeQuery fieldModeQuery,
            IZeroHallProbeCommand zeroHallProbeCommand,
            IFieldControllerConfiguration fieldControllerConfiguration, 
            IStateController stateController,
            ISettleDetector settleDetector,
            IVsmControllerMonitor vsmControllerMonitor, 
            ITimestamp timestamp,
            IGoToFieldResultLogger goToFieldResultLogger,
            IMpsMaxCurrentDetector mpsMaxCurrentDetector,
            IPacketWaiter packetWaiter,
            IRampController rampController,
            IFieldControlErrorDetector fieldControlErrorDetector,
            ILogger logger)
        {
            this.biCurveLinearizationCommand = biCurveLinearizationCommand;
            this.slewRateLimitCommand = slewRateLimitCommand;
            this.fieldPidParamsCommand = fieldPidParamsCommand;
            this.fieldRangeCommandQuery = fieldRangeCommandQuery;
            this.fieldModeQuery = fieldModeQuery;
            this.zeroHallProbeCommand = zeroHallProbeCommand;
            this.fieldControllerConfiguration = fieldControllerConfiguration;
            this.stateController = stateController;
            this.settleDetector = settleDetector;
            this.vsmControllerMonitor = vsmControllerMonitor;
            this.timestamp = timestamp;
            this.goToFieldResultLogger = goToFieldResultLogger;
            this.mpsMaxCurrentDetector = mpsMaxCurrentDetector;
            this.packetWaiter = packetWaiter;
            this.rampController = rampController;
            this.fieldControlErrorDetector = fieldControlErrorDetector;
            this.logger = logger;
        }

        #endregion

        #region Events

        public event EventHandler<SetpointRampEventArgs> SetpointRampDone;
        public event EventHandler<FieldControlStateChangedEventArgs> StateChanged;
        public event EventHandler SetpointStartedChanging;

        #endregion

        #region Properties

        public FieldUnits PreferredUnits
        {
            get { return preferredUnits; }
            set
            {
                if (preferredUnits != value)
                {
                    // The destination is converted before the units change, so it keeps the same
                    // physical field under the new units. Assigning the units already in use does
                    // nothing.
                    DestinationSetpointInPreferredUnits = preferredUnits.ConvertTo(value, DestinationSetpointInPreferredUnits);
                    preferredUnits = value;
                }
            }
        }

        public bool IsAutoRange => fieldRangeCommandQuery.IsAutoRange;

        /// <summary>
        /// Updated on each state-change event; the settle handler reads it to decide whether a
        /// settle may finish the current move.
        /// </summary>
        public MCSPlatformCommon.Drivers.FieldControlState FieldControlState { get; set; }
        public double DestinationSetpointInPreferredUnits { get; private set; }

        #endregion


        #region Public Methods
        /// <summary>
        /// Each Set...IfNecessary call receives only its part of the configuration, while the
        /// settle detector gets the whole configuration. The flag is set last, so if any command
        /// throws, moves stay refused.
        /// </summary>
        public void SetFieldControllerConfiguration(IFieldControllerConfiguration config)
        {
            fieldControllerConfiguration = config;
            biCurveLinearizationCommand.SetBiCurveLinearizationParamsIfNecessary(fieldControllerConfiguration.LinearizationParams);
            slewRateLimitCommand.SetSlewRateLimitParamsIfNecessary(fieldControllerConfiguration.SlewRateLimitParams);
            fieldPidParamsCommand.SetFieldPidParamsIfNecessary(fieldControllerConfiguration.FieldControlParam);
            settleDetector.FieldControllerConfiguration = config;

            isFieldControllerConfigurationSet = true;
        }

        public void Start(double initialSetpointInPreferredUnit)
        {
            // The handlers are subscribed before the state controller starts, so a state change
            // raised by its Start reaches this controller.
            stateController.StateChanged += StateController_StateChanged;
            stateController.FieldSettled += StateController_FieldSettled;
            mpsMaxCurrentDetector.Start();
            FieldMode fieldMode = fieldModeQuery.GetFieldMode();
            // In ManualUni field mode the controller starts Off, and in every other mode it starts
            // OK.
            MCSPlatformCommon.Drivers.FieldControlState initialFieldControlState = fieldMode == FieldMode.ManualUni ? MCSPlatformCommon.Drivers.FieldControlState.Off : MCSPlatformCommon.Drivers.FieldControlState.OK;
            stateController.Start(initialFieldControlState);
            DestinationSetpointInPreferredUnits = initialSetpointInPreferredUnit;
            // Measurement and ramp handlers are attached after the controller starts, so the start
            // values of a move come from updates received from this point on.
            vsmControllerMonitor.VsmControllerMeasurementUpdated += VsmControllerMonitor_VsmControllerMeasurementUpdated;
            rampController.SetpointRampDone += RampController_SetpointRampDone;
            rampController.SetpointStartedChanging += RampController_SetpointStartedChanging;
        }
        
        public void Stop()
        {
            stateController.Stop();
            // No settling follows a stop, so a move still pending ends here.
            FinishMove(null, false);
        }

        public void TurnOffField()
        {
            // Only the destination is reset here; a pending move is finished by the Off state
            // change that the state controller raises.
            stateController.TurnOff();
            DestinationSetpointInPreferredUnits = 0.0;
        }

        /// <summary>
        /// Blocks until the field has settled and the pause has passed. A ramp or state exception is
        /// rethrown here on the caller's thread.
        /// </summary>
        public GoToFieldResult GoToField(double fieldInPreferredUnits, double fieldRampRateInPreferredUnitsPerSecond, FieldRampMode fieldRampMode, double pauseTimeAfterRampDone, CancellationToken cancellationToken)
        {
            // Both checks run before the event is created, so a refused call leaves
            // manualResetEventSlim null and any later FinishMove ignores it.
            ThrowIfFieldControllerConfigurationNeverSet();
            ThrowIfMpsMaxCurrent();
            // Its being non-null tells FinishMove that a blocking caller is waiting.
            manualResetEventSlim = new ManualResetEventSlim();
            // Cleared before the ramp starts, so a move that finishes at once keeps its error.
            exception = null;
            try
            {
                // Inside the try, so a refused move leaves no event behind for a later state change.
                StartRampIfParametersAreValid(fieldInPreferredUnits, fieldRampRateInPreferredUnitsPerSecond, fieldRampMode);

                // Registered after the ramp has started; a token that is already cancelled runs
                // Canceled at once, which stops the controller.
                cancellationTokenRegistration = cancellationToken.Register(Canceled);
                // Returns once FinishGoToField sets the event, or throws
                // OperationCanceledException when the token is cancelled; the finally block
                // disposes the event in both cases.
                manualResetEventSlim.Wait(cancellationToken);
                // The pause follows the finish and uses the same token, so cancelling during the
                // pause also throws.
                packetWaiter.Wait(pauseTimeAfterRampDone, cancellationToken);

                // Set by FinishGoToField from the state controller's event, so a fault or a failed
                // settle reaches the caller as an exception after the pause.
                if (exception != null)
                    throw exception;
            }
            finally
            {
                manualResetEventSlim.Dispose();
                // Nulled so events raised after this call find no blocking caller and do not touch
                // the disposed event.
                manualResetEventSlim = null;
            }

            // Returns the shared result field, which the next move replaces with a new object.
            return goToFieldResult;
        }

        /// <summary>
        /// Validation and the ramp start run synchronously, so bad arguments or a supply fault
        /// throw from this call instead of faulting the returned task.
        /// </summary>
        public Task<GoToFieldResult> GoToFieldAsync(double fieldInPreferredUnits, double fieldRampRateInPreferredUnitsPerSecond, FieldRampMode fieldRampMode, double pauseTimeAfterRampDone, CancellationToken cancellationToken)
        {
            ThrowIfFieldControllerConfigurationNeverSet();
            ThrowIfMpsMaxCurrent();
            StartRampIfParametersAreValid(fieldInPreferredUnits, fieldRampRateInPreferredUnitsPerSecond, fieldRampMode);

            pauseTimeForAsync = pauseTimeAfterRampDone;
            cancellationTokenForAsync = cancellationToken;
            // The task source is created after the ramp starts and before the token is registered,
            // so a token already cancelled cancels it. Its task is kept, because cancelling clears
            // the field.
            taskCompletionSource = new TaskCompletionSource<GoToFieldResult>();
            var task = taskCompletionSource.Task;
            cancellationTokenRegistration = cancellationToken.Register(Canceled);

            return task;
        }

        public void SetFieldManualRangeNumber(int range)
        {
            fieldRangeCommandQuery.SetFieldManualRange(range);
        }

        public int GetFieldManualRangeNumber()
        {
            return fieldRangeCommandQuery.GetCurrentFieldRange();
        }

        public void SetFieldManualRange(double fieldInPreferredUnits)
        {
            // The requested field is converted to gauss, the range that fits it is looked up, and
            // that range is selected as the manual range.
            var fieldInGauss = preferredUnits.ConvertTo(FieldUnits.Gauss, fieldInPreferredUnits);
            var range = fieldRangeCommandQuery.GetExpectedRange(fieldInGauss);
            fieldRangeCommandQuery.SetFieldManualRange(range);
        }

        public void SetFieldAutoRange()
        {
            fieldRangeCommandQuery.SetFieldAutoRange();
        }

        public void ZeroHallProbe()
        {
            zeroHallProbeCommand.ZeroHallProbe();
        }

        public double GetFieldLagTime()
        {
            return fieldControllerConfiguration.FieldLagTime;
        }

        public void ThrowIfInvalidSetpoint(double fieldInPreferredUnits)
        {
            // The limit is symmetric about zero: with a 10000 G limit and gauss units, -5000 falls
            // inside the range and returns, while 12000 falls outside and is logged and thrown.
            var maxRangeInPreferredUnits = FieldUnits.Gauss.ConvertTo(PreferredUnits,
                fieldControllerConfiguration.MaxFieldSetpointInGauss);
            if (fieldInPreferredUnits.IsWithinRange(-maxRangeInPreferredUnits, maxRangeInPreferredUnits))
            {
                return;
            }

            var fieldUnits = PreferredUnits.GetDescription();
            var message =
                $"Setpoint ({fieldInPreferredUnits:G}[{fieldUnits}]) " +
                $"is beyond the range ({maxRangeInPreferredUnits:G}[{fieldUnits}]).";
            logger.Error(message);
            throw new ArgumentOutOfRangeException(nameof(fieldInPreferredUnits), message);
        }

        public void ThrowIfInvalidRampRate(double fieldRampRateInPreferredUnitsPerSecond)
        {
            var maxRampRateInPreferredUnits = FieldUnits.Gauss.ConvertTo(PreferredUnits,
                fieldControllerConfiguration.MaxRampRateInGaussPerSecond);
            // The explicit test above zero means a zero or negative rate always throws, whatever
            // the range check would say about it.
            if (fieldRampRateInPreferredUnitsPerSecond > 0 && fieldRampRateInPreferredUnitsPerSecond.IsWithinRange(0, maxRampRateInPreferredUnits))
            {
                return;
            }

            string fieldUnits = $"{PreferredUnits.GetDescription()}/s";
            var message = $"Ramp rate ({fieldRampRateInPreferredUnitsPerSecond:G}[{fieldUnits}]) " +
                          $"must be positive and less than {maxRampRateInPreferredUnits:G}[{fieldUnits}].";
            logger.Error(message);
            throw new ArgumentOutOfRangeException(nameof(fieldRampRateInPreferredUnitsPerSecond), message);
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Unsubscribes the state, settle, measurement and ramp-done handlers that Start added;
        /// once the flag is set, further calls return at once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing)
            {
                stateController.StateChanged -= StateController_StateChanged;
                stateController.FieldSettled -= StateController_FieldSettled;
                vsmControllerMonitor.VsmControllerMeasurementUpdated -= VsmControllerMonitor_VsmControllerMeasurementUpdated;
                rampController.SetpointRampDone -= RampController_SetpointRampDone;
                disposed = true;
            }
        }
       
        #endregion

        #region OnEvent

        protected virtual void OnStateChanged(FieldControlStateChangedEventArgs e)
        {
            // Raised synchronously from the state controller's handler, so subscribers run on that
            // controller's thread and after FinishMove has run.
            StateChanged?.Invoke(this, e);
        }

        protected virtual void OnSetpointRampDone(SetpointRampEventArgs e)
        {
            SetpointRampDone?.Invoke(this, e);
        }

        protected virtual void OnSetpointStartedChanging()
        {
            SetpointStartedChanging?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Every check runs before any field changes, so a refused move keeps the previous result
        /// and destination.
        /// </summary>
        private void StartRampIfParametersAreValid(double fieldInPreferredUnits, double fieldRampRateInPreferredUnitsPerSecond, FieldRampMode fieldRampMode)
        {
            ThrowIfInvalidSetpoint(fieldInPreferredUnits);
            ThrowIfInvalidRange(fieldInPreferredUnits);
            ThrowIfInvalidRampRate(fieldRampRateInPreferredUnitsPerSecond);

            // The state controller is driven in oersted, while the result and the destination stay
            // in the caller's units.
            var fieldInOersted = PreferredUnits.ConvertTo(FieldUnits.Oersted, fieldInPreferredUnits);
            var fieldRampRateInOerstedPerSecond = PreferredUnits.ConvertTo(FieldUnits.Oersted, fieldRampRateInPreferredUnitsPerSecond);

            // Created before the ramp starts, so its start timestamp and start values come from
            // before the ramp.
            goToFieldResult = CreateResult(fieldRampRateInPreferredUnitsPerSecond, fieldRampMode);
            DestinationSetpointInPreferredUnits = fieldInPreferredUnits;
            stateController.StartRamp(fieldInOersted, fieldRampRateInOerstedPerSecond, fieldRampMode);
        }

        private void ThrowIfInvalidRange(double fieldInPreferredUnits)
        {
            // In auto range the controller picks the range, so any setpoint that passed the limit
            // check is accepted.
            if (fieldRangeCommandQuery.IsAutoRange)
            {
                return;
            }
            var fieldInGauss = PreferredUnits.ConvertTo(FieldUnits.Gauss, fieldInPreferredUnits);
            var expectedRange = fieldRangeCommandQuery.GetExpectedRange(fieldInGauss);
            // The move passes when the range number the field needs is at or above the current one
            // and throws only when it is below; with current range 2, an expected range of 3
            // passes and 1 throws.
            if (expectedRange >= fieldRangeCommandQuery.CurrentRange)
            {
                return;
            }
            var fieldRangesInGauss = PrisaDex737.Constants.FieldRangesInGauss;
            // The current range number indexes the gauss table so the message can show that
            // range's limit in the preferred units.
            double fieldRangeInPreferredUnits = FieldUnits.Gauss.ConvertTo(PreferredUnits, fieldRangesInGauss[fieldRangeCommandQuery.CurrentRange]);
            var fieldUnits = PreferredUnits.GetDescription();
            var message =
                $"Requested field ({fieldInPreferredUnits}[{fieldUnits}]) " +
                $"is beyond the current manual field range ({fieldRangeInPreferredUnits}[{fieldUnits}]).\n" +
                "Use SetFieldAutoRange() or SetFieldManualRangeNumber(range) with an appropriate range to fix this.";
            logger.Error(message);
            throw new InvalidOperationException(message);
        }

        private void ThrowIfMpsMaxCurrent()
        {
            // Checked at the start of every move, so no ramp starts while the detector reports the
            // supply current in its fault state.
            if (mpsMaxCurrentDetector.CurrentState.MpsMaxCurrentState == MpsMaxCurrentState.Fault)
            {
                throw new FieldControlException("Magnet power supply current at rail.", FieldControlError.MpsMaxCurrent);
            }
        }

        /// <summary>
        /// Runs on the thread that cancels the token. The blocking call is not released here: its
        /// Wait observes the same token and throws by itself.
        /// </summary>
        private void Canceled()
        {
            stateController.Stop();

            // TrySetCanceled does nothing if the task has already completed; nulling the field
            // makes a later FinishMove skip the async path.
            taskCompletionSource?.TrySetCanceled();
            taskCompletionSource = null;
        }

        private void RampController_SetpointStartedChanging(object sender, EventArgs e)
        {
            OnSetpointStartedChanging();
        }

        private void RampController_SetpointRampDone(object sender, SetpointRampEventArgs e)
        {
            OnSetpointRampDone(e);
        }

        private void FinishMove(Exception ex, bool isTimeout)
        {
            // A cancelled move is no result: its caller gets the cancellation.
            if ((manualResetEventSlim == null && taskCompletionSource == null) || cancellationTokenRegistration.Token.IsCancellationRequested)
            {
                return;
            }

            // Finish values are the latest measurement; ActualDuration is the finish timestamp
            // minus the start, so timestamps 42 s apart give 42 s.
            goToFieldResult.FinishDateTime = timestamp.SystemTimestamp;
            goToFieldResult.FinishSetpointInPreferredUnits = currentSetpointInPreferredUnits;
            goToFieldResult.FinishFieldInPreferredUnits = currentFieldInPreferredUnits;
            goToFieldResult.ActualDuration = goToFieldResult.FinishDateTime - goToFieldResult.StartDateTime;
            goToFieldResult.IsTimeout = isTimeout;
            // Only a FieldControlException is stored in the result; an exception of another type
            // leaves this null but is still passed to the caller.
            goToFieldResult.FieldControlException = ex as FieldControlException;
            goToFieldResultLogger.Log(goToFieldResult);
            // A non-null event means a blocking call is waiting. Otherwise a move started through
            // GoToFieldAsync may be waiting.
            if (manualResetEventSlim != null)
            {
                FinishGoToField(ex);
            }
            else if (taskCompletionSource != null && !cancellationTokenForAsync.IsCancellationRequested)
            {
                // This move's task source, result, pause and token are handed on, so a move started
                // during the pause is neither completed in its place nor changes them.
                var source = taskCompletionSource;
                var result = goToFieldResult;
                var pause = pauseTimeForAsync;
                var token = cancellationTokenForAsync;
                // The pause is waited in the background, so the state change is not held up by it.
                Task.Run(() => packetWaiter.WaitAsync(pause, token)
                    .ContinueWith(waited => FinishGoToFieldAsync(source, result, ex), token), token);
            }
        }

        /// <summary>
        /// Completes the task captured for its own move; TrySetResult and TrySetException do
        /// nothing if the task was already cancelled.
        /// </summary>
        private void FinishGoToFieldAsync(TaskCompletionSource<GoToFieldResult> source, GoToFieldResult result, Exception ex)
        {
            if (ex == null)
            {
                source.TrySetResult(result);
            }
            else
            {
                source.TrySetException(ex);
            }

            // A move started during the pause keeps its own task source and registration.
            if (taskCompletionSource == source)
            {
                taskCompletionSource = null;
                DisposeCancellationTokenRegistration();
            }
        }

        private void StateController_StateChanged(object sender, FieldControlStateChangedEventArgs e)
        {
            // Stored before any finishing so the settle handler sees the new state.
            FieldControlState = e.FieldControlState;
            // A move is finished here when the controller faulted or the field was turned off; a
            // settled field finishes it in StateController_FieldSettled.
            if (FieldControlState == MCSPlatformCommon.Drivers.FieldControlState.Off || FieldControlState == MCSPlatformCommon.Drivers.FieldControlState.Fault)
            {
                FinishMove(e.Exception, false);
            }

            // Subscribers are told after the move is finished, so a blocking caller may already
            // have been released when they run.
            OnStateChanged(e);
        }

        private void StateController_FieldSettled(object sender, FieldSettledEventArgs e)
        {
            // The state is OK before this is raised, so a new move may already be ramping; the
            // settle then belongs to the move it replaced, and must not finish the new one.
            if (FieldControlState != MCSPlatformCommon.Drivers.FieldControlState.OK)
            {
                return;
            }

            // The error detector judges the settle against the destination in the preferred units;
            // when it returns null, the move finishes without error.
            FinishMove(fieldControlErrorDetector.DetermineFieldControlException(DestinationSetpointInPreferredUnits, PreferredUnits, e.IsTimeout), e.IsTimeout);
        }

        private void VsmControllerMonitor_VsmControllerMeasurementUpdated(object sender, VsmControllerMeasurementEventArgs e)
        {
            // Only stores the values; nothing else happens on a measurement update.
            currentSetpointInPreferredUnits = e.VsmControllerMeasurement.FieldMeasurement.FieldSetpointInPreferredUnits;
            currentFieldInPreferredUnits = e.VsmControllerMeasurement.FieldMeasurement.FieldInPreferredUnits;
        }

        private GoToFieldResult CreateResult(double fieldRampRateInPreferredUnitsPerSecond, FieldRampMode fieldRampMode)
        {
            // The start setpoint and field come from the last measurement update, and the units
            // are fixed at the values in use when the move begins.
            var result = new GoToFieldResult
            {
                ConfigurationFilename = fieldControllerConfiguration.Filename,
                StartDateTime = timestamp.SystemTimestamp,
                FieldRampMode = fieldRampMode,
                StartSetpointInPreferredUnits = currentSetpointInPreferredUnits,
                StartFieldInPreferredUnits = currentFieldInPreferredUnits,
                PreferredUnits = PreferredUnits,
                FieldRampRateInPreferredUnitsPerSecond = fieldRampRateInPreferredUnitsPerSecond
            };

            return result;
        }

        private void FinishGoToField(Exception ex)
        {
            // Assigned before Set, so a blocking caller that returns at once (no pause) reads it.
            exception = ex;
            manualResetEventSlim?.Set();
            // The registration is released once the move is finished, so a cancellation after this
            // point no longer stops the controller.
            DisposeCancellationTokenRegistration();
        }

        private void DisposeCancellationTokenRegistration()
        {
            // Disposing a default registration, as when no move has yet registered one, does
            // nothing.
            cancellationTokenRegistration.Dispose();
        }

        private void ThrowIfFieldControllerConfigurationNeverSet()
        {
            if (isFieldControllerConfigurationSet)
            {
                return;
            }

            // Raised by both GoToField and GoToFieldAsync until SetFieldControllerConfiguration
            // has been called once.
            throw new InvalidOperationException("Must set a field controller configuration file (EM*.cfg) before controlling field");
        }

        #endregion
    }
}
