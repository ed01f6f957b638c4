using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using Prism.Mvvm;

namespace PrisaDex.ViewModels
{
    /// <summary>
    /// Monitor pane view model for a permanent magnet: shows the field and switches it between
    /// normal, zero and reversed.
    /// </summary>
    public class PermanentMagnetDriverMonitorViewModel : BindableBase
    {
        private const int RefreshInterval = 500;

        private readonly PermanentMagnetDriver model;
        private readonly IMonitorPaneTemplate monitorPaneTemplate;
        private readonly ManualResetEventSlim refreshResetEvent;
        private readonly int disconnectCallbackKey;
        private readonly IUserPreferences userPreferences;

        private PermanentMagnetFieldState fieldState;
        /// <summary>
        /// Set while a user-driven change is in progress so field-change events do not overwrite
        /// the selection mid-change.
        /// </summary>
        private bool fieldStateChanging;

        public PermanentMagnetDriverMonitorViewModel(PermanentMagnetDriver driver,
            IMonitorPaneTemplate monitorPaneTemplate,
            IUserPreferences userPreferences)
        {
            this.model = driver;
            this.monitorPaneTemplate = monitorPaneTemplate;
            this.userPreferences = userPreferences;

            WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.AddHandler(
                this.userPreferences, nameof(this.userPreferences.PropertyChanged), this.UserPreferences_PropertyChanged);

            this.refreshResetEvent = new ManualResetEventSlim(true);

            this.disconnectCallbackKey =
                this.model.RegisterDisconnectCallback(this.DisconnectCallback, 750);

            // Starts on Zero until a field change reports the actual state.
            this.SelectZeroFieldRadioButton();

            this.model.FieldChanged += this.Driver_OnFieldChanged;
            this.SetupTimer();
        }

        /// <summary>
        /// Selecting a state drives the magnet synchronously, with the status showing ramping for
        /// the duration of the move.
        /// </summary>
        public PermanentMagnetFieldState FieldState
        {
            get => this.fieldState;
            set {
                try
                {
                    this.fieldStateChanging = true;

                    // SetProperty returns false when the value is unchanged, so reselecting the
                    // current state does not move the magnet.
                    if (this.SetProperty(ref this.fieldState, value))
                    {
                        this.SetMonitorPaneStatusToRamping();
                        this.SetFieldToFieldState(value);
                        this.SetMonitorPaneStatusToOk();
                    }
                }
                finally
                {
                    this.fieldStateChanging = false;
                }
            }
        }

        /// <summary>
        /// Read each time it is bound; nothing here raises a change for it.
        /// </summary>
        public Visibility ReverseVisibility => 
            this.Settings.IsReversible ? Visibility.Visible : Visibility.Collapsed;

        private PermanentMagnetSettings Settings => (PermanentMagnetSettings)this.model.Settings;

        private void SetMonitorPaneStatusToRamping() =>
            this.monitorPaneTemplate.Status = FieldControlState.Ramping.GetDescription();

        private void SetFieldToFieldState(PermanentMagnetFieldState stateOfField)
        {
            int field = this.GetFieldValueFromFieldState(stateOfField);

            // The target is unit magnitude in tesla: +1, -1 or 0.
            this.model.GoToField(new Field(field, FieldUnits.Tesla));
        }

        /// <summary>
        /// Picks only the sign of the target. For example, with a nominal field of -0.3 T, Normal
        /// gives -1 and Reversed gives +1. A missing or zero nominal field gives 0 for both.
        /// </summary>
        private int GetFieldValueFromFieldState(PermanentMagnetFieldState stateOfField)
        {
            switch (stateOfField)
            {
                case PermanentMagnetFieldState.Normal:
                    if (this.Settings.NominalFieldInTesla > 0)
                    {
                        return 1;
                    }
                    else if (this.Settings.NominalFieldInTesla < 0)
                    {
                        return -1;
                    }
                    return 0;
                case PermanentMagnetFieldState.Zero:
                    return 0;
                case PermanentMagnetFieldState.Reversed:
                    if (this.Settings.NominalFieldInTesla > 0)
                    {
                        return -1;
                    }
                    else if (this.Settings.NominalFieldInTesla < 0)
                    {
                        return 1;
                    }
                    return 0;
                default:
                    throw new InvalidEnumArgumentException();
            }
        }

