using System;
using System.ComponentModel;
using System.Globalization;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.Drivers;
using Prism.Commands;
using Prism.Mvvm;

namespace PrisaDex
{
    /// <summary>
    /// Monitor pane view model for the open loop field controller: shows the field value and ramp
    /// state from the driver's data channels and starts a ramp to the setpoint.
    /// </summary>
    public class OpenLoopFieldControllerMonitorViewModel : BindableBase
    {
        #region methods

        public OpenLoopFieldControllerMonitorViewModel(OpenLoopFieldControllerDriver model, IMonitorPaneTemplate monitorPaneTemplate)
        {
            this.model = model;
            this.monitorPaneTemplate = monitorPaneTemplate;
            this.monitorPaneTemplate.ValueVisible = true;
            this.monitorPaneTemplate.StatusVisible = true;
            this.fieldTextConverter = new MCSPlatform.FieldToFormattedTextConverter();
            this.StartRampCommand = new DelegateCommand(this.StartRamp, this.CanStartRamp);

            this.AddDataChannelEventHandlers();
            // The handler is weak, so the driver does not keep this view model alive after its
            // pane is gone.
            MLInfrastructure.Utilities.AddWeakPropertyChangedHandler(this.model, this.Model_PropertyChanged);
            // Runs once at start so the command state and the disconnected display match the
            // initial state; connected is read from the driver, so a pane created while
            // disconnected first shows the disconnected text.
            this.connected = this.model.Connected;
            this.UpdateAppearance();
        }

        #endregion methods

        #region properties

        public Field Setpoint
        {
            get => this.setpoint;
            set
            {
                // Skips the refresh only when nothing changed and the units match; a unit change
                // alone still refreshes the appearance.
                if (!this.SetProperty(ref this.setpoint, value) && this.setpoint?.Units == value?.Units)
                {
                    return;
                }

                // SetProperty has already stored the value when it changed; this assignment also
                // covers the path where it reported no change but the units differ.
                this.setpoint = value;
                this.UpdateAppearance();
            }
        }
        public DelegateCommand StartRampCommand { get; }

        public bool FieldControlCurrentInAmpsSupported
        {
            get => this.model.FieldControlCurrentInAmpsSupported;
        }

        public double FieldControlCurrentInAmps
        {
            get => this.model.FieldControlCurrentInAmps;
        }

        public bool ShowFieldControls
        {
            // While disconnected the controls stay visible, so the field warning shows only for a
            // connected driver that cannot do field.
            get => this.model.CanDoField == true || this.model.Connected == false;
        }

        public bool ShowFieldWarning
        {
            get => !this.ShowFieldControls;
        }

        #endregion properties

        #region command handlers

        private void StartRamp()
        {
            // A setpoint with no numeric value is ignored and no ramp is started.
            if (this.setpoint.Value.HasValue)
            {
                try
                {
                    this.model.StartGoToField(this.setpoint);
                }
                catch (InstrumentCommunicationException exc)
                {
                    this.monitorPaneTemplate.ReportCommunicationsError(exc);
                }
            }
        }

        private bool CanStartRamp()
        {
            try
            {
                // A ramp is offered only when connected, field capable, both the setpoint and the
                // present field have values, and they differ in the field's units; a setpoint
                // equal to the present field disables the command.
                return this.model.Connected && this.model.CanDoField && this.setpoint.Value.HasValue && (this.model.Field.Value.HasValue && MathHelper.AreEqual(this.model.Field.Value, this.setpoint.ConvertTo(this.model.Field.Units).Value) == false) ? true : false;
            }
            catch (InstrumentCommunicationException exc)
            {
                // Reading the driver state can fail on the instrument link; the error is shown in
                // the pane and the command is reported as unavailable.
                this.monitorPaneTemplate.ReportCommunicationsError(exc);
            }

            return false;
        }

        #endregion command handlers

        #region private methods

