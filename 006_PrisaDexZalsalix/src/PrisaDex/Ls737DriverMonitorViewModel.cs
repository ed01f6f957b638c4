using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.Zalsalix.FieldStateMachine;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.Drivers;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.ComponentModel;
using System.Windows;

namespace PrisaDex
{
    /// <summary>
    /// Monitor pane state for one driver: field value, control state, displayed setpoint and the
    /// ramp command. It refreshes on the pane's shared refresh timer.
    /// </summary>
    public class Ls737DriverMonitorViewModel : BindableBase
    {
        private readonly Zalsalix.Ls737Driver model;

        private readonly IMonitorPaneTemplate monitorPaneTemplate;

        private readonly ITimer timer;

        /// <summary>
        /// Defaults to 0 T until the user enters a value or the controller reaches Connected.
        /// </summary>
        private Field setpointParameterUserEntry = Field.Tesla(0);

        private string currentSetpoint;

        private bool isDisconnectionCompleted;

        public Ls737DriverMonitorViewModel(Zalsalix.Ls737Driver driver, IMonitorPaneTemplate monitorPaneTemplate)
        {
            this.model = driver;
            this.monitorPaneTemplate = monitorPaneTemplate;
            this.monitorPaneTemplate.TemplateClosing += this.MonitorPaneTemplate_OnTemplateClosing;
            this.timer = monitorPaneTemplate.RefreshTimer;
            // Shares the RefreshTimer with the data channel provider, so stopping that timer stops
            // these refreshes too.
            this.timer.Tick += this.Timer_Tick;

            this.StartRampCommand = new DelegateCommand(this.StartRamp, this.CanStartRamp);

            // Weak handlers let the view model be collected even if the driver lives longer.
            WeakEventManager<Zalsalix.Ls737Driver, EventArgs>.AddHandler(this.model, nameof(this.model.ConnectionComplete), this.Model_ConnectionComplete);
            WeakEventManager<Zalsalix.Ls737Driver, EventArgs>.AddHandler(this.model, nameof(this.model.DisconnectionComplete), this.Model_DisconnectionComplete);
            WeakEventManager<Zalsalix.Ls737Driver, FieldControlStateChangedEventArgs>.AddHandler(this.model, nameof(this.model.FieldControlStateChanged), this.Model_FieldControlStateChanged);

            // Shows "--" and "Not connected" until the first refresh finds the driver connected.
            this.SetNotConnectedValues();

            Utilities.AddWeakPropertyChangedHandler(this.model, this.Model_PropertyChanged);

            this.AddDataChannelEventHandlers();
        }

        /// <summary>
        /// Current dipole setpoint (this can different from the last commanded dipole setpoint and
        /// should be used only for display purposes when the dipole is ramping, has tripped, or is paused)
        /// </summary>
        public string CurrentSetpoint
        {
            get { return this.currentSetpoint; }
            set { this.SetProperty(ref this.currentSetpoint, value); }
        }

        /// <summary>
        /// Represents the last setpoint that the user entered
        /// </summary>
        public Field SetpointParameterUserEntry
        {
            get { return this.setpointParameterUserEntry; }
            set { this.SetProperty(ref this.setpointParameterUserEntry, value); }
        }

        public int PreferredFieldDigits { get; set; }

        /// <summary>
        /// The name of the current field controller configuration file
        /// </summary>
        public string FieldConfigurationName
        {
            get
            {
                return this.model.FieldConfigurationName;
            }
        }

        public DelegateCommand StartRampCommand { get; }

        private void AddDataChannelEventHandlers()
        {
            if (this.model == null)
            {
                return;
            }

            Utilities.AddWeakPropertyChangedHandler(this.model.FieldDataChannel, this.FieldDataChannel_PropertyChanged);
            Utilities.AddWeakPropertyChangedHandler(this.model.SetpointDataChannel, this.SetpointDataChannel_PropertyChanged);
        }

        private bool CanStartRamp()
        {
            try
            {
                // Reading Connected can throw on a communication failure; that stops refreshing
                // and the ramp button is disabled.
                return this.model.Connected;
            }
            catch(InstrumentCommunicationException ex)
            {
                this.StopRefreshTimerAndReportError(ex);
            }

            return false;
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            this.Refresh();
        }

