namespace PrisaDex
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using MathNet.Numerics.LinearAlgebra;
    using Field = MLInfrastructure.Field;
    using Temperature = MLInfrastructure.Temperature;
    using Ivi.Visa;
    using Linearization;
    using MCSPlatformCommon.Drivers;
    using MCSPlatformCommon.DataFeed;
    using MCSPlatformCommon.Models;
    using Enums = MLInfrastructure.Enums;

    /// <summary>
    /// This combines field control, the driver contract and property change notification with raw
    /// instrument I/O through Query, Read and Write.
    /// </summary>
    [SuppressMessage("ReSharper", "LocalizableElement", Justification = "This is a driver, UI prompts shouldn't appear here")]
    public partial interface IF71TeslameterDriver : IFieldController, IDriver, INotifyPropertyChanged
    {
        IMonitorPaneTemplate MonitorPaneTemplate { get; }
        F71TeslameterSimulator Simulator { get; }

        int GetDigitalData();

        void ClearBuffer();
        string FetchBuffer();
        string GetBufferFormat();

        void ClearErrors();

        string GetAllErrors();

        /// <summary>
        /// This returns before the field settles. GoToField takes the same arguments. The settle
        /// band is always in gauss and both times are in seconds, whatever FieldUnits is set to.
        /// </summary>
        void StartGoToField(Field setPoint, double fieldSettleBandInGauss, double minimumAssertionTimeInSeconds, double settleTimeoutTimeInSeconds);

        /// <summary>
        /// This takes the same arguments as StartGoToField, but the name implies the caller waits
        /// here rather than only starting the move.
        /// </summary>
        void GoToField(Field setPoint, double fieldSettleBandInGauss, double minimumAssertionTimeInSeconds, double settleTimeoutTimeInSeconds);

        /// <summary>
        /// This is set-only, so callers cannot read back the callback they installed.
        /// </summary>
        Func<string> CustomFieldErrorMessageCallback { set; }

        MCSPlatformCommon.Drivers.ScpiUtilities.StandardEventStatusRegister StandardEventStatus { get; }

        MCSPlatformCommon.Drivers.ScpiUtilities.StatusRegister Status { get; }

        F71TeslameterDriver.OperationStatusRegister OperationStatusEvent { get; }

        bool LinearizationEnabled { get; set; }

        void ClearLinearizationCurve();

        /// <summary>
        /// SetLinearizationCurveName and AddLinearizationCurvePoint build the curve that this
        /// saves. ClearLinearizationCurve empties it.
        /// </summary>
        void SaveLinearizationCurve();

        void SetLinearizationCurveName(string curveName);

        /// <summary>
        /// Field is given in oersted and voltage in volts, independent of FieldUnits. The curvature
        /// argument carries no unit.
        /// </summary>
        void AddLinearizationCurvePoint(double fieldInOersted, double voltageInVolts, double curvature);

        DataChannel FieldMagnitudeDataChannel { get; }

        DataChannel FieldXDataChannel { get; }

        DataChannel FieldYDataChannel { get; }

        DataChannel FieldZDataChannel { get; }

        DataChannel FieldControlStateDataChannel { get; }

        DataChannel FieldSetpointDataChannel { get; }

        DataChannel TemperatureDataChannel { get; }

        DataChannel FrequencyDataChannel { get; }

        DataChannel ManualRangeDataChannel { get; }

        void Disconnect();

        string Query(string query);

        /// <summary>
        /// The override is in milliseconds and applies to this one query only.
        /// </summary>
        string Query(string query, int timeoutOverrideInMilliseconds);

        string Read();

        void Write(string command);
    }

    /// <summary>
    /// Each DescriptionAttribute holds the string value of its member, so editing the text changes
    /// the value that member maps to, not only what is displayed.
    /// </summary>
    [MLInfrastructure.Scriptable]
    [SuppressMessage("ReSharper", "LocalizableElement", Justification = "AppPlatform Team's decision to use DescriptionAttribute as the storage for string enum values happened before XLF/RESX was enforced, and now AppPlatform doesn't want to close that kind of hole.")]
    [SuppressMessage("ReSharper", "InconsistentNaming", Justification = "AppPlatform Team's decision to use DescriptionAttribute as the storage for string enum values happened before XLF/RESX was enforced, and now AppPlatform doesn't want to close that kind of hole.")]
    public enum TemperatureCompensationSource
    {
        /// <summary>
        /// Temperature compensation disabled
        /// </summary>
        [Description("Disabled")]
        Disabled,

        /// <summary>
        /// Uses the temperature probe built in to the Teslameter
        /// </summary>
        [Description("Probe")]
        Probe,
        
        /// <summary>
        /// Uses the value in the Manual Compensation Temperature attribute
        /// </summary>
        [Description("Manual Value")]
        ManualValue
    }
    
    /// <summary>
    /// This enum relies on its Description strings in the same way as TemperatureCompensationSource
    /// does.
    /// </summary>
    [MLInfrastructure.Scriptable]
    public enum MeasurementMode
    {
        /// <summary>
        /// Measures DC fields with DC linearization and two range settings (High Resolution or High Field).
        /// </summary>
        [Description("DC")]
        Dc,

        /// <summary>
        /// Generates LF fields and then registers the periodic maximum amplitude of the AC fields.
        /// </summary>
        [Description("AC")]
        Ac,

        /// <summary>
        /// Measures frequencies up to 50 kHz with one software-selectable range.
        /// </summary>
        [Description("High frequency")]
        HighFrequency
    }

    /// <summary>
    /// Member values are assigned explicitly, so reordering or inserting members does not renumber
    /// them. Keep the existing numbers when adding a member.
    /// </summary>
    [MLInfrastructure.Scriptable]
    public enum ProbeAxis
    {
        X = 0,

        Y = 1,

        Z = 2,

        /// <summary>
        /// All, Default and Magnitude are not physical axes. X, Y and Z alone use 0 to 2.
        /// </summary>
        All = 3,
        
        Default = 4,
        
        Magnitude = 5
    }

    [MLInfrastructure.Scriptable]
    [SuppressMessage("ReSharper", "LocalizableElement", Justification = "AppPlatform Team's decision to use DescriptionAttribute as the storage for string enum values happened before XLF/RESX was enforced, and now AppPlatform doesn't want to close that kind of hole.")]
    [SuppressMessage("ReSharper", "InconsistentNaming", Justification = "AppPlatform Team's decision to use DescriptionAttribute as the storage for string enum values happened before XLF/RESX was enforced, and now AppPlatform doesn't want to close that kind of hole.")]
    public enum QualifierThresholdMode
    { 
        /// <summary>
        /// Field is greater than the upper
        /// </summary>
        [Description("Over")]
        Over,

        /// <summary>
        /// field is less than the upper
        /// </summary>
        [Description("Under")]
        Under,

        /// <summary>
        /// Field is between the upper and lower
        /// </summary>
        [Description("Between")]
        Between,

        /// <summary>
        /// Field is outside of the upper and lower
        /// </summary>
        [Description("Outside")]
        Outside,

        /// <summary>
        /// Magnitude of the field is between the upper and lower.  Parity of the field is ignored.
        /// </summary>
        [Description("Absolute between")]
        AbsoluteBetween,

        /// <summary>
        /// Magnitude of the field is outside the upper and lower.  Parity of the field is ignored.
        /// </summary>
        [Description("Absolute outside")]
        AbsoluteOutside
    }
}
