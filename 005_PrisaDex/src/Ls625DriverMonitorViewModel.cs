using System;
using System.ComponentModel;
using System.Windows;

using Prism.Commands;
using Prism.Mvvm;

using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.Drivers;


namespace PrisaDex
{
    /// <summary>
    /// Monitor pane view model for the 625. It starts field ramps and mirrors the field value and
    /// control state from the data channels.
    /// </summary>
    public class Ls625DriverMonitorViewModel : BindableBase
    {
        #region Private Fields

        private readonly IFieldController model;

        private readonly IMonitorPaneTemplate monitorPaneTemplate;

        private readonly Ls625CommonDataChannels dataChannels;

        private Field setpointParameter = Field.Tesla(0);

        #endregion

        public Ls625DriverMonitorViewModel(
            IFieldController driver,
            Ls625CommonDataChannels dataChannels,
            IMonitorPaneTemplate monitorPaneTemplate)
        {
            this.model = driver;
            this.dataChannels = dataChannels;
            this.monitorPaneTemplate = monitorPaneTemplate;
            // CanStartRamp queries the device, so every RaiseCanExecuteChanged call costs a device
            // read.
            this.StartRampCommand = new DelegateCommand(this.StartRamp, this.CanStartRamp);
            AddDataChannelEventHandlers();
        }

        #region Public Properties

        /// <summary>
        /// Sets the magnet field to drive to.
        /// </summary>
        public Field SetpointParameter
        {
            get { return this.setpointParameter; }
            set
            {
                SetProperty(ref this.setpointParameter, value);

                UpdateAppearance();
            }
        }

        #endregion

        #region Commands

        public DelegateCommand StartRampCommand { get; }

        private void StartRamp()
        {
            // A setpoint with no value does nothing.
            if (this.setpointParameter.Value.HasValue)
            {
                try
                {
                    this.model.StartGoToField(this.setpointParameter);
                }
                catch (ArgumentOutOfRangeException ex)
                {
                    string header = $"Error in {this.model.DriverName}.";

                    this.monitorPaneTemplate.ShowErrorDialog(header, ex.Message, MessageBoxImage.Warning, "", null);
                }
                catch (InvalidOperationException ex)
                {
                    this.monitorPaneTemplate.LogError(ex.ToString(), Category.Exception);
                    string header = $"Error in {this.model.DriverName}.";

                    this.monitorPaneTemplate.ShowErrorDialog(header, ex.Message, MessageBoxImage.Warning, "", null);
                }
                catch (InstrumentCommunicationException ex)
                {
                    this.monitorPaneTemplate.ReportCommunicationsError(ex);
                }
                catch (Exception ex)
                {
                    this.monitorPaneTemplate.ReportMonitorPaneOperationExceptionAndDisconnect(
                        ex, "LS625 monitor pane error starting field ramp");
                }
            }
        }

        private bool CanStartRamp()
        {
            try
            {
                if (this.model.Connected)
                {
                    if (this.setpointParameter.Value.HasValue)
                    {
                        if (this.model.Field.Value.HasValue)
                        {
                            // Ramping is disabled when the field (in tesla) already equals the
                            // setpoint taken in tesla. The field is read twice here.
                            return !MathHelper.AreEqual(this.model.Field.Value, this.setpointParameter.ConvertTo(FieldUnits.Tesla).Value);
                        }
                    }
                }
            }
            catch (InstrumentCommunicationException ex)
            {
                this.monitorPaneTemplate.ReportCommunicationsError(ex);
            }

            return false;
        }

        private void UpdateAppearance()
        {
            this.StartRampCommand.RaiseCanExecuteChanged();
        }
        #endregion

        #region Event Handling
        private void AddDataChannelEventHandlers()
        {
            // Without data channels, the pane never updates its value or status.
            if (this.dataChannels == null)
            {
                return;
            }

            // Weak handlers keep the channels from holding this view model alive.
            this.dataChannels.FieldDataChannel.AddWeakPropertyChangedHandler(this.FieldDataChannel_PropertyChanged);

            this.dataChannels.FieldControlStateDataChannel.AddWeakPropertyChangedHandler(
                this.FieldControlStateChannel_PropertyChanged);
        }

        private void FieldControlStateChannel_PropertyChanged(
            object sender,
            PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "Value")
            {
                return;
            }

            try
            {
                switch ((FieldControlState?)(this.dataChannels.FieldControlStateDataChannel.Value as int?))
                {
                    case FieldControlState.Off:
                        this.monitorPaneTemplate.Status = FieldControlState.Off.GetDescription();
                        this.monitorPaneTemplate.ClearFault();
                        break;

                    case FieldControlState.OK:
                        this.monitorPaneTemplate.Status = FieldControlState.OK.GetDescription();
                        this.monitorPaneTemplate.ClearFault();
                        break;

                    // Settling leaves the status and fault unchanged.
                    case FieldControlState.Settling:
                        break;

                    case FieldControlState.Ramping:
                        this.monitorPaneTemplate.Status = FieldControlState.Ramping.GetDescription();
                        this.monitorPaneTemplate.ClearFault();
                        break;

                    case FieldControlState.Fault:
                        this.monitorPaneTemplate.Status = FieldControlState.Fault.GetDescription();
                        this.monitorPaneTemplate.SetFault(this.model.FieldControlErrorMessage);
                        break;

                    default:
                        // The message reports the driver's state, which may differ from the
                        // channel value that was switched on.
                        throw new NotImplementedException(
                            $"The {nameof(FieldControlState)} enumeration value, {this.model.FieldControlState}, is not implemented.");
                }
            }
            catch (Exception ex)
            {
                this.monitorPaneTemplate.ReportMonitorPaneOperationException(
                    ex, "LS625 monitor pane error updating field control state");
            }
        }

        private void FieldDataChannel_PropertyChanged(
            object sender,
            PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "Value")
            {
                return;
            }

            try
            {
                // Shown only when the channel holds a Field.
                if (this.dataChannels.FieldDataChannel.Value is Field field)
                {
                    this.monitorPaneTemplate.Value = this.model.Connected ? field.ToString() : "--";
                }
            }
            catch (Exception ex)
            {
                this.monitorPaneTemplate.ReportMonitorPaneOperationException(
                    ex, "LS625 monitor pane error updating field value");
            }
        }
        #endregion
    }
}
