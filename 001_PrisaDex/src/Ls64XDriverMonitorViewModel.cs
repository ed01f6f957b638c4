using System; 
using System.ComponentModel; 
using System.Windows; 

using PrisaDex.MLInfrastructure; 
using PrisaDex.MLInfrastructure.Enums; 

using MCSPlatformCommon.Communicators; 
using MCSPlatformCommon.Drivers; 

using Prism.Commands; 
using Prism.Mvvm; 

namespace PrisaDex 
{ 
    /// <summary> 
    /// Defines the view model for a LS-64X CVS that is used to populate a monitor pane template. 
    /// </summary> 
    public class Ls64XDriverMonitorViewModel : BindableBase 
    { 
        private const int CurrentSignificantDigits = 5; 
        private const string CurrentUnits = "A"; 
        private readonly Ls64XDriver model; 
        private readonly IMonitorPaneTemplate monitorPaneTemplate; 
        private double rampRateParameter; 
        private double setpointParameter; 

        /// <summary> 
        /// Initializes a new instance of the <see cref="Ls64XDriverMonitorViewModel" /> class. 
        /// </summary> 
        /// <param name="driver">The LS-64X driver.</param> 
        /// <param name="monitorPaneTemplate">The monitor pane template that this class populates.</param> 
        public Ls64XDriverMonitorViewModel(IMagnetPowerSupplyDriver driver, IMonitorPaneTemplate monitorPaneTemplate) 
        { 
            // The cast throws InvalidCastException if another IMagnetPowerSupplyDriver is passed
            // in.
            model = (Ls64XDriver)driver; 
            this.monitorPaneTemplate = monitorPaneTemplate; 
            this.monitorPaneTemplate.TemplateClosing += MonitorPaneTemplate_OnTemplateClosing; 

            StartRampCommand = new DelegateCommand(StartRamp, CanStartRamp); 

            // Weak subscriptions let the driver, which outlives the pane, avoid keeping this view
            // model alive.
            WeakEventManager<Ls64XDriver, EventArgs>.AddHandler( 
                source: model, 
                eventName: nameof(Ls64XDriver.ConnectionComplete), 
                handler: Model_ConnectionComplete); 

            WeakEventManager<Ls64XDriver, EventArgs>.AddHandler( 
                source: model, 
                eventName: nameof(Ls64XDriver.DisconnectionComplete), 
                handler: Model_DisconnectionComplete); 

            // The pane shows the not-connected state until ConnectionComplete arrives.
            SetNotConnectedValues(); 
            Utilities.AddWeakPropertyChangedHandler(model, Model_PropertyChanged); 
            AddDataChannelEventHandlers(); 
        } 

        /// <summary> 
        /// Gets or sets the current ramp rate in units of amps per seconds (A/s).
        /// </summary> 
        public double RampRateParameter 
        { 
            get { return rampRateParameter; } 
            set 
            { 
                // The command state is refreshed after every set, even when the value is
                // unchanged.
                SetProperty(ref rampRateParameter, value); 
                UpdateAppearance(); 
            } 
        } 

        /// <summary> 
        /// Gets or sets the programmed current setpoint in units of amps (A). 
        /// </summary> 
        public double SetpointParameter 
        { 
            get { return setpointParameter; } 
            set 
            { 
                SetProperty(ref setpointParameter, value); 
                UpdateAppearance(); 
            } 
        } 

        /// <summary> 
        /// Gets the command that starts the current ramp. 
        /// </summary> 
        public DelegateCommand StartRampCommand { get; } 

        private void AddDataChannelEventHandlers() 
        { 
            if (model == null) 
            { 
                return; 
            } 

            Utilities.AddWeakPropertyChangedHandler(model.CurrentAmplitudeDataChannel, CurrentAmplitudeDataChannel_PropertyChanged); 
            Utilities.AddWeakPropertyChangedHandler(model.CurrentRampRateDataChannel, CurrentRampRateDataChannel_PropertyChanged); 
        } 

        private bool CanStartRamp() 
        { 
            try 
            { 
                if (!model.Connected) 
                { 
                    return false; 
                } 

                // Ramping is enabled only when connected and the output differs from the setpoint.
                // Each evaluation reads OutputCurrent.
                return !MathHelper.AreEqual(model.OutputCurrent, setpointParameter); 
            } 
            catch (InstrumentCommunicationException ex) 
            { 
                // Communication failures are reported here and the ramp stays disabled.
                monitorPaneTemplate.ReportCommunicationsError(ex); 
            } 

            return false; 
        } 

        private void CurrentAmplitudeDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e) 
        { 
            if (e.PropertyName != nameof(IDataChannel.Value)) 
            { 
                return; 
            } 

            try 
            { 
                // A value that is not a double, including null, is ignored.
                if (!(model.CurrentAmplitudeDataChannel.Value is double currentAmplitude)) 
                { 
                    return; 
                } 

                monitorPaneTemplate.Value = FormatValue(currentAmplitude, CurrentSignificantDigits, CurrentUnits); 
                monitorPaneTemplate.Status = model.IsCurrentRamping ? "Ramping" : "Ok"; 
            } 
            catch (Exception ex) 
            { 
                monitorPaneTemplate.ReportMonitorPaneOperationException(ex, "Ls64X monitor pane error updating current amplitude data channel"); 
            } 
        } 

