using System.Runtime.Serialization;
using FluentValidation.Results;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Models;
using PrisaDex.MLInfrastructure.Services;
using System;
using System.ComponentModel;
using System.Windows;
using PrisaDex.MCSPlatform.Models;

namespace PrisaDex
{
	/// <summary>
	/// Base for saved field-control configurations. Holds the magnet configuration and field
	/// limits, and validates on every change.
	/// </summary>
	[DataContract(Namespace = "")]
	public abstract class FieldControlConfiguration : ModelBase
	{
		private readonly int hashCode;
		private readonly FieldControlConfigurationValidator validator;
		private MagnetConfiguration magnetConfiguration;
		private double? maxFieldSetpointInGauss;
		private double? maxRampRateInGaussPerSecond;

		protected FieldControlConfiguration(MagnetConfiguration magnetConfiguration)
		{
			// Each instance takes a unique id as its hash, so equality by value does not imply
			// equal hashes.
			this.hashCode = UniqueIdService.GetNextId(nameof(FieldControlConfiguration));
			this.Comment = string.Empty;
			this.CreationDate = DateTime.Now;
			this.MagnetConfiguration = magnetConfiguration;
			
			validator = new FieldControlConfigurationValidator();
		}
		/// <summary>
		/// Copies only RegistrationType; the subclass must copy everything else. CreationDate is
		/// reset to now and Comment to empty.
		/// </summary>
		protected FieldControlConfiguration(FieldControlConfiguration other)
		{
			this.hashCode = UniqueIdService.GetNextId(nameof(FieldControlConfiguration));
			this.Comment = string.Empty;
			this.CreationDate = DateTime.Now;
			validator = new FieldControlConfigurationValidator();
			this.RegistrationType = other.RegistrationType;
		}

		/// <summary>
		/// Name is derived from the prefix and the magnet configuration, so it changes whenever the
		/// magnet configuration changes.
		/// </summary>
		[DataMember]
		public virtual string Name => this.FilePrefix + "_" + this.MagnetConfiguration?.ToString();

		public string SourceFilePath { get; set; }

		public RegistrationTypes RegistrationType { get; set; }

		[DataMember]
		public MagnetConfiguration MagnetConfiguration
		{
			get => this.magnetConfiguration;
			protected set
			{
				void RemoveHandlers()
				{
					if (this.magnetConfiguration == null)
					{
						return;
					}

					if (this.ChildModels.Contains(this.magnetConfiguration))
					{
						this.ChildModels.Remove(this.magnetConfiguration);
					}

					WeakEventManager<INotifyDataErrorInfo, DataErrorsChangedEventArgs>.RemoveHandler(this.magnetConfiguration, nameof(INotifyDataErrorInfo.ErrorsChanged), MagnetConfiguration_ErrorsChanged);
					WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.RemoveHandler(this.magnetConfiguration, nameof(INotifyPropertyChanged.PropertyChanged), MagnetConfiguration_PropertyChanged);
				}

				void AddHandlers()
				{
					// Adds the new value even when it is null; ChildModels is expected to tolerate
					// that.
					this.ChildModels.Add(value);

					WeakEventManager<INotifyDataErrorInfo, DataErrorsChangedEventArgs>.AddHandler(this.magnetConfiguration, nameof(INotifyDataErrorInfo.ErrorsChanged), MagnetConfiguration_ErrorsChanged);
					WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.AddHandler(this.magnetConfiguration, nameof(INotifyPropertyChanged.PropertyChanged), MagnetConfiguration_PropertyChanged);
				}

				RemoveHandlers();
				this.magnetConfiguration = value;
				AddHandlers();
				// Revalidates because the validator may depend on the magnet configuration.
				this.ValidateModel();
			}
		}

		[DataMember]
		public DateTime CreationDate { get; set; }

		[DataMember]
		public double? MaxFieldSetpointInGauss
		{
			get => this.maxFieldSetpointInGauss;
			set
			{
				if (this.SetProperty(ref this.maxFieldSetpointInGauss, value))
				{
					this.ValidateModel();
				}
			}
		}

		[DataMember]
		public double? MaxRampRateInGaussPerSecond
		{
			get => this.maxRampRateInGaussPerSecond;
			set
			{
				if (this.SetProperty(ref this.maxRampRateInGaussPerSecond, value))
				{
					this.ValidateModel();
				}
			}
		}

		[DataMember]
		public string Comment { get; set; }

		public abstract FieldControlConfiguration Copy();

		public override int GetHashCode() => this.hashCode;

		/// <summary>
		/// Comment may be missing from older payloads; it is normalised to empty so equality
		/// compares strings, not null. What the file leaves out, or sets without a validating
		/// setter, was never checked, so the configuration and its child models (the magnet and
		/// the settle criteria) are validated here.
		/// </summary>
		[OnDeserialized]
		internal void OnDeserialized(StreamingContext context)
		{
			if (this.Comment == null)
			{
				this.Comment = string.Empty;
			}

			foreach (var child in this.ChildModels)
			{
				child?.ValidateModel();
			}

			this.ValidateModel();
		}

		/// <summary>
		/// Throws NullReferenceException if this instance's MagnetConfiguration is null.
		/// </summary>
		protected bool Equals(FieldControlConfiguration other)
		{
			return this.Name == other.Name &&
			       this.MagnetConfiguration.Equals(other.MagnetConfiguration) &&
			       MathHelper.AreEqual(this.MaxFieldSetpointInGauss, other.MaxFieldSetpointInGauss) &&
			       MathHelper.AreEqual(this.MaxRampRateInGaussPerSecond, other.MaxRampRateInGaussPerSecond) &&
			       this.Comment == other.Comment &&
			       this.RegistrationType == other.RegistrationType;
		}

		protected override ValidationResult Validate()
		{
			// The validator field is not set yet while the constructor assigns the magnet
			// configuration, so validation then returns an empty result instead of failing.
			return this.validator?.Validate(this) ?? new ValidationResult();
		}

		protected abstract string FilePrefix { get; }

		private void MagnetConfiguration_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			this.RaisePropertyChanged(nameof(this.Name));
		}

		private void MagnetConfiguration_ErrorsChanged(object sender, DataErrorsChangedEventArgs e) => this.OnErrorsChanged(e);
	}
}
