using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Interfaces;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using Prism.Commands;
using Prism.Mvvm;

namespace PrisaDex.ViewModels
{
    /// <summary>
    /// Monitor pane view model for a manual field driver: polls the driver every 500 ms for field
    /// and status, and ramps to a user-entered setpoint.
    /// </summary>
    public class ManualFieldDriverMonitorViewModel : BindableBase
    {
        private const int RefreshInterval = 500;

        private readonly ManualFieldDriver model;
        private readonly IMonitorPaneTemplate monitorPaneTemplate;
        private readonly ManualResetEventSlim refreshResetEvent;
        private readonly int disconnectCallbackKey;
        private readonly DelegateCommand startRampCommand;
        private readonly IUserPreferences userPreferences;
        private Field setpoint;

        public ManualFieldDriverMonitorViewModel(ManualFieldDriver driver,
            IMonitorPaneTemplate monitorPaneTemplate,
            IUserPreferences userPreferences)
        {
            this.model = driver;
            this.monitorPaneTemplate = monitorPaneTemplate;
            this.userPreferences = userPreferences;

            // A weak subscription keeps the long-lived preferences object from holding this view
            // model alive after the pane closes.
            WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.AddHandler(
                this.userPreferences, nameof(this.userPreferences.PropertyChanged), this.UserPreferences_PropertyChanged);

            this.startRampCommand = new DelegateCommand(this.StartRamp, this.CanRamp);
            this.Setpoint = this.model.FieldSetPoint.ConvertTo(
                this.model.ManualFieldDriverSettings.DisplayFieldUnits);
            // Starts signalled so the first timer tick can refresh; the event is cleared while a
            // refresh runs.
            this.refreshResetEvent = new ManualResetEventSlim(true);

            // The driver calls this before disconnecting, so a disconnect waits up to 1 s for an
            // in-flight refresh to finish rather than racing it.
            this.disconnectCallbackKey =
                this.model.RegisterDisconnectCallback(this.DisconnectCallback, 750);

            this.model.SetpointChanged += this.Driver_OnSetpointChanged;
            this.SetupTimer();
        }

        public ICommand StartRampCommand => this.startRampCommand;

        public Field Setpoint
        {
            get { return this.setpoint; }
            set
            {
                this.setpoint = value;
                this.startRampCommand?.RaiseCanExecuteChanged();
            }
        }

        private void StartRamp()
        {
            try
            {
                this.model.StartGoToField(this.Setpoint);
            }
            catch (ArgumentException exception)
            {
                var errorSummary = "Error in Manual Field Driver.";
                this.monitorPaneTemplate.ShowErrorDialog(
                    errorSummary, exception.Message, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// The ramp command is enabled only when the setpoint has a value; the Setpoint setter
        /// re-raises CanExecuteChanged so the command re-evaluates when Setpoint changes.
        /// </summary>
        private bool CanRamp() => this.Setpoint.Value != null;

        private void SetMonitorPaneStatusToRamping() =>
            this.monitorPaneTemplate.Status = FieldControlState.Ramping.GetDescription();

        private void SetMonitorPaneStatusToOk() => 
            this.monitorPaneTemplate.Status = FieldControlState.OK.GetDescription();

        /// <summary>
        /// Blocks the calling thread for up to 1000 ms while a refresh holds the event reset; it
        /// returns after the timeout even if the refresh is still running.
        /// </summary>
        private void DisconnectCallback() => this.refreshResetEvent.Wait(1000);

        private void SetupTimer()
        {
            var timer = this.monitorPaneTemplate.RefreshTimer;
            timer.Interval = TimeSpan.FromMilliseconds(RefreshInterval);
            timer.Tick += this.Timer_Tick;
            timer.Start();

            this.monitorPaneTemplate.TemplateClosing += this.MonitorPaneTemplate_OnTemplateClosing;
        }

        /// <summary>
        /// Re-reads the driver setpoint in display units so a setpoint changed elsewhere is shown
        /// here.
        /// </summary>
        private void Driver_OnSetpointChanged(object sender, EventArgs e)
        {
            this.Setpoint = this.model.FieldSetPoint.ConvertTo(
                this.model.ManualFieldDriverSettings.DisplayFieldUnits);
            this.RaisePropertyChanged(nameof(this.Setpoint));
        }

        /// <summary>
        /// Skips this tick while a previous refresh is still in progress, so refreshes never
        /// overlap.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            if (!this.refreshResetEvent.IsSet)
            {
                return;
            }

            this.refreshResetEvent.Reset();

            try
            {
                this.UpdateField();
                this.UpdateStatus();
            }
            catch (Exception exception)
            {
                this.monitorPaneTemplate.ReportMonitorPaneOperationException(exception,
                    "Manual field driver monitor error");
            }
            finally
            {
                // Always re-signals, or every later tick and any disconnect callback would stall.
                this.refreshResetEvent.Set();
            }
        }

        private void UpdateField()
        {
            this.monitorPaneTemplate.Value = this.GetFieldText();
        }

        /// <summary>
        /// Returns "--" when the driver is disconnected or has no reading; otherwise returns
        /// engineering notation with a unit prefix plus the unit description.
        /// </summary>
        private string GetFieldText()
        {
            if (!this.model.Connected)
            {
                return "--";
            }

            var convertedField = this.model.Field.ConvertTo(
                this.model.ManualFieldDriverSettings.DisplayFieldUnits);

            if (convertedField.Value == null)
            {
                return "--";
            }

            var engineeringNotation = convertedField.Value.Value
                 .ToEngineeringNotationWithUnitPrefix(
                     this.userPreferences.PreferredFieldDigits,
                     EngineeringNotationWithUnitPrefix.OptionFlags.SignStrip,
                    "pmnkuµfaMGT");

            var units = convertedField.Units.GetDescription();

            return engineeringNotation + units;
        }

        private void UpdateStatus()
        {
            if (this.model.Connected)
            {
                if (this.model.IsFieldRamping)
                    this.SetMonitorPaneStatusToRamping();
                else
                    this.SetMonitorPaneStatusToOk();
            }
            else
            {
                this.SetMonitorPaneStatusToOff();
            }
        }

        private void SetMonitorPaneStatusToOff() =>
            this.monitorPaneTemplate.Status = FieldControlState.Off.GetDescription();

        /// <summary>
        /// Undoes every subscription made in the constructor and SetupTimer so the closed pane no
        /// longer refreshes or handles driver events; the timer itself is not stopped here.
        /// </summary>
        private void MonitorPaneTemplate_OnTemplateClosing(object sender, EventArgs e)
        {
            this.model.SetpointChanged -= this.Driver_OnSetpointChanged;
            this.monitorPaneTemplate.TemplateClosing -= this.MonitorPaneTemplate_OnTemplateClosing;
            this.model.UnRegisterDisconnectCallback(this.disconnectCallbackKey);
            this.monitorPaneTemplate.RefreshTimer.Tick -= this.Timer_Tick;
        }

        private void UserPreferences_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals(nameof(this.userPreferences.PreferredFieldDigits)))
            {
                this.UpdateField();
            }
        }
    }
}
