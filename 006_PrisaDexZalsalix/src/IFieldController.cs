using System;
using System.Threading;
using System.Threading.Tasks;
using PrisaDex.Zalsalix.FieldStateMachine;
using PrisaDex.MLInfrastructure.Enums;
using MCSPlatformCommon.Drivers;

namespace PrisaDex.Zalsalix
{
    public interface IFieldController : IDisposable
    {
        /// <summary>
        /// Raised when the setpoint ramp finishes, before settling.
        /// </summary>
        event EventHandler<SetpointRampEventArgs> SetpointRampDone;

        event EventHandler<FieldControlStateChangedEventArgs> StateChanged;

        event EventHandler SetpointStartedChanging;

        FieldUnits PreferredUnits { get; set; }

        bool IsAutoRange { get; }

        /// <summary>
        /// Settable, unlike the read-only state on IVsmController.
        /// </summary>
        FieldControlState FieldControlState { get; set; }

        double DestinationSetpointInPreferredUnits { get; }

        void SetFieldControllerConfiguration(IFieldControllerConfiguration config);

        void Start(double initialSetpointInPreferredUnit);

        void Stop();

        void TurnOffField();

        /// <summary>
        /// pauseTimeAfterRampDone adds a wait after the ramp; the token cancels the move.
        /// </summary>
        GoToFieldResult GoToField(double fieldInPreferredUnits, double fieldRampRateInPreferredUnitsPerSecond, FieldRampMode fieldRampMode, double pauseTimeAfterRampDone, CancellationToken cancellationToken);

        Task<GoToFieldResult> GoToFieldAsync(double fieldInPreferredUnits, double fieldRampRateInPreferredUnitsPerSecond, FieldRampMode fieldRampMode, double pauseTimeAfterRampDone, CancellationToken cancellationToken);

        /// <summary>
        /// Manual range set by index; the overload below takes a field value.
        /// </summary>
        void SetFieldManualRangeNumber(int range);
        int GetFieldManualRangeNumber();

        void SetFieldManualRange(double fieldInPreferredUnits);

        void SetFieldAutoRange();

        void ZeroHallProbe();

        double GetFieldLagTime();

        /// <summary>
        /// Validation hooks to call before GoToField.
        /// </summary>
        void ThrowIfInvalidSetpoint(double fieldInPreferredUnits);

        void ThrowIfInvalidRampRate(double fieldRampRateInPreferredUnitsPerSecond);
    }
}
