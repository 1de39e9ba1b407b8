/*
 * Registers four boolean switches under the Debug section of the BepInEx config file. Each one
 * defaults to off and only decides whether extra lines are written to the log. The constructor
 * binds all of them, so one instance must be built from the plugin's ConfigFile before any code
 * reads the Value properties.
 */
using BepInEx.Configuration;

namespace Branedor.Sulfur.Rummage.Diagnostics
{
    /// <summary>
    /// Debug switches that only add log output.
    /// </summary>
    internal sealed class DiagnosticsConfig
    {
        public const string Section = "Debug";

        /// <summary>
        /// ConfigFile.Bind picks up a value already saved in the file, so the false default here
        /// applies only when the key is absent.
        /// </summary>
        public DiagnosticsConfig(ConfigFile config)
        {
            LogStashProbe = config.Bind(Section, "LogStashProbe", false,
                "Writes stash identifiers, save keys, setup timing and item change counts to the BepInEx log. Does not change how the mod works.");
            LogEnchantmentCatalog = config.Bind(Section, "LogEnchantmentCatalog", false,
                "Writes every oil and other enchantment item the game defines to the BepInEx log once per session. Does not change how the mod works.");
            LogSearchFilter = config.Bind(Section, "LogSearchFilter", false,
                "Writes where the search bar is placed and how many items match each filter change to the BepInEx log. Does not change how the mod works.");
            LogGameTerms = config.Bind(Section, "LogGameTerms", false,
                "Once per session, writes the game's localization terms that could name Rummage's buttons and labels to the BepInEx log. Does not change how the mod works.");
        }

        public ConfigEntry<bool> LogSearchFilter { get; }

        public ConfigEntry<bool> LogGameTerms { get; }

        public ConfigEntry<bool> LogStashProbe { get; }

        public ConfigEntry<bool> LogEnchantmentCatalog { get; }
    }
}
