namespace PrisaDex
{
    using global::PrisaDex.MCSPlatform.Models;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Reduces a list to one configuration per type and magnet configuration, with user overriding
    /// shared and shared overriding system.
    /// </summary>
    public class FieldControlConfigurationSystemConfigurationFilter
    {
        public List<FieldControlConfiguration> FilterOutDuplicatesBetweenPreInstalledSharedAndUser(IReadOnlyCollection<FieldControlConfiguration> toFilter)
        {
            var returnValue = new List<FieldControlConfiguration>();
            foreach (var field in toFilter)
            {
                this.AddToListReplacingDuplicateConfigurationAcrossRegistrationTypes(returnValue, field);
            }
            return returnValue;
        }

        private void AddToListReplacingDuplicateConfigurationAcrossRegistrationTypes(List<FieldControlConfiguration> configList, FieldControlConfiguration newConfig)
        {
            var duplicate = this.GetDuplicateFieldControlConfigurationOfDifferentRegistrationType(configList, newConfig);
            // When an existing entry of a higher or equal priority type matches, the new
            // configuration is discarded.
            if (this.NewConfigShouldBeInConfigurationListInsteadOfMatch(duplicate, newConfig))
            {
                this.ReplaceMatchesInConfigurationListWithNewConfig(configList, duplicate, newConfig);
            }
        }

        private bool NewConfigShouldBeInConfigurationListInsteadOfMatch(FieldControlConfiguration match, FieldControlConfiguration newConfig)
        {
            // Having no match means the configuration is new and is always added.
            if (match == null)
            {
                return true;
            }

            if (newConfig == null)
            {
                return false;
            }

            // Priority order is User above Shared above System; any other pairing keeps the
            // existing entry.
            if ((match.RegistrationType == RegistrationTypes.SystemRegistration && newConfig.RegistrationType == RegistrationTypes.SharedRegistration) ||
                (match.RegistrationType == RegistrationTypes.SystemRegistration && newConfig.RegistrationType == RegistrationTypes.UserRegistration) ||
                (match.RegistrationType == RegistrationTypes.SharedRegistration && newConfig.RegistrationType == RegistrationTypes.UserRegistration))
            {
                return true;
            }

            return false;
        }

        private void ReplaceMatchesInConfigurationListWithNewConfig(List<FieldControlConfiguration> configList, FieldControlConfiguration match, FieldControlConfiguration newConfig)
        {
            // Loops because the list can hold several matches of other types, for example both a
            // system and a shared entry for the same magnet.
            while (match != null)
            {
                configList.Remove(match);
                match = this.GetDuplicateFieldControlConfigurationOfDifferentRegistrationType(configList, newConfig);
            }

            configList.Add(newConfig);
        }

        private FieldControlConfiguration GetDuplicateFieldControlConfigurationOfDifferentRegistrationType(List<FieldControlConfiguration> configList, FieldControlConfiguration newConfig)
        {
            // Entries of the same registration type never match here, so same-type duplicates that
            // are already in the list are all kept.
            return configList.FirstOrDefault(config => config.GetType() == newConfig.GetType() && config.MagnetConfiguration.Equals(newConfig.MagnetConfiguration) && !newConfig.RegistrationType.Equals(config.RegistrationType));
        }
    }
}
