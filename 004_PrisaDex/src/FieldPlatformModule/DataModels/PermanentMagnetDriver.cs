namespace PrisaDex
{
    using MCSPlatform;
    using MCSPlatform.Interfaces;
    using MCSPlatformCommon.Communicators;
    using MCSPlatformCommon.Drivers;
    using MCSPlatformCommon.Interfaces;
    using MCSPlatformCommon.Models;
    using MCSPlatformCommon.Settings;
    using MLInfrastructure;
    using MLInfrastructure.Enums;
    using MLInfrastructure.Interfaces;
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Windows;
    using ViewModels;
    using Views;

    [Scriptable]
    public class PermanentMagnetDriver : FieldPlatformDriverBase, IFieldController
    {
        public const string HelpTarget = nameof(FieldPlatformModule);
        public const string DefaultName = "PermanentMagnet";
        public const string DefaultDescription = "Permanent magnet field driver";
        private const string MessageToPromptUserForField = "Apply a permanent magnet with field of";
        private readonly Func<PermanentMagnetSettings> settingsFactory;
        private readonly IGlobalExecutionService globalExecutionService;
        private readonly ICommonDialogService commonDialogService;
        private readonly object monitorPaneDialogOwner;
        private readonly object windowDialogOwner;
        private readonly IUserPreferences userPreferences;

        private FieldControlState fieldControlState;
        private Field currentField;
        private PermanentMagnetFieldState normalFieldState;
        private PermanentMagnetFieldState setPointPermanentMagnetFieldState;
        private bool connected;

        public PermanentMagnetDriver(
            Func<PermanentMagnetSettings> settingsFactory,
            IGlobalExecutionService globalExecutionService,
            ICommonDialogService commonDialogService,
            ICommunicator communicator,
            MCSPlatform.IMonitorPaneWindowShellService monitorPaneWindowShellService,
            IWindowShellInitializationService windowShellInitializationService,
            IUserPreferences userPreferences) : base(communicator, "Permanent magnet")
        {
            this.settingsFactory = settingsFactory;
            this.Name = DefaultName;
            this.Description = DefaultDescription;
            this.Version = Assembly.GetAssembly(this.GetType()).GetName().Version.ToString();
            this.OwnedDevices = new DeviceMetadataCollection();
            this.HasErrors = false;

            this.globalExecutionService = globalExecutionService;
            this.commonDialogService = commonDialogService;
            this.fieldControlState = FieldControlState.OK;
            this.currentField = new Field(0, FieldUnits.Gauss);
            this.MaxFieldControlCurrentInAmps = 0;
            this.monitorPaneDialogOwner = monitorPaneWindowShellService;
            this.windowDialogOwner = windowShellInitializationService;
            this.userPreferences = userPreferences;
        }

        public event EventHandler FieldChanged;

        public override string DriverName => DefaultName;

        public IReadOnlyList<DeviceInfo> Devices => this.OwnedDevices;

        public override bool Connected
        {
            get => this.connected;

            set
            {
                if (this.Connected == value)
                {
                    return;
                }

                this.connected = value;

                if (value)
                {
                    this.InitializeCommunicationLogger();

                    // On connect, the remembered setpoint polarity resets to Zero, so the first
                    // nonzero GoToField always prompts the operator.
                    this.setPointPermanentMagnetFieldState = PermanentMagnetFieldState.Zero;
                    // Records the sign of the nominal field, so a negative NominalFieldInTesla
                    // swaps which setpoint sign counts as normal placement.
                    this.normalFieldState = this.GetFieldPermanentMagnetFieldState(this.NormalFieldValue);
                    // The reported field resets to zero in display units, and the event lets the
                    // monitor refresh.
                    this.currentField = new Field(0, this.PermanentMagnetSettings.DisplayFieldUnits);
                    this.FieldChanged?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    this.CommunicationLogger.Log("Disconnected");
                }
            }
        }

        public bool IsSimulated => false;

        public bool HasErrors { get; }

        [Scriptable]
        public override double MaxFieldControlCurrentInAmps { get; }

        [Scriptable]
        public override double FieldControlCurrentInAmps
        {
            // No coil current exists here; FieldControlCurrentInAmpsSupported is false so callers
            // can check before reading this.
            get => throw new NotImplementedException("Not supported");
        }

        [Scriptable]
        public override bool FieldControlCurrentInAmpsSupported => false;

        [Scriptable]
        public override FieldControlState FieldControlState => this.fieldControlState;

        [Scriptable]
        public override Field Field => this.currentField;

        [Scriptable]
        public override Field MaximumFieldSetpoint
        {
            get
            {
                Field field = Field.Tesla(this.PermanentMagnetSettings.NominalFieldInTesla);

                if (this.PermanentMagnetSettings.DisplayFieldUnits == field.Units)
                {
                    return field;
                }
                else
                {
                    return field.ConvertTo(this.PermanentMagnetSettings.DisplayFieldUnits);
                }
            }
        }

        [Scriptable]
        public override bool FieldIsVariable => false;

        [Scriptable]
        public override Field FieldSetPoint
        {
            get
            {
                // The setpoint is reported as the last field the operator was prompted for.
                this.ThrowIfNotConnected();

                if (this.Field == null)
                {
                    throw new InvalidOperationException("Field is not set to an instance of an object");
                }

                return this.Field;
            }

            set
            {
                this.ThrowIfNotConnected();
                this.StartGoToField(value);
            }
        }

        [Scriptable]
        public override double CurrentRampRate
        {
            // There is no ramp, so the rate reads as zero and assignments are ignored.
            get => 0;
            set { }
        }

        [Scriptable]
        public override bool HasFieldControlError => false;

        [Scriptable]
        public override string FieldControlErrorMessage => string.Empty;

        [Scriptable]
        public override bool IsFieldRamping => false;

        private DeviceMetadataCollection OwnedDevices { get; }

        private PermanentMagnetSettings PermanentMagnetSettings => (PermanentMagnetSettings)this.Settings;

        private Field NormalFieldValue
        {
            get
            {
                return Field.Tesla(this.PermanentMagnetSettings.NominalFieldInTesla).ConvertTo(this.PermanentMagnetSettings.DisplayFieldUnits);
            }
        }

        private Field ReversedFieldValue
        {
            get
            {
                return Field.Tesla(this.PermanentMagnetSettings.NominalFieldInTesla * -1).ConvertTo(this.PermanentMagnetSettings.DisplayFieldUnits);
            }
        }

        public override void Initialize()
        {
        }

        public override void CancelLongRunningProcesses()
        {
        }

        public override void AddToMonitorPane(IMonitorPaneTemplateService templateService)
        {
            string templateGuid = templateService.AddTemplate(this);

            IMonitorPaneTemplate template = templateService.GetTemplate(templateGuid);
            PermanentMagnetDriverMonitor view = new PermanentMagnetDriverMonitor(new PermanentMagnetDriverMonitorViewModel(this, template, this.userPreferences));
            template.Header = "Permanent magnet (\"" + this.Name + "\")";
            template.EmbeddedView = view;
            template.ValueVisible = true;
            template.StatusVisible = true;
            template.ConnectionSwitchEnabled = true;
        }

        public override void AddToUtilities(IUtilityTemplateService templateService)
        {
        }

        public override bool IsSafeToClose(out string unsafeToCloseReason)
        {
            unsafeToCloseReason = string.Empty;
            return true;
        }

        public sealed override DeviceSettings GetDefaultSettings()
        {
            return this.settingsFactory.Invoke();
        }

        [Scriptable]
        public override void StartGoToField(Field setPoint)
        {
            this.ThrowIfNotConnected();
            this.GoToField(setPoint);
        }

        /// <summary>
        /// The ramp rate is ignored because the field changes in one step when the operator places
        /// the magnet.
        /// </summary>
        public override void StartGoToField(Field setPoint, double rampRate)
        {
            this.StartGoToField(setPoint);
        }

        [Scriptable]
        public override void GoToField(Field setPoint)
        {
            this.ThrowIfNotConnected();

            // Returns early when the requested polarity (Normal, Reversed or Zero) matches the
            // last one, so no prompt appears. For example, going from 0.5 T to 0.8 T does nothing.
            if (!this.SetFieldPermanentMagnetFieldStates(setPoint))
            {
                return;
            }

            Field field;
            // The magnitude of the setpoint is ignored. Only its sign, compared with the sign of
            // the nominal field, chooses the nominal value, its negation or zero.
            if (this.ShouldSetFieldToNormalValue())
            {
                field = this.NormalFieldValue;
            }
            else if (this.ShouldSetFieldToReversedValue())
            {
                // This is reachable only when the nominal field is negative and the setpoint
                // positive, since negative setpoints on a non-reversible magnet are classed
                // Normal.
                if (this.PermanentMagnetSettings.IsReversible == false)
                {
                    throw new ArgumentException("This permanent magnet is not reversible");
                }

                field = this.ReversedFieldValue;
            }
            else
            {
                field = new Field(0, this.PermanentMagnetSettings.DisplayFieldUnits);
            }

            this.CommunicationLogger.Log($"Prompting user to go to field {field}");
            // Blocks until the operator closes the dialog, and only then records the new field.
            this.PromptUserToApplyFieldValue(field);
            this.CommunicationLogger.Log($"Field set to {field}");
            this.currentField = field;
            this.FieldChanged?.Invoke(this, EventArgs.Empty);
        }

        [Scriptable]
        public override void GoToField(Field setPoint, double rampRate)
        {
            this.GoToField(setPoint);
        }

        private void InitializeCommunicationLogger()
        {
            var settings = (PermanentMagnetSettings)this.Settings;
            this.InitializeCommunicationLogger(this.Settings.CurrentInterfaceSettings);
            var message = $"Connected permanent magnet '{this.Settings.Name}'\n" +
                          $"\t{nameof(settings.DisplayFieldUnits)}={settings.DisplayFieldUnits}\n" +
                          $"\t{nameof(settings.IsReversible)}={settings.IsReversible}\n" +
                          $"\t{nameof(settings.NominalFieldInTesla)}={settings.NominalFieldInTesla}\n";

            this.CommunicationLogger.Log(message);
        }

        private void PromptUserToApplyFieldValue(Field fieldValue)
        {
            // FieldControlState reads Ramping while the dialog is open.
            this.StartRamping();
            // The script/sequence window owns the dialog only while something is executing;
            // otherwise the monitor pane owns it.
            object owner = this.OwnerIsNotNull() && this.IsExecutingInEitherScriptOrSequenceWindow()
                ? this.windowDialogOwner : this.monitorPaneDialogOwner;
            this.OpenDialogBoxToPromptUseToApplyField(owner, fieldValue);
            this.StopRamping();
        }

        private void StartRamping()
        {
            this.fieldControlState = FieldControlState.Ramping;
        }

        private bool IsExecutingInEitherScriptOrSequenceWindow()
        {
            return this.globalExecutionService.IsExecuting(null);
        }

        private bool OwnerIsNotNull()
        {
            return this.windowDialogOwner != null;
        }

        private void OpenDialogBoxToPromptUseToApplyField(object owner, Field field)
        {
            // Value.Value assumes the field has a value, which holds for the nominal, reversed and
            // zero fields built in GoToField.
            string valueWithUnits = field.Value.Value.ToEngineeringNotationWithUnitPrefix(
                this.userPreferences.PreferredFieldDigits,
                EngineeringNotationWithUnitPrefix.OptionFlags.HideNumberWhenPrefixIsUnity).ToString();
            string fieldUnitsString = field.Units.GetDescription();
            this.commonDialogService.ShowMessageBox(
                owner,
                MessageToPromptUserForField + " " + valueWithUnits + fieldUnitsString,
                MessageBoxButton.OK,
                MessageBoxImage.None,
                MessageBoxResult.None);
        }

        private void StopRamping()
        {
            this.fieldControlState = FieldControlState.OK;
        }

        private bool SetFieldPermanentMagnetFieldStates(Field setPoint)
        {
            if (setPoint == null)
            {
                throw new InvalidOperationException("Field setpoint is not set to an instance of an object");
            }

            PermanentMagnetFieldState pmFieldState = this.GetFieldPermanentMagnetFieldState(setPoint);
            // Because the new state is stored only after this comparison, a thrown
            // ArgumentException later in GoToField still leaves the polarity updated, so repeating
            // the same request does nothing.
            if (pmFieldState == this.setPointPermanentMagnetFieldState)
            {
                return false;
            }

            this.setPointPermanentMagnetFieldState = pmFieldState;
            return true;
        }

        private PermanentMagnetFieldState GetFieldPermanentMagnetFieldState(Field fieldToGetSign)
        {
            // Null, missing, NaN and zero setpoints all count as Zero, which prompts the operator
            // to remove the magnet.
            if (fieldToGetSign == null ||
                !fieldToGetSign.Value.HasValue ||
                MathHelper.AreEqual(fieldToGetSign.Value, 0) ||
                double.IsNaN(fieldToGetSign.Value.Value))
            {
                return PermanentMagnetFieldState.Zero;
            }

            // With IsReversible false, a negative setpoint is treated as Normal, so the magnet is
            // placed in its normal orientation.
            if (fieldToGetSign.Value <= 0 && this.PermanentMagnetSettings.IsReversible)
            {
                return PermanentMagnetFieldState.Reversed;
            }

            return PermanentMagnetFieldState.Normal;
        }

        private bool ShouldSetFieldToNormalValue()
        {
            // Normal is used when the setpoint and the nominal field have the same sign. The
            // comparisons depend on Zero sitting between Reversed and Normal in the enum's order.
            return (this.setPointPermanentMagnetFieldState > PermanentMagnetFieldState.Zero && this.normalFieldState > PermanentMagnetFieldState.Zero)
                || (this.setPointPermanentMagnetFieldState < PermanentMagnetFieldState.Zero && this.normalFieldState < PermanentMagnetFieldState.Zero);
        }

        private bool ShouldSetFieldToReversedValue()
        {
            return (this.setPointPermanentMagnetFieldState > PermanentMagnetFieldState.Zero && this.normalFieldState < PermanentMagnetFieldState.Zero)
                || (this.setPointPermanentMagnetFieldState < PermanentMagnetFieldState.Zero && this.normalFieldState > PermanentMagnetFieldState.Zero);
        }
    }
}
