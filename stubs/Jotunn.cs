/*
 * Stand-in for Jotunn, the modding library, which cannot be had here: its id, the network
 * compatibility attribute, the admin-only config attribute, and localizations that feed the
 * game's Localization.
 */
using System;
using System.Collections.Generic;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Configs
{
    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }

    public enum VersionStrictness { Minor }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; } = enforceModOnClients;
        public VersionStrictness EnforceSameVersion { get; } = enforceSameVersion;
    }
}

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        /// <summary>
        /// Hands the texts of one language to the game's Localization.
        /// </summary>
        public void AddTranslation(ref string language, Dictionary<string, string> localization) =>
            Localization.instance.AddWords(language, localization);
    }
}

namespace Jotunn.Managers
{
    using Jotunn.Entities;

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new();

        public CustomLocalization GetLocalization() => new();
    }
}
