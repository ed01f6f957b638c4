namespace PrisaDex
{
    /// <summary>
    /// Contract for a single supply driving one magnet. Members cover both field and current, so
    /// callers can work in tesla or amps through the same instance.
    /// </summary>
    public interface ILs625Driver
        : MCSPlatformCommon.Drivers.IDriver
    {
        bool IsFieldRamping { get; }
        string Errors { get; }
        MCSPlatformCommon.DataFeed.DataChannel PersistentSwitchDataChannel { get; }
        MCSPlatformCommon.Drivers.FieldControlState FieldControlState { get; }
        double MaxField { get; }
        /// <summary>
        /// Field setpoint, distinct from the measured Field below; reading one tells nothing about
        /// the other while a ramp is running.
        /// </summary>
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
        bool PersistentSwitchEnabled { get; }
        /// <summary>
        /// Write-only: the contract gives no way to read back whether ramp segments are on.
        /// </summary>
        bool EnableRampSegments { set; }
        PersistentSwitchState PersistentSwitchState { get; set; }
        double ComplianceVoltage { get; set; }
        bool HasFieldControlError { get; }
        string FieldControlErrorMessage { get; }
        MCSPlatformCommon.Models.DeviceMetadataCollection OwnedDevices { get; }
        string InstrumentId { get; }

        void Disconnect();

        void SetRampPollTimerInterval(int intervalInMilliseconds);

        /// <summary>
        /// Segment index, current and ramp rate are passed as given; the valid segment range is not
        /// fixed by this contract.
        /// </summary>
        void SetRampSegment(int segment, double current, double currentRampRate);

        void SetOutputLimits(double current, double voltage, double currentRampRate);

        double[] GetOutputLimits();

        void ConfigurePersistentSwitch(bool enabled, double current, double delay, double currentRampRate, double quenchDetectRate);

        void SetMaxCurrentRampRate(double currentRampRate);

        bool QueryCurrentRampDone();

        bool QueryPersistentSwitchStable();

        void ConfigureOutput(bool onOff);

        void SetDisplayMode(int mode);

        void SetQuenchDetection(bool enabled, double currentStepLimit);

        void ClearError();

        int[] QueryErrorCodes();

        /// <summary>
        /// Returns without waiting for the ramp, whereas GoToField blocks; IsFieldRamping or
        /// QueryCurrentRampDone report progress.
        /// </summary>
        void StartGoToField(PrisaDex.MLInfrastructure.Field field);

        void StartGoToField(PrisaDex.MLInfrastructure.Field field, double fieldRampRate);

        void GoToField(PrisaDex.MLInfrastructure.Field field);

        void GoToField(PrisaDex.MLInfrastructure.Field field, double fieldRampRate);

        void AddToMonitorPane(MCSPlatformCommon.Drivers.IMonitorPaneTemplate template);

        void Write(string command);

        string Read();

        string Query(string query);

        string Query(string query, int timeoutInMilliseconds);

        /// <summary>
        /// Formats the query from fmt and args, then converts the reply to T.
        /// </summary>
        T Query<T>(string fmt, params object[] args);
    }
}
