using System;
using System.Runtime.CompilerServices;
using Prism.Commands;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Models;
using MCSPlatformCommon.Interfaces;

namespace PrisaDex
{
    /// <summary>
    /// View model for the change control parameters dialog.
    /// </summary>
    public sealed class ChangeControlParametersDialogViewModel : ModelBase
    {
        #region Fields

        // The ChangeControlParametersDialog's validator.
        private readonly ChangeControlParametersDialogViewModelValidator validator;

        // The user preferences for this driver.
        private readonly IUserPreferences userPreferences;

        /// <summary>
        /// The new setpoint to set as well as some information on how to do it, for example the setpoint limit.
        /// </summary>
        private Field setPointField;

        /// <summary>
        /// The new ramp rate.  Note: Although the device can accept ramp rates in volts, we only support fields.
        /// </summary>
        private double rampRateInFieldPerSecond;

        private bool? dialogResult;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="ChangeControlParametersDialogViewModel"/> class.
        /// </summary>
        public ChangeControlParametersDialogViewModel(IUserPreferences userPreferences, Field setPointField, double rampRateInFieldPerSecond)
        {
            // Create validator and validate the model.
            validator = new ChangeControlParametersDialogViewModelValidator();

            // These setters run before OkCommand exists. That is why
            // SetPropertyAndValidateAllProperties calls OkCommand with a null check.
            SetPointField = setPointField;
            RampRateInFieldPerSecond = rampRateInFieldPerSecond;
            // SetProperty reports no change when an argument equals the field's default, for
            // example a ramp rate of 0. In that case the setters skip validation, so this explicit
            // call makes sure errors are set from the start.
            ValidateModel();

            // CanOk reads HasErrors, so the model has to be validated before this command is
            // created.
            OkCommand = new DelegateCommand(Ok, CanOk);
            CancelCommand = new DelegateCommand(Cancel);

            // handle changes to User Preferences.
            this.userPreferences = userPreferences;

            // The handler is weak so the long-lived preferences object does not keep this dialog's
            // view model alive.
            Utilities.AddWeakPropertyChangedHandler(this.userPreferences, UserPreferences_PropertyChanged);
        }

        /// <summary>
        /// Gets the ok command.
        /// </summary>
        public DelegateCommand OkCommand { get; }

        /// <summary>
        /// Gets the cancel command.
        /// </summary>
        public DelegateCommand CancelCommand { get; }

        #region Properties

        /// <summary>
        /// Gets the title.
        /// </summary>
        public string Title => "Field Control Parameters";

        /// <summary>
        /// Gets the ramp rate units.
        /// </summary>
        public string RampRateUnits => $"{userPreferences.PreferredFieldUnits.GetDescription()}/s";

        /// <summary>
        /// Gets the field precision for display.
        /// </summary>
        public int PreferredFieldDigits => userPreferences.PreferredFieldDigits;

        /// <summary>
        /// Gets or sets the setpoint field.
        /// </summary>
        public Field SetPointField
        {
            get => setPointField;
            set => SetPropertyAndValidateAllProperties(ref setPointField, value);
        }

        /// <summary>
        /// Gets or sets the dialog result.
        /// </summary>
        public bool? DialogResult
        {
            get => dialogResult;
            set => SetProperty(ref dialogResult, value);
        }
        
        /// <summary>
        /// Gets or sets The new maximum ramp rate.  Note: Although the device can accept ramp rates in volts, we only support fields.
        /// </summary>
        public double RampRateInFieldPerSecond
        {
            get => rampRateInFieldPerSecond;
            set => SetPropertyAndValidateAllProperties(ref rampRateInFieldPerSecond, value);
        }

        #endregion

        /// <inheritdoc />
        protected override FluentValidation.Results.ValidationResult Validate()
        {
            return validator.Validate(this);
        }

        #region Private Methods

        private void SetPropertyAndValidateAllProperties<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            // An unchanged value skips both revalidation and the CanExecute refresh.
            if (!SetProperty(ref storage, value, propertyName))
            {
                return;
            }

            // Every property is revalidated, not only the one that changed, so all error states
            // stay consistent.
            ValidateModel();
            // This lets the OK button re-query CanOk after each change. The null check covers the
            // constructor, where this runs before OkCommand is assigned.
            OkCommand?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Ok Command
        /// </summary>
        private void Ok()
        {
            DialogResult = true;
        }

        /// <summary>
        /// The condition under which the ok command can execute.
        /// </summary>
        /// <returns>True if the Ok command can execute else false.</returns>
        private bool CanOk()
        {
            // HasErrors reflects the last ValidateModel run, so this is only current if every
            // setter revalidates.
            return HasErrors == false;
        }

        /// <summary>
        /// Cancel Command
        /// </summary>
        private void Cancel()
        {
            DialogResult = false;
        }

        private void UserPreferences_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Update the view model when the User preferences change, for example if the
            // display resolution changed then update the display in the view.
            if (e.PropertyName.Equals(nameof(IUserPreferences.PreferredFieldDigits)))
            {
                RaisePropertyChanged(nameof(PreferredFieldDigits));
                // The ramp rate is raised again so the view reformats it with the new number of
                // digits. The stored value itself is unchanged.
                RaisePropertyChanged(nameof(RampRateInFieldPerSecond));
            }
        }

        #endregion
    }
}
