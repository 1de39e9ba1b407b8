/*
 * Marks each item in the player's backpack grid and in the open stash grid as matching, dimmed or
 * neutral according to the current filter, and publishes per-location match totals. Work is
 * batched: filter changes and grid content callbacks only set a dirty flag, and the owner's
 * per-frame Tick runs one full Apply pass when the flag is set. Watch and Unwatch keep one
 * subscription on each watched grid and move it when the grid instance changes. Two sets of
 * visuals are swapped between passes, so items marked last time but not this time are reset to
 * neutral. Dispose resets every mark that is left.
 */
using System;
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.UI.Inventory;
using Branedor.Sulfur.Rummage.Diagnostics;
using Branedor.Sulfur.Rummage.Game;

namespace Branedor.Sulfur.Rummage.Filter
{
    /// <summary>
    /// Keeps inventory slots in sync with the filter. Items are marked again whenever the
    /// watched grids change or the filter changes.
    /// </summary>
    internal sealed class InventoryFilterPresenter : IDisposable
    {
        private readonly InventoryFilter filter;
        private readonly DiagnosticsConfig diagnostics;
        /// <summary>
        /// Cleared at the start of each Apply and shared by both grids, so an item reachable from
        /// either grid is counted and marked once per pass.
        /// </summary>
        private readonly HashSet<InventoryItem> seenItems = new HashSet<InventoryItem>();
        /// <summary>
        /// A single stored delegate instance, so Delegate.Remove removes exactly what
        /// Delegate.Combine added.
        /// </summary>
        private readonly ItemGrid.OnContentsChanged onContentsChanged;
        private ItemGrid watchedBackpack;
        private ItemGrid watchedStash;
        private bool dirty;
        private bool failureReported;

        // Visuals marked by the previous pass, so that any of them not marked again can be
        // cleared.
        private HashSet<ItemFilterVisual> marked = new HashSet<ItemFilterVisual>();
        /// <summary>
        /// Scratch set for the current pass; it trades places with marked at the end of Apply, so
        /// neither set is reallocated.
        /// </summary>
        private HashSet<ItemFilterVisual> markedThisPass = new HashSet<ItemFilterVisual>();

        public InventoryFilterPresenter(InventoryFilter filter, DiagnosticsConfig diagnostics)
        {
            this.filter = filter;
            this.diagnostics = diagnostics;
            onContentsChanged = MarkDirty;
            filter.Changed += MarkDirty;
        }

        /// <summary>
        /// Per-location totals, published on every filter pass. Null when no search is active.
        /// </summary>
        public event Action<List<LocationCount>> SummaryChanged;

        public void MarkDirty()
        {
            dirty = true;
        }

        public void OnInventoryShown(InventoryUI ui)
        {
            // Subscribing here means a change in either grid while the inventory is open triggers
            // a new pass on the next Tick.
            Watch(ui.PlayerBackpackGrid, ref watchedBackpack);
            Watch(StashGrid(ui), ref watchedStash);
            dirty = true;
        }

        public void OnInventoryHidden()
        {
            // Only the subscriptions are dropped; marks stay on the items until the next pass or
            // Dispose.
            Unwatch(ref watchedBackpack);
            Unwatch(ref watchedStash);
        }

        public void Tick(InventoryUI ui)
        {
            if (!dirty)
            {
                return;
            }
            // Cleared before Apply, so a callback raised during the pass queues another pass. A
            // pass that throws is not retried until something marks the presenter dirty again.
            dirty = false;

            try
            {
                Apply(ui);
            }
            catch (Exception ex)
            {
                // Log the first failure only; a throw that is hit every refresh would
                // otherwise flood the BepInEx log for the rest of the session.
                if (!failureReported)
                {
                    failureReported = true;
                    RummagePlugin.Log.LogError(
                        "Applying the inventory filter failed; items may keep a stale highlight until "
                        + "the filter changes. " + ex);
                }
            }
        }

        public void Dispose()
        {
            // Unsubscribed first, so no later filter change can mark a torn-down presenter dirty.
            filter.Changed -= MarkDirty;
            OnInventoryHidden();
            // Returns every item marked by the last pass to neutral, so no dimming or frame
            // outlives the presenter.
            foreach (ItemFilterVisual visual in marked)
            {
                if (visual != null)
                {
                    visual.Show(FilterMark.Neutral);
                }
            }
            marked.Clear();
        }

