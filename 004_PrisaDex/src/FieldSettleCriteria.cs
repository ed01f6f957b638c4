using System.ComponentModel;
using System.Runtime.Serialization;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Models;
using PrisaDex.MLInfrastructure.Services;
using MCSPlatformCommon.Interfaces;

namespace PrisaDex
{
    [DataContract(Namespace = "")]
    public class FieldSettleCriteria : ModelBase
    {
        public const double DefaultSettleBandValue = 1;

        private FieldSettleCriteriaValidator validator;

        private double minimumAssertionTime;

        private double settleTimeoutTime;

        private double fieldAveragingTime;

        private IUserPreferences userPreferences;

        public FieldSettleCriteria() :
            base()
        {
            FieldSettleBandsInGauss = new FieldSettleBandsInGauss();
            // Gauss is only a default until UserPreferences is set, and then the validator is
            // rebuilt in the preferred units.
            validator = new FieldSettleCriteriaValidator(MLInfrastructure.Enums.FieldUnits.Gauss);
        }

        /// <summary>
        /// To validate properly, must have access to UserPreference to obtain units.
        /// </summary>
        public IUserPreferences UserPreferences
        {
            get => userPreferences;
            set
            {
                if (userPreferences != null)
                {
                    // The handler is removed from the old preferences before the new one is
                    // attached, so only one source can swap the validator.
                    Utilities.RemoveWeakPropertyChangedHandler(userPreferences, UserPreferences_PropertyChanged);
                }

                userPreferences = value;
                // Setting null throws here or on the next line, because the units are read right
                // away.
                Utilities.AddWeakPropertyChangedHandler(userPreferences, UserPreferences_PropertyChanged);
                validator = new FieldSettleCriteriaValidator(userPreferences.PreferredFieldUnits);
                // Checks the current values again at once under the new unit limits.
                ValidateModel();
            }
        }


        [DataMember]
        public double MinimumAssertionTime
        {
            get => minimumAssertionTime;
            set
            {
                // Validation runs only when the value really changes.
                if (SetProperty(ref minimumAssertionTime, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public double SettleTimeoutTime
        {
            get => settleTimeoutTime;
            set
            {
                if (SetProperty(ref settleTimeoutTime, value))
                {
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public double FieldAveragingTime
        {
            get => fieldAveragingTime;
            set
            {
                if (SetProperty(ref fieldAveragingTime, value))
                {
                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// A vector of field-dependent settle bands. This vector was
        /// introduced to accommodate field-dependent noise behavior; for example, in a
        /// toroid magnet.
        /// The vector is accessed by index. The 0th element in the vector is used for a null
        /// field command and so on.
        /// The vector is only used when the band-switching feature is enabled.
        /// </summary>
        [DataMember]
        public FieldSettleBandsInGauss FieldSettleBandsInGauss { get; set; }

        public FieldSettleCriteria Copy()
        {
            // UserPreferences are not carried over, so the copy validates in Gauss until they are
            // set.
            var newModel = new FieldSettleCriteria
            {
                MinimumAssertionTime = MinimumAssertionTime,
                SettleTimeoutTime = SettleTimeoutTime,
                FieldAveragingTime = FieldAveragingTime
            };

            // Band values are copied into the new collection, so changing the copy's list does not
            // change this one.
            newModel.FieldSettleBandsInGauss.AddRange(FieldSettleBandsInGauss);
            return newModel;
        }

        /// <summary>
        /// Get the field settle band for the given index. NOTE: Index 0 is used for a null field command.
        /// </summary>
        public double GetFieldSettleBandInGauss(int index)
        {
            // A null list, a negative index or one past the end gives the default of 1 Gauss
            // instead of throwing.
            if (FieldSettleBandsInGauss == null || index >= FieldSettleBandsInGauss.Count || index < 0)
            {
                return DefaultSettleBandValue;
            }

            return FieldSettleBandsInGauss[index];
        }

        public override bool Equals(object obj)
        {
            if (obj is null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            return obj is FieldSettleCriteria fieldSettleCriteria
                   && Equals(fieldSettleCriteria);
        }

        public override int GetHashCode()
        {
            // Equality is tolerance-based on mutable values, so all instances share one hash code.
            return typeof(FieldSettleCriteria).GetHashCode();
        }

        protected virtual bool Equals(FieldSettleCriteria other)
        {
            var areEqual = MinimumAssertionTime.AreEqual(other.MinimumAssertionTime) &&
                           SettleTimeoutTime.AreEqual(other.SettleTimeoutTime) &&
                           FieldAveragingTime.AreEqual(other.FieldAveragingTime);

            if (areEqual)
            {
                if (FieldSettleBandsInGauss is null)
                {
                    areEqual = other.FieldSettleBandsInGauss is null;
                }
                else
                {
                    areEqual = FieldSettleBandsInGauss.AreEqual(other.FieldSettleBandsInGauss);
                }
            }

            return areEqual;
        }

        protected override FluentValidation.Results.ValidationResult Validate()
        {
            // Returns an empty, passing result when no validator is present.
            return validator?.Validate(this) ?? new FluentValidation.Results.ValidationResult();
        }

        private void UserPreferences_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a change of field units rebuilds the validator; other preference changes are
            // ignored.
            if (e.PropertyName == nameof(IUserPreferences.PreferredFieldUnits))
            {
                validator = new FieldSettleCriteriaValidator(userPreferences.PreferredFieldUnits);
                ValidateModel();
            }
        }
    }
}