        private void UpdateAppearance()
        {
            // The command state and visibility flags are refreshed on every call, whatever the
            // connection state.
            this.StartRampCommand.RaiseCanExecuteChanged();
            this.RaisePropertyChanged(nameof(this.ShowFieldControls));
            this.RaisePropertyChanged(nameof(this.ShowFieldWarning));

            if (!this.connected)
            {
                this.ShowDisconnectedState();
            }
        }

        private void UpdateField(object field)
        {
            this.monitorPaneTemplate.Value = (string)this.fieldTextConverter.Convert(field, typeof(string), null, CultureInfo.InvariantCulture);
        }

        private void AddDataChannelEventHandlers()
        {
            if (this.model == null) return;

            MLInfrastructure.Utilities.AddWeakPropertyChangedHandler(this.model.FieldDataChannel, (sender, args) =>
            {
                // Only "Value" changes on the field channel update the displayed text.
                OnDataChannelValueChanged(sender, args, this.UpdateField);
            });

            MLInfrastructure.Utilities.AddWeakPropertyChangedHandler(this.model.FieldControlStateDataChannel, (sender, args) =>
            {
                OnDataChannelValueChanged(sender, args, value =>
                {
                    var state = (FieldControlState)value;

                    switch (state)
                    {
                        case FieldControlState.OK:
                            this.monitorPaneTemplate.Status = state.GetDescription();
                            this.monitorPaneTemplate.ClearFault();

                            break;

                        case FieldControlState.Ramping:
                            this.monitorPaneTemplate.Status = state.GetDescription();
                            this.monitorPaneTemplate.ClearFault();

                            break;

                        case FieldControlState.Settling:
                            this.monitorPaneTemplate.Status = state.GetDescription();
                            this.monitorPaneTemplate.ClearFault();

                            break;

                        // Only a fault sets a fault, using the driver's error message; the other
                        // handled states clear it.
                        case FieldControlState.Fault:
                            this.monitorPaneTemplate.Status = state.GetDescription();
                            this.monitorPaneTemplate.SetFault(this.model.FieldControlErrorMessage);

                            break;

                        // Off leaves the status and fault untouched.
                        case FieldControlState.Off:
                            // do nothing
                            break;

                        default:
                            // A new state value reaches here and throws inside the channel
                            // handler, so each new enum member needs its own case.
                            throw new NotImplementedException($"The {nameof(FieldControlState)} enumeration value, {this.model.FieldControlState}, is not implemented.");
                    }
                });
            });
        }

        private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                if (e.PropertyName == nameof(this.model.Connected))
                {
                    // Cached so UpdateAppearance can show the disconnected text without reading
                    // the driver again.
                    this.connected = this.model.Connected;
                    this.UpdateAppearance();
                }
            }
            catch (Exception ex)
            {
                // Errors are reported to the pane instead of propagating into the driver's
                // property change event.
                this.monitorPaneTemplate.ReportMonitorPaneOperationException(ex, "Open loop field control error when processing model property changed");
            }
        }

        internal static void OnDataChannelValueChanged(object sender, PropertyChangedEventArgs e, Action<object> action)
        {
            // Other property changes on a data channel are ignored; the sender must be a
            // DataChannel or the cast throws.
            if (e.PropertyName != "Value") return;

            var dataChannel = (MCSPlatformCommon.DataFeed.DataChannel)sender;
            action(dataChannel.Value);
        }

        #endregion private methods

        #region fields

        private readonly OpenLoopFieldControllerDriver model;
        private readonly IMonitorPaneTemplate monitorPaneTemplate;
        private readonly MCSPlatform.FieldToFormattedTextConverter fieldTextConverter;
        private bool connected;
        /// <summary>
        /// Starts at zero gauss so Setpoint and CanStartRamp never see a null setpoint before the
        /// user enters one.
        /// </summary>
        private Field setpoint = Field.Gauss(0.0);

        #endregion fields

        #region private methods

        private void ShowDisconnectedState()
        {
            this.monitorPaneTemplate.Value = "--";
            this.monitorPaneTemplate.Status = "Disconnected";
            this.monitorPaneTemplate.ClearFault();
        }

        #endregion private methods
    }
}
