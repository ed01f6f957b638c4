namespace PrisaDex
{
    using System.Runtime.Serialization;

    [DataContract(Namespace = "")]
    public sealed class OpenLoopControlConfiguration : FieldControlConfiguration
    {
        private readonly OpenLoopFieldControlConfigurationValidator validator;

        public OpenLoopControlConfiguration(MagnetConfiguration magnetConfiguration) 
            : base(magnetConfiguration)
        {
            // Both tables start empty. OnDeserialized reads the empty calibration table as a sign
            // that saved data may need to move from CurrentFieldTable.
            this.CalibrationTable = new CurrentFieldTable();
            this.validator = new OpenLoopFieldControlConfigurationValidator();
            this.CurrentFieldTable = new CurrentFieldValuesTable();
        }

        [DataMember]
        public CurrentFieldValuesTable CurrentFieldTable { get; private set; }

        [DataMember]
        public CurrentFieldTable CalibrationTable { get; private set; }

        /// <summary>
        /// The name follows the magnet configuration's underscore-joined text, so it changes
        /// whenever those fields change.
        /// </summary>
        public override string Name => this.MagnetConfiguration.ToString();

        protected override string FilePrefix => "OpenLoop";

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

            return obj is OpenLoopControlConfiguration other && this.Equals(other);
        }

        public override FieldControlConfiguration Copy()
        {
            return this.OpenLoopControlConfigurationCopy();
        }

        public OpenLoopControlConfiguration OpenLoopControlConfigurationCopy()
        {
            // CurrentFieldTable is not copied, so the copy always holds a fresh empty one.
            OpenLoopControlConfiguration copy = new OpenLoopControlConfiguration(this.MagnetConfiguration.Copy())
            {
                CalibrationTable = this.CalibrationTable.Copy(),
                MaxFieldSetpointInGauss = this.MaxFieldSetpointInGauss,
                MaxRampRateInGaussPerSecond = this.MaxRampRateInGaussPerSecond,
                Comment = this.Comment,
                SourceFilePath = this.SourceFilePath,
                CreationDate = this.CreationDate,
                RegistrationType = this.RegistrationType
            };

            // Validation runs only here, once the object initializer has set all properties.
            copy.ValidateModel();
            return copy;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        protected override FluentValidation.Results.ValidationResult Validate()
        {
            return this.validator?.Validate(this) ?? new FluentValidation.Results.ValidationResult();
        }

        private bool Equals(OpenLoopControlConfiguration other)
        {
            // The non-short-circuit & evaluates both sides, so CalibrationTable must never be null
            // when Equals is called.
            return base.Equals(other) & this.CalibrationTable.Equals(other.CalibrationTable);
        }

        /// <summary>
        /// Older saved files kept their calibration data in CurrentFieldTable. Rows move into
        /// CalibrationTable, sorted by current and with the 0 A row, only when it is empty and the
        /// old table has rows.
        /// </summary>
        [OnDeserialized]
        private void OnDeserializedDerived(StreamingContext context)
        {
            void MigrateCurrentFieldValuesTableDataToCalibrationTable()
            {
                this.CalibrationTable = new CurrentFieldTable();
                foreach (var row in this.CurrentFieldTable.GetSortedCurrentFieldTable())
                {
                    this.CalibrationTable.AddRow(row.Key, row.Value);
                }

                // The old table is cleared after migration, so later saves write the data only in
                // CalibrationTable.
                this.CurrentFieldTable = null;
            }

            // A missing CalibrationTable gives null here, so no migration happens and the property
            // stays null.
            if (this.CalibrationTable?.Count == 0)
            {
                if (this.CurrentFieldTable?.Count > 0)
                {
                    // This section migrates the data in CurrentFieldTable into the calibration table
                    MigrateCurrentFieldValuesTableDataToCalibrationTable();
                }
            }

            // The table rules ran while the file was read, before the table had its rows.
            this.ValidateModel();
        }
    }
}
