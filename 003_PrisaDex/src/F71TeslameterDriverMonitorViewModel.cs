namespace PrisaDex
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;

    using global::MCSPlatformCommon.Drivers;

    using PrisaDex.MLInfrastructure;
    using PrisaDex.MLInfrastructure.Enums;

    using Prism.Commands;
    using Prism.Mvvm;

    /// <summary>
    /// Monitor pane for the F71 Teslameter driver.
    /// </summary>
    public class F71TeslameterDriverMonitorViewModel : BindableBase
    {
        /// <summary>
        /// The model (driver).
        /// </summary>
        private readonly F71TeslameterDriver model;

        private readonly IMonitorPaneTemplate monitorPaneTemplate;
        private readonly MCSPlatformCommon.Interfaces.IUserPreferences userPreferences;

        private string customErrorMessage;

        private bool fieldControlEnabled;
        private bool fieldControlSetFromUi;
        private Field setpoint;
        private Field setpointParameterUserEntry;
        private bool eventsMappedFor3AxisProbe;
        private string fieldX;
        private string fieldY;
        private string fieldZ;

        public F71TeslameterDriverMonitorViewModel(
             F71TeslameterDriver driver,
             IMonitorPaneTemplate monitorPaneTemplate,
             MCSPlatformCommon.Interfaces.IUserPreferences userPreferences)
        {
            this.model = driver;
            this.monitorPaneTemplate = monitorPaneTemplate;
            this.userPreferences = userPreferences;

            // The driver pulls its detailed error text from this pane. The text is set by
            // GetQuestionableConditionError and cleared by GetFieldText.
            this.model.CustomFieldErrorMessageCallback = this.CustomFieldErrorMessageCallback;
            this.customErrorMessage = null;

            this.setpoint = new Field(0, this.userPreferences.PreferredFieldUnits);
            this.setpointParameterUserEntry = new Field(0, this.userPreferences.PreferredFieldUnits);

            this.ApplySetpointCommand = new DelegateCommand(this.ApplySetpoint, this.CanApplySetpoint);
            this.SetNegativeMaxCommand = new DelegateCommand(this.SetToNegativeMax, this.CanSetMax);
            this.SetMaxCommand = new DelegateCommand(this.SetToMax, this.CanSetMax);

            this.AddDataChannelEventHandlers();

            // Weak handlers mean the driver and preferences objects do not keep this view model
            // alive after the pane is discarded.
            Utilities.AddWeakPropertyChangedHandler(this.userPreferences, this.UserPreferences_PropertyChanged);
            Utilities.AddWeakPropertyChangedHandler(this.model, this.Model_PropertyChanged);
            global::System.Windows.WeakEventManager<global::PrisaDex.F71TeslameterDriver, global::System.EventArgs>.AddHandler(this.model, nameof(this.model.ConnectionComplete), this.Model_ConnectionComplete);
        }

        public int UserPreferredFieldDigits => this.userPreferences.PreferredFieldDigits;

        public Field MaxFieldSetpoint => this.model.MaximumFieldSetpoint?.ConvertTo(this.userPreferences.PreferredFieldUnits);

        public bool FieldControlEnabled
        {
            // The checkbox always reads false while disconnected, whatever the last known state
            // was. Reconnecting re-raises this property so bindings pick up the stored value
            // again.
            get => this.connected && this.fieldControlEnabled;
            set
            {
                try
                {
                    // This flag stays set until the finally block. Any FieldControlEnabled change
                    // the driver raises while the write is in progress is then ignored by
                    // UpdateFieldControlEnabled, so the UI's own write is not echoed back and
                    // overwritten mid-call.
                    this.fieldControlSetFromUi = true;
                    this.fieldControlEnabled = value;
                    this.model.FieldControlEnabled = value;
                    this.RaisePropertyChanged(nameof(this.FieldControlEnabled));
                }
                catch (MCSPlatformCommon.Communicators.InstrumentCommunicationException e)
                {
                    this.monitorPaneTemplate.ReportCommunicationsError(e);
                }
                catch (Exception e)
                {
                    // Any failure other than a communication error is treated as serious enough to
                    // disconnect the instrument.
                    this.monitorPaneTemplate.ReportMonitorPaneOperationExceptionAndDisconnect(e, $"F71 monitor pane error updating field control enabled");
                }
                finally
                {
                    // The flag is cleared on every path, including failures. Otherwise later
                    // driver-side changes would be ignored for good.
                    this.fieldControlSetFromUi = false;
                }
            }
        }

        public bool HasThreeAxisProbe { get; set; }

        public bool HasFieldControl
        {
            get
            {
                // Field control is offered only for single-axis probes. A simulated instrument is
                // the exception and allows it with any probe type.
                return this.model.HasFieldControl && (!this.HasThreeAxisProbe || this.model.IsSimulated);
            }
        }

        public Field Setpoint
        {
            get
            {
                return this.setpoint;
            }

            set
            {
                // Two fields can compare equal while having different units. The extra units check
                // makes a unit-only change still replace the stored field and refresh the
                // formatted text.
                if (!this.setpoint.Equals(value) || this.setpoint.Units != value.Units)
                {
                    this.setpoint = value;
                    this.RaisePropertyChanged(nameof(this.Setpoint));
                    this.RaisePropertyChanged(nameof(this.FormattedSetPoint));
                }
            }
        }

        public Field SetpointParameterUserEntry
        {
            get
            {
                return this.setpointParameterUserEntry;
            }

            set
            {
                if (!this.setpointParameterUserEntry.Equals(value) || this.setpointParameterUserEntry.Units != value.Units)
                {
                    this.setpointParameterUserEntry = value;
                    this.RaisePropertyChanged(nameof(this.SetpointParameterUserEntry));
                }

                // Can-execute is re-evaluated even when the value did not change, so the Apply
                // button state is refreshed on every entry.
                this.ApplySetpointCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Gets a property providing the text used to display measured X magnitude.
        /// </summary>
        public string FieldX
        {
            get => this.fieldX;
            private set => this.SetProperty(ref this.fieldX, value);
        }

        /// <summary>
        /// Gets a property providing the text used to display measured Y magnitude.
        /// </summary>
        public string FieldY
        {
            get => this.fieldY;
            private set => this.SetProperty(ref this.fieldY, value);
        }

        /// <summary>
        /// Gets a property providing the text used to display measured Z magnitude.
        /// </summary>
        public string FieldZ
        {
            get => this.fieldZ;
            private set => this.SetProperty(ref this.fieldZ, value);
        }

        public string FormattedSetPoint
        {
            get
            {
                if (!this.connected)
                {
                    return "--";
                }

                if (!this.Setpoint.Value.HasValue)
                {
                    return string.Empty;
                }

                // The setpoint is shown in engineering notation with a unit prefix, using the
                // preferred digit count, followed by the unit description.
                return (this.Setpoint.Value.Value.ToEngineeringNotationWithUnitPrefix(this.UserPreferredFieldDigits, EngineeringNotationWithUnitPrefix.OptionFlags.ShortFormat))?.ToString() + this.Setpoint.Units.GetDescription();
            }
        }

        public DelegateCommand ApplySetpointCommand { get; }

        public DelegateCommand SetMaxCommand { get; }

        public DelegateCommand SetNegativeMaxCommand { get; }

        /// <summary>
        /// Both "max" buttons depend only on a configured limit with a value. The sign and range of
        /// the current entry do not affect them.
        /// </summary>
        private bool CanSetMax()
        {
            // Note this is checking only MaxFieldSetpoint, and not the other conditions on the setpoint value.
            return this.MaxFieldSetpoint != null && this.MaxFieldSetpoint.Value != null;
        }

        private void SetToMax()
        {
            this.SetpointParameterUserEntry = this.MaxFieldSetpoint;
        }

        private void SetToNegativeMax()
        {
            // MaxFieldSetpoint is already converted to the preferred units, so negating its value
            // and tagging it with those units keeps the two consistent.
            this.SetpointParameterUserEntry = new Field(-this.MaxFieldSetpoint.Value, this.userPreferences.PreferredFieldUnits);
        }

        private bool CanApplySetpoint()
        {
            // Applying needs both a live connection and an attached probe. UpdateProbeFault and
            // the connection handlers re-query this.
            return this.connected && this.model.HasProbe;
        }

        private void ApplySetpoint()
        {
            // Set the control mode back to 'Remote' if the user has toggled between Fixed / Remote modes.
            this.RaisePropertyChanged(nameof(this.FieldControlEnabled));

            // Ignore setpoint if input is null field
            if (!this.SetpointParameterUserEntry.Value.HasValue)
            {
                // An empty entry is silently ignored. No error is shown and nothing is sent.
                return;
            }

            if (double.IsNaN(this.SetpointParameterUserEntry.Value.Value))
            {
                var title = "Error in F71 Teslameter Driver.";
                string message = "Invalid setpoint value. Setpoint must be a real number.";
                this.monitorPaneTemplate.ShowErrorDialog(title, message, MessageBoxImage.Exclamation, string.Empty, null);
                return;
            }

            // Display warning If setpoint to be applied is outside the bounds of setpoint limits
            if (this.MaxFieldSetpoint != null && this.MaxFieldSetpoint.Value != null && (this.SetpointParameterUserEntry.ConvertTo(this.MaxFieldSetpoint.Units).Value > this.MaxFieldSetpoint.Value || this.SetpointParameterUserEntry.ConvertTo(this.MaxFieldSetpoint.Units).Value < -this.MaxFieldSetpoint.Value))
            {
                var defaultSetpointValue = this.SetpointParameterUserEntry.Value > 0 ?
                    this.MaxFieldSetpoint.Value :
                    -this.MaxFieldSetpoint.Value;
                // The clamped value takes the limit's units, not the entry's, so the value and its
                // units stay matched.
                var defaultSetpoint = new Field(defaultSetpointValue, this.MaxFieldSetpoint.Units);

                string message = $"Setpoint value {this.SetpointParameterUserEntry} is outside the bounds of " +
                    $"[-{this.MaxFieldSetpoint}, {this.MaxFieldSetpoint}] set by the current field platform configuration. " +
                    $"Would you like to ramp to {defaultSetpoint}?";

                var result = this.monitorPaneTemplate.ShowMessageBox(message, MessageBoxButton.YesNo, MessageBoxImage.Hand, MessageBoxResult.No);

                if (result == MessageBoxResult.No)
                {
                    // Declining cancels the whole apply. The out-of-range entry is left in the box
                    // and nothing is sent.
                    return;
                }
                else
                {
                    this.SetpointParameterUserEntry = defaultSetpoint;
                    this.ApplySetpointCommand.RaiseCanExecuteChanged();
                }
            }

            try
            {
                // Setpoint is updated before the driver call. If the call throws, the displayed
                // setpoint already shows the new value.
                this.Setpoint = this.SetpointParameterUserEntry;
                // The driver receives the setpoint in its own last-used field units, not the
                // user's preferred units.
                this.model.StartGoToField(this.Setpoint.ConvertTo(this.model.LastFieldUnits));
            }
            catch (ArgumentOutOfRangeException aoore)
            {
                var title = "Error in F71 Teslameter Driver.";
                this.monitorPaneTemplate.ShowErrorDialog(title, aoore.Message, MessageBoxImage.Exclamation, string.Empty, null);
            }
            catch (InvalidOperationException ioe)
            {
                this.monitorPaneTemplate.LogError(ioe.Message, Category.InfoStatus);

                var title = "Error in F71 Teslameter Driver.";
                this.monitorPaneTemplate.ShowErrorDialog(title, ioe.Message, MessageBoxImage.Exclamation, string.Empty, null);
            }
            catch (MCSPlatformCommon.Communicators.InstrumentCommunicationException e)
            {
                this.monitorPaneTemplate.ReportCommunicationsError(e);
            }
            catch (Exception e)
            {
                this.monitorPaneTemplate.ReportMonitorPaneOperationExceptionAndDisconnect(e, $"F71 monitor pane error updating setpoint");
            }
        }

        /// <summary>
        /// This must list the same flags that GetQuestionableConditionError handles. A flag checked
        /// here but not mapped there would display "Unknown".
        /// </summary>
        private bool HasQuestionableConditionError(F71TeslameterDriver.QuestionableConditionRegister questionableCondition)
        {
            return questionableCondition.HasFlag(F71TeslameterDriver.QuestionableConditionRegister.SensorErrorX)
                ||
            questionableCondition.HasFlag(F71TeslameterDriver.QuestionableConditionRegister.SensorErrorY)
                ||
            questionableCondition.HasFlag(F71TeslameterDriver.QuestionableConditionRegister.SensorErrorZ)
                ||
            questionableCondition.HasFlag(F71TeslameterDriver.QuestionableConditionRegister.ProbeMemoryError)
                ||
            questionableCondition.HasFlag(F71TeslameterDriver.QuestionableConditionRegister.TemperatureCompensationError)
                ||
            questionableCondition.HasFlag(F71TeslameterDriver.QuestionableConditionRegister.InvalidProbe)
                ||
            questionableCondition.HasFlag(F71TeslameterDriver.QuestionableConditionRegister.FieldControlSlewRateLimit)
                ||
            questionableCondition.HasFlag(F71TeslameterDriver.QuestionableConditionRegister.FieldControlOverload)
                ||
            questionableCondition.HasFlag(F71TeslameterDriver.QuestionableConditionRegister.CalibrationError)
                ||
            questionableCondition.HasFlag(F71TeslameterDriver.QuestionableConditionRegister.HeartbeatError);
        }

        /// <summary>
        /// The checks run in priority order, and only the first set flag is reported. For example,
        /// X and Z sensor errors together show "XSensorErr". The matching long message is stored
        /// for the driver to fetch through CustomFieldErrorMessageCallback.
        /// </summary>
        private string GetQuestionableConditionError(F71TeslameterDriver.QuestionableConditionRegister questionableCondition)
        {
            if (questionableCondition.HasFlag(F71TeslameterDriver.QuestionableConditionRegister.SensorErrorX))
            {
                this.customErrorMessage = "No connection with X sensor";
                return "XSensorErr";
            }

            if (questionableCondition.HasFlag(F71TeslameterDriver.QuestionableConditionRegister.SensorErrorY))
            {
                this.customErrorMessage = "No connection with Y sensor";
                return "YSensorErr";
            }

            if (questionableCondition.HasFlag(F71TeslameterDriver.QuestionableConditionRegister.SensorErrorZ))
            {
                this.customErrorMessage = "No connection with Z sensor";
                return "ZSensorErr";
            }

            if (questionableCondition.HasFlag(F71TeslameterDriver.QuestionableConditionRegister.ProbeMemoryError))
            {
                this.customErrorMessage = "Unable to read memory of connected probe";
                return "ProbeMemErr";
            }

            if (questionableCondition.HasFlag(F71TeslameterDriver.QuestionableConditionRegister.TemperatureCompensationError))
            {
                this.customErrorMessage = "Instrument cannot read temperature sensor";
                return "TemptrSensrErr";
            }

            if (questionableCondition.HasFlag(F71TeslameterDriver.QuestionableConditionRegister.InvalidProbe))
            {
                this.customErrorMessage = "Connected probe is not compatible with the instrument";
                return "InvalidProbe";
            }

            if (questionableCondition.HasFlag(F71TeslameterDriver.QuestionableConditionRegister.FieldControlSlewRateLimit))
            {
                this.customErrorMessage = "Rate of change of field control output voltage is being limited by the slew rate parameter";
                return "SlewRateLimit";
            }

            if (questionableCondition.HasFlag(F71TeslameterDriver.QuestionableConditionRegister.FieldControlOverload))
            {
                this.customErrorMessage = "Field control option card reached its limit of voltage range";
                return "FieldCtrlOvrld";
            }

            if (questionableCondition.HasFlag(F71TeslameterDriver.QuestionableConditionRegister.CalibrationError))
            {
                this.customErrorMessage = "Error calibrating instrument";
                return "CalibrationErr";
            }

            if (questionableCondition.HasFlag(F71TeslameterDriver.QuestionableConditionRegister.HeartbeatError))
            {
                this.customErrorMessage = "Communication error between embedded and main microprocessor";
                return "HeartbeatErr";
            }

            return "Unknown";
        }

        /// <summary>
        /// The driver calls this to get the detailed text for the last short error code. It returns
        /// null when the last formatted reading had no questionable-condition error.
        /// </summary>
        private string CustomFieldErrorMessageCallback()
        {
            return this.customErrorMessage;
        }

        private void AddDataChannelEventHandlers()
        {
            // With no driver, no data channels are subscribed and the pane never receives
            // readings.
            if (this.model == null)
            {
                return;
            }

            Utilities.AddWeakPropertyChangedHandler(this.model.FieldMagnitudeDataChannel, this.FieldMagnitudeDataChannel_PropertyChanged);
            Utilities.AddWeakPropertyChangedHandler(this.model.FieldControlStateDataChannel, this.FieldControlStateDataChannel_PropertyChanged);
            Utilities.AddWeakPropertyChangedHandler(this.model.FieldSetpointDataChannel, this.FieldSetpointDataChannel_PropertyChanged);
        }

        private string GetFieldText(Field field)
        {
            if (!this.connected)
            {
                return "--";
            }
            // The detail message is cleared at the start of each formatting pass after the
            // connection check. A message from an earlier reading therefore does not outlive its
            // condition.
            this.customErrorMessage = null;

            if (field.Value == null)
            {
                return "--";
            }
            else if (double.IsNaN(field.Value.Value))
            {
                // Sensor Overload
                var operationStatus = this.model.OperationStatus;
                if (operationStatus.HasFlag(F71TeslameterDriver.OperationStatusRegister.NoProbe))
                {
                    return "No probe";
                }
                else if (operationStatus.HasFlag(F71TeslameterDriver.OperationStatusRegister.Overload))
                {
                    return "Overload";
                }
                else if (operationStatus.HasFlag(F71TeslameterDriver.OperationStatusRegister.Ranging))
                {
                    return "Ranging";
                }

                if (!this.model.IsSimulated)
                {
                    var questionableCondition = this.model.QuestionableCondition;
                    if (this.HasQuestionableConditionError(questionableCondition))
                    {
                        return this.GetQuestionableConditionError(questionableCondition);
                    }
                }

                return "Unknown";
            }
            else
            {
                var operationStatus = this.model.OperationStatus;
                if (operationStatus.HasFlag(F71TeslameterDriver.OperationStatusRegister.NoProbe))
                {
                    return "No probe";
                }

                // Even a valid number is replaced by an error code when a questionable condition
                // is present. Simulated instruments skip this register.
                if (!this.model.IsSimulated)
                {
                    var questionableCondition = this.model.QuestionableCondition;
                    if (this.HasQuestionableConditionError(questionableCondition))
                    {
                        return this.GetQuestionableConditionError(questionableCondition);
                    }
                }

                // Readings are displayed in the user's preferred units, regardless of the units
                // the channel reports.
                var engineeredField = field.ConvertTo(this.userPreferences.PreferredFieldUnits);
                if (!engineeredField.Value.HasValue)
                {
                    // A conversion that yields no value shows an empty string rather than "--".
                    return string.Empty;
                }

                return (engineeredField.Value.Value.ToEngineeringNotationWithUnitPrefix(this.UserPreferredFieldDigits, EngineeringNotationWithUnitPrefix.OptionFlags.ShortFormat))?.ToString() + engineeredField.Units.GetDescription();
            }
        }

        private void UpdateFieldControlState(FieldControlState state)
        {
            try
            {
                switch (state)
                {
                    case FieldControlState.Ramping:
                    case FieldControlState.OK:
                    case FieldControlState.Off:
                    case FieldControlState.Settling:
                        // Every non-fault state clears any previous fault, including a "No probe
                        // attached" fault set by UpdateProbeFault.
                        this.monitorPaneTemplate.Status = state.GetDescription();
                        this.monitorPaneTemplate.ClearFault();
                        break;
                    case FieldControlState.Fault:
                        this.monitorPaneTemplate.Status = FieldControlState.Fault.GetDescription();
                        this.monitorPaneTemplate.SetFault(this.model.FieldControlErrorMessage);
                        break;
                    default:
                        // An unrecognized state throws here, and the catch below reports it
                        // without disconnecting.
                        throw new NotImplementedException($"The FieldControlState enumeration value, " + $"{this.model.FieldControlState}, is not implemented.");
                }
            }
            catch (Exception e)
            {
                this.monitorPaneTemplate.ReportMonitorPaneOperationException(e, $"F71 monitor pane error updating control state");
            }
        }

        private void Model_PropertyChanged(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
        {
            void SetDisconnectedAppearance()
            {
                this.connected = false;
                this.ApplySetpointCommand.RaiseCanExecuteChanged();
                this.RaisePropertyChanged(nameof(this.FormattedSetPoint));
                this.monitorPaneTemplate.ClearFault();
                this.monitorPaneTemplate.Status = "Not Connected";
                this.monitorPaneTemplate.Value = "--";
                this.FieldX = "--";
                this.FieldY = "--";
                this.FieldZ = "--";
            }

            void UpdateFieldControlEnabled()
            {
                // The UI setter has just written this value, so the driver's echo is skipped.
                if (this.fieldControlSetFromUi)
                {
                    return;
                }

                try
                {
                    var newValue = this.model.FieldControlEnabled;
                    if (newValue != this.fieldControlEnabled)
                    {
                        this.fieldControlEnabled = newValue;
                        this.RaisePropertyChanged(nameof(this.FieldControlEnabled));
                    }
                }
                catch (MCSPlatformCommon.Communicators.InstrumentCommunicationException e)
                {
                    this.monitorPaneTemplate.ReportCommunicationsError(e);
                }
                catch (Exception e)
                {
                    this.monitorPaneTemplate.ReportMonitorPaneOperationException(e, $"F71 monitor pane error updating field control enabled");
                }
            }

            try
            {
                switch (e.PropertyName)
                {
                    // Only disconnection is handled here. The connected state is set by
                    // Model_ConnectionComplete, not by this property change.
                    case nameof(this.model.Connected):
                        if (!this.model.Connected)
                        {
                            // The three axis texts are written directly because GetFieldText does
                            // not run again until new readings arrive.
                            SetDisconnectedAppearance();
                        }

                        break;
                    case nameof(this.model.FieldControlEnabled):
                        UpdateFieldControlEnabled();
                        break;
                    case nameof(this.model.MaximumFieldSetpoint):
                        // The limit is re-read and converted on each access. Raising the property
                        // plus both can-execute checks keeps the max buttons in step with the new
                        // limit.
                        this.RaisePropertyChanged(nameof(this.MaxFieldSetpoint));
                        this.SetMaxCommand.RaiseCanExecuteChanged();
                        this.SetNegativeMaxCommand.RaiseCanExecuteChanged();
                        break;
                    case nameof(this.model.HasProbe):
                        this.UpdateProbeFault();
                        break;
                }
            }
            catch (Exception ex)
            {
                this.monitorPaneTemplate.ReportMonitorPaneOperationException(ex, $"F71 measure monitor pane error when processing model property changed");
            }
        }

        /// <summary>
        /// This is the pane's own connection flag. It gates the displayed texts,
        /// FieldControlEnabled and CanApplySetpoint, and it only becomes true in
        /// Model_ConnectionComplete.
        /// </summary>
        private bool connected;
        private void Model_ConnectionComplete(object sender, global::System.EventArgs e)
        {
            this.connected = true;

            if (this.model.HasFieldControl)
            {
                // The re-read of FieldControlEnabled is delayed 10 ms and raised from a
                // thread-pool thread rather than inline in the connection event.
                Task.Run(async () =>
                {
                    await Task.Delay(10);
                    this.RaisePropertyChanged(nameof(this.FieldControlEnabled));
                });
            }

            // HasFieldControl depends on the probe type, which UpdateProbeFault refreshes on the
            // next line.
            this.RaisePropertyChanged(nameof(this.HasFieldControl));
            this.RaisePropertyChanged(nameof(this.FormattedSetPoint));
            this.UpdateProbeFault();
            this.ApplySetpointCommand.RaiseCanExecuteChanged();
        }

        private void UpdateProbeFault()
        {
            void UpdateProbeType()
            {
                try
                {
                    int numberOfAxes = this.model.ProbeAxes;
                    this.HasThreeAxisProbe = numberOfAxes == 3;
                    this.RaisePropertyChanged(nameof(this.HasThreeAxisProbe));
                    // UpdateProbeFault runs again on each connection and each probe change.
                    // Removing the existing handlers first keeps each axis channel from receiving
                    // duplicate subscriptions.
                    if (this.eventsMappedFor3AxisProbe)
                    {
                        Utilities.RemoveWeakPropertyChangedHandler(this.model.FieldXDataChannel, this.FieldXDataChannel_PropertyChanged);
                        Utilities.RemoveWeakPropertyChangedHandler(this.model.FieldYDataChannel, this.FieldYDataChannel_PropertyChanged);
                        Utilities.RemoveWeakPropertyChangedHandler(this.model.FieldZDataChannel, this.FieldZDataChannel_PropertyChanged);
                    }

                    // The axis handlers are attached for any probe, not only three-axis probes.
                    Utilities.AddWeakPropertyChangedHandler(this.model.FieldXDataChannel, this.FieldXDataChannel_PropertyChanged);
                    Utilities.AddWeakPropertyChangedHandler(this.model.FieldYDataChannel, this.FieldYDataChannel_PropertyChanged);
                    Utilities.AddWeakPropertyChangedHandler(this.model.FieldZDataChannel, this.FieldZDataChannel_PropertyChanged);

                    this.eventsMappedFor3AxisProbe = true;
                }
                catch (MCSPlatformCommon.Communicators.InstrumentCommunicationException e)
                {
                    this.monitorPaneTemplate.ReportCommunicationsError(e);
                }
                catch (Exception e)
                {
                    this.monitorPaneTemplate.ReportMonitorPaneOperationException(e, $"F71 monitor pane error updating probe type");
                }
            }

            // The can-execute check is refreshed before the probe check because CanApplySetpoint
            // depends on HasProbe.
            this.ApplySetpointCommand.RaiseCanExecuteChanged();
            if (!this.model.HasProbe)
            {
                this.monitorPaneTemplate.Status = "Fault";
                // A missing probe overrides the field-control state display until a probe is
                // reported again.
                this.monitorPaneTemplate.SetFault("No probe attached");
            }
            else
            {
                // The control state is re-shown when a probe is present so that any "No probe
                // attached" fault is replaced.
                this.UpdateFieldControlState(this.model.FieldControlState);
                UpdateProbeType();
            }
        }

        private void FieldMagnitudeDataChannel_PropertyChanged(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(this.model.FieldMagnitudeDataChannel.Value))
            {
                return;
            }

            try
            {
                // Values that are not a Field are ignored, so the pane keeps showing the last
                // text.
                if (this.model.FieldMagnitudeDataChannel.Value is Field field)
                {
                    try
                    {
                        this.monitorPaneTemplate.Value = this.GetFieldText(field);
                    }
                    catch (MCSPlatformCommon.Communicators.InstrumentCommunicationException ex)
                    {
                        this.monitorPaneTemplate.ReportCommunicationsError(ex);
                    }
                    catch (Exception ex)
                    {
                        this.monitorPaneTemplate.ReportMonitorPaneOperationException(ex, $"F71 monitor pane error updating field");
                    }
                }
            }
            catch (Exception ex)
            {
                this.monitorPaneTemplate.ReportMonitorPaneOperationException(ex, $"F71 monitor pane error updating field magnitude data channel");
            }
        }

        private void FieldControlStateDataChannel_PropertyChanged(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(this.model.FieldControlStateDataChannel.Value))
            {
                return;
            }

            try
            {
                FieldControlState fieldControlState;
                if (this.model.FieldControlStateDataChannel.Value is FieldControlState state)
                {
                    fieldControlState = state;

                    // Updating of field control state in monitor pane displays state based on actual
                    // control state regardless of whether the monitor indicates the sample pane as Connected.
                    // If we are changing monitor panes, RefreshTimer.IsEnabled is false during the startup phase.
                    if (this.monitorPaneTemplate.RefreshTimer.IsEnabled)
                    {
                        this.UpdateFieldControlState(fieldControlState);
                    }
                }
            }
            catch (Exception ex)
            {
                this.monitorPaneTemplate.ReportMonitorPaneOperationException(ex, $"F71 monitor pane error updating field control state data channel");
            }
        }

        private void FieldSetpointDataChannel_PropertyChanged(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(this.model.FieldSetpointDataChannel.Value))
            {
                return;
            }

            try
            {
                if (this.model.FieldSetpointDataChannel.Value is Field field)
                {
                    // Setpoints read back from the driver are converted to the preferred units
                    // before display. The Setpoint setter suppresses redundant notifications.
                    this.Setpoint = field.ConvertTo(this.userPreferences.PreferredFieldUnits);
                }
            }
            catch (Exception ex)
            {
                this.monitorPaneTemplate.ReportMonitorPaneOperationException(ex, $"F71 monitor pane error updating field setpoint data channel");
            }
        }

        private void FieldXDataChannel_PropertyChanged(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(this.model.FieldXDataChannel.Value))
            {
                return;
            }

            try
            {
                if (!(this.model.FieldXDataChannel.Value is Field field))
                {
                    return;
                }

                this.FieldX = this.GetFieldText(field);
            }
            catch (Exception ex)
            {
                this.monitorPaneTemplate.ReportMonitorPaneOperationException(ex, $"F71 monitor pane error updating field X data channel");
            }
        }

        private void FieldYDataChannel_PropertyChanged(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(this.model.FieldYDataChannel.Value))
            {
                return;
            }

            try
            {
                if (!(this.model.FieldYDataChannel.Value is Field field))
                {
                    return;
                }

                this.FieldY = this.GetFieldText(field);
            }
            catch (Exception ex)
            {
                this.monitorPaneTemplate.ReportMonitorPaneOperationException(ex, $"F71 monitor pane error updating field Y data channel");
            }
        }

        private void FieldZDataChannel_PropertyChanged(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(this.model.FieldZDataChannel.Value))
            {
                return;
            }

            try
            {
                if (!(this.model.FieldZDataChannel.Value is Field field))
                {
                    return;
                }

                this.FieldZ = this.GetFieldText(field);
            }
            catch (Exception ex)
            {
                this.monitorPaneTemplate.ReportMonitorPaneOperationException(ex, $"F71 monitor pane error updating field Z data channel");
            }
        }

        private void UserPreferences_PropertyChanged(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(this.userPreferences.PreferredFieldDigits))
            {
                this.RaisePropertyChanged(nameof(this.UserPreferredFieldDigits));
            }

            if (e.PropertyName == nameof(this.userPreferences.PreferredFieldUnits))
            {
                // A unit change reconverts both the applied setpoint and the pending entry, so the
                // values stay the same physical field in the new units.
                this.Setpoint = this.Setpoint.ConvertTo(this.userPreferences.PreferredFieldUnits);
                this.SetpointParameterUserEntry = this.SetpointParameterUserEntry.ConvertTo(this.userPreferences.PreferredFieldUnits);
                this.RaisePropertyChanged(nameof(this.MaxFieldSetpoint));
                this.RaisePropertyChanged(nameof(this.FormattedSetPoint));
                // These notifications re-read the stored axis strings. The text itself is rebuilt
                // in the new units on the next reading of each channel.
                this.RaisePropertyChanged(nameof(this.FieldX));
                this.RaisePropertyChanged(nameof(this.FieldY));
                this.RaisePropertyChanged(nameof(this.FieldZ));
            }
        }
    }
}