        /// <summary>
        /// This method updates the information displayed on the field point.
        /// The most important things to understand about this group of properties
        /// is field setpoints during ramping.  During ramping, you have to think
        /// about four kinds of field setpoints.
        /// 1. The last setpoint a user entered.  This is stored in SetpointParameterUserEntry.
        /// The user can select the units for SetpointParameterUserEntry independently
        /// from the dipole controller.  This field value can be useful for determining whether
        /// the dipole was told to ramp to a valid place or if it was told to ramp to a place
        /// that was out of bounds for the current configuration.
        /// 2. The GUI displayed setpoint.  This field is stored in CurrentSetpoint and can
        /// taken on values that may be different from the last commanded setpoint.  This is true
        /// when the dipole power supply has some external interaction on it either because of
        /// an interlock trip, a user stop, or a user pause.  When any of these states occurs
        /// the dipole is no longer ramping to the commanded setpoint because of what is
        /// occurring to it.  CurrentSetpoint tries to display the field value the dipole is
        /// actually headed towards.
        /// 3. The destination setpoint.  This field is stored as Model.DestinationSetpointInPreferredUnits
        /// and is intended to be ued by automation to determine the value the dipole
        /// was commanded to--but not necessarily where it is actually headed.  The member
        /// DestinationSetpointInPreferredUnits is used as input when determining whether to prompt
        /// for dipole trips. Most use of this field should be restricted to automation.
        /// 4. The internal setpoint the dipole is using.  This field is stored as
        /// Model.Model.DipoleSetPoint.Value (Field.Value) and is used to command the dipole power supply.
        /// This value could take on values that are never seen by the software user interface.  For instance,
        /// consider an instance of soft application putting MCS into Singleshot mode.  Here the dipole
        /// controller is commanded to single shot field and will therefore internally command itself
        /// to go to field strengths with signs opposite to the current setpoint.
        /// </summary>
        private void Refresh()
        {
            // Order matters: units are synced after the setpoint text is built, and the CanExecute
            // re-query comes last.
            this.UpdateField();
            this.UpdateState();
            this.UpdateCurrentSetpoint();
            this.UpdateFieldSetpointUserEntryUnits();
            this.UpdateAppearance();
        }

        private void UpdateField()
        {
            try
            {
                this.monitorPaneTemplate.Value = this.GetFieldText();
            }
            catch(InstrumentCommunicationException ex)
            {
                // A communication failure stops the shared refresh timer, so no further ticks
                // happen until something restarts it.
                this.StopRefreshTimerAndReportError(ex);
            }
            catch(System.Exception exception)
            {
                this.monitorPaneTemplate.ReportMonitorPaneOperationException(exception, "Field platform monitor pane error updating field");
            }
        }

        private string GetFieldText()
        {
            if(!this.model.Connected)
            {
                return "--";
            }

            try
            {
                return FieldDisplay.GetFieldDisplayStringWithUnits(this.model.Field);
            }
            catch (System.Exception exception)
            {
                this.monitorPaneTemplate.ReportMonitorPaneOperationException(exception, "Field platform monitor pane error updating field");
                return "--";
            }
        }

        private void UpdateState()
        {
            try
            {
                if(!this.model.Connected)
                {
                    return;
                }

                // Read once so every case below works on a single snapshot.
                FieldControlState fieldControlState = this.model.FieldControlState;

                // Here the field control states are looped over here to explicitly
                // show that all cases have been considered.
                switch (fieldControlState)
                {
                    case FieldControlState.Off:
                    case FieldControlState.Ramping:
                    case FieldControlState.Settling:
                    case FieldControlState.OK:
                        this.monitorPaneTemplate.Status = fieldControlState.GetDescription();
                        this.monitorPaneTemplate.ClearFault();
                        break;
                    case FieldControlState.Fault:
                        this.SetFaultOnMonitorPaneStatus();
                        break;
                    default:
                        // Any newly added control state lands here and is reported through the
                        // pane as an operation error.
                        throw new System.NotImplementedException("The FieldControlState enumeration value, " + string.Format("{0}, is not implemented.", this.model.FieldControlState));
                }
            }
            catch (InstrumentCommunicationException ex)
            {
                this.StopRefreshTimerAndReportError(ex);
            }
            catch (System.Exception exception)
            {
                this.monitorPaneTemplate.ReportMonitorPaneOperationException(exception, "Field platform monitor pane error updating field control state");
            }
        }