        private void Apply(InventoryUI ui)
        {
            seenItems.Clear();
            markedThisPass.Clear();

            ItemGrid backpack = ui.PlayerBackpackGrid;
            ItemGrid stash = StashGrid(ui);
            // Watching again on each pass picks up a stash opened or switched after
            // OnInventoryShown; Watch does nothing when the instance is unchanged.
            Watch(backpack, ref watchedBackpack);
            Watch(stash, ref watchedStash);

            // The backpack is scanned first, so an item reachable from both grids counts toward
            // the backpack totals only.
            int backpackMatches = ApplyGrid(backpack, out int backpackItems);
            int stashMatches = ApplyGrid(stash, out int stashItems);

            // Anything marked by the previous pass but not by this one would keep its
            // mark; clear those.
            foreach (ItemFilterVisual visual in marked)
            {
                if (visual != null && !markedThisPass.Contains(visual))
                {
                    visual.Show(FilterMark.Neutral);
                }
            }
            // Swapped rather than copied: marked now holds this pass's visuals, and the old set
            // becomes the next pass's scratch set, which Apply clears first.
            HashSet<ItemFilterVisual> previous = marked;
            marked = markedThisPass;
            markedThisPass = previous;

            // The totals come from StashInventoryCounter rather than from the two grid scans; null
            // tells listeners that no search is active.
            List<LocationCount> counts = filter.IsActive
                ? StashInventoryCounter.Count(ui, filter)
                : null;
            SummaryChanged?.Invoke(counts);

            if (diagnostics.LogSearchFilter.Value)
            {
                // The stash part of the log line appears only when the open service station is a
                // PlayerStash.
                var stashObject = ui.CurrentServiceStation as PlayerStash;
                RummagePlugin.Log.LogInfo(
                    $"[SearchFilter] text='{filter.Text}', category={filter.Category}, "
                    + $"active={filter.IsActive}: backpack {backpackMatches}/{backpackItems}"
                    + (stashObject != null
                        ? $", stash '{stashObject.StashIdentifier}' {stashMatches}/{stashItems}"
                        : string.Empty)
                    + (counts != null ? $" | counts: {DescribeCounts(counts)}" : string.Empty));
            }
        }

        private static string DescribeCounts(List<LocationCount> counts)
        {
            if (counts.Count == 0)
            {
                return "<none>";
            }
            var builder = new System.Text.StringBuilder();
            foreach (LocationCount count in counts)
            {
                if (builder.Length > 0) builder.Append(", ");
                // A null identifier stands for the backpack, e.g. two entries print as
                // <backpack>=3 live, 'A'=1 saved.
                builder.Append(count.Identifier == null ? "<backpack>" : "'" + count.Identifier + "'")
                    .Append('=').Append(count.Quantity)
                    .Append(count.Live ? " live" : " saved");
            }
            return builder.ToString();
        }

        private int ApplyGrid(ItemGrid grid, out int items)
        {
            items = 0;
            if (grid == null || grid.slots == null)
            {
                return 0;
            }

            int matches = 0;
            bool active = filter.IsActive;

            GridSlot[,] slots = grid.slots;
            // Upper bounds are inclusive, hence the <= in both loops; reading both bounds also
            // covers arrays that do not start at zero.
            int rows = slots.GetUpperBound(0);
            int columns = slots.GetUpperBound(1);
            for (int row = slots.GetLowerBound(0); row <= rows; row++)
            {
                for (int column = slots.GetLowerBound(1); column <= columns; column++)
                {
                    // A null slot or an empty slot gives a null item, which is skipped.
                    InventoryItem item = slots[row, column]?.ItemInSlot;
                    // Large items occupy several cells, so the same InventoryItem can be
                    // reachable more than once in this scan.
                    if (item == null || !seenItems.Add(item))
                    {
                        continue;
                    }
                    items++;

                    FilterMark mark = FilterMark.Neutral;
                    // With the filter inactive every item stays Neutral, which clears any mark
                    // left from an earlier pass.
                    if (active)
                    {
                        bool matched = ItemMatcher.Matches(item, filter);
                        mark = matched ? FilterMark.Match : FilterMark.Dimmed;
                        if (matched)
                        {
                            matches++;
                        }
                    }

                    if (mark == FilterMark.Neutral)
                    {
                        // Do not add the visual just to repaint an already clear item when
                        // the filter is off or after this item stopped matching.
                        var existing = item.GetComponent<ItemFilterVisual>();
                        if (existing != null && existing.Mark != FilterMark.Neutral)
                        {
                            existing.Show(FilterMark.Neutral);
                        }
                        continue;
                    }

                    // Attach reuses an existing component, so repeated passes never stack several
                    // visuals on one item.
                    ItemFilterVisual visual = ItemFilterVisual.Attach(item);
                    visual.Show(mark);
                    // Only non-neutral visuals are recorded, so an item that turned neutral drops
                    // out of marked after the swap.
                    markedThisPass.Add(visual);
                }
            }
            return matches;
        }

        private static ItemGrid StashGrid(InventoryUI ui)
        {
            var stash = ui.CurrentServiceStation as PlayerStash;
            return stash != null ? stash.Grid : null;
        }

        private void Watch(ItemGrid grid, ref ItemGrid watched)
        {
            // The same instance, including both null, needs no change; this keeps the subscription
            // single.
            if (ReferenceEquals(grid, watched))
            {
                return;
            }
            Unwatch(ref watched);
            if (grid != null)
            {
                // Add exactly once per grid and remove only from the same instance.
                grid.onContentsChanged =
                    (ItemGrid.OnContentsChanged)Delegate.Combine(grid.onContentsChanged, onContentsChanged);
                watched = grid;
            }
        }

        private void Unwatch(ref ItemGrid watched)
        {
            // Removes only the delegate added by Watch and leaves any other handlers on the grid
            // in place.
            if (watched != null)
            {
                watched.onContentsChanged =
                    (ItemGrid.OnContentsChanged)Delegate.Remove(watched.onContentsChanged, onContentsChanged);
                watched = null;
            }
        }
    }
}
