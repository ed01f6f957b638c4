using Newtonsoft.Json;
using System.Runtime.Serialization;
using FluentValidation.Results;
using PrisaDex.MLInfrastructure;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using PrisaDex.MLInfrastructure.Models;
using PrisaDex.MLInfrastructure.Types;

namespace PrisaDex
{
	/// <summary>
	/// Closed-loop field control settings: PID-style gains, bandwidth, ramp and settle limits, plus
	/// the settle criteria and slew-rate parameters as owned child data.
	/// </summary>
	[DataContract(Namespace = "")]
	public class ClosedLoopControlConfiguration : FieldControlConfiguration
	{
		private FieldSettleCriteria settleCriteria;

		[JsonConstructor]
		public ClosedLoopControlConfiguration(MagnetConfiguration magnetConfiguration)
			: base(magnetConfiguration)
		{
			// Gives new instances non-null settle criteria, so the setter registers a child model
			// and handlers from the start.
			this.SettleCriteria = new FieldSettleCriteria();
		}

		/// <summary>
		/// Copy constructor that takes each field separately, because the base copy constructor
		/// copies only RegistrationType.
		/// </summary>
		public ClosedLoopControlConfiguration(ClosedLoopControlConfiguration other)
			: base(other)
		{
			// Copies the magnet configuration so the copy never shares it or its event handlers
			// with the source.
			this.MagnetConfiguration = other.MagnetConfiguration.Copy();
			this.RampRateInVoltsPerSecond = other.RampRateInVoltsPerSecond;
			this.SettleTimeInSeconds = other.SettleTimeInSeconds;
			this.BandWidth = other.BandWidth;
			this.Derivative = other.Derivative;
			this.Gain = other.Gain;
			this.Integral = other.Integral;
			this.MaxFieldSetpointInGauss = other.MaxFieldSetpointInGauss;
			this.MaxRampRateInGaussPerSecond = other.MaxRampRateInGaussPerSecond;
			// Goes through the setter, so a non-null copy is registered as a child and gets its
			// own handlers.
			this.SettleCriteria = other.SettleCriteria?.Copy();
			this.Comment = other.Comment;

			// A null list stays null rather than becoming empty, so Equals still tells the two
			// apart.
			if (other.SlewRateLimitParams != null)
			{
				this.SlewRateLimitParams = new CollectionOfDouble();
				this.SlewRateLimitParams.AddRange(other.SlewRateLimitParams);
			}
			this.RegistrationType = other.RegistrationType;
		}

		[DataMember]
		public double? RampRateInVoltsPerSecond { get; set; }

		[DataMember]
		public double? SettleTimeInSeconds { get; set; }

		[DataMember]
		public double? Gain { get; set; }

		[DataMember]
		public double? Integral { get; set; }

		[DataMember]
		public double? Derivative { get; set; }

		[DataMember]
		public double? BandWidth { get; set; }

		[DataMember]
		public FieldSettleCriteria SettleCriteria
		{
			get => this.settleCriteria;
			set
			{
				// Unhooks the previous criteria first so a replaced instance no longer forwards
				// errors here.
				void RemoveHandlers()
				{
					if (this.settleCriteria == null)
					{
						return;
					}

					if (this.ChildModels.Contains(this.settleCriteria))
					{
						this.ChildModels.Remove(this.settleCriteria);
					}

					WeakEventManager<INotifyDataErrorInfo, DataErrorsChangedEventArgs>.RemoveHandler((INotifyDataErrorInfo)this.settleCriteria, nameof(INotifyDataErrorInfo.ErrorsChanged), SettleCriteria_ErrorsChanged);
					WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.RemoveHandler((INotifyPropertyChanged)this.settleCriteria, "PropertyChanged", SettleCriteria_PropertyChanged);
				}

				void AddHandlers()
				{
					if (this.settleCriteria == null)
					{
						return;
					}

					this.ChildModels.Add(value);

					WeakEventManager<INotifyDataErrorInfo, DataErrorsChangedEventArgs>.AddHandler((INotifyDataErrorInfo)this.settleCriteria, nameof(INotifyDataErrorInfo.ErrorsChanged), SettleCriteria_ErrorsChanged);
					WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.AddHandler((INotifyPropertyChanged)this.settleCriteria, "PropertyChanged", SettleCriteria_PropertyChanged);
				}

				// The order matters: remove from the old value, assign, then add for the new one.
				RemoveHandlers();

				this.settleCriteria = value;

				AddHandlers();
			}
		}

		[DataMember]
		public CollectionOfDouble SlewRateLimitParams { get; set; }

		protected override string FilePrefix => "ClosedLoop";

		/// <summary>
		/// Equality is by value, but GetHashCode returns a per-instance id, so equal copies hash
		/// differently in sets and dictionaries.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}

			if (ReferenceEquals(this, obj))
			{
				return true;
			}

			return obj is ClosedLoopControlConfiguration otherConfiguration && this.Equals(otherConfiguration);
		}

		public override FieldControlConfiguration Copy() => new ClosedLoopControlConfiguration(this);

		public override int GetHashCode() => base.GetHashCode();

		/// <summary>
		/// Payloads saved without settle criteria get defaults, so later code can count on a
		/// non-null value.
		/// </summary>
		[OnDeserialized]
		protected void OnDeserialized(StreamingContext context)
		{
			base.OnDeserialized(context);

			if (this.SettleCriteria == null)
			{
				this.SettleCriteria = new FieldSettleCriteria();
			}
		}

		/// <summary>
		/// MaxFieldSetpoint and MaxRampRate are compared in the base; SettleCriteria and
		/// SlewRateLimitParams only after the numeric fields match.
		/// </summary>
		protected virtual bool Equals(ClosedLoopControlConfiguration other)
		{
			var baseEquals = base.Equals(other) &&
				MathHelper.AreEqual(this.Gain, other.Gain) &&
				MathHelper.AreEqual(this.Integral, other.Integral) &&
				MathHelper.AreEqual(this.Derivative, other.Derivative) &&
				MathHelper.AreEqual(this.BandWidth, other.BandWidth) &&
				MathHelper.AreEqual(this.RampRateInVoltsPerSecond, other.RampRateInVoltsPerSecond) &&
				MathHelper.AreEqual(this.SettleTimeInSeconds, other.SettleTimeInSeconds);

			if (baseEquals)
			{
				// Two null lists are equal, but a null list never equals a present one.
				baseEquals = this.SlewRateLimitParams?.AreEqual(other.SlewRateLimitParams) ?? other.SlewRateLimitParams == null;
			}

			if (baseEquals)
			{
				baseEquals = this.SettleCriteria?.Equals(other.SettleCriteria) ?? other.SettleCriteria == null;
			}

			return baseEquals;
		}

		private void SettleCriteria_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
		}

		private void SettleCriteria_ErrorsChanged(object sender, DataErrorsChangedEventArgs e) => this.OnErrorsChanged(e);
	}
}
