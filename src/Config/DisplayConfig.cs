using BepInEx.Configuration;

namespace Branedor.Sulfur.Rummage.Config
{
    // Where the search results sit and what gets out of their way.
    internal sealed class DisplayConfig
    {
        public const string Section = "Display";

        public DisplayConfig(ConfigFile config)
        {
            // The key is "ResultsPosition" while the property is ResultsPlacement. Renaming the
            // key would drop users' saved choice.
            ResultsPlacement = config.Bind(Section, "ResultsPosition", ResultsPosition.BelowSearchBar,
                "Where the search results sit. BelowSearchBar: over the top of the backpack, growing with the list up to " +
                "the bottom of the screen. AboveSearchBar: above the search bar, in a shorter scrolling panel.");
            HideInventoryKeyHints = config.Bind(Section, "HideInventoryKeyHints", true,
                "Hides the game's key hints (rotate, use and so on) above the backpack, which the search bar covers. " +
                "Turn off to show them again.");
        }

        public ConfigEntry<ResultsPosition> ResultsPlacement { get; }

        public ConfigEntry<bool> HideInventoryKeyHints { get; }
    }

    internal enum ResultsPosition
    {
        // Over the top of the backpack, down to the bottom of the screen.
        BelowSearchBar,
        // Above the search bar, in a shorter scrolling panel.
        AboveSearchBar
    }
}
