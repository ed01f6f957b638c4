using System;
using System.Collections.Generic;
using System.Reflection;
using PrisaDex.MCSPlatform;
using PrisaDex.ViewModels;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Interfaces;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.Views;
using MCSPlatformCommon;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Models;
using MCSPlatformCommon.Settings;
using System.Windows;

namespace PrisaDex
{
    /// <summary>
    /// Field driver with no hardware: each field change is carried out by the operator, who applies
    /// the field by hand and confirms a modal prompt.
    /// </summary>
    [Scriptable]
    public class ManualFieldDriver : FieldPlatformDriverBase, IFieldController
    {
        public const string DefaultName = "ManualField";
        public const string DefaultDescription = "Manual variable field driver (prompts user for field changes)";

        private const string MessageToPromptUserForFieldFmt = "Apply a field of {0} then press OK to continue.";

        private readonly Func<ManualFieldDriverSettings> settingsFactory;
        private readonly IGlobalExecutionService globalExecutionService;
        private readonly ICommonDialogService commonDialogService;
        private readonly object monitorPaneDialogOwner;
        private readonly object windowDialogOwner;
        private readonly IUserPreferences userPreferences;
        private FieldControlState fieldControlState;
        private Field currentField;
        private Field currentSetpoint;
        private bool connected;

        public ManualFieldDriver(Func<ManualFieldDriverSettings> settingsFactory, 
                                 IGlobalExecutionService globalExecutionService, 
                                 ICommonDialogService commonDialogService, 
                                 ICommunicator communicator, 
                                 IMonitorPaneWindowShellService monitorPaneWindowShellService,
                                 IWindowShellInitializationService windowShellInitializationService,
                                 IUserPreferences userPreferences)
            : base(communicator, "Manual variable field")
        {
            this.settingsFactory = settingsFactory;
            Description = DefaultDescription;
            Version = Assembly.GetAssembly(GetType()).GetName().Version.ToString();
            OwnedDevices = new DeviceMetadataCollection();
            HasErrors = false;
            this.globalExecutionService = globalExecutionService;
            this.commonDialogService = commonDialogService;

            // Starts at zero with no field control current, since this driver cannot measure or
            // supply current itself.
            fieldControlState = FieldControlState.OK;
            MaxFieldControlCurrentInAmps = 0.0;
            monitorPaneDialogOwner = monitorPaneWindowShellService;
            windowDialogOwner = windowShellInitializationService;
            this.userPreferences = userPreferences;
        }

        public event EventHandler SetpointChanged;

        public override string DriverName => DefaultName;

        private DeviceMetadataCollection OwnedDevices { get; }
        public IReadOnlyList<DeviceInfo> Devices => OwnedDevices;

        public override bool Connected
        {
            get { return connected; }
            set
            {
                // Setting the same value again is a no-op, so the connect logging and completion
                // hooks run once per transition.
                if (Connected == value) return;
                connected = value;

                if (value)
                {
                    Initialize();
                    // Completion runs before the logger is initialized, so the connection summary
                    // is logged after the base class has finished connecting.
                    OnConnectedComplete();
                    InitializeCommunicationLogger();
                }
                else
                {
                    CommunicationLogger.Log("Disconnected");
                }
            }
        }
        public bool IsSimulated => false;
        public bool HasErrors { get; }


        [Scriptable]
        public override double MaxFieldControlCurrentInAmps { get; }
        [Scriptable]
        public override double FieldControlCurrentInAmps => throw new NotImplementedException("Not supported");
        [Scriptable]
        public override bool FieldControlCurrentInAmpsSupported => false;
        [Scriptable]
        public override FieldControlState FieldControlState => fieldControlState;
        [Scriptable]
        public override Field Field => currentField;
        [Scriptable]
        public override Field MaximumFieldSetpoint
        {
            get
            {
                // The limit is stored in tesla and reported in the display units; for example, 1 T
                // with gauss display gives 10000 G.
                var field = Field.Tesla(ManualFieldDriverSettings.MaxFieldInTesla);
                return ManualFieldDriverSettings.DisplayFieldUnits == field.Units ? field : field.ConvertTo(ManualFieldDriverSettings.DisplayFieldUnits);
            }
        }
        [Scriptable]
        public override bool FieldIsVariable => true;
        [Scriptable]
        public override Field FieldSetPoint
        {
            get
            {
                // Only valid after Initialize has run, which seeds the setpoint at zero.
                if (currentSetpoint == null) throw new InvalidOperationException("Field is not set to an instance of an object");
                return currentSetpoint;
            }
            set
            {
                ThrowIfNotConnected();
                StartGoToField(value);
            }
        }
        [Scriptable]
        public override double CurrentRampRate
        {
            // There is no ramp rate for a manual field; the getter is always 0 and the setter
            // discards values.
            get { return 0; }
            set { }
        }
        [Scriptable]
        public override bool HasFieldControlError => false;
        [Scriptable]
        public override string FieldControlErrorMessage => string.Empty;
        [Scriptable]
        public override bool IsFieldRamping => fieldControlState == FieldControlState.Ramping;
        

        public ManualFieldDriverSettings ManualFieldDriverSettings => (ManualFieldDriverSettings) Settings;

        public override void Initialize()
        {
            // Field and setpoint both start at zero in the display units; AddToMonitorPane calls
            // this again, resetting them to zero.
            currentField = new Field(0, ManualFieldDriverSettings.DisplayFieldUnits);
            currentSetpoint = currentField;
        }

