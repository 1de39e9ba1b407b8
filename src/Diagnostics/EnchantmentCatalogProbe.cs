/*
 * Writes, once per session, every item definition in the game's item database that has the
 * ApplyEnchantment use type, holds a valid enchantment reference, or carries an ItemTag whose name
 * begins with Oil. It writes one descriptive line for each such item and then a total. Initialize
 * must hand over the config first; until then OnPlayerSpawned does nothing. Describe builds each
 * line and resolves the enchantment asset through AssetAccess. OilTagMask builds the tag filter
 * from the enum member names each time Dump runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;

namespace Branedor.Sulfur.Rummage.Diagnostics
{
    /// <summary>
    /// Writes the enchantment catalog once per session when Debug.LogEnchantmentCatalog is on:
    /// every item definition that applies an enchantment or carries an Oil* tag, with what it
    /// applies, its size and its item type. Dumped on the first player spawn. Listing the
    /// database only reads it and changes nothing.
    /// </summary>
    internal static class EnchantmentCatalogProbe
    {
        private const string Tag = "[EnchantmentCatalog] ";

        private static DiagnosticsConfig config;
        private static bool dumped;

        public static void Initialize(DiagnosticsConfig diagnostics)
        {
            config = diagnostics;
        }

        public static void OnPlayerSpawned()
        {
            // The switch is read on every spawn and dumped is set only after all checks pass, so
            // turning the option on mid-session still produces one dump at the next spawn.
            if (dumped || config == null || !config.LogEnchantmentCatalog.Value)
            {
                return;
            }
            // Set before Dump runs, so an exception inside it is logged once and not retried on
            // every later spawn.
            dumped = true;
            try
            {
                Dump();
            }
            catch (Exception ex)
            {
                RummagePlugin.Log.LogWarning(Tag + "catalog dump failed: " + ex);
            }
        }

        private static void Dump()
        {
            // Any link in this chain may be missing; a null at any step leaves items null and ends
            // with a warning instead of a NullReferenceException.
            AsyncAssetLoading asyncLoading = StaticInstance<AsyncAssetLoading>.Instance;
            ItemDatabase database = asyncLoading != null ? asyncLoading.itemDatabase : null;
            List<ItemDefinition> items = database != null ? database.GetRawList() : null;
            if (items == null)
            {
                RummagePlugin.Log.LogWarning(Tag + "item database is not available; the enchantment catalog was not written.");
                return;
            }

            ItemTag oilMask = OilTagMask();
            int listed = 0;
            int oilTagged = 0;
            RummagePlugin.Log.LogInfo(Tag + "scanning " + items.Count + " item definitions; oil tag mask=" + oilMask);
            foreach (ItemDefinition item in items)
            {
                if (item == null)
                {
                    continue;
                }
                // ItemTag is combined as flags here: sharing any single Oil* bit with the mask
                // makes the result non-zero.
                bool carriesOilTag = (item.itemTags & oilMask) != 0;
                // An item is listed when any one of the three tests passes, so oil-tagged items
                // with no enchantment reference are still shown.
                if (item.useType != UseType.ApplyEnchantment
                    && !item.appliesEnchantment.IsValid
                    && !carriesOilTag)
                {
                    continue;
                }
                listed++;
                if (carriesOilTag)
                {
                    oilTagged++;
                }
                RummagePlugin.Log.LogInfo(Tag + Describe(item));
            }
            RummagePlugin.Log.LogInfo(Tag + listed + " item(s) listed, " + oilTagged + " carry an Oil* tag.");
        }

        private static string Describe(ItemDefinition item)
        {
            var builder = new StringBuilder();
            builder.Append("asset='").Append(item.name).Append('\'')
                .Append(", id=").Append(item.id.value)
                .Append(", displayName='").Append(item.displayName).Append('\'')
                .Append(", localized='").Append(item.LocalizedDisplayName).Append('\'')
                .Append(", useType=").Append(item.useType)
                .Append(", itemType=").Append(item.ItemType)
                .Append(", isEnchantment=").Append(item.IsEnchantment)
                .Append(", tags=").Append(item.itemTags)
                .Append(", size=").Append(item.inventorySize.x).Append('x').Append(item.inventorySize.y)
                .Append(", quality=").Append(item.itemQuality)
                .Append(", slot=").Append(item.slotType)
                .Append(", deprecated=").Append(item.deprecated)
                .Append(", excludedFromDatabase=").Append(item.excludeFromDatabase);

            // Without a valid reference there is nothing to resolve, so the line ends with a
            // placeholder.
            if (!item.appliesEnchantment.IsValid)
            {
                builder.Append(", enchantment=<none>");
                return builder.ToString();
            }

            EnchantmentDefinition enchantment = AssetAccess.GetAsset(item.appliesEnchantment);
            // A valid reference whose asset cannot be found is reported with its raw id rather
            // than being dropped.
            if (enchantment == null)
            {
                builder.Append(", enchantment=<id ").Append(item.appliesEnchantment.value)
                    .Append(" not in database>");
                return builder.ToString();
            }

            builder.Append(", enchantment asset='").Append(enchantment.name).Append('\'')
                .Append(", enchantmentName='").Append(enchantment.enchantmentName).Append('\'')
                .Append(", enchantment localized='").Append(enchantment.LocalizedName).Append('\'')
                .Append(", elemental=").Append(enchantment.IsElemental)
                .Append(", costsDurability=").Append(enchantment.CostsDurability)
                .Append(", modifiers=[");
            if (enchantment.modifiersApplied != null)
            {
                // The separator goes only between entries, and null entries keep their place as
                // <null>, so each modifier's position in the list can be read off the output.
                for (int i = 0; i < enchantment.modifiersApplied.Count; i++)
                {
                    ItemModifierContainer modifier = enchantment.modifiersApplied[i];
                    if (i > 0)
                    {
                        builder.Append("; ");
                    }
                    if (modifier == null)
                    {
                        builder.Append("<null>");
                        continue;
                    }
                    builder.Append(modifier.attribute).Append(' ').Append(modifier.modType)
                        .Append(' ').Append(modifier.value.ToString("0.###", CultureInfo.InvariantCulture));
                }
            }
            builder.Append(']');
            return builder.ToString();
        }

        /// <summary>Every Oil* member of the ItemTag enum, OR'd together.</summary>
        private static ItemTag OilTagMask()
        {
            // Starts at zero, so if no member name begins with Oil the mask stays zero and no item
            // counts as oil-tagged.
            ItemTag mask = 0;
            foreach (ItemTag candidate in Enum.GetValues(typeof(ItemTag)))
            {
                // Ordinal, case-sensitive prefix test on the member name; a composite member whose
                // name starts with Oil adds all of its bits.
                if (candidate.ToString().StartsWith("Oil", StringComparison.Ordinal))
                {
                    mask |= candidate;
                }
            }
            return mask;
        }
    }
}
