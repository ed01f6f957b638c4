using System.ComponentModel;

using FluentValidation;
using PrisaDex.MCSPlatform.Utilities.ViewModels;
using MCSPlatformCommon.Interfaces;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using Prism.Events;

namespace PrisaDex
{
	/// <summary>
	/// Wraps FieldSettleCriteria for editing. Settle bands are stored in gauss and shown and
	/// entered in the user's preferred field units.
	/// </summary>
	public class FieldSettleCriteriaViewModel : SettingViewModelBase<FieldSettleCriteria>
	{
		#region Fields

		private readonly IUserPreferences userPreferences;

		#endregion

		#region Constructor

		public FieldSettleCriteriaViewModel(IUserPreferences userPreferences, IEventAggregator eventAggregator)
			: base(eventAggregator)
		{
			this.userPreferences = userPreferences;
			// A weak handler keeps the long-lived preferences object from holding this view model
			// alive.
			Utilities.AddWeakPropertyChangedHandler(this.userPreferences, UserPreferences_PropertyChanged);
		}

		#endregion

		#region Properties

		/// <summary>
		/// Range labels run from 350 kG down to 350 G, each ten times smaller than the one before,
		/// shown in the preferred units.
		/// </summary>
		public string Range0
		{
			get { return Field.Gauss(350e3).ConvertTo(userPreferences.PreferredFieldUnits).ToString(); }
		}

		public string Range1
		{
			get { return Field.Gauss(35e3).ConvertTo(userPreferences.PreferredFieldUnits).ToString(); }
		}

		public string Range2
		{
			get { return Field.Gauss(3.5e3).ConvertTo(userPreferences.PreferredFieldUnits).ToString(); }
		}

		public string Range3
		{
			get { return Field.Gauss(350).ConvertTo(userPreferences.PreferredFieldUnits).ToString(); }
		}

		public string Range0Tooltip
		{
			get { return "Settle band for the " + Range0 + " range"; }
		}

		public string Range1Tooltip
		{
			get { return "Settle band for the " + Range1 + " range"; }
		}

		public string Range2Tooltip
		{
			get { return "Settle band for the " + Range2 + " range"; }
		}

		public string Range3Tooltip
		{
			get { return "Settle band for the " + Range3 + " range"; }
		}

		public FieldSettleCriteria SettleCriteria
		{
			get { return Model; }
			set
			{
				// On a new model, the preferences are attached before validating so that
				// unit-dependent rules see the current units.
				if ((Model == null) || (!Model.Equals(value)))
				{
					Model = value;
					Model.UserPreferences = userPreferences;
					Model.ValidateModel();

					RaisePropertyChanged(nameof(SettleCriteria));
				}
			}
		}

		public double SettleTimeout
		{
			get { return SettleCriteria.SettleTimeoutTime; }
			set
			{
				if (MathHelper.AreEqual(SettleCriteria.SettleTimeoutTime, value))
					return;

				SettleCriteria.SettleTimeoutTime = value;
				Model.ValidateModel();
				RaisePropertyChanged(nameof(SettleTimeout));
			}
		}

		public double SettleMinimumAssertionTime
		{
			get { return SettleCriteria.MinimumAssertionTime; }
			set
			{
				if (MathHelper.AreEqual(SettleCriteria.MinimumAssertionTime, value))
					return;

				SettleCriteria.MinimumAssertionTime = value;
				Model.ValidateModel();
				RaisePropertyChanged(nameof(SettleMinimumAssertionTime));
			}
		}

		public double Range0SettleBand
		{
			// A Field with no value reads as NaN, which fails the validator's 0..max band check.
			get { return Field.Gauss(GetSettleBand(0)).ConvertTo(userPreferences.PreferredFieldUnits).Value ?? double.NaN; }
			set
			{
				// The value arrives in the user's units and is stored in gauss. For example, 0.5
				// when the units are kG is stored as 500.
				if (SetSettleBand(0, userPreferences.PreferredFieldUnits.ConvertTo(FieldUnits.Gauss, value)))
				{
					Model.ValidateModel();
					RaisePropertyChanged(nameof(Range0SettleBand));
				}
			}
		}

		public double Range1SettleBand
		{
			get { return Field.Gauss(GetSettleBand(1)).ConvertTo(userPreferences.PreferredFieldUnits).Value ?? double.NaN; }
			set
			{
				if (SetSettleBand(1, userPreferences.PreferredFieldUnits.ConvertTo(FieldUnits.Gauss, value)))
				{
					Model.ValidateModel();
					RaisePropertyChanged(nameof(Range1SettleBand));
				}
			}
		}

		public double Range2SettleBand
		{
			get { return Field.Gauss(GetSettleBand(2)).ConvertTo(userPreferences.PreferredFieldUnits).Value ?? double.NaN; }
			set
			{
				if (SetSettleBand(2, userPreferences.PreferredFieldUnits.ConvertTo(FieldUnits.Gauss, value)))
				{
					Model.ValidateModel();
					RaisePropertyChanged(nameof(Range2SettleBand));
				}
			}
		}

		public double Range3SettleBand
		{
			get { return Field.Gauss(GetSettleBand(3)).ConvertTo(userPreferences.PreferredFieldUnits).Value ?? double.NaN; }
			set
			{
				if (SetSettleBand(3, userPreferences.PreferredFieldUnits.ConvertTo(FieldUnits.Gauss, value)))
				{
					Model.ValidateModel();
					RaisePropertyChanged(nameof(Range3SettleBand));
				}
			}
		}

		#endregion

		#region Event handlers

		private void UserPreferences_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// A unit change alters every displayed band and label but none of the stored gauss
			// values, so only notifications and revalidation are needed.
			if (e.PropertyName == nameof(userPreferences.PreferredFieldUnits))
			{
				RaisePropertyChanged(nameof(Range0SettleBand));
				RaisePropertyChanged(nameof(Range1SettleBand));
				RaisePropertyChanged(nameof(Range2SettleBand));
				RaisePropertyChanged(nameof(Range3SettleBand));
				RaisePropertyChanged(nameof(Range0));
				RaisePropertyChanged(nameof(Range1));
				RaisePropertyChanged(nameof(Range2));
				RaisePropertyChanged(nameof(Range3));
				RaisePropertyChanged(nameof(Range0Tooltip));
				RaisePropertyChanged(nameof(Range1Tooltip));
				RaisePropertyChanged(nameof(Range2Tooltip));
				RaisePropertyChanged(nameof(Range3Tooltip));

				Model.ValidateModel();
			}
		}

		#endregion

		#region Methods

		private double GetSettleBand(int index)
		{
			return Model.GetFieldSettleBandInGauss(index);
		}

		#endregion

		/// <summary>
		/// Returns true only when the stored band changed. A list shorter than index+1 is padded
		/// with 1.0 G entries first, so indexing never runs past the end. For example, with Count 1
		/// and index 3, three entries are added.
		/// </summary>
		private bool SetSettleBand(int index, double value)
		{
			FieldSettleBandsInGauss bands = SettleCriteria.FieldSettleBandsInGauss;

			for (int i = bands.Count - 1; i < index; i++)
				bands.Add(1.0);

			// Values that are equal within tolerance leave the model alone, so callers skip the
			// redundant validation and notification.
			if (MathHelper.AreEqual(bands[index], value))
				return false;

			bands[index] = value;
			Model.ValidateModel();
			return true;
		}
	}
}