        private void UpdateCurrentSetpoint()
        {
            // Update the label to indicate what field the field platfrom is preparing ramp to.
            try
            {
                if(!this.model.Connected)
                {
                    return;
                }
                // Both comparisons are false only when the value is NaN, so this guard skips NaN
                // setpoints.
                if(this.model.FieldSetPoint.Value > 0
                    || this.model.FieldSetPoint.Value <= 0)
                {
                    // Use a custom EngineeringNotationWithUnitPrefix in order to
                    // expand the range supported for Tesla.
                    this.CurrentSetpoint = EngineeringNotationWithUnitPrefix.ToEngineeringNotationWithUnitPrefix(
                        this.model.FieldSetPoint.Value.Value,
                        this.PreferredFieldDigits,
                        EngineeringNotationWithUnitPrefix.OptionFlags.UseThreeCharacterExponentNotationAsNecessary,
                        "pmnkuµfaMGT")?.ToString() + this.model.PreferredFieldUnits.GetDescription();
                }
            }
            catch(InstrumentCommunicationException ex)
            {
                this.StopRefreshTimerAndReportError(ex);
            }
            catch(System.Exception exception)
            {
                this.monitorPaneTemplate.ReportMonitorPaneOperationException(exception, "Field platform monitor pane error updating field setpoint");
            }
        }

        private void UpdateFieldSetpointUserEntryUnits()
        {
            try
            {
                if(!this.model.Connected)
                {
                    return;
                }
                // Keeps the user's entry in the units the instrument currently reports. Converting
                // changes the units, not the physical field.
                if(this.setpointParameterUserEntry.Units == this.model.Field.Units)
                {
                    return;
                }

                this.setpointParameterUserEntry = this.setpointParameterUserEntry.ConvertTo(this.model.Field.Units);
                // The backing field is assigned directly, so the change notification must be
                // raised by hand.
                this.RaisePropertyChanged(nameof(this.SetpointParameterUserEntry));
            }
            catch(InstrumentCommunicationException ex)
            {
                this.StopRefreshTimerAndReportError(ex);
            }
            catch(System.Exception exception)
            {
                this.monitorPaneTemplate.ReportMonitorPaneOperationException(exception, "Field platform monitor pane error updating field setpoint units");
            }
        }

        private void FieldDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Filters on the name "Value". It is taken from SetpointDataChannel, but the name is
            // the same for both channels.
            if (e.PropertyName != nameof(this.model.SetpointDataChannel.Value))
            {
                return;
            }

            try
            {
                if (this.model.FieldDataChannel.Value is Field field)
                {
                    // Field readings from the channel overwrite the pane value between timer
                    // ticks.
                    this.monitorPaneTemplate.Value = field.ToString();
                }
            }
            catch(System.Exception exception)
            {
                this.monitorPaneTemplate.ReportMonitorPaneOperationException(exception, "Zalsalix monitor pane error updating current amplitude data channel");
            }
        }

