// Stand-in for the game's world objects (PerfectRandom.Sulfur.Core.World) that hold or unlock storage.
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core.Items;
using UnityEngine;

namespace PerfectRandom.Sulfur.Core.World
{
    public sealed class Interactable : MonoBehaviour
    {
        public Transform abovePoint;
    }

    // A rack keeps its weapons in the stash beneath it.
    public sealed class WeaponRack : ServiceStation
    {
        private PlayerStash rackStash;

        private void Awake()
        {
            rackStash = GetComponentsInChildren<PlayerStash>(true)[0];
        }
    }

    public sealed class ItemFrameStation : ServiceStation
    {
        public string frameIdentifier;
    }

    public sealed class UnlockableStorage : MonoBehaviour
    {
        public ItemDefinition itemBroughtToChurch;
        public bool value;
    }

    public sealed class StampPurchaseStation : ServiceStation
    {
        private List<ItemDefinition> purchasableItems = new List<ItemDefinition>();
    }
}
