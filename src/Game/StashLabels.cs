/*
 * Turns a stash identifier into the text shown for it. Get resolves the identifier to a kind and
 * number through StashNaming. It prefers the game's localized name of the matching storage item
 * via Official, and otherwise uses a RummageText entry with an English default. Numbered kinds map
 * each number to a specific item id; numbers outside the mapped range get no item and fall back to
 * the numbered pattern. Identifiers of an unrecognized kind are numbered by first appearance, and
 * that numbering lasts as long as the process.
 */
using System.Collections.Generic;
using Branedor.Sulfur.Rummage.Localization;
using Branedor.Sulfur.Rummage.Stashes;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;

namespace Branedor.Sulfur.Rummage.Game
{
    // Display names for stash identifiers. Every number is one physical object - weapon rack 1, 2 and 3
    // are separate racks (ItemIds.Item_WeaponRack0..2) - so every label names the object. Named objects
    // carry the game's own localized item names where the asset is available.
    internal static class StashLabels
    {
        /// <summary>
        /// First-seen order of unrecognized identifiers; position plus one is the label number. The
        /// list only grows.
        /// </summary>
        private static readonly List<string> UnknownIdentifiers = new List<string>();

        public static string Backpack()
        {
            return RummageText.Get("summary.backpack", "Backpack");
        }

        public static string Get(string identifier)
        {
            StashName name = StashNaming.Resolve(identifier);
            switch (name.Kind)
            {
                case StashKind.Main:
                    return RummageText.Get("stash.main", "Stash");
                case StashKind.Wardrobe:
                    return Official(ItemIds.Item_Wardrobe) ?? RummageText.Get("stash.wardrobe", "Wardrobe");
                case StashKind.Suitcase:
                    return Official(ItemIds.Item_Suitcase) ?? RummageText.Get("stash.suitcase", "Suitcase");
                case StashKind.Safe:
                    return Official(ItemIds.Item_Safe) ?? RummageText.Get("stash.safe", "Safe");
                case StashKind.Sideboard:
                    return Official(ItemIds.Item_ChestOfDrawers) ?? RummageText.Get("stash.sideboard", "Sideboard");
                case StashKind.Fridge:
                    return Official(ItemIds.Item_Refrigerator) ?? RummageText.Get("stash.fridge", "Fridge");
                case StashKind.SnakeBasket:
                    return Official(ItemIds.Item_SnakeBasket) ?? RummageText.Get("stash.snakeBasket", "Snake basket");
                case StashKind.GunCabinet:
                    return Official(ItemIds.Item_GunCabinet) ?? RummageText.Get("stash.gunCabinet", "Gun cabinet");
                case StashKind.Coffin:
                    return Official(ItemIds.Item_Coffin) ?? RummageText.Get("stash.coffin", "Coffin");
                case StashKind.Toilet:
                    return Official(ItemIds.Item_Toilet) ?? RummageText.Get("stash.toilet", "Toilet");
                case StashKind.WeaponRack:
                    // Unlike frames and wall mounts, the official rack name still gets the number
                    // appended: number 2 with a found name gives that name followed by " 2".
                    string rack = Official(WeaponRackItem(name.Number));
                    return rack == null
                        ? Numbered(RummageText.Get("stash.weaponRack", "Weapon rack {0}"), "Weapon rack {0}", name.Number)
                        : rack + " " + name.Number;
                case StashKind.ItemFrame:
                    // Frames and wall mounts use the official name alone when found; the numbered
                    // pattern is used only without it.
                    return Official(ItemFrameItem(name.Number)) ?? Numbered(RummageText.Get("stash.itemFrame", "Item frame {0}"), "Item frame {0}", name.Number);
                case StashKind.WallMount:
                    return Official(WallMountItem(name.Number)) ?? Numbered(RummageText.Get("stash.wallMount", "Wall mount {0}"), "Wall mount {0}", name.Number);
                default:
                    // The unknown kind ignores name.Number and numbers by first appearance
                    // instead.
                    return Numbered(RummageText.Get("stash.unknown", "Stash #{0}"), "Stash #{0}", UnknownNumber(identifier));
            }
        }

        // The localized name of one of the base game's storage items, or null where the asset is unavailable.
        private static string Official(ItemId id)
        {
            // Ids that are not valid return null without reaching the asset lookup.
            if (!id.IsValid)
            {
                return null;
            }
            // Any exception from the asset lookup is treated like a missing asset, so Get still
            // falls back to its own text.
            try
            {
                ItemDefinition definition = AssetAccess.GetAsset(id);
                string name = definition == null ? null : definition.LocalizedDisplayName;
                // A blank display name counts as missing, so the fallback text is used.
                return string.IsNullOrWhiteSpace(name) ? null : name;
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        private static ItemId WeaponRackItem(int number)
        {
            switch (number)
            {
                case 1: return ItemIds.Item_WeaponRack0;
                case 2: return ItemIds.Item_WeaponRack1;
                case 3: return ItemIds.Item_WeaponRack2;
                default: return ItemId.None;
            }
        }

        private static ItemId ItemFrameItem(int number)
        {
            switch (number)
            {
                // Frame numbers map to paintings in the order written (1 to Painting3, 3 to
                // Painting1, 4 to Painting4), not by a fixed offset.
                case 1: return ItemIds.Item_Painting3;
                case 2: return ItemIds.Item_Painting2;
                case 3: return ItemIds.Item_Painting1;
                case 4: return ItemIds.Item_Painting4;
                default: return ItemId.None;
            }
        }

        private static ItemId WallMountItem(int number)
        {
            switch (number)
            {
                case 1: return ItemIds.Item_WallMount0;
                case 2: return ItemIds.Item_WallMount1;
                case 3: return ItemIds.Item_WallMount2;
                default: return ItemId.None;
            }
        }

        // Storage of an unrecognized kind: a stable number in the order first seen.
        private static int UnknownNumber(string identifier)
        {
            // Null is treated as empty, so null and "" share one number.
            int index = UnknownIdentifiers.IndexOf(identifier ?? string.Empty);
            if (index < 0)
            {
                UnknownIdentifiers.Add(identifier ?? string.Empty);
                index = UnknownIdentifiers.Count - 1;
            }
            return index + 1;
        }

        /// <summary>
        /// The localized pattern may not fit the one argument: a translation containing {1} makes
        /// string.Format throw FormatException, and the English pattern is used instead.
        /// </summary>
        private static string Numbered(string pattern, string englishPattern, int number)
        {
            try
            {
                return string.Format(pattern, number);
            }
            catch (System.FormatException)
            {
                return string.Format(englishPattern, number);
            }
        }
    }
}