        private void SetpointDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(this.model.SetpointDataChannel.Value))
            {
                return;
            }

            try
            {
                if (this.model.SetpointDataChannel.Value is Field)
                {
                    this.UpdateCurrentSetpoint();
                }
            }
            catch (System.Exception exception)
            {
                this.monitorPaneTemplate.ReportMonitorPaneOperationException(exception, "Zalsalix monitor pane error updating current ramp rate data channel");
            }
        }

        private void Model_ConnectionComplete(object sender, EventArgs e)
        {
            this.isDisconnectionCompleted = false;
        }

        private void Model_DisconnectionComplete(object sender, EventArgs e)
        {
            this.isDisconnectionCompleted = true;
            // A null property name tells bindings that every property changed.
            this.RaisePropertyChanged(null);
            this.monitorPaneTemplate.ClearFault();
            this.SetNotConnectedValues();
        }

        private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                // Property changes that arrive after DisconnectionComplete are ignored until
                // ConnectionComplete clears the flag.
                if(!this.model.Connected || this.isDisconnectionCompleted)
                {
                    return;
                }

                this.monitorPaneTemplate.Status = this.model.FieldControlState.GetDescription();

                // Equals throws on a null property name; that exception is caught below and
                // reported.
                if(e.PropertyName.Equals(nameof(this.model.FieldSetPoint)))
                {
                    this.RaisePropertyChanged(nameof(this.CurrentSetpoint));
                }

                if (this.model.HasFieldControlError)
                {
                    this.monitorPaneTemplate.SetFault(this.model.FieldControlErrorMessage);
                }
                else
                {
                    this.monitorPaneTemplate.ClearFault();
                }
            }
            catch(System.Exception exception)
            {
                this.monitorPaneTemplate.ReportMonitorPaneOperationException(exception, "Zalsalix monitor pane error processing model property changed");
            }
        }

        private void MonitorPaneTemplate_OnTemplateClosing(object sender, EventArgs e)
        {
            this.monitorPaneTemplate.TemplateClosing -= this.MonitorPaneTemplate_OnTemplateClosing;
            this.model.ConnectionComplete -= this.Model_ConnectionComplete;
        }

        private void Model_FieldControlStateChanged(object sender, FieldControlStateChangedEventArgs e)
        {
            switch (this.model.FieldControlState)
            {
                case FieldControlState.Ramping:
                    // On entering Ramping, the entry box is reset to the destination the
                    // controller is heading for, in preferred units.
                    this.SetpointParameterUserEntry = new Field(this.model.DestinationSetpointInPreferredUnits, this.model.PreferredFieldUnits);
                    break;
                case FieldControlState.Fault:
                    string deviceTripTime = "Error in " + this.model.DriverName + ".";
                    // Assumes a Fault event always carries an exception.
                    this.monitorPaneTemplate.ShowErrorDialog(deviceTripTime, e.Exception.Message);
                    break;
            }
        }

        private void SetNotConnectedValues()
        {
            this.monitorPaneTemplate.Value = "--";
            this.monitorPaneTemplate.Status = "Not connected";
        }

        private void StartRamp()
        {
            // Only a null Value aborts the ramp. Zero is a valid target.
            if(this.SetpointParameterUserEntry.Value == null)
            {
                return;
            }

            // Warn the user if the value they are going to ramp to exceeds the configuration limits.
            double fieldMaxInEntryUnits = FieldUnits.Gauss.ConvertTo(this.SetpointParameterUserEntry.Units, this.model.FieldControllerConfiguration.MaxFieldSetpointInGauss);
            // Limit example: MaxFieldSetpointInGauss 20000 with entry units of tesla gives a
            // limit of 2. The limit is converted to the entry's own units before the entry's
            // Value is compared to it. The units sync in Refresh keeps it in the field's
            // reported units.
            if (this.SetpointParameterUserEntry.Value > fieldMaxInEntryUnits ||
                this.SetpointParameterUserEntry.Value < -fieldMaxInEntryUnits)
            {
                Field fieldSetPointBounded = new Field(
                    (this.SetpointParameterUserEntry.Value > 0) ? fieldMaxInEntryUnits : -fieldMaxInEntryUnits,
                    this.SetpointParameterUserEntry.Units);

                MessageBoxResult result = this.monitorPaneTemplate.ShowMessageBox(
                    string.Format("Setpoint value {0} is outside the bounds of ", this.setpointParameterUserEntry) +
                    string.Format("[-{0}, {1}] set by the current field platform configuration. ",
                                  fieldMaxInEntryUnits, fieldMaxInEntryUnits) +
                    string.Format("Would you like to ramp to {0}?", fieldSetPointBounded),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Hand,
                    MessageBoxResult.No);

                // No is also the default button, so dismissing the box cancels the ramp.
                if(result == MessageBoxResult.No)
                {
                    return;
                }

                this.SetpointParameterUserEntry = fieldSetPointBounded;
                this.UpdateAppearance();
            }

            try
            {
                this.model.StartGoToField(this.SetpointParameterUserEntry);
            }
            catch (System.ArgumentOutOfRangeException ex)
            {
                string deviceTripTime = "Error in " + this.model.DriverName + ".";
                this.monitorPaneTemplate.ShowErrorDialog(deviceTripTime, ex.Message);
            }
            catch (System.InvalidOperationException ex)
            {
                this.monitorPaneTemplate.LogError(ex.Message, Category.Error);
                string deviceTripTime = "Error in " + this.model.DriverName + ".";
                this.monitorPaneTemplate.ShowErrorDialog(deviceTripTime, ex.Message);
            }
            catch(InstrumentCommunicationException ex)
            {
                this.StopRefreshTimerAndReportError(ex);
            }
            catch(System.Exception exception)
            {
                // Unexpected failures at ramp start also disconnect the driver, unlike the handled
                // cases above.
                this.monitorPaneTemplate.ReportMonitorPaneOperationExceptionAndDisconnect(exception, "ZALSALIX monitor pane error starting field ramp");
            }
        }

        private void UpdateAppearance()
        {
            this.StartRampCommand.RaiseCanExecuteChanged();
        }

        private void StopRefreshTimerAndReportError(InstrumentCommunicationException ex)
        {
            this.monitorPaneTemplate.RefreshTimer.Stop();
            this.SetFaultOnMonitorPaneStatus();
            this.monitorPaneTemplate.ReportCommunicationsError(ex);
        }

        private void SetFaultOnMonitorPaneStatus()
        {
            // Shows the Fault wording whether or not the controller actually faulted, including
            // when communication failed.
            this.monitorPaneTemplate.Status = FieldControlState.Fault.GetDescription();
            this.monitorPaneTemplate.SetFault(this.model.FieldControlErrorMessage);
        }
    }
}
