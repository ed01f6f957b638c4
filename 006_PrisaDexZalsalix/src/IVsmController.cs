using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using PrisaDex.Zalsalix.FieldStateMachine;
using PrisaDex.MLInfrastructure.Enums;
using MCSPlatformCommon.Drivers;

namespace PrisaDex.Zalsalix
{
    public interface IVsmController : IDisposable
    {
        event EventHandler<VsmControllerMeasurementEventArgs> VsmControllerMeasurementUpdated;
        event EventHandler<FieldControlStateChangedEventArgs> FieldControlStateChanged;
        event ErrorEventHandler ErrorDetectedWhileMonitoring;
        /// <summary>
        /// Lets callers time how long the setpoint was changing.
        /// </summary>
        event EventHandler SetpointStartedChanging;
        event EventHandler<SetpointRampEventArgs> SetpointRampDone;

        /// <summary>
        /// The configuration filename to load the instrument with.
        /// </summary>
        string FieldConfigurationName { get; set; }

        /// <summary>
        /// Gets the communicator that communicates with the 737 power supply.
        /// </summary>
        IDiagnosticCommunicator Communicator { get; }

        /// <summary>
        /// Gets/set the preferred units used for field setpoints and readings.
        /// </summary>
        FieldUnits PreferredFieldUnits { get; set; }

        /// <summary>
        /// Gets the final setpoint of the field control in the preferred units.
        /// </summary>
        double DestinationSetpointInPreferredUnits { get; }

        /// <summary>
        /// Gets the field control config object.
        /// </summary>
        IFieldControllerConfiguration FieldControllerConfiguration { get; }

        /// <summary>
        /// Gets the field control state.
        /// </summary>
        FieldControlState FieldControlState { get; }

        /// <summary>
        /// Gets the last measurement.
        /// </summary>
        VsmControllerMeasurement CurrentVsmControllerMeasurement { get; }

        /// <summary>
        /// True if the driver is connected to the simulator.
        /// </summary>
        bool IsSimulator { get; }

        /// <summary>
        /// True if the driver is connected to the null driver.
        /// </summary>
        bool IsNullDriver { get; }

        /// <summary>
        /// True if the field control is in field auto range mode.
        /// </summary>
        bool IsFieldAutoRange { get; }

        /// <summary>
        /// Static driver configuration, including simulator params.
        /// </summary>
        IVsmControllerConfiguration VsmControllerConfiguration { get; }

        void Start();

        /// <summary>
        /// Stops monitoring.
        /// </summary>
        void Stop();

        VsmControllerMeasurement GetLatestVsmControllerMeasurement();

        /// <summary>
        /// Loads the field configuration from the named file.
        /// </summary>
        void SetFieldControllerConfiguration(string filename);

        /// <summary>
        /// Turns off the power supply.  Errors caused by this action are sent via events.
        /// </summary>
        void TurnOffField();

        /// <summary>
        /// Goes to the given field.  Errors caused by this action are sent via an exception.
        /// </summary>
        /// <returns>
        /// A <see cref="GoToFieldResult"/> object containing statistics on the amount of time the setpoint was changing,
        /// so that the user can verify the actual ramp rate matched the expected ramp rate.
        /// </returns>
        /// <exception cref="OperationCanceledException">
        /// Thrown if <paramref name="cancellationToken"/> is canceled before the field goes stable at the setpoint.  The
        /// field is disabled in this case.
        /// </exception>
        GoToFieldResult GoToField(double fieldInPreferredUnits, double fieldRampRateInPreferredUnitsPerSecond, FieldRampMode fieldRampMode, double pauseTimeAfterRampDone, CancellationToken cancellationToken);

        /// <summary>
        /// Goes to the given field.  Errors caused by this action are sent via an exception.
        /// </summary>
        /// <returns>
        /// A <see cref="GoToFieldResult"/> object containing statistics on the amount of time the setpoint was changing,
        /// so that the user can verify the actual ramp rate matched the expected ramp rate.
        /// </returns>
        /// <exception cref="OperationCanceledException">
        /// Thrown if <paramref name="cancellationToken"/> is canceled before the field goes stable at the setpoint.  The
        /// field is disabled in this case.
        /// </exception>
        GoToFieldResult GoToField(double fieldInPreferredUnits, FieldRampMode fieldRampMode, double pauseTimeAfterRampDone, CancellationToken cancellationToken);

        /// <summary>
        /// Goes to the given field asynchronously.  Errors caused by this action are sent via an exception.
        /// </summary>
        /// <returns>
        /// A <see cref="GoToFieldResult"/> object containing statistics on the amount of time the setpoint was changing,
        /// so that the user can verify the actual ramp rate matched the expected ramp rate.
        /// </returns>
        /// <exception cref="OperationCanceledException">
        /// Thrown if <paramref name="cancellationToken"/> is canceled before the field goes stable at the setpoint.  The
        /// field is disabled in this case.
        /// </exception>
        Task<GoToFieldResult> GoToFieldAsync(double fieldInPreferredUnits, double fieldRampRateInPreferredUnitsPerSecond, FieldRampMode fieldRampMode, double pauseTimeAfterRampDone, CancellationToken cancellationToken);

        /// <summary>
        /// Goes to the given field asynchronously.  Errors caused by this action are sent via an exception.
        /// </summary>
        /// <returns>
        /// A <see cref="GoToFieldResult"/> object containing statistics on the amount of time the setpoint was changing,
        /// so that the user can verify the actual ramp rate matched the expected ramp rate.
        /// </returns>
        /// <exception cref="OperationCanceledException">
        /// Thrown if <paramref name="cancellationToken"/> is canceled before the field goes stable at the setpoint.  The
        /// field is disabled in this case.
        /// </exception>
        Task<GoToFieldResult> GoToFieldAsync(double fieldInPreferredUnits, FieldRampMode fieldRampMode, double pauseTimeAfterRampDone, CancellationToken cancellationToken);

        /// <summary>
        /// Range index, as in IFieldRangeCommandQuery.
        /// </summary>
        void SetFieldManualRange(int range);

        void SetFieldAutoRange();

        void ZeroHallProbe();

        int GetCurrentFieldRange();

        /// <summary>
        /// Gets the current field lag time, in seconds.  If the controller is currently at rest,
        /// this query will return 0.
        /// </summary>
        /// <exception cref="FieldControlException">
        /// Base class.  This method may throw <see cref="FieldControlException"/> derived types.
        /// </exception>
        double GetFieldLagTime();

        /// <summary>
        /// Synchronous form of WaitUsingPacketAsync.
        /// </summary>
        void WaitUsingPacket(double seconds, CancellationToken cancellationToken);

        /// <summary>
        /// Waits asynchronously until time is elapsed.
        /// </summary>
        /// <exception cref="InvalidDataException">
        /// The value read from instrument was not numeric and could not be converted properly.
        /// </exception>
        /// <exception cref="FieldControlException">
        /// Base class.  This method may throw <see cref="FieldControlException"/> derived types.
        /// </exception>
        Task<int> WaitUsingPacketAsync(double seconds, CancellationToken cancellationToken);

        /// <summary>
        /// Both throw for values outside the configured limits.
        /// </summary>
        void ThrowIfInvalidFieldSetpoint(double fieldInPreferredUnits);

        void ThrowIfInvalidFieldRampRate(double fieldRampRateInPreferredUnitsPerSecond);
    }
}
