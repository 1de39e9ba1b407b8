// Stand-in for the game's item data (PerfectRandom.Sulfur.Core.Items): definitions, ids, the
// items in a grid and their saved form. It holds what the host puts in it.
using System;
using System.Collections.Generic;
using System.Linq;
using I2.Loc;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.UI;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PerfectRandom.Sulfur.Core.Items
{
    public enum UseType { None, Consume, ApplyEnchantment, Equip }

    public enum ItemType { None, Weapon, Attachment, Consumable, Furniture }

    public enum ItemQuality { Common, Rare }

    public enum SlotType { None, Weapon, Attachment }

    public enum ModType { Flat, Percent }

    [Flags]
    public enum ItemTag { None = 0, OilFire = 1, OilPoison = 2, OilSharpness = 4, Furniture = 8 }

    public readonly struct ItemId
    {
        public ItemId(int value)
        {
            this.value = value;
        }

        public static ItemId None => default;

        public int value { get; }

        public bool IsValid => value != 0;
    }

    public readonly struct EnchantmentId
    {
        public EnchantmentId(int value)
        {
            this.value = value;
        }

        public int value { get; }

        public bool IsValid => value != 0;
    }

    // The base game's storage items.
    public static class ItemIds
    {
        public static readonly ItemId Item_Wardrobe = new ItemId(1001);
        public static readonly ItemId Item_Suitcase = new ItemId(1002);
        public static readonly ItemId Item_Safe = new ItemId(1003);
        public static readonly ItemId Item_ChestOfDrawers = new ItemId(1004);
        public static readonly ItemId Item_Refrigerator = new ItemId(1005);
        public static readonly ItemId Item_SnakeBasket = new ItemId(1006);
        public static readonly ItemId Item_GunCabinet = new ItemId(1007);
        public static readonly ItemId Item_Coffin = new ItemId(1008);
        public static readonly ItemId Item_Toilet = new ItemId(1009);
        public static readonly ItemId Item_WeaponRack0 = new ItemId(1010);
        public static readonly ItemId Item_WeaponRack1 = new ItemId(1011);
        public static readonly ItemId Item_WeaponRack2 = new ItemId(1012);
        public static readonly ItemId Item_Painting1 = new ItemId(1013);
        public static readonly ItemId Item_Painting2 = new ItemId(1014);
        public static readonly ItemId Item_Painting3 = new ItemId(1015);
        public static readonly ItemId Item_Painting4 = new ItemId(1016);
        public static readonly ItemId Item_WallMount0 = new ItemId(1017);
        public static readonly ItemId Item_WallMount1 = new ItemId(1018);
        public static readonly ItemId Item_WallMount2 = new ItemId(1019);
    }

    public sealed class ItemModifierContainer
    {
        public ItemAttributes attribute;
        public ModType modType;
        public float value;
    }

    public sealed class ItemDefinition : ScriptableObject
    {
        public ItemId id;
        public string displayName;
        public UseType useType;
        public ItemType ItemType;
        public ItemTag itemTags;
        public Vector2Int inventorySize = new Vector2Int(1, 1);
        public ItemQuality itemQuality;
        public SlotType slotType;
        public bool deprecated;
        public bool excludeFromDatabase;
        public EnchantmentId appliesEnchantment;
        public bool hasCustomDescription;
        public List<ItemModifierContainer> modifiersOnAttachToItem = new List<ItemModifierContainer>();
        public List<ItemConsumeContainer> valueChangeOnItemConsume = new List<ItemConsumeContainer>();
        public List<BuffDefinition> buffsOnConsume = new List<BuffDefinition>();
        public List<ApplyStatusContainer> addStatusOnConsume = new List<ApplyStatusContainer>();
        public List<EntityAttributes> removeStatusOnConsume = new List<EntityAttributes>();
        public List<ModifierContainer> modifiersOnEquipNew = new List<ModifierContainer>();

        public bool IsEnchantment => appliesEnchantment.IsValid;

        public string LocalizedDisplayName => LocalizationManager.TryGetTranslation("Items/" + name, out string text) ? text : displayName;
    }

    public sealed class EnchantmentDefinition : ScriptableObject
    {
        public EnchantmentId id;
        public string enchantmentName;
        public bool IsElemental;
        public bool CostsDurability;
        public ItemDefinition ItemThatAppliedThis;
        public List<ItemModifierContainer> modifiersApplied = new List<ItemModifierContainer>();

        public string LocalizedName => LocalizationManager.TryGetTranslation("EnchantmentDefinitions/" + name, out string text) ? text : enchantmentName;
    }

    public sealed class ItemDatabase
    {
        private readonly List<ItemDefinition> items = new List<ItemDefinition>();

        public List<ItemDefinition> GetRawList() => items;
    }

    public sealed class InventoryData
    {
        public ItemId id;
        public int quantity;
        public List<ItemId> enchantmentIds = new List<ItemId>();
    }

    // An item in a grid; the pointer over it makes it the inventory's hovered item.
    public sealed class InventoryItem : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public ItemDefinition itemDefinition;
        public int quantity;
        public List<EnchantmentDefinition> enchantments = new List<EnchantmentDefinition>();

        public InventoryData ToData()
        {
            return new InventoryData
            {
                id = itemDefinition.id,
                quantity = quantity,
                enchantmentIds = enchantments.Where(e => e.ItemThatAppliedThis != null).Select(e => e.ItemThatAppliedThis.id).ToList()
            };
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            StaticInstance<UIManager>.Instance.InventoryUI.HoveredItem = this;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            UI.Inventory.InventoryUI inventory = StaticInstance<UIManager>.Instance.InventoryUI;
            if (inventory.HoveredItem == this)
            {
                inventory.HoveredItem = null;
            }
        }
    }
}
