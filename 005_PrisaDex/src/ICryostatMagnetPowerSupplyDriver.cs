using MCSPlatformCommon.Drivers;

namespace PrisaDex
{
    /// <summary>
    /// Prism.Unity can't resolve a explicit dependency between LS625DualDriver and ICryostatMagnetPowerSupplyDriver
    /// so the interface is created to allow LS625DualDriver to instantiate and custom registration can register the
    /// interface to implementation relationship.
    /// </summary>
    public interface ICryostatMagnetPowerSupplyDriver : IDriver
    {
        MLInfrastructure.Field FieldSetPoint { get; set; }

        /// <summary>
        /// Start variants presumably begin a ramp without waiting; the rate overloads take an
        /// explicit ramp rate.
        /// </summary>
        void StartGoToField(MLInfrastructure.Field setPoint);

        void GoToField(MLInfrastructure.Field setPoint);

        double CurrentRampRate { get; set; }

        void StartGoToField(MLInfrastructure.Field setPoint, double rampRate);

        void GoToField(MLInfrastructure.Field setPoint, double rampRate);

        MLInfrastructure.Field Field { get; }

        MLInfrastructure.Field MaximumFieldSetpoint { get; }

        double MaxFieldControlCurrentInAmps { get; }

        double FieldControlCurrentInAmps { get; }

        void SetMaxCurrentRampRate(double fieldRampRate);

        string Errors { get; }

        /// <summary>
        /// Together with IsFieldRamping, lets callers poll ramp progress after a start call.
        /// </summary>
        FieldControlState FieldControlState { get; }

        bool IsFieldRamping { get; }
    }
}
