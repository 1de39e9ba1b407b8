/*
 * Drives the example world end to end, one fresh Play per fact. Play points the plug-in at a
 * temporary folder, captures the console and feeds action strings to the world through Do, which
 * hands back the screen after the last action. Each fact checks that screen text or the captured
 * log. Play.Line picks the first screen line with a given start, and Play.Span reads a named
 * rect's bottom and top off the Layout line, so placement is checked as numbers. Disposing Play
 * restores the console and deletes the folder, and the assembly runs no tests in parallel, so
 * worlds never overlap.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Branedor.Sulfur.Rummage.Tests
{
    // One test a job, through the plug-in loaded as the example loads it.
    public sealed class JobTests
    {
        /// <summary>
        /// No config file exists before loading, so the two config lines show that the defaults
        /// were written out on the first run.
        /// </summary>
        [Fact]
        public void PluginLoadsWritesItsConfigAndInstallsEveryPatch()
        {
            using Play play = new Play();
            Assert.Contains("Rummage 1.0.1 loaded.", play.Log);
            Assert.Contains("Typing guard covers 6 of 6", play.Log);
            string config = File.ReadAllText(play.ConfigPath);
            Assert.Contains("ResultsPosition = BelowSearchBar", config);
            Assert.Contains("LogSearchFilter = False", config);
        }

        [Fact]
        public void SearchBarShowsWithTheInventoryOnly()
        {
            using Play play = new Play();
            // World.Screen reads the screen without acting, so this is the state straight after
            // loading.
            Assert.Contains("Search bar: not shown", play.World.Screen());
            Assert.Contains("placeholder \"Search name, oil or effect\"", play.Do("open"));
            Assert.Contains("Search bar: not shown", play.Do("close"));
        }

        [Fact]
        public void TypedTextFramesMatchesAndDimsTheRest()
        {
            using Play play = new Play();
            // The main stash shows on a line starting "Stash ''", with an empty identifier. Line
            // narrows each check to one container, so Coffee is framed there while nothing on the
            // Backpack line is.
            string screen = play.Do("open MainStash", "key ctrl+f", "type coffee");
            Assert.Contains("Coffee x1 (framed)", Play.Line(screen, "Stash ''"));
            Assert.Contains("Bandage x3 (dimmed)", Play.Line(screen, "Stash ''"));
            Assert.DoesNotContain("framed", Play.Line(screen, "Backpack:"));
            // The field is focused again with ctrl+f after Clear before the next text. "oil" then
            // frames the backpack's Sharpening Oil, a match in a second container.
            screen = play.Do("click Clear", "key ctrl+f", "type oil");
            Assert.Contains("Sharpening Oil x2 (framed)", Play.Line(screen, "Backpack:"));
        }

        [Fact]
        public void CategoryButtonsToggleAndGamepadSelectCycles()
        {
            using Play play = new Play();
            string screen = play.Do("open", "click Category_Weapons");
            Assert.Contains("Category_Weapons \"Weapons\" (selected)", screen);
            // One category frames weapons and dims the rest within the same backpack line.
            Assert.Contains("Revolver x1 (framed), Sharpening Oil x2 (dimmed)", screen);
            screen = play.Do("click Category_Weapons");
            // Clicking the selected category again falls back to All. With no filter left, items
            // are drawn plain rather than framed or dimmed.
            Assert.Contains("Category_All \"All\" (selected)", screen);
            Assert.Contains("Revolver x1 (plain)", screen);
            // From All, the gamepad's select moves on to Oils.
            Assert.Contains("Category_Oils \"Oils\" (selected)", play.Do("pad select"));
        }

        [Fact]
        public void AppliedOilsFindWeaponsLiveAndSaved()
        {
            using Play play = new Play();
            string screen = play.Do("open", "key ctrl+f", "type sharpening");
            // With applied oils off, "sharpening" matches only the two oils in the backpack, so
            // the revolver stays dimmed and the backpack counts 2.
            Assert.Contains("Revolver x1 (dimmed)", screen);
            Assert.Contains("Results: Backpack ×2", screen);
            screen = play.Do("click IncludeAppliedOils");
            Assert.Contains("Applied oils: on", screen);
            Assert.Contains("Revolver x1 (framed)", screen);
            // Backpack ×3 is the two oils plus the revolver, which matches only through an applied
            // oil. The rack entry shows that stock read from the save is searched as well as the
            // live inventory.
            Assert.Contains("Results: Backpack ×3  ·  Weapon rack 1 ×1", screen);
        }

        [Fact]
        public void ClearEmptiesTheSearchAndTheCategory()
        {
            using Play play = new Play();
            string screen = play.Do("open", "click Category_Oils", "key ctrl+f", "type fire", "click Clear");
            Assert.Contains("Search: [] placeholder", screen);
            Assert.Contains("Category_All \"All\" (selected)", screen);
            // "-" is the results text when nothing is searched. "Fire Scroll" drawn plain shows
            // that both the text and the Oils category were dropped.
            Assert.Contains("Results: -", screen);
            Assert.Contains("Fire Scroll x1 (plain)", screen);
        }

        [Fact]
        public void CtrlFFocusesTheField()
        {
            using Play play = new Play();
            // A bare f must not focus the field; only ctrl+f does, and it leaves the field empty.
            Assert.DoesNotContain("(typing)", play.Do("open", "key f"));
            Assert.Contains("Search: [] (typing)", play.Do("key ctrl+f"));
        }

        [Fact]
        public void TypingGuardHoldsInventoryKeysWhileTyping()
        {
            using Play play = new Play();
            // While typing, "r" goes into the field and the inventory's rotate action must not
            // run.
            play.Do("open", "key ctrl+f", "type r");
            Assert.DoesNotContain("InventoryRotateCurrentItem ran", play.Log);
            // The first Escape only leaves the field: the text stays, the inventory stays open and
            // the inventory's cancel does not run. Only after that do r and a second Escape reach
            // the inventory.
            string screen = play.Do("key escape");
            Assert.Contains("Search: [r]", screen);
            Assert.DoesNotContain("(typing)", screen);
            Assert.Contains("Backpack:", screen);
            Assert.DoesNotContain("InventoryCancel ran", play.Log);
            play.Do("key r");
            Assert.Contains("InventoryRotateCurrentItem ran", play.Log);
            Assert.Contains("Inventory: closed", play.Do("key escape"));
        }

        [Fact]
        public void ResultsCountEveryPlaceExpandAndFollowThePlacement()
        {
            using Play play = new Play("[Display]\nResultsPosition = AboveSearchBar\n");
            string screen = play.Do("open MainStash", "click Category_Consumables");
            // Under AboveSearchBar, the results rect's bottom lies above the bar's top.
            Assert.Contains("Results: Backpack ×2  ·  Stash ×4  ·  Oak wardrobe ×2", screen);
            Assert.True(Play.Span(screen, "results")[0] > Play.Span(screen, "bar")[1]);
            // Changing the placement takes effect without reopening. After hovering Bandage and
            // pressing q, the stash count drops from 4 to 1, the three bandages, so the results
            // follow the inventory live.
            screen = play.Do("config Display.ResultsPosition BelowSearchBar", "hover Bandage", "key q");
            Assert.Contains("Results: Backpack ×2  ·  Stash ×1  ·  Oak wardrobe ×2", screen);
            // Below the bar, the results top sits 4 under the bar's bottom, and the bar's bottom
            // sits 6 above the grid top's top. For example, a grid top ending at 200 puts the
            // bar's bottom at 206 and the results top at 202.
            Assert.Equal(Play.Span(screen, "bar")[0] - 4f, Play.Span(screen, "results")[1]);
            Assert.Equal(Play.Span(screen, "grid top")[1] + 6f, Play.Span(screen, "bar")[0]);
            Assert.Contains("Breakdown: Backpack ×2 / Meat ×1  ·  Repair Kit ×1 / Stash ×1 / Coffee ×1 / Oak wardrobe ×2 / Meat ×2", play.Do("click Expand"));
            // A query that matches nothing shows "No matches" rather than "-".
            Assert.Contains("Results: No matches", play.Do("key ctrl+f", "type zzz"));
        }

        [Fact]
        public void WorldLabelMarksTheContainerWithAMatchUntilCleared()
        {
            using Play play = new Play();
            // After closing, a label stays over the rack holding the match, at the rack's
            // position, until Clear removes it.
            Assert.Contains("World label \"Weapon rack 1 ×1\" at (-5, 2.1, 3)", play.Do("open", "key ctrl+f", "type shotgun", "close"));
            Assert.DoesNotContain("World label", play.Do("open", "click Clear"));
            // A scene change destroys the labels while the rack, no longer counted, keeps its entry.
            play.Do("key ctrl+f", "type bandage");
            Object.Destroy(Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .First(t => t.name == "Rummage_WorldMarkers").gameObject);
            // A stash label shows again on close, so the markers are rebuilt after their root
            // object is destroyed.
            Assert.Contains("World label \"Stash ×3\" at (4, 2.1, 6)", play.Do("close"));
        }

        [Fact]
        public void StashLabelsUseTheGameNameOrTheNumberedText()
        {
            using Play play = new Play();
            // The wardrobe keeps the game's own name. WeaponRack0 is shown numbered from one, as
            // StashNaming resolves it.
            Assert.Contains("Oak wardrobe ×2", play.Do("open", "click Category_Consumables"));
            Assert.Contains("Weapon rack 1 ×1", play.Do("click Category_Weapons"));
        }

        [Fact]
        public void KeyHintsHideAndComeBackWhenTheSettingIsOff()
        {
            using Play play = new Play();
            // By default both hint sets are hidden. Setting the option to false brings back the
            // keyboard hints and saves the value to the config file.
            Assert.Contains("Key hints: keyboard hidden, gamepad hidden", play.Do("open"));
            Assert.Contains("Key hints: keyboard shown, gamepad hidden", play.Do("config Display.HideInventoryKeyHints false"));
            Assert.Contains("HideInventoryKeyHints = False", File.ReadAllText(play.ConfigPath));
        }

        [Fact]
        public void LanguageChangeReloadsTheModTexts()
        {
            using Play play = new Play();
            // Switching the game language reloads the placeholder, the button texts and the
            // category labels.
            string screen = play.Do("open", "language de");
            Assert.Contains("placeholder \"Name, Öl oder Wirkung suchen\"", screen);
            Assert.Contains("Clear \"Leeren\"", screen);
            Assert.Contains("Category_Oils \"Öle\"", screen);
            Assert.Contains("placeholder \"搜索名称、油或效果\"", play.Do("language zh-TW"));
            // zh-TW has no texts of its own and is served the zh-CN texts, as the log line
            // records.
            Assert.Contains("Language: zh-CN (game language code: zh-TW)", play.Log);
        }

        [Fact]
        public void PinyinFindsAChineseName()
        {
            using Play play = new Play();
            play.Do("open", "key ctrl+f");
            // Full spelling, initials and the leading syllable each narrow the results to one
            // wardrobe item. Clear and ctrl+f between spellings mean each one is typed into an
            // empty field.
            foreach (string spelling in new[] { "jintiao", "jt", "jin" })
            {
                Assert.Contains("Results: Oak wardrobe ×1", play.Do("type " + spelling));
                play.Do("click Clear", "key ctrl+f");
            }
        }

        [Fact]
        public void DebugSwitchesWriteTheirLinesOnlyWhenOn()
        {
            using Play play = new Play();
            // The log accumulates across both runs, so the absent checks must come before any
            // switch is turned on.
            play.Do("spawn", "open MainStash", "key ctrl+f", "type oil", "close");
            Assert.DoesNotContain("[StashProbe]", play.Log);
            Assert.DoesNotContain("[EnchantmentCatalog]", play.Log);
            Assert.DoesNotContain("[SearchFilter]", play.Log);
            Assert.DoesNotContain("[GameTerms]", play.Log);
            play.Do("config Debug.LogStashProbe true", "config Debug.LogEnchantmentCatalog true", "config Debug.LogSearchFilter true",
                "config Debug.LogGameTerms true", "spawn", "open MainStash", "close");
            // The SearchFilter line reports 'oil' though the second run types nothing: the text
            // set in the first run is still in the filter after closing.
            Assert.Contains("[StashProbe] stash setup: identifier=''", play.Log);
            Assert.Contains("[StashProbe] inventory opened: station=PlayerStash", play.Log);
            Assert.Contains("[EnchantmentCatalog] 2 item(s) listed, 1 carry an Oil* tag.", play.Log);
            Assert.Contains("[SearchFilter] text='oil'", play.Log);
            Assert.Contains("[GameTerms] 'ItemDescriptions/Label_Attachments'", play.Log);
        }
    }
}
