using System.IO;

namespace PrisaDex.Tests.Host
{
    /// <summary>Field control configuration files in a test host's product folders.</summary>
    public static class ConfigurationFiles
    {
        /// <summary>
        /// These are paths relative to a host's data folder, and Write joins them to it.
        /// </summary>
        public const string System = "PreInstalled/Field";
        public const string Shared = "Public/PlatformConfigurations/Field";
        public const string User = "User/PlatformConfigurations/Field";

        /// <summary>
        /// The $type names the configuration class for the deserializer. The default table maps 35
        /// A to 5000 G and 70 A to 10000 G, which is about 142.9 G per A and ends at the 10000 G
        /// setpoint limit.
        /// </summary>
        public static string OpenLoop(string teslameter, string magnet, string airGap, string table = "[ { \"Current\": 0.0, \"Field\": 0.0 }, { \"Current\": 35.0, \"Field\": 5000.0 }, { \"Current\": 70.0, \"Field\": 10000.0 } ]") =>
            "{ \"$type\": \"PrisaDex.OpenLoopControlConfiguration, FieldPlatformModule\", " +
            $"\"MagnetConfiguration\": {{ \"Teslameter\": \"{teslameter}\", \"PowerSupply\": \"Ls648\", \"Magnet\": \"{magnet}\", \"PoleCap\": \"4in\", \"AirGap\": \"{airGap}\", \"Optimization\": \"None\" }}, " +
            $"\"MaxFieldSetpointInGauss\": 10000.0, \"MaxRampRateInGaussPerSecond\": 500.0, \"CalibrationTable\": {table} }}";

        /// <summary>
        /// Write creates the folder when it is missing, overwrites an existing file and returns the
        /// full path.
        /// </summary>
        public static string Write(string dataFolder, string folder, string fileName, string json)
        {
            var directory = Path.Combine(dataFolder, folder);
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, fileName);
            File.WriteAllText(path, json);
            return path;
        }
    }
}
