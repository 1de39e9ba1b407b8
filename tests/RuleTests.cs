/*
 * Checks the rules the jobs rest on, one at a time: query matching, text folding, pinyin spelling,
 * stash names and save keys, language codes, the filter's change events, the item catalog, the
 * stash counter and the mod's own texts. Most facts call the static helpers with no world. The
 * catalog and counter facts build a Play first, since they read the example's item database, save
 * and inventory UI. The text fact restores the game language code in a finally block, because that
 * code is global and later tests read it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Branedor.Sulfur.Rummage.Filter;
using Branedor.Sulfur.Rummage.Game;
using Branedor.Sulfur.Rummage.Localization;
using Branedor.Sulfur.Rummage.Search;
using Branedor.Sulfur.Rummage.Stashes;
using I2.Loc;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.UI.Inventory;
using Xunit;

namespace Branedor.Sulfur.Rummage.Tests
{
    // The rules the jobs rest on.
    public sealed class RuleTests
    {
        [Fact]
        public void SearchQueryNeedsEveryTermInAnySource()
        {
            SearchableText gold = SearchableText.Create(new[] { "Gold bar 130" });
            // Terms are split on any run of spaces, folded to one case and need not keep their
            // order. Each term must be found somewhere.
            Assert.True(SearchQuery.Parse("  130   GOLD ").Matches(gold));
            Assert.False(SearchQuery.Parse("gold 131").Matches(gold));
            // "gold" is found in the main text and "sharp" inside "Sharpened" in an extra source,
            // so a term may sit in any source and a null extra is passed over.
            Assert.True(SearchQuery.Parse("gold sharp").Matches(gold, new[] { null, SearchableText.Create(new[] { "Sharpened" }) }));
            // "sharp" is in no source here, so the query fails even though "gold" is found in the
            // extras.
            Assert.False(SearchQuery.Parse("gold sharp").Matches(null, new[] { gold }));
            // A blank query has no terms and matches even a null text.
            Assert.True(SearchQuery.Parse(" ").Matches(null));
        }

        [Fact]
        public void SearchableTextIsTrimmedAndFolded()
        {
            // Each entry is trimmed and folded, and the null and blank entries drop out.
            SearchableText text = SearchableText.Create(new[] { "  Sharpening OIL ", null, " " });
            Assert.True(text.Contains("sharpening oil", false));
            // The stored text ends at "oil" once trimmed, so a term with a trailing space is not
            // found.
            Assert.False(text.Contains("oil ", false));
            Assert.False(SearchableText.Create(null).Contains("a", true));
        }

        [Fact]
        public void PinyinNameMatchesSyllablesInitialsAndLeadingSpellings()
        {
            // 中国 reads zhong guo. It matches the full spelling, the initials zg, zh as a
            // two-letter initial, a later syllable alone, and the full spelling cut short inside
            // the last syllable.
            PinyinName china = PinyinName.Create("中国");
            Assert.True(china.Matches("zhongguo"));
            Assert.True(china.Matches("zg"));
            Assert.True(china.Matches("zhg"));
            Assert.True(china.Matches("guo"));
            Assert.True(china.Matches("zhonggu"));
            Assert.False(china.Matches("zx"));
            // A name with no Chinese characters gets no pinyin form at all.
            Assert.Null(PinyinName.Create("abc"));
            PinyinName row = PinyinName.Create("行");
            Assert.Equal("xing", PinyinTable.GetReadings('行')[0]);
            // 行 has more than one reading: xing is listed first, yet hang also matches. han does
            // not match, so a cut-short spelling is not enough for this single character.
            Assert.True(row.Matches("hang"));
            Assert.False(row.Matches("han"));
            // The hyphen between the two characters does not break the spelling.
            Assert.True(PinyinName.Create("金-条").Matches("jintiao"));
        }

        [Fact]
        public void StashNamingNumbersAndRejectsSuffixes()
        {
            // Racks and wall mounts count from zero in their identifier and are shown from one, so
            // WeaponRack0 is 1 and WallMount2 is 3. Item frames keep their number as it stands.
            Assert.Equal(new StashName(StashKind.WeaponRack, 1), StashNaming.Resolve("WeaponRack0"));
            Assert.Equal(new StashName(StashKind.WallMount, 3), StashNaming.Resolve("WallMount2"));
            Assert.Equal(new StashName(StashKind.ItemFrame, 1), StashNaming.Resolve("ItemFrame1"));
            // No identifier is the main stash. A plain Fridge identifier gets number 0.
            Assert.Equal(new StashName(StashKind.Main, 0), StashNaming.Resolve(null));
            Assert.Equal(new StashName(StashKind.Fridge, 0), StashNaming.Resolve("Fridge"));
            // A missing, negative, spaced, too large or lower-case number each give Unknown.
            foreach (string rejected in new[] { "ItemFrame0", "WeaponRack", "WeaponRack-1", "WallMount 1", "WallMount10000", "weaponrack1" })
            {
                Assert.Equal(StashKind.Unknown, StashNaming.Resolve(rejected).Kind);
            }
        }

        [Fact]
        public void StashSaveKeyGoesBothWaysAndRejectsOtherKeys()
        {
            // The main stash's key is the bare prefix, and any other identifier is appended after
            // an underscore.
            Assert.Equal("Stash", StashSaveKey.FromIdentifier(null));
            Assert.Equal("Stash_Fridge", StashSaveKey.FromIdentifier("Fridge"));
            Assert.True(StashSaveKey.TryGetIdentifier("Stash", out string main));
            // The bare key maps back to an empty identifier, not to null.
            Assert.Equal(string.Empty, main);
            Assert.True(StashSaveKey.TryGetIdentifier("Stash_Fridge", out string fridge));
            Assert.Equal("Fridge", fridge);
            // An empty suffix, a missing underscore, a different case and null each fail.
            foreach (string rejected in new[] { "Stash_", "StashX", "stash", null })
            {
                Assert.False(StashSaveKey.TryGetIdentifier(rejected, out _));
            }
        }

        [Fact]
        public void GameLanguageResolvesToAShippedCode()
        {
            // zh-TW is served by zh-CN; a code is case-folded, a region is dropped, and a code
            // with no texts, null or a malformed code falls back to English.
            Assert.Equal("zh-CN", GameLanguage.ResolveCode("zh-TW"));
            Assert.Equal("de", GameLanguage.ResolveCode("DE"));
            Assert.Equal("pt", GameLanguage.ResolveCode("pt-BR"));
            Assert.Equal("en", GameLanguage.ResolveCode("nl"));
            Assert.Equal("en", GameLanguage.ResolveCode(null));
            Assert.Equal("en", GameLanguage.ResolveCode("-de"));
        }

        [Fact]
        public void InventoryFilterRaisesChangedOnlyOnChange()
        {
            InventoryFilter filter = new InventoryFilter();
            int changes = 0;
            filter.Changed += () => changes++;
            // Neither call raises Changed.
            filter.SetText(null);
            filter.SetCategory(ItemCategory.Other);
            Assert.Equal(0, changes);
            filter.SetText("oil");
            // Setting the same text again raises nothing. The count then reaches 4 through oil,
            // applied oils on, Consumables, and the cycle from Consumables, which wraps to All.
            filter.SetText("oil");
            filter.SetIncludeAppliedEnchantments(true);
            filter.SetCategory(ItemCategory.Consumables);
            filter.CycleCategory();
            Assert.Equal(4, changes);
            Assert.Equal(ItemCategory.All, filter.Category);
            // The first Clear raises once and the second finds nothing to change. Clear leaves
            // applied oils on, yet the filter is no longer active.
            filter.Clear();
            filter.Clear();
            Assert.Equal(5, changes);
            Assert.True(filter.IncludeAppliedEnchantments);
            Assert.False(filter.IsActive);
        }

        [Fact]
        public void ItemSearchCatalogClassifiesAndReadsDescriptions()
        {
            using Play play = new Play();
            Dictionary<string, ItemDefinition> items = StaticInstance<AsyncAssetLoading>.Instance.itemDatabase.GetRawList().ToDictionary(i => i.name);
            Assert.Equal(ItemCategory.Oils, ItemSearchCatalog.Get(items["SharpeningOil"]).Category);
            Assert.Equal(ItemCategory.Scrolls, ItemSearchCatalog.Get(items["FireScroll"]).Category);
            Assert.Equal(ItemCategory.Weapons, ItemSearchCatalog.Get(items["Revolver"]).Category);
            Assert.Equal(ItemCategory.Attachments, ItemSearchCatalog.Get(items["Scope"]).Category);
            Assert.Equal(ItemCategory.Consumables, ItemSearchCatalog.Get(items["Bandage"]).Category);
            Assert.Equal(ItemCategory.Other, ItemSearchCatalog.Get(items["Wardrobe"]).Category);
            // Each item's description is searchable, not only its name.
            Assert.True(SearchQuery.Parse("sharpened damage").Matches(ItemSearchCatalog.Get(items["SharpeningOil"]).Text));
            Assert.True(SearchQuery.Parse("less spread").Matches(ItemSearchCatalog.Get(items["Scope"]).Text));
            Assert.True(SearchQuery.Parse("removes bleeding").Matches(ItemSearchCatalog.Get(items["Bandage"]).Text));
            Assert.True(SearchQuery.Parse("restores health").Matches(ItemSearchCatalog.Get(items["Meat"]).Text));
            Assert.False(SearchQuery.Parse("value_x").Matches(ItemSearchCatalog.Get(items["Meat"]).Text));
            Assert.True(SearchQuery.Parse("repair").Matches(ItemSearchCatalog.Get(items["RepairKit"]).Text));

            // A term with only its name is added to the first localization source, and Invalidate
            // runs before Get so the revolver's entry is built again with that term. The revolver
            // then falls back to Other with no searchable text, and the failure is logged.
            LocalizationManager.Sources[0].mTerms.Add(new TermData { Term = "Items/Revolver" });
            ItemSearchCatalog.Invalidate();
            ItemSearchCatalog.Entry broken = ItemSearchCatalog.Get(items["Revolver"]);
            Assert.Equal(ItemCategory.Other, broken.Category);
            Assert.False(SearchQuery.Parse("revolver").Matches(broken.Text));
            Assert.Contains("Could not index item 'Revolver'", play.Log);
        }

        [Fact]
        public void StashInventoryCounterCountsOnceInItsOrder()
        {
            using Play play = new Play();
            InventoryUI ui = StaticInstance<UIManager>.Instance.InventoryUI;
            SulfurSaveState save = SulfurSaveState.active;
            ItemId shotgun = save.STASH["Stash_WeaponRack0"].list[0].id;
            // Four more keys are added out of order, each holding the shotgun with quantity 0.
            foreach (string key in new[] { "Stash_WeaponRack2", "Stash_WeaponRack1", "Stash_Zed", "Stash_Alpha" })
            {
                save.STASH[key] = new SerializableList<InventoryData> { list = { new InventoryData { id = shotgun, quantity = 0 } } };
            }
            InventoryFilter filter = new InventoryFilter();
            filter.SetCategory(ItemCategory.Weapons);
            List<LocationCount> counts = StashInventoryCounter.Count(ui, filter);
            // The entry with no identifier comes first, then the racks in numbered order, then the
            // other identifiers in alphabetical order (Alpha before Zed), whatever order the save
            // held.
            Assert.Equal(new string[] { null, "WeaponRack0", "WeaponRack1", "WeaponRack2", "Alpha", "Zed" }, counts.Select(c => c.Identifier));
            // Each saved entry counts once whatever its quantity says, so the zero quantities
            // still give 1 each.
            Assert.Equal(new[] { 1, 1, 1, 1, 1, 1 }, counts.Select(c => c.Quantity));
            Assert.Equal("Revolver", counts[0].Items.Single().Name);
            // The rack is read from the save, so its count is not live.
            Assert.False(counts[1].Live);
        }

        [Fact]
        public void RummageTextLaysTheLanguageOverEnglish()
        {
            string folder = Directory.CreateTempSubdirectory("rummage-lang").FullName;
            Directory.CreateDirectory(Path.Combine(folder, "lang"));
            File.WriteAllText(Path.Combine(folder, "lang", "en.json"), "{\"entries\":[{\"key\":\"a\",\"value\":\"A\"},{\"key\":\"b\",\"value\":\"B\"}]}");
            File.WriteAllText(Path.Combine(folder, "lang", "de.json"), "{\"entries\":[{\"key\":\"a\",\"value\":\"Ä\"},{\"key\":\"b\",\"value\":\"\"}]}");
            string before = LocalizationManager.CurrentLanguageCode;
            try
            {
                LocalizationManager.CurrentLanguageCode = "de";
                // German replaces a, while the empty German value for b makes Get return the
                // caller's fallback rather than English B.
                Assert.True(RummageText.Reload(folder));
                Assert.Equal("Ä", RummageText.Get("a", "x"));
                Assert.Equal("fallback", RummageText.Get("b", "fallback"));
                Assert.Null(RummageText.LastLoadNote);
                // Reloading with the language unchanged returns false.
                Assert.False(RummageText.Reload(folder));

                LocalizationManager.CurrentLanguageCode = "fr";
                // fr has no file, so the English texts serve and the note says why.
                Assert.True(RummageText.Reload(folder));
                Assert.Equal("A", RummageText.Get("a", "x"));
                Assert.StartsWith("no readable fr.json", RummageText.LastLoadNote);
            }
            finally
            {
                LocalizationManager.CurrentLanguageCode = before;
                Directory.Delete(folder, true);
            }
        }
    }
}