        public override void CancelLongRunningProcesses() { }

        public override void AddToMonitorPane(IMonitorPaneTemplateService templateService)
        {
            var templateGuid = templateService.AddTemplate(this);
            var monitorPaneTemplate = templateService.GetTemplate(templateGuid);
            Initialize();
            var view = new ManualFieldDriverMonitor(new ManualFieldDriverMonitorViewModel(this, monitorPaneTemplate, userPreferences));
            monitorPaneTemplate.Header = "Manual variable field (\"" + Name + "\")";
            monitorPaneTemplate.EmbeddedView = view;
            monitorPaneTemplate.ValueVisible = true;
            monitorPaneTemplate.StatusVisible = true;
            monitorPaneTemplate.ConnectionSwitchEnabled = true;
        }

        public override void AddToUtilities(IUtilityTemplateService templateService) { }
        public override bool IsSafeToClose(out string unsafeToCloseReason)
        {
            unsafeToCloseReason = string.Empty;
            return true;
        }

        public sealed override DeviceSettings GetDefaultSettings()
        {
            return settingsFactory.Invoke();
        }

        [Scriptable]
        public override void StartGoToField(Field setPoint)
        {
            ThrowIfNotConnected();
            GoToField(setPoint);
        }
        [Scriptable]
        public override void StartGoToField(Field setPoint, double rampRate)
        {
            StartGoToField(setPoint);
        }
        [Scriptable]
        public override void GoToField(Field setPoint)
        {
            ThrowIfNotConnected();
            // A setpoint equal to the present field, compared in the present units, skips the
            // prompt so the operator is not asked to do nothing.
            if (MathHelper.AreEqual(currentField.Value, setPoint.ConvertTo(currentField.Units).Value)) return;
            var newFieldInTesla = setPoint.ConvertTo(FieldUnits.Tesla).Value;
            if (newFieldInTesla == null) return;
            // A negative field is refused outright when the magnet is not reversible, rather than
            // clamped.
            if (!ManualFieldDriverSettings.IsReversible && newFieldInTesla < 0) throw new ArgumentException("Field is not reversible and must be zero or greater");
            // Values beyond the limit are clamped to the limit with the requested sign and kept in
            // the caller's units; for example, a -3 T request against a 2 T limit becomes -2 T.
            if (Math.Abs(newFieldInTesla.Value) > ManualFieldDriverSettings.MaxFieldInTesla)
            {
                var sign = setPoint.Value < 0 ? -1 : 1;
                setPoint = Field.Tesla(ManualFieldDriverSettings.MaxFieldInTesla * sign).ConvertTo(setPoint.Units);
            }
            CommunicationLogger.Log($"Prompting user to go to field {setPoint}");
            // The setpoint and its event change before the prompt, so listeners see the target
            // while the operator is still applying it.
            currentSetpoint = setPoint;
            SetpointChanged?.Invoke(this, EventArgs.Empty);
            // Blocks until the operator dismisses the dialog; only then is the field taken as
            // reached.
            PromptUserToApplyFieldValue(setPoint);
            CommunicationLogger.Log($"Field set to {setPoint}");
            currentField = setPoint;
        }
        [Scriptable]
        public override void GoToField(Field setPoint, double rampRate)
        {
            GoToField(setPoint);
        }

        private void InitializeCommunicationLogger()
        {
            var settings = ManualFieldDriverSettings;
            InitializeCommunicationLogger(Settings.CurrentInterfaceSettings);

            var message = $"Connected manual field driver '{Settings.Name}'\n" +
                          $"\t{nameof(ManualFieldDriverSettings.DisplayFieldUnits)}={settings.DisplayFieldUnits}\n" +
                          $"\t{nameof(ManualFieldDriverSettings.IsReversible)}={settings.IsReversible}\n" +
                          $"\t{nameof(ManualFieldDriverSettings.MaxFieldInTesla)}={settings.MaxFieldInTesla}\n";
            CommunicationLogger.Log(message);
        }

        private void PromptUserToApplyFieldValue(Field fieldValue)
        {
            StartRamping();
            // The dialog is parented to the script or sequence window while something is executing
            // and that owner exists, otherwise to the monitor pane.
            var owner = OwnerIsNotNull() && IsExecutingInEitherScriptOrSequenceWindow() ? windowDialogOwner : monitorPaneDialogOwner;
            OpenDialogBoxToPromptUseToApplyField(owner, fieldValue);
            // State goes Ramping while the dialog is open and OK after, so IsFieldRamping is
            // true only while waiting on the operator.
            StopRamping();
        }

        private void StartRamping()
        {
            fieldControlState = FieldControlState.Ramping;
        }

        private bool IsExecutingInEitherScriptOrSequenceWindow()
        {
            return globalExecutionService.IsExecuting(null);
        }

        private bool OwnerIsNotNull()
        {
            return windowDialogOwner != null;
        }

        private void OpenDialogBoxToPromptUseToApplyField(object owner, Field field)
        {
            // Value.Value assumes the field value is non-null; GoToField has already returned
            // early on a null tesla value.
            var prefix = field.Value.Value.ToEngineeringNotationWithUnitPrefix(userPreferences.PreferredFieldDigits).ToString();
            var fieldUnits = field.Units.GetDescription();
            var message = string.Format(MessageToPromptUserForFieldFmt, prefix + fieldUnits);
            commonDialogService.ShowMessageBox(owner, message);
        }

        private void StopRamping()
        {
            fieldControlState = FieldControlState.OK;
        }
    }
}
