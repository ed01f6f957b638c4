using System.Globalization;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.Drivers;
using PrisaDex.MLInfrastructure.InstrumentDriverCore;
using PrisaDex.MLInfrastructure.Types;
using static PrisaDex.Zalsalix.PrisaDex737.Constants;

namespace PrisaDex.Zalsalix.PrisaDex737
{
    /// <summary>Sends the magnet's bi-curve linearization, only when it differs from the one sent last.</summary>
    public class BiCurveLinearizationCommand : IBiCurveLinearizationCommand
    {
        private readonly ICommunicator communicator;
        private readonly ILogger logger;
        private CollectionOfDouble currentLinearizationParams = new CollectionOfDouble();

        public BiCurveLinearizationCommand(ICommunicator communicator, ILogger logger)
        {
            this.communicator = communicator;
            this.logger = logger;
        }

        public void SetBiCurveLinearizationParamsIfNecessary(CollectionOfDouble linearizationParams)
        {
            if (linearizationParams == null)
            {
                logger.Error("Linearization parameter cannot be null.");
                throw new System.ArgumentNullException(nameof(linearizationParams));
            }

            // Nothing is written when these parameters equal the ones sent last, so repeated calls
            // cause no traffic.
            if (currentLinearizationParams.AreEqual(linearizationParams))
            {
                return;
            }

            // The parameters go out as their text form after the magnet function command.
            communicator.Write($"{ScpiCommands.MagnetFunction} {linearizationParams}");
            // Recorded only after Write returns, so if the write throws, the old parameters stay
            // recorded and the next call sends again.
            currentLinearizationParams = linearizationParams;
        }
    }

    /// <summary>Sends the field loop's PID gains and bandwidth, only when they differ from those sent last.</summary>
    public class FieldPidParamsCommand : IFieldPidParamsCommand
    {
        private readonly ICommunicator communicator;
        /// <summary>
        /// Unset until the first send; FieldControlParam's Equals decides whether a repeat is
        /// skipped.
        /// </summary>
        private FieldControlParam currentFieldControlParam;

        public FieldPidParamsCommand(ICommunicator communicator) => this.communicator = communicator;

        public void SetFieldPidParamsIfNecessary(FieldControlParam fieldControlParam)
        {
            if (fieldControlParam.Equals(currentFieldControlParam))
            {
                return;
            }

            // R and the invariant culture keep each double exact and written with a decimal point.
            // For example, P=2, I=0.5, D=0 and bandwidth 10 go out as the command followed by
            // "2,0.5,0,10".
            communicator.Write(string.Format(CultureInfo.InvariantCulture, "{0} {1:R},{2:R},{3:R},{4:R}", ScpiCommands.FieldPidParams,
                fieldControlParam.P, fieldControlParam.I, fieldControlParam.D, fieldControlParam.BandWidth));
            // Recorded only after Write returns, so if the write throws, the next call sends
            // again.
            currentFieldControlParam = fieldControlParam;
        }
    }

    /// <summary>Reads and sets the field range: a manual range number, or automatic ranging.</summary>
    public class FieldRangeCommandQuery : IFieldRangeCommandQuery
    {
        private readonly ICommunicator communicator;

        public FieldRangeCommandQuery(ICommunicator communicator) => this.communicator = communicator;

        /// <summary>
        /// Each read queries the controller; nothing is cached.
        /// </summary>
        public bool IsAutoRange => GetCurrentFieldRangeMode() == (int)FieldRangeMode.Auto;

        public int CurrentRange => GetCurrentFieldRange();

        public void SetFieldManualRange(int range) => communicator.Write($"{ScpiCommands.FieldRange} {range}");

        /// <summary>The range mode command takes whether ranging is manual.</summary>
        public void SetFieldAutoRange() => communicator.Write($"{ScpiCommands.FieldRangeMode} {false.ToScpi()}");

        /// <summary>
        /// The controller's answer must be an integer, or int.Parse throws FormatException; the
        /// same holds for the range mode query.
        /// </summary>
        public int GetCurrentFieldRange() => int.Parse(communicator.Query(ScpiCommands.FieldRange + ScpiCommands.QuestionMark), CultureInfo.InvariantCulture);

        /// <summary>The narrowest range that holds the field.</summary>
        public int GetExpectedRange(double fieldInGauss)
        {
            // This returns the highest index whose limit holds |field|, which is the narrowest
            // range only if the limits shrink as the index grows. For example, with limits {30000,
            // 3000, 300, 30}, 250 G gives 2. Index 0 is never compared; it is the fallback, so a
            // field above every other limit gets 0, and so does NaN.
            for (var range = FieldRangesInGauss.Length - 1; range > 0; range--)
            {
                if (System.Math.Abs(fieldInGauss) <= FieldRangesInGauss[range])
                {
                    return range;
                }
            }

            return 0;
        }

        public int GetCurrentFieldRangeMode() => int.Parse(communicator.Query(ScpiCommands.FieldRangeMode + ScpiCommands.QuestionMark), CultureInfo.InvariantCulture);
    }

    /// <summary>Turns the field off.</summary>
    public class DisableFieldCommand : IDisableFieldCommand
    {
        private readonly ICommunicator communicator;

        public DisableFieldCommand(ICommunicator communicator) => this.communicator = communicator;

        public void DisableField() => communicator.Write(ScpiCommands.DisableField);
    }

    /// <summary>Reads how the controller is driving the field.</summary>
    public class FieldModeQuery : IFieldModeQuery
    {
        private readonly ICommunicator communicator;

        public FieldModeQuery(ICommunicator communicator) => this.communicator = communicator;

        /// <summary>
        /// The cast is unchecked: a number that FieldMode does not define becomes an unnamed enum
        /// value, not an error.
        /// </summary>
        public FieldMode GetFieldMode() => (FieldMode)int.Parse(communicator.Query(ScpiCommands.FieldMode + ScpiCommands.QuestionMark), CultureInfo.InvariantCulture);
    }
}