        private void CurrentRampRateDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e) 
        { 
            if (e.PropertyName != nameof(IDataChannel.Value)) 
            { 
                return; 
            } 

            try 
            { 
                if (!(model.CurrentRampRateDataChannel.Value is double currentRampRate)) 
                { 
                    return; 
                } 

                RampRateParameter = currentRampRate; 
            } 
            catch (Exception ex) 
            { 
                monitorPaneTemplate.ReportMonitorPaneOperationException(ex, "Ls64X monitor pane error updating current ramp rate data channel"); 
            } 
        } 

        private string FormatValue(double value, int significantDigits, string units) 
        { 
            return EngineeringNotationWithUnitPrefix.ToEngineeringNotationWithUnitPrefix(value, significantDigits, EngineeringNotationWithUnitPrefix.OptionFlags.Abbreviated) + units; 
        } 

        private void Model_ConnectionComplete(object sender, EventArgs e) 
        { 
            monitorPaneTemplate.Status = "Ok"; 
            monitorPaneTemplate.RefreshTimer.Start(); 
            // A null property name tells bindings that every property changed.
            RaisePropertyChanged(null); 
        } 

        private void Model_DisconnectionComplete(object sender, EventArgs e) 
        { 
            SetNotConnectedValues(); 
            RaisePropertyChanged(null); 
            // Faults are cleared after a disconnect so that an old fault does not persist on a
            // pane that is not connected.
            monitorPaneTemplate.ClearFault(); 
        } 

        private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e) 
        { 
            try 
            { 
                // Property changes are ignored while disconnected, so the status and fault display
                // are left alone.
                if (!model.Connected) 
                { 
                    return; 
                } 

                if (e.PropertyName.Equals(nameof(Ls64XDriver.IsCurrentRamping))) 
                { 
                    monitorPaneTemplate.Status = model.IsCurrentRamping ? "Ramping" : "Ok"; 
                } 

                if (e.PropertyName.Equals(nameof(Ls64XDriver.SetCurrent))) 
                { 
                    RaisePropertyChanged(nameof(SetpointParameter)); 
                } 

                if (e.PropertyName.Equals(nameof(Ls64XDriver.CurrentRampRate))) 
                { 
                    RaisePropertyChanged(nameof(RampRateParameter)); 
                } 

                // The fault state is re-evaluated on every property change, not only on changes
                // related to errors.
                if (model.HasInstrumentErrors) 
                { 
                    monitorPaneTemplate.SetFault(model.InstrumentErrorMessage); 
                } 
                else 
                { 
                    monitorPaneTemplate.ClearFault(); 
                } 
            } 
            catch (Exception ex) 
            { 
                monitorPaneTemplate.ReportMonitorPaneOperationException(ex, "Ls64X monitor pane error processing model property changed"); 
            } 
        } 

        private void MonitorPaneTemplate_OnTemplateClosing(object sender, EventArgs e) 
        { 
            // Unsubscribing here drops the template's strong reference to this view model. The
            // handlers on the data channels and the property changes stay weak.
            monitorPaneTemplate.TemplateClosing -= MonitorPaneTemplate_OnTemplateClosing; 
            WeakEventManager<Ls64XDriver, EventArgs>.RemoveHandler(model, nameof(Ls64XDriver.ConnectionComplete), Model_ConnectionComplete); 
            WeakEventManager<Ls64XDriver, EventArgs>.RemoveHandler(model, nameof(Ls64XDriver.DisconnectionComplete), Model_DisconnectionComplete); 
        } 

        private void SetNotConnectedValues() 
        { 
            monitorPaneTemplate.Value = "--"; 
            monitorPaneTemplate.Status = "Not connected"; 
        } 

        private void StartRamp() 
        { 
            try 
            { 
                // The rate is written before the ramp starts so that the ramp uses it.
                model.CurrentRampRate = RampRateParameter; 
                model.StartRampToCurrent(setpointParameter); 
            } 
            catch (ArgumentOutOfRangeException argumentOutOfRangeException) 
            { 
                var message = $"Error in {model.DriverName}."; 
                monitorPaneTemplate.ShowErrorDialog(message, argumentOutOfRangeException.Message, MessageBoxImage.Exclamation); 
            } 
            catch (InvalidOperationException invalidOperationException) 
            { 
                monitorPaneTemplate.LogError(invalidOperationException.Message, Category.Exception); 
                var message = $"Error in {model.DriverName}."; 
                monitorPaneTemplate.ShowErrorDialog(message, invalidOperationException.Message, MessageBoxImage.Exclamation); 
            } 
            catch (InstrumentCommunicationException ex) 
            { 
                monitorPaneTemplate.ReportCommunicationsError(ex); 
            } 
            catch (Exception ex) 
            { 
                // Any unexpected failure also disconnects, unlike the expected exception types
                // handled above.
                monitorPaneTemplate.ReportMonitorPaneOperationExceptionAndDisconnect(ex, "LS64x monitor pane error starting field ramp"); 
            } 
        } 

        private void UpdateAppearance() 
        { 
            StartRampCommand.RaiseCanExecuteChanged(); 
        } 
    } 
} 
