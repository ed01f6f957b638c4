using System;
using Ivi.Visa;
using PrisaDex.MCSPlatform;
using MCSPlatformCommon.Settings;

namespace PrisaDex
{
    /// <summary>
    /// Interface settings for a permanent magnet, which has no instrument connection; the
    /// connection string is always empty.
    /// </summary>
    public class PermanentMagnetRealInterfaceSettings : InterfaceSettings
    {
        public const string SettingsName = "Permanent magnet";

        public PermanentMagnetRealInterfaceSettings()
        {
            Name = SettingsName;
            ConnectionString = string.Empty;
        }

        public override string ConnectionString { get; }
        public override string SettingsViewName => "EmptyInterfaceSettingsView";

        public override void ConfigureSession(IMessageBasedSession session)
        {
            // No session is expected to be configured for this interface.
            throw new NotImplementedException();
        }

        public override InterfaceSettings Copy()
        {
            // A fresh instance is returned, since the interface holds no state beyond its fixed
            // name and empty connection string.
            return new PermanentMagnetRealInterfaceSettings();
        }

        protected override FluentValidation.Results.ValidationResult Validate()
        {
            return null;
        }
    }
}
