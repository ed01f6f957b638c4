using System.ComponentModel;
using System.Linq;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Models;
using MCSPlatformCommon.Interfaces;
using Prism.Modularity;
using Prism.Mvvm;

namespace PrisaDex
{
    /// <summary>
    /// Wraps one calibration row for editing, showing its field in the user's preferred units while
    /// the model always keeps gauss.
    /// </summary>
    public class CurrentFieldRowViewModel : BindableBase
    {
        private readonly IUserPreferences userPreferences;

        public CurrentFieldRowViewModel(CurrentFieldRow currentFieldRow, IUserPreferences userPreferences)
        {
            Model = currentFieldRow;
            // Weak handlers let the row view model be collected even though the model and the
            // shared preferences outlive it.
            this.Model.AddWeakPropertyChangedHandler(Model_PropertyChanged);
            this.userPreferences = userPreferences;
            userPreferences.AddWeakPropertyChangedHandler(UserPreferences_PropertyChanged);
        }

        public CurrentFieldRow Model { get; }
        public int PreferredFieldDigits => userPreferences.PreferredFieldDigits;  // Not from model, but need to update when this changes
     
        public double Current
        {
            get { return Model.Current; }
            set
            {
                Model.Current = value;
                // Validation runs after every edit so errors show at once; an invalid current is
                // still stored in the model.
                Model.ValidateModel();
                RaisePropertyChanged();
            }
        }

        public  Field Field 
        {
            get { return Field.Gauss(Model?.Field).ConvertTo(userPreferences.PreferredFieldUnits); }
            set
            {
                // The model stores gauss, so input in any unit is converted first; if the
                // conversion gives no value the old field is kept but validation and notification
                // still run.
                Field newFieldSetpoint = value.ConvertTo(FieldUnits.Gauss);
                if (newFieldSetpoint.Value is double newGaussValue)
                {
                    Model.Field = newGaussValue;
                }
                Model.ValidateModel();
                RaisePropertyChanged();
            }
        }

        private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any model change may touch either column, so both are raised rather than mapping
            // property names.
            RaisePropertyChanged("Current");
            RaisePropertyChanged("Field");
        }

        private void UserPreferences_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A unit change alters how the field is shown, not its stored value.
            RaisePropertyChanged("Field");
            RaisePropertyChanged("PreferredFieldDigits");
        }
    }
}
