/*
 * Finds the world object that holds a given stash, so a location can be pointed at in the scene.
 * Build scans every ServiceStation, including inactive ones, reads each station's identifier, and
 * records its GameObject with an anchor transform. Nearest then picks the closest active entry
 * with that identifier. EnsureBuilt rebuilds the index lazily after Invalidate or once a recorded
 * object has been destroyed. Reflection lookups for the identifier field are cached per station
 * type and survive rebuilds.
 */
using UnityEngine;
using System.Reflection;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.World;
using Branedor.Sulfur.Rummage.Diagnostics;
using System;
using System.Collections.Generic;
using System.Text;

namespace Branedor.Sulfur.Rummage.Game
{
    // The map between inventory identifiers and live storage objects. The scan happens on demand and is
    // redone after Invalidate or once an indexed object has been destroyed.
    internal sealed class StorageIndex
    {
        private const string FrameIdentifierField = "frameIdentifier";

        private readonly DiagnosticsConfig diagnostics;
        private readonly List<Entry> entries = new List<Entry>();
        /// <summary>
        /// Null results are cached too, so a type without the field is not reflected on again and
        /// its warning is logged only once per index.
        /// </summary>
        private readonly Dictionary<Type, FieldInfo> identifierFields = new Dictionary<Type, FieldInfo>();
        private bool built;

        public StorageIndex(DiagnosticsConfig diagnostics)
        {
            this.diagnostics = diagnostics;
        }

        public void Invalidate()
        {
            built = false;
        }

        // The active object with this identifier closest to the given point, or null.
        public Entry Nearest(string identifier, Vector3 position)
        {
            EnsureBuilt();
            Entry best = null;
            float bestDistance = float.MaxValue;
            foreach (Entry entry in entries)
            {
                // Destroyed objects compare equal to null under Unity's equality. Inactive entries
                // stay indexed but are skipped here, so a station that becomes active is found
                // without a rebuild.
                if (entry.Owner == null || !entry.Owner.activeInHierarchy || entry.Anchor == null)
                {
                    continue;
                }
                if (!string.Equals(entry.Identifier, identifier, StringComparison.Ordinal))
                {
                    continue;
                }
                // Squared distance gives the same ordering without a square root. On equal
                // distance the entry found first is kept.
                float distance = (entry.Anchor.position - position).sqrMagnitude;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = entry;
                }
            }
            return best;
        }

        private void EnsureBuilt()
        {
            if (built)
            {
                // A single destroyed owner is enough to trigger a full rebuild.
                bool stale = false;
                foreach (Entry entry in entries)
                {
                    if (entry.Owner == null)
                    {
                        stale = true; // an indexed object has been destroyed
                        break;
                    }
                }
                if (!stale)
                {
                    return;
                }
            }
            Build();
        }

        private void Build()
        {
            entries.Clear();
            built = true;
            // FindObjectsInactive.Include indexes stations under disabled objects.
            // FindObjectsSortMode.None leaves the order unspecified, so ties in Nearest follow
            // whatever order the scan gave.
            foreach (ServiceStation station in UnityEngine.Object.FindObjectsByType<ServiceStation>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                string identifier = Identify(station);
                if (identifier == null)
                {
                    continue;
                }
                Interactable interactable = station.GetComponent<Interactable>();
                if (interactable == null)
                {
                    // The true argument makes the parent search include inactive objects.
                    interactable = station.GetComponentInParent<Interactable>(true);
                }
                // The anchor is the interactable's abovePoint, else the interactable's transform,
                // else the station's own transform.
                Transform anchor = interactable != null && interactable.abovePoint != null
                    ? interactable.abovePoint
                    : (interactable != null ? interactable.transform : station.transform);
                entries.Add(new Entry { Identifier = identifier, Owner = station.gameObject, Anchor = anchor });
            }

            if (diagnostics.LogSearchFilter.Value)
            {
                StringBuilder list = new StringBuilder();
                foreach (Entry entry in entries)
                {
                    if (list.Length > 0)
                    {
                        list.Append(", ");
                    }
                    list.Append('\'').Append(entry.Identifier).Append('\'').Append(entry.Owner.activeInHierarchy ? string.Empty : " (inactive)");
                }
                RummagePlugin.Log.LogInfo("[WorldMarkers] indexed " + entries.Count + " storage objects: " + list);
            }
        }

        // The stash identifier of a station. PlayerStash carries it directly; other stations are read through
        // a string field named frameIdentifier, which is where item frames and their wall mounts keep it.
        private string Identify(ServiceStation station)
        {
            if (station is PlayerStash stash)
            {
                // A null identifier becomes empty, matching how CollectIdentifiers treats null
                // open stash keys.
                return stash.StashIdentifier ?? string.Empty;
            }

            Type stationType = station.GetType();
            if (!identifierFields.TryGetValue(stationType, out FieldInfo field))
            {
                field = stationType.GetField(FrameIdentifierField, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // A field of that name that is not a string is treated as absent.
                if (field != null && field.FieldType != typeof(string))
                {
                    field = null;
                }
                identifierFields[stationType] = field;
                if (field == null && stationType.Name == "ItemFrameStation")
                {
                    RummagePlugin.Log.LogWarning("ItemFrameStation.frameIdentifier was not found; item frames and wall mounts get no world marker.");
                }
            }
            // Null means the station is skipped by Build; this also happens when the field holds
            // null.
            return field == null ? null : field.GetValue(station) as string;
        }

        internal sealed class Entry
        {
            public string Identifier;
            public GameObject Owner;
            public Transform Anchor;
        }
    }
}
