namespace PrisaDex
{
    /// <summary>
    /// Dual-supply counterpart of ILs625Driver, without persistent switch, quench detection,
    /// error-code query or display mode members.
    /// </summary>
    public interface ILs625DualDriver
        : MCSPlatformCommon.Drivers.IDriver
    {
        string Errors { get; }
        MCSPlatformCommon.Drivers.FieldControlState FieldControlState { get; }
        double MaxField { get; }
        PrisaDex.MLInfrastructure.Field FieldSetPoint { get; set; }
        PrisaDex.MLInfrastructure.Field Field { get; }
        PrisaDex.MLInfrastructure.Field MaximumFieldSetpoint { get; }
        bool FieldIsVariable { get; }
        double FieldConstantInTeslaPerAmp { get; set; }
        double Current { get; set; }
        double MaxFieldControlCurrentInAmps { get; }
        double FieldControlCurrentInAmps { get; }
        bool FieldControlCurrentInAmpsSupported { get; }
        double CurrentRampRate { get; set; }
        double LastCurrentSetting { get; }
        bool EnableRampSegments { set; }
        double ComplianceVoltage { get; set; }
        bool HasFieldControlError { get; }
        string FieldControlErrorMessage { get; }
        bool IsFieldRamping { get; }
        MCSPlatformCommon.Models.DeviceMetadataCollection OwnedDevices { get; }
        string InstrumentId { get; }

        void Disconnect();

        /// <summary>
        /// The only member here that switches between simulated and real hardware.
        /// </summary>
        void SetSimulationMode(bool simulated);

        /// <summary>
        /// The current here is the segment's upper boundary, where the single driver's parameter is
        /// simply named current.
        /// </summary>
        void SetRampSegment(int segment, double upperBoundaryCurrent, double currentRampRate);

        void SetOutputLimits(double current, double voltage, double currentRampRate);

        void SetMaxCurrentRampRate(double currentRampRate);

        double[] GetOutputLimits();

        bool QueryCurrentRampDone();

        void ConfigureOutput(bool onOff);

        void ClearError();

        void StartGoToField(PrisaDex.MLInfrastructure.Field setPoint);

        void StartGoToField(PrisaDex.MLInfrastructure.Field setPoint, double fieldRampRate);

        void GoToField(PrisaDex.MLInfrastructure.Field setPoint);

        void GoToField(PrisaDex.MLInfrastructure.Field setPoint, double fieldRampRate);

        void AddToMonitorPane(MCSPlatformCommon.Drivers.IMonitorPaneTemplate template);

        string Read();

        void Write(string command);

        string Query(string query);

        string Query(string query, int timeoutInMilliseconds);

        T Query<T>(string fmt, params object[] args);
    }
}