        private void SetMonitorPaneStatusToOk() => 
            this.monitorPaneTemplate.Status = FieldControlState.OK.GetDescription();

        /// <summary>
        /// Lets a disconnect wait up to 1 s for an in-flight refresh.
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
        
        private void Driver_OnFieldChanged(object sender, EventArgs e)
        {
            this.UpdateSelectedRadioButton();
        }

        /// <summary>
        /// Ticks that arrive while a refresh is running are dropped, so refreshes never overlap.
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
                    "Permanent magnet driver monitor error");
            }
            finally
            {
                this.refreshResetEvent.Set();
            }
        }

        private void UpdateField()
        {
            this.monitorPaneTemplate.Value = this.GetFieldText();
        }

        private string GetFieldText()
        {
            if (!this.model.Connected)
            {
                return "--";
            }

            var field = this.model.Field;

            if (field.Value == null)
            {
                return "--";
            }

            // A NaN reading shows as "Unknown", as distinct from "--" for no reading.
            if (double.IsNaN(field.Value.Value))
            {
                return "Unknown";
            }

            var engineeringNotation = field.Value.Value
                 .ToEngineeringNotationWithUnitPrefix(
                     this.userPreferences.PreferredFieldDigits,
                     EngineeringNotationWithUnitPrefix.OptionFlags.SignStrip,
                     "pmnkuµfaMGT");

            var units = field.Units.GetDescription();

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

        /// <summary>
        /// While disconnected, every tick resets the selection to Zero.
        /// </summary>
        private void SetMonitorPaneStatusToOff()
        {
            this.monitorPaneTemplate.Status = FieldControlState.Off.GetDescription();

            this.SelectZeroFieldRadioButton();
        }

        /// <summary>
        /// The selection follows the measured field only when it matches ±nominal and is non-zero;
        /// anything else selects Zero.
        /// </summary>
        private void UpdateSelectedRadioButton()
        {
            if (this.fieldStateChanging || !this.model.Connected)
            {
                return;
            }

            if (this.FieldIsNormal() && this.FieldIsNotZero())
            {
                this.SelectNormalFieldRadioButton();
            }
            else if (this.FieldIsReversed() && this.FieldIsNotZero())
            {
                this.SelectReversedFieldRadioButton();
            }
            else
            {
                this.SelectZeroFieldRadioButton();
            }
        }

        private bool FieldIsNormal() =>
            MathHelper.AreEqual(
                this.model.Field.ConvertTo(FieldUnits.Tesla).Value,
                this.Settings.NominalFieldInTesla);

        /// <summary>
        /// Compares the raw value in whatever units the driver reports; zero is zero in every unit
        /// here.
        /// </summary>
        private bool FieldIsNotZero() => 
            !MathHelper.AreEqual(this.model.Field.Value, 0);

        /// <summary>
        /// Writes the backing field rather than FieldState, so the magnet is not driven again.
        /// </summary>
        private void SelectNormalFieldRadioButton()
        {
            this.fieldState = PermanentMagnetFieldState.Normal;
            this.RaisePropertyChanged(nameof(this.FieldState));
        }

        private bool FieldIsReversed() =>
            MathHelper.AreEqual(
                this.model.Field.ConvertTo(FieldUnits.Tesla).Value,
                this.Settings.NominalFieldInTesla * -1);

        private void SelectReversedFieldRadioButton()
        {
            this.fieldState = PermanentMagnetFieldState.Reversed;
            this.RaisePropertyChanged(nameof(this.FieldState));
        }

        private void SelectZeroFieldRadioButton()
        {
            this.fieldState = PermanentMagnetFieldState.Zero;
            this.RaisePropertyChanged(nameof(this.FieldState));
        }

        /// <summary>
        /// Removes every subscription made in the constructor and SetupTimer.
        /// </summary>
        private void MonitorPaneTemplate_OnTemplateClosing(object sender, EventArgs e)
        {
            this.model.FieldChanged -= this.Driver_OnFieldChanged;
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
