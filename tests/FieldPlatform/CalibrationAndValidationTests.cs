using System.Linq;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.Tests.Host;
using Xunit;

namespace PrisaDex.Tests.FieldPlatform
{
    /// <summary>The calibration table and the validators, through the models that run them.</summary>
    public class CalibrationAndValidationTests
    {
        /// <summary>
        /// Writes one open-loop file, rescans and returns the only configuration found.
        /// </summary>
        private static OpenLoopControlConfiguration Load(string table)
        {
            using var host = new TestHost();
            ConfigurationFiles.Write(host.DataFolder, ConfigurationFiles.System, "a.cfg", ConfigurationFiles.OpenLoop("OpenLoop", "EM7", "20mm", table));
            var manager = host.App.Container.Resolve<IFieldControlConfigurationManager>();
            // Blocks until the rescan has read the files.
            manager.RescanConfigurations().Wait();
            return (OpenLoopControlConfiguration)manager.FieldControlConfigurations.Single();
        }

        [Fact]
        public void The_calibration_table_interpolates_both_ways_with_the_sign_of_the_request()
        {
            // Rows are given unsorted. 3000 G lies halfway from 0 to 6000 G, giving 17.5 A; -8000
            // G lies halfway from 6000 to 10000 G, giving 52.5 A with the sign of the request.
            var table = Load("[ { \"Current\": 70.0, \"Field\": 10000.0 }, { \"Current\": 0.0, \"Field\": 0.0 }, { \"Current\": 35.0, \"Field\": 6000.0 } ]").CalibrationTable;

            Assert.Equal(17.5, table.GetInterpolatedCurrentValue(3000), 6);
            Assert.Equal(-52.5, table.GetInterpolatedCurrentValue(-8000), 6);
            // The same table read the other way: -17.5 A gives -3000 G, and 52.5 A gives 8000 G.
            Assert.Equal(-3000, table.GetInterpolatedFieldValue(-17.5), 6);
            Assert.Equal(8000, table.GetInterpolatedFieldValue(52.5), 6);
        }

        [Fact]
        public void An_older_table_is_migrated_on_load_and_the_configuration_is_valid()
        {
            // The older form keeps rows in CurrentFieldTable, keyed by current, next to an empty
            // table.
            var configuration = Load("[], \"CurrentFieldTable\": { \"40\": 3000.0, \"10\": 1000.0, \"20\": 1800.0 }");

            // Sorted, with the 0 A row.
            Assert.Equal(new[] { 0.0, 10.0, 20.0, 40.0 }, configuration.CalibrationTable.Currents);
            Assert.Equal(new[] { 0.0, 1000.0, 1800.0, 3000.0 }, configuration.CalibrationTable.Fields);
            // Once migrated, the old table is cleared so that it is not read again.
            Assert.Null(configuration.CurrentFieldTable);
            Assert.False(configuration.HasErrors);
        }

        /// <summary>
        /// Each row breaks exactly one rule and expects that rule's message.
        /// </summary>
        [Theory]
        [InlineData("[ { \"Current\": 35.0, \"Field\": 5000.0 }, { \"Current\": 70.0, \"Field\": 10000.0 } ]", "Table must contain an entry for 0.0 A.")]
        [InlineData("[ { \"Current\": 0.0, \"Field\": 0.0 } ]", "Table must contain at least 2 rows.")]
        [InlineData("[ { \"Current\": 0.0, \"Field\": 0.0 }, { \"Current\": 70.0, \"Field\": 10000.0 }, { \"Current\": 35.0, \"Field\": 5000.0 } ]", "Calibration table current values must increase monotonically (try clicking the Sort button).")]
        [InlineData("[ { \"Current\": 0.0, \"Field\": 0.0 }, { \"Current\": 0.0, \"Field\": 1.0 } ]", "Calibration table current values may not be repeated.")]
        public void An_open_loop_table_that_breaks_a_rule_makes_the_configuration_invalid(string table, string message)
        {
            var configuration = Load(table);

            Assert.Contains(message, configuration.Errors.Select(e => e.Message));
        }

        [Fact]
        public void A_configuration_needs_its_limits_and_a_full_magnet_description()
        {
            var configuration = new ClosedLoopControlConfiguration(new MagnetConfiguration("F71", "Ls648", "EM7", "4in", "20mm", "Fast"));

            // NaN counts as missing; the ramp rate was never set, so both limits are reported in
            // this order.
            configuration.MaxFieldSetpointInGauss = double.NaN;
            configuration.MagnetConfiguration.Optimization = "";

            Assert.Equal(
                new[] { "Max field setpoint is required", "Max ramp rate is required" },
                configuration.Errors.Select(e => e.Message));
            Assert.Equal(new[] { "Optimization is required" }, configuration.MagnetConfiguration.Errors.Select(e => e.Message));
            Assert.True(configuration.HasErrors);
        }

        [Fact]
        public void A_configuration_read_from_a_file_is_validated_with_its_magnet_and_settle_criteria()
        {
            using var host = new TestHost();
            // A raw file with a $type, a blank optimization and a second band of 1500 G, above the
            // 1000 G limit.
            ConfigurationFiles.Write(host.DataFolder, ConfigurationFiles.System, "a.cfg",
                "{ \"$type\": \"PrisaDex.ClosedLoopControlConfiguration, FieldPlatformModule\", " +
                "\"MagnetConfiguration\": { \"Teslameter\": \"N/A\", \"PowerSupply\": \"Ls648\", \"Magnet\": \"EM4\", \"PoleCap\": \"2in\", \"AirGap\": \"10mm\", \"Optimization\": \"\" }, " +
                "\"SettleCriteria\": { \"FieldSettleBandsInGauss\": [ 1.0, 1500.0 ] } }");
            var manager = host.App.Container.Resolve<IFieldControlConfigurationManager>();
            manager.RescanConfigurations().Wait();

            var configuration = (ClosedLoopControlConfiguration)manager.FieldControlConfigurations.Single();

            Assert.True(configuration.HasErrors);
            Assert.Equal(new[] { "Max field setpoint is required", "Max ramp rate is required" }, configuration.Errors.Select(e => e.Message));
            Assert.Equal(new[] { "Optimization is required" }, configuration.MagnetConfiguration.Errors.Select(e => e.Message));
            // Bands are numbered from zero, so band 1 is the 1500 G entry.
            Assert.Equal(new[] { "Field settle band 1 must be in the range of 0 G to 1000 G." }, configuration.SettleCriteria.Errors.Select(e => e.Message));
        }

        [Fact]
        public void Settle_bands_are_checked_against_1000_gauss_in_the_user_s_units()
        {
            // With tesla preferred, the 1000 G limit reads as 0.1 T; 700 s is over the 600 s
            // limit.
            var criteria = new FieldSettleCriteria { UserPreferences = new HostStandIn.UserPreferences { PreferredFieldUnits = FieldUnits.Tesla } };
            criteria.FieldSettleBandsInGauss.AddRange(new[] { 1.0, 1500.0 });
            criteria.SettleTimeoutTime = 700;

            var messages = criteria.ValidateModel().Errors.Select(e => e.ErrorMessage).ToList();

            Assert.Contains("Settle timeout must be in range of 0 to 600 seconds.", messages);
            Assert.Contains("Field settle band 1 must be in the range of 0 T to 0.1 T.", messages);
        }
    }
}
