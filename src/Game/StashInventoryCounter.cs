/*
 * Builds the per-location match summary: the backpack first, then each stash known from the save
 * or the open UI, each with its matching quantity and a per-item breakdown. Loaded grids are
 * scanned slot by slot, and other stashes are read from the save's item lists. Both paths feed
 * Record, which adds to the shared ItemTotals. TakeItems turns those totals into a sorted list and
 * empties them, so each location's totals must be taken right after its count and before the next
 * one starts. The buffers are static and reused, so calls to Count must not overlap.
 */
using System;
using System.Collections.Generic;
using Branedor.Sulfur.Rummage.Filter;
using Branedor.Sulfur.Rummage.Stashes;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.UI.Inventory;

namespace Branedor.Sulfur.Rummage.Game
{
    // Counts matching items without opening any storage. Grids that are loaded are read live; every other
    // stash is read from its item list in the loaded save. Locations without a match are left out.
    internal static class StashInventoryCounter
    {
        /// <summary>
        /// Items already counted in the current grid; a multi-cell item sits in each of its slots
        /// and must be counted once.
        /// </summary>
        private static readonly HashSet<InventoryItem> SeenItems = new HashSet<InventoryItem>();
        private static readonly HashSet<string> Identifiers = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Per-definition totals for the location being counted; filled by Record and drained by
        /// TakeItems.
        /// </summary>
        private static readonly Dictionary<ItemDefinition, int> ItemTotals = new Dictionary<ItemDefinition, int>();

        public static List<LocationCount> Count(InventoryUI ui, InventoryFilter filter)
        {
            List<LocationCount> result = new List<LocationCount>();
            ItemTotals.Clear();
            int backpack = CountGrid(ui.PlayerBackpackGrid, filter);
            if (backpack > 0)
            {
                // The backpack has no stash identifier, so null is passed. It is marked loaded
                // because it is always read from its live grid.
                result.Add(new LocationCount(null, StashLabels.Backpack(), backpack, true, TakeItems()));
            }

            SulfurSaveState save = SulfurSaveState.active;
            CollectIdentifiers(ui, save);
            List<KeyValuePair<StashName, LocationCount>> named = new List<KeyValuePair<StashName, LocationCount>>();
            foreach (string identifier in Identifiers)
            {
                ItemTotals.Clear();
                ItemGrid grid = ui.GetStashItemGrid(identifier);
                // A grid counts as loaded only when it has slots; a grid without slots falls back
                // to the save.
                bool loaded = grid != null && grid.slots != null;
                int count = loaded ? CountGrid(grid, filter) : CountSaved(save, identifier, filter);
                if (count > 0)
                {
                    named.Add(new KeyValuePair<StashName, LocationCount>(
                        StashNaming.Resolve(identifier),
                        new LocationCount(identifier, StashLabels.Get(identifier), count, loaded, TakeItems())));
                }
            }

            // Sorted by kind, then number, then identifier (ordinal), so stashes that resolve to
            // the same kind and number still keep a fixed order. The backpack stays first because
            // it was added before this sort.
            named.Sort((a, b) =>
            {
                int byKind = a.Key.Kind.CompareTo(b.Key.Kind);
                if (byKind != 0) { return byKind; }
                int byNumber = a.Key.Number.CompareTo(b.Key.Number);
                return byNumber == 0 ? string.CompareOrdinal(a.Value.Identifier, b.Value.Identifier) : byNumber;
            });
            foreach (KeyValuePair<StashName, LocationCount> entry in named)
            {
                result.Add(entry.Value);
            }

            return result;
        }

        /// <summary>
        /// The identifiers are the union of the save's stash keys (translated by StashSaveKey) and
        /// the open stash keys. The ordinal set drops a stash that appears in both, and a null open
        /// key becomes the empty string.
        /// </summary>
        private static void CollectIdentifiers(InventoryUI ui, SulfurSaveState save)
        {
            Identifiers.Clear();
            if (save != null && save.STASH != null)
            {
                foreach (string saved in save.STASH.Keys)
                {
                    if (StashSaveKey.TryGetIdentifier(saved, out string identifier))
                    {
                        Identifiers.Add(identifier);
                    }
                }
            }
            if (ui.Stashes != null)
            {
                foreach (string open in ui.Stashes.Keys)
                {
                    Identifiers.Add(open ?? string.Empty);
                }
            }
        }

        private static int CountGrid(ItemGrid grid, InventoryFilter filter)
        {
            if (grid == null || grid.slots == null)
            {
                return 0;
            }

            SeenItems.Clear();
            int count = 0;
            GridSlot[,] slots = grid.slots;
            // GetUpperBound is inclusive, hence the <= loops; lower bounds are read rather than
            // assuming 0.
            int rows = slots.GetUpperBound(0);
            int columns = slots.GetUpperBound(1);
            for (int y = slots.GetLowerBound(0); y <= rows; y++)
            {
                for (int x = slots.GetLowerBound(1); x <= columns; x++)
                {
                    InventoryItem item = slots[y, x] == null ? null : slots[y, x].ItemInSlot;
                    if (item == null || !SeenItems.Add(item))
                    {
                        continue; // empty slot, or the continuation slot of a multi-cell item
                    }
                    // Every distinct item goes through Record; non-matching ones add 0.
                    count += Record(item.itemDefinition, item.quantity, ItemMatcher.Matches(item, filter));
                }
            }
            return count;
        }

        private static int CountSaved(SulfurSaveState save, string identifier, InventoryFilter filter)
        {
            if (save == null || save.STASH == null)
            {
                return 0;
            }
            // The save list is looked up under the key form of the identifier; a missing or empty
            // entry counts as 0.
            if (!save.STASH.TryGetValue(StashSaveKey.FromIdentifier(identifier), out SerializableList<InventoryData> items)
                || items == null || items.list == null)
            {
                return 0;
            }

            int count = 0;
            foreach (InventoryData item in items.list)
            {
                if (item == null || !item.id.IsValid)
                {
                    continue;
                }
                ItemDefinition definition = AssetAccess.GetAsset(item.id);
                if (definition == null)
                {
                    continue; // no asset for this id
                }
                count += Record(definition, item.quantity, ItemMatcher.Matches(item, definition, filter));
            }
            return count;
        }

        private static int Record(ItemDefinition definition, int stackQuantity, bool matched)
        {
            if (definition == null || !matched)
            {
                return 0;
            }
            // A quantity of 0 or less counts as one item: a stack of 0 adds 1, and a stack of 5
            // adds 5.
            int amount = Math.Max(1, stackQuantity);
            // For a definition not seen yet, current stays 0.
            ItemTotals.TryGetValue(definition, out int current);
            ItemTotals[definition] = current + amount;
            return amount;
        }

        private static List<ItemCount> TakeItems()
        {
            List<ItemCount> items = new List<ItemCount>(ItemTotals.Count);
            foreach (KeyValuePair<ItemDefinition, int> entry in ItemTotals)
            {
                // Entries are keyed by definition, so two definitions with the same display name
                // give two lines.
                items.Add(new ItemCount(entry.Key.LocalizedDisplayName, entry.Value));
            }
            items.Sort((a, b) =>
            {
                // Quantity descending, ties by name in current culture: totals 4, 7, 4 come out as
                // 7, then the two 4s in name order.
                int byQuantity = b.Quantity.CompareTo(a.Quantity);
                return byQuantity == 0 ? string.Compare(a.Name, b.Name, StringComparison.CurrentCulture) : byQuantity;
            });
            // Emptied so the next location starts from zero.
            ItemTotals.Clear();
            return items;
        }
    }
}
