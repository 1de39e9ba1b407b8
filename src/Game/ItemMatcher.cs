/*
 * Tests one item against an InventoryFilter using the definition's cached category and searchable
 * text from ItemSearchCatalog, together with the texts of the enchantments applied to that item.
 * One overload works on live InventoryItem objects, the other on stored InventoryData that holds
 * enchantment ids. Both overloads refill the single static Applied list, so its contents hold only
 * for the duration of one call and calls must not overlap.
 */
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using Branedor.Sulfur.Rummage.Filter;
using Branedor.Sulfur.Rummage.Search;

namespace Branedor.Sulfur.Rummage.Game
{
    /// <summary>Decides whether one inventory item passes the current filter.</summary>
    internal static class ItemMatcher
    {
        public static bool Matches(InventoryItem item, InventoryFilter filter)
        {
            ItemSearchCatalog.Entry entry = ItemSearchCatalog.Get(item.itemDefinition);
            Applied.Clear();
            // Enchantment texts are gathered only when the filter asks for them and has a query;
            // otherwise Applied stays empty and the filter gets an empty list.
            if (UsesApplied(filter) && item.enchantments != null)
            {
                foreach (EnchantmentDefinition enchantment in item.enchantments)
                {
                    SearchableText applied = ItemSearchCatalog.GetApplied(enchantment);
                    if (applied != null)
                    {
                        Applied.Add(applied);
                    }
                }
            }
            return filter.Accepts(entry.Category, entry.Text, Applied);
        }

        public static bool Matches(InventoryData data, ItemDefinition definition, InventoryFilter filter)
        {
            ItemSearchCatalog.Entry entry = ItemSearchCatalog.Get(definition);
            Applied.Clear();
            if (UsesApplied(filter) && data.enchantmentIds != null)
            {
                foreach (ItemId id in data.enchantmentIds)
                {
                    // Invalid ids and ids that resolve to no asset are skipped; the resolved
                    // definition's own catalog text is used here, not GetApplied.
                    ItemDefinition enchantment = id.IsValid
                        ? AssetAccess.GetAsset(id)
                        : null;
                    if (enchantment != null)
                    {
                        Applied.Add(ItemSearchCatalog.Get(enchantment).Text);
                    }
                }
            }
            return filter.Accepts(entry.Category, entry.Text, Applied);
        }

        private static bool UsesApplied(InventoryFilter filter)
        {
            return filter.IncludeAppliedEnchantments && !filter.Query.IsEmpty;
        }

        /// <summary>
        /// Shared buffer, cleared at the start of each Matches call.
        /// </summary>
        private static readonly List<SearchableText> Applied = new List<SearchableText>();
    }
}
