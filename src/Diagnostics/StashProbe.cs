/*
 * Logs, when the LogStashProbe setting is on, where each station's goods are kept: the save's
 * STASH table at each player spawn, the stash grid registry around stash setup, live and saved
 * counts when a stash opens and closes, and a scene-wide dump the first time the inventory is
 * shown after a spawn. Harmony patches call the public entry points, and Initialize must run
 * before them, because it sets the config that Enabled reads and resolves the weapon-rack field.
 * Shared state is levelSerial, the sceneDumpPending latch, and Watches, which holds counting
 * handlers attached to grids while the inventory is shown and summarised once it leaves that
 * state. Game objects are only read, by fields, properties and reflection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.UI.Inventory;
using PerfectRandom.Sulfur.Core.World;
using Branedor.Sulfur.Rummage.Stashes;
// Works out where a station's goods live. It answers this by dumping, reading
// the game's fields and watching its grids, and it changes nothing.
namespace Branedor.Sulfur.Rummage.Diagnostics
{
    internal static class StashProbe
    {
        private const string Tag = "[StashProbe] ";

        /// <summary>
        /// Stays null until Initialize runs, so Enabled is false and every probe hook returns early
        /// before then.
        /// </summary>
        private static DiagnosticsConfig config;

        // The stash a weapon rack keeps its contents in, read via reflection.
        private static FieldInfo weaponRackStashField;

        // Player spawns seen this run.
        private static int levelSerial;

        // Set when the player has spawned; consumed by the scene dump the next
        // time the inventory opens.
        private static bool sceneDumpPending;

        private static bool Enabled
        {
            get => config != null && config.LogStashProbe.Value;
        }

        public static void Initialize(DiagnosticsConfig diagnostics)
        {
            config = diagnostics;

            // Resolved once.
            weaponRackStashField = typeof(WeaponRack).GetField("rackStash",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            // The field must exist and be typed exactly PlayerStash. Otherwise it is cleared, so
            // DumpScene reports each stash's rack as "unknown" instead of guessing.
            if (weaponRackStashField == null || weaponRackStashField.FieldType != typeof(PlayerStash))
            {
                weaponRackStashField = null;
                RummagePlugin.Log.LogWarning(Tag +
                    "WeaponRack.rackStash was not found as a PlayerStash field; the stash probe cannot " +
                    "tell which stash belongs to a weapon rack.");
            }

        }

        public static void Shutdown()
        {
            // Remove our listener from each grid.
            foreach (KeyValuePair<ItemGrid, GridWatch> watch in Watches)
            {
                // Unity's overloaded null check is true for destroyed grids, so those are skipped
                // and only live grids have the handler removed.
                if (watch.Key != null)
                {
                    watch.Key.onContentsChanged -= watch.Value.Handler;
                }
            }

            Watches.Clear();
        }

        public static void ReportFailure(string hook, Exception ex)
        {
            RummagePlugin.Log.LogWarning(Tag + "probe failed in " + hook + ": " + ex);
        }

        public static void OnPlayerSpawned()
        {
            // Counted and latched even while the probe is disabled. If it is turned on later, the
            // serial still matches real spawns and a dump is still pending.
            levelSerial++;

            // Latched rather than acted on here: the scene dump runs when the
            // inventory next opens.
            sceneDumpPending = true;

            if (!Enabled)
            {
                return;
            }

            GameManager manager = StaticInstance<GameManager>.Instance;
            string environment = manager != null && manager.currentEnvironment != null
                ? manager.currentEnvironment.id.ToString()
                : "<none>";
            Info("level #" + levelSerial + " player spawned: environment=" + environment + ", at church=" +
                 AtChurch());

            LogSaveKeys();
        }

        // The save's own stash table, key by key.
        private static void LogSaveKeys()
        {
            SulfurSaveState save = SulfurSaveState.active;
            if (save == null)
            {
                Info("SulfurSaveState.active is null; no stash contents to list.");
                return;
            }
            if (save.STASH == null)
            {
                Info("SulfurSaveState.active.STASH is null.");
                return;
            }

            List<string> keys = new List<string>(save.STASH.Keys);
            // Ordinal sort so the listing comes out in the same order every time, whatever order
            // the dictionary holds its keys in.
            keys.Sort(StringComparer.Ordinal);

            // RuntimeHelpers.GetHashCode ignores any override and hashes the object itself, so
            // comparing this number across spawns hints whether the same save object is still in
            // use.
            Info("save STASH table (save object #" + RuntimeHelpers.GetHashCode(save) + "): " + keys.Count +
                 " key(s)");
            foreach (string key in keys)
            {
                SerializableList<InventoryData> entries = save.STASH[key];
                // Keys StashSaveKey cannot parse are still listed, just marked, so nothing in the
                // table is hidden.
                string describedKey = StashSaveKey.TryGetIdentifier(key, out string identifier)
                    ? "identifier '" + identifier + "'"
                    : "unrecognised key shape";
                Info("  key '" + key + "' -> " + describedKey + ", " + DescribeSaved(entries));
            }
        }

        /// <summary>
        /// Carries state from the DoSetup prefix to its postfix. Captured stays false when the
        /// probe was off at the prefix, so the postfix logs nothing even if the setting changes in
        /// between.
        /// </summary>
        internal struct SetupSnapshot
        {
            public bool Captured;
            public string RegistryBefore;
            public int Frame;
        }


        public static SetupSnapshot BeforeStashSetup(PlayerStash stash)
        {
            SetupSnapshot snapshot = new SetupSnapshot();
            if (!Enabled)
            {
                return snapshot;
            }

            InventoryUI ui = InventoryUi();
            // A null identifier is looked up as the empty string, matching how the postfix and the
            // other hooks treat it.
            ItemGrid existing = ui != null
                ? ui.GetStashItemGrid(stash.StashIdentifier ?? string.Empty)
                : null;

            snapshot.Captured = true;
            // Recorded as missing, destroyed or alive, so the log shows whether setup replaced a
            // stale registry entry.
            snapshot.RegistryBefore = DescribeObject(existing);
            // The prefix's frame is reused in the postfix line. The two run in the same call, so
            // this is the frame setup ran on.
            snapshot.Frame = Time.frameCount;
            return snapshot;
        }

        public static void AfterStashSetup(PlayerStash stash, SetupSnapshot before)
        {
            if (!Enabled || !before.Captured)
            {
                return;
            }

            InventoryUI ui = InventoryUi();
            string identifier = stash.StashIdentifier ?? string.Empty;
            ItemGrid registeredNow = ui != null ? ui.GetStashItemGrid(identifier) : null;
            ItemGrid stationGrid = stash.Grid;

            Info("stash setup: identifier='" + identifier +
                 "', object='" + PathOf(stash.transform) +
                 "', position=" + Vector(stash.transform.position) +
                 ", level #" + levelSerial + ", frame " + before.Frame +
                 ", at church=" + AtChurch() +
                 ", registered grid before=" + before.RegistryBefore + ", station grid is registered grid=" +
                 (ReferenceEquals(stationGrid, registeredNow)) + ", grid items=" + CountItems(stationGrid));
        }

        public static void AfterStashOpened(PlayerStash stash)
        {
            if (!Enabled)
            {
                return;
            }

            string identifier = stash.StashIdentifier ?? string.Empty;
            Info("stash opened: identifier='" + identifier + "', live grid items=" + CountItems(stash.Grid) +
                 ", saved copy: " + DescribeSaved(SavedEntries(identifier)));
        }

        public static void BeforeStashClosed(PlayerStash stash)
        {
            if (!Enabled)
            {
                return;
            }

            string identifier = stash.StashIdentifier ?? string.Empty;
            Info("stash closing: identifier='" + identifier + "', live grid items=" + CountItems(stash.Grid) +
                 ", saved copy before save: " + DescribeSaved(SavedEntries(identifier)));
        }

        public static void AfterStashClosed(PlayerStash stash)
        {
            if (!Enabled)
            {
                return;
            }

            string identifier = stash.StashIdentifier ?? string.Empty;
            Info("stash closed: identifier='" + identifier + "', saved copy after save: " +
                 DescribeSaved(SavedEntries(identifier)));
        }

        public static void AfterInventoryStateSet(InventoryUI ui, UIState state)
        {
            if (!Enabled || ui == null)
            {
                return;
            }

            // Only a shown and opened inventory logs, dumps and attaches watches. Any state other
            // than shown flushes the counters, and shown but not opened does neither.
            if (state == UIState.shown && ui.IsOpened)
            {
                ServiceStation station = ui.CurrentServiceStation;
                Info("inventory opened: station=" + (station != null ? station.GetType().Name : "<none>") +
                     ", current stash identifier='" + ui.CurrentStashIdentifier + "'");

                // Cleared before dumping, so a dump that throws is not retried on every later
                // opening within the same level.
                if (sceneDumpPending)
                {
                    sceneDumpPending = false;
                    DumpScene(ui);
                }

                // Watching an already watched grid only relabels it, so reopening the inventory
                // never adds a second handler.
                Watch(ui.PlayerBackpackGrid, "backpack");
                if (station != null && station.Grid != null)
                {
                    PlayerStash stash = station as PlayerStash;
                    Watch(station.Grid, stash != null ? "stash '" + stash.StashIdentifier + "'" : station.GetType().Name);
                }
            }
            else if (state != UIState.shown)
            {
                FlushWatches();
            }
        }

        // Per-level listing: every PlayerStash in the scene, its identifier, the
        // object path of its station, and its contents live and in the save.
        private static void DumpScene(InventoryUI ui)
        {
            // Inactive objects are included and the results are unsorted, hence the sort by
            // identifier below.
            PlayerStash[] stashes = UnityEngine.Object.FindObjectsByType<PlayerStash>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            WeaponRack[] racks = UnityEngine.Object.FindObjectsByType<WeaponRack>(FindObjectsInactive.Include, FindObjectsSortMode.None);

            Dictionary<PlayerStash, WeaponRack> rackByStash = new Dictionary<PlayerStash, WeaponRack>();
            if (weaponRackStashField != null)
            {
                foreach (WeaponRack rack in racks)
                {
                    PlayerStash rackStash = weaponRackStashField.GetValue(rack) as PlayerStash;
                    // Racks are mapped by the stash they point at. If two racks share one stash,
                    // the first one found is kept.
                    if (rackStash != null && !rackByStash.ContainsKey(rackStash))
                    {
                        rackByStash.Add(rackStash, rack);
                    }
                }
            }

            // CompareOrdinal places null identifiers before all others instead of throwing.
            Array.Sort(stashes, (left, right) => string.CompareOrdinal(left.StashIdentifier, right.StashIdentifier));

            Info("scene dump for level #" + levelSerial + ", at church=" + AtChurch() + ": " + stashes.Length +
                 " PlayerStash, " + racks.Length + " WeaponRack");

            HashSet<string> sceneKeys = new HashSet<string>(StringComparer.Ordinal);
            Dictionary<string, int> identifierCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (PlayerStash stash in stashes)
            {
                string identifier = stash.StashIdentifier ?? string.Empty;
                string key = StashSaveKey.FromIdentifier(identifier);
                sceneKeys.Add(key);

                // TryGetValue leaves count at 0 for a new identifier, so the first sighting stores
                // 1.
                identifierCounts.TryGetValue(identifier, out int count);
                identifierCounts[identifier] = count + 1;

                string rackText;
                if (weaponRackStashField == null)
                {
                    rackText = "unknown";
                }
                else
                {
                    rackText = rackByStash.TryGetValue(stash, out WeaponRack ownerRack)
                        ? "'" + PathOf(ownerRack.transform) + "'"
                        : "no";
                }

                Info("  identifier='" + identifier +
                     "', object='" + PathOf(stash.transform) +
                     "', position=" + Vector(stash.transform.position) +
                     ", active=" + stash.gameObject.activeInHierarchy +
                     ", weapon rack=" + rackText +
                     ", unlock item=" + DescribeUnlockItem(stash) +
                     ", size field=" + DescribeGridSize(stash.Grid) +
                     ", grid items=" + CountItems(stash.Grid) +
                     ", in InventoryUI.Stashes=" + (ui.Stashes != null && ui.Stashes.ContainsKey(identifier)) +
                     ", save key '" + key + "': " + DescribeSaved(SavedEntries(identifier)));
            }

            foreach (KeyValuePair<string, int> pair in identifierCounts)
            {
                // Two PlayerStash objects with one identifier would map to the same save key, so
                // duplicates are called out.
                if (pair.Value > 1)
                {
                    Info("  identifier '" + pair.Key + "' is shared by " + pair.Value +
                         " PlayerStash objects in this scene.");
                }
            }

            SulfurSaveState save = SulfurSaveState.active;
            if (save != null && save.STASH != null)
            {
                foreach (string key in save.STASH.Keys)
                {
                    // Save keys with no stash in this scene are listed, for example entries kept
                    // for stations that are not in the current level.
                    if (!sceneKeys.Contains(key))
                    {
                        Info("  save key '" + key + "' has no PlayerStash in this scene.");
                    }
                }
            }

            DumpUnlockables();
            DumpStampShop();

            // Lists the UI's identifier-to-station registry, marking each entry alive or
            // destroyed.
            if (ui.Stashes != null)
            {
                StringBuilder registry = new StringBuilder();
                foreach (KeyValuePair<string, ServiceStation> entry in ui.Stashes)
                {
                    if (registry.Length > 0)
                    {
                        registry.Append(", ");
                    }
                    registry.Append('\'').Append(entry.Key).Append("'=").Append(DescribeObject(entry.Value));
                }
                Info("  InventoryUI.Stashes: " + (registry.Length > 0 ? registry.ToString() : "<empty>"));
            }
        }

        private static void Watch(ItemGrid grid, string label)
        {
            if (grid == null)
            {
                return;
            }

            if (Watches.TryGetValue(grid, out GridWatch existing))
            {
                existing.Label = label;
                return;
            }

            GridWatch watch = new GridWatch { Label = label };
            // The lambda captures this GridWatch, and the delegate is stored so that Shutdown can
            // unsubscribe the same instance.
            watch.Handler = () => { watch.Events++; };
            grid.onContentsChanged += watch.Handler;
            Watches.Add(grid, watch);
        }

        private static void FlushWatches()
        {
            if (Watches.Count == 0)
            {
                return;
            }

            StringBuilder summary = new StringBuilder();
            List<ItemGrid> destroyed = null;
            foreach (KeyValuePair<ItemGrid, GridWatch> pair in Watches)
            {
                // Destroyed grids compare equal to null under Unity's operator. They are collected
                // and removed after the loop, because the dictionary cannot change while it is
                // enumerated.
                if (pair.Key == null)
                {
                    (destroyed ?? (destroyed = new List<ItemGrid>())).Add(pair.Key);
                    continue;
                }

                // Grids with no events are left out of the summary but stay watched.
                if (pair.Value.Events == 0)
                {
                    continue;
                }

                if (summary.Length > 0)
                {
                    summary.Append(", ");
                }
                summary.Append(pair.Value.Label).Append('=').Append(pair.Value.Events);
                // Reset after reporting. Handlers stay attached between openings, so the next
                // summary counts every event since this flush.
                pair.Value.Events = 0;
            }

            if (destroyed != null)
            {
                foreach (ItemGrid grid in destroyed)
                {
                    Watches.Remove(grid);
                }
            }

            if (summary.Length > 0)
            {
                Info("onContentsChanged events since inventory opened: " + summary);
            }
        }

        private static InventoryUI InventoryUi()
        {
            UIManager manager = StaticInstance<UIManager>.Instance;
            return manager != null ? manager.InventoryUI : null;
        }

        private static bool AtChurch()
        {
            GameManager manager = StaticInstance<GameManager>.Instance;
            return manager != null && manager.IsPlayerAtChurch;
        }

        // The save's entry list for one stash.
        private static SerializableList<InventoryData> SavedEntries(string identifier)
        {
            SulfurSaveState save = SulfurSaveState.active;
            if (save == null || save.STASH == null)
            {
                // Null means "no copy in the save", which DescribeSaved prints as "absent".
                return null;
            }
            return save.STASH.TryGetValue(StashSaveKey.FromIdentifier(identifier), out SerializableList<InventoryData> entries)
                ? entries
                : null;
        }
        // ------------------------------------------------------------------
        // helpers
        // ------------------------------------------------------------------

        private static string DescribeSaved(SerializableList<InventoryData> entries)
        {
            // A missing key and a missing list both read as "absent".
            if (entries == null || entries.list == null)
            {
                return "absent";
            }

            int quantity = 0;
            foreach (InventoryData data in entries.list)
            {
                // Null entries are skipped, so three entries with quantities 3, 1 and null give "3
                // entries, total quantity 4".
                if (data != null)
                {
                    quantity += data.quantity;
                }
            }

            return entries.list.Count + " entries, total quantity " + quantity;
        }

        private static string CountItems(ItemGrid grid)
        {
            if (grid == null)
            {
                return "no grid";
            }
            GridSlot[,] slots = grid.slots;
            if (slots == null)
            {
                return "slots not built";
            }

            // An item covers several slots, so items are collected by reference. A 2x2 item
            // filling four slots counts once.
            HashSet<InventoryItem> distinct = new HashSet<InventoryItem>();
            foreach (GridSlot slot in slots)
            {
                if (slot != null && slot.ItemInSlot != null)
                {
                    distinct.Add(slot.ItemInSlot);
                }
            }
            return distinct.Count.ToString(CultureInfo.InvariantCulture);
        }


        // The item that unlocks the station, taken from the UnlockableStorage
        // above it.
        private static string DescribeUnlockItem(PlayerStash stash)
        {
            // Searches this object and its ancestors, inactive ones included, so a stash under a
            // locked, disabled unlock object is still matched.
            UnlockableStorage unlockable = stash.GetComponentInParent<UnlockableStorage>(true);
            if (unlockable == null)
            {
                return "none";
            }
            ItemDefinition item = unlockable.itemBroughtToChurch;
            return item != null
                ? "'" + item.name + "' ('" + item.LocalizedDisplayName + "', shown when unlocked=" +
                  unlockable.value + ")"
                : "unset";
        }

        // UnlockableStorage objects and the stations beneath them, whether or
        // not they are active.
        private static void DumpUnlockables()
        {
            UnlockableStorage[] found = UnityEngine.Object.FindObjectsByType<UnlockableStorage>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            Info("  UnlockableStorage objects: " + found.Length);

            foreach (UnlockableStorage storage in found)
            {
                ItemDefinition item = storage.itemBroughtToChurch;
                StringBuilder stations = new StringBuilder();
                // Inactive stations are included, so locked ones that are not yet enabled still
                // appear.
                foreach (ServiceStation station in storage.GetComponentsInChildren<ServiceStation>(true))
                {
                    if (stations.Length > 0)
                    {
                        stations.Append(", ");
                    }
                    stations.Append(station.GetType().Name).Append(" '").Append(StationIdentifier(station)).Append(
                        '\'');
                }

                Info("  unlock '" + PathOf(storage.transform) +
                     "': item=" + (item != null ? "'" + item.name + "' ('" + item.LocalizedDisplayName + "')"
                                                : "unset") +
                     ", shown when unlocked=" + storage.value + ", stations=[" + stations + "]");
            }
        }

        // The identifier a ServiceStation is registered under. PlayerStash's is
        // its StashIdentifier; other stations are read through a
        // frameIdentifier field.
        private static string StationIdentifier(ServiceStation station)
        {
            if (station is PlayerStash stash)
            {
                return stash.StashIdentifier;
            }
            // Looked up per call. A missing field gives a placeholder, and a non-string value
            // gives null, which the StringBuilder appends as nothing.
            FieldInfo field = station.GetType().GetField("frameIdentifier",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            return field != null ? field.GetValue(station) as string : "<no identifier field>";
        }

        // Each stamp shop's list of items for sale.
        private static void DumpStampShop()
        {
            FieldInfo list = typeof(StampPurchaseStation)
                .GetField("purchasableItems",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            // The list is optional output, so a missing field is noted once and the rest of the
            // dump carries on.
            if (list == null)
            {
                Info("  StampPurchaseStation.purchasableItems was not found; the stamp shop list is not logged.");
                return;
            }

            foreach (StampPurchaseStation station in UnityEngine.Object.FindObjectsByType<StampPurchaseStation>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // A field of any other type also gives null here and is reported as "no item
                // list".
                List<ItemDefinition> items = list.GetValue(station) as List<ItemDefinition>;
                StringBuilder names = new StringBuilder();
                if (items != null)
                {
                    foreach (ItemDefinition item in items)
                    {
                        if (names.Length > 0)
                        {
                            names.Append(", ");
                        }
                        names.Append(item != null ? "'" + item.name + "' ('" + item.LocalizedDisplayName + "')" : "<null>");
                    }
                }

                Info("  stamp shop '" + PathOf(station.transform) +
                     "': " + (items == null ? "no item list" : items.Count + " items: " + names));
            }
        }


        private static string DescribeGridSize(ItemGrid grid)
        {
            return grid != null
                ? grid.gridSize.x + "x" + grid.gridSize.y
                : "no grid";
        }

        private static string DescribeObject(UnityEngine.Object value)
        {
            // ReferenceEquals skips Unity's overloaded null, so a truly absent reference reads
            // "missing" and the implicit bool then separates destroyed objects from live ones.
            if (ReferenceEquals(value, null))
            {
                return "missing";
            }
            return value ? "alive" : "destroyed";
        }


        private static string PathOf(Transform transform)
        {
            if (transform == null)
            {
                return "<null>";
            }

            StringBuilder path = new StringBuilder(transform.name);
            // Each ancestor is put in front, so an object "Rack" under "Church" then "Props" gives
            // "Church/Props/Rack".
            for (Transform parent = transform.parent; parent != null; parent = parent.parent)
            {
                path.Insert(0, parent.name + "/");
            }
            return path.ToString();
        }

        private static string Vector(Vector3 value)
        {
            // Invariant culture and two decimals keep logs comparable on any locale. (1.5, 0,
            // -2.25) prints as "(1.50, 0.00, -2.25)".
            return "(" + value.x.ToString("0.00", CultureInfo.InvariantCulture) + ", " +
                   value.y.ToString("0.00", CultureInfo.InvariantCulture) + ", " +
                   value.z.ToString("0.00", CultureInfo.InvariantCulture) + ")";
        }

        private static void Info(string message)
        {
            RummagePlugin.Log.LogInfo(Tag + message);
        }

        /// <summary>
        /// Keyed by grid reference and kept across levels. Entries leave only when flushed as
        /// destroyed or on Shutdown.
        /// </summary>
        private static readonly Dictionary<ItemGrid, GridWatch> Watches =
            new Dictionary<ItemGrid, GridWatch>();

        private sealed class GridWatch
        {
            /// <summary>
            /// Overwritten each time Watch sees the grid again, so the summary uses the latest
            /// label.
            /// </summary>
            public string Label;
            public int Events;
            public ItemGrid.OnContentsChanged Handler;
        }
    }
}
