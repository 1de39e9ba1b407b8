// Stand-in for the game's inventory screen (PerfectRandom.Sulfur.Core.UI and .UI.Inventory): the
// UI manager, the inventory with its backpack grid, key-hint rows and stash registry, and item grids.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.UI.Inventory;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace PerfectRandom.Sulfur.Core.UI
{
    public enum UIState { hidden, shown }

    public sealed class UIManager : StaticInstance<UIManager>
    {
        public InventoryUI InventoryUI;
        public List<GameObject> informationDialogsActive = new List<GameObject>();
    }
}

namespace PerfectRandom.Sulfur.Core.UI.Inventory
{
    public sealed class GridSlot
    {
        public InventoryItem ItemInSlot;
    }

    // Slots are [row, column]; an item fills every cell it covers.
    public sealed class ItemGrid : MonoBehaviour
    {
        public const float CellSize = 60f;

        public delegate void OnContentsChanged();

        public OnContentsChanged onContentsChanged;
        public Vector2Int gridSize;
        public GridSlot[,] slots;

        public RectTransform RectTransform => transform as RectTransform;

        public void Build()
        {
            slots = new GridSlot[gridSize.y, gridSize.x];
            foreach ((int row, int column) in Cells(0, 0, gridSize.x, gridSize.y))
            {
                slots[row, column] = new GridSlot();
            }
            RectTransform.sizeDelta = new Vector2(gridSize.x * CellSize, gridSize.y * CellSize);
        }

        // The item goes into the first place it fits; null when it fits nowhere or is unknown.
        public InventoryItem Add(InventoryData data)
        {
            ItemDefinition definition = AssetAccess.GetAsset(data.id);
            if (definition == null)
            {
                return null;
            }
            Vector2Int size = definition.inventorySize;
            for (int y = 0; y + size.y <= gridSize.y; y++)
            {
                for (int x = 0; x + size.x <= gridSize.x; x++)
                {
                    if (Cells(x, y, size.x, size.y).All(cell => slots[cell.Item1, cell.Item2].ItemInSlot == null))
                    {
                        return Place(data, definition, x, y);
                    }
                }
            }
            return null;
        }

        public void Remove(InventoryItem item)
        {
            foreach (GridSlot slot in slots)
            {
                if (slot.ItemInSlot == item)
                {
                    slot.ItemInSlot = null;
                }
            }
            Object.Destroy(item.gameObject);
            onContentsChanged?.Invoke();
        }

        // Empties the grid; its contents are then only in the save.
        public void Unload()
        {
            if (slots != null)
            {
                foreach (InventoryItem item in Items())
                {
                    Object.Destroy(item.gameObject);
                }
                slots = null;
                onContentsChanged?.Invoke();
            }
        }

        public List<InventoryItem> Items()
        {
            return slots == null ? new List<InventoryItem>() : slots.Cast<GridSlot>().Select(s => s.ItemInSlot).Where(i => i != null).Distinct().ToList();
        }

        private InventoryItem Place(InventoryData data, ItemDefinition definition, int x, int y)
        {
            GameObject itemObject = new GameObject(definition.name, typeof(RectTransform));
            RectTransform rect = (RectTransform)itemObject.transform;
            rect.SetParent(transform, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.sizeDelta = new Vector2(definition.inventorySize.x * CellSize, definition.inventorySize.y * CellSize);
            rect.anchoredPosition = new Vector2(x * CellSize, -y * CellSize);
            InventoryItem item = itemObject.AddComponent<InventoryItem>();
            item.itemDefinition = definition;
            item.quantity = data.quantity;
            foreach (ItemId id in data.enchantmentIds)
            {
                ItemDefinition applier = AssetAccess.GetAsset(id);
                EnchantmentDefinition enchantment = applier != null ? AssetAccess.GetAsset(applier.appliesEnchantment) : null;
                if (enchantment != null)
                {
                    item.enchantments.Add(enchantment);
                }
            }
            foreach ((int row, int column) in Cells(x, y, definition.inventorySize.x, definition.inventorySize.y))
            {
                slots[row, column].ItemInSlot = item;
            }
            onContentsChanged?.Invoke();
            return item;
        }

        private static IEnumerable<(int, int)> Cells(int x, int y, int width, int height)
        {
            for (int row = y; row < y + height; row++)
            {
                for (int column = x; column < x + width; column++)
                {
                    yield return (row, column);
                }
            }
        }
    }

    // The inventory screen: a panel on the screen canvas with the backpack grid and two rows of key
    // hints, one for the keyboard and one for the gamepad.
    public sealed class InventoryUI : MonoBehaviour
    {
        public TextMeshProUGUI sacrificeFeedbackText;
        public Dictionary<string, ServiceStation> Stashes = new Dictionary<string, ServiceStation>();

        private GameObject LegendKeyboard;
        private GameObject LegendGamepad;
        private GameObject panel;
        private bool usingGamepad;

        public ItemGrid PlayerBackpackGrid { get; private set; }

        public ServiceStation CurrentServiceStation { get; set; }

        public string CurrentStashIdentifier => CurrentServiceStation is PlayerStash stash ? stash.StashIdentifier : null;

        public bool IsOpened { get; private set; }

        public InventoryItem HoveredItem { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetState(UIState state)
        {
            IsOpened = state == UIState.shown;
            panel.SetActive(IsOpened);
            if (IsOpened)
            {
                ToggleGamepadLegend(usingGamepad);
            }
            else
            {
                CurrentServiceStation = null;
                HoveredItem = null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ToggleGamepadLegend(bool state)
        {
            LegendKeyboard.SetActive(!state);
            LegendGamepad.SetActive(state);
        }

        public ItemGrid GetStashItemGrid(string identifier)
        {
            return Stashes.TryGetValue(identifier, out ServiceStation station) && station != null ? station.Grid : null;
        }

        private void Awake()
        {
            panel = Child("Panel", transform, new Vector2(0f, -100f), new Vector2(420f, 400f));
            PlayerBackpackGrid = Child("BackpackGrid", panel.transform, new Vector2(0f, -60f), Vector2.zero).AddComponent<ItemGrid>();
            PlayerBackpackGrid.gridSize = new Vector2Int(6, 4);
            PlayerBackpackGrid.Build();
            LegendKeyboard = Label("LegendKeyboard", "[R] Rotate  [E] Use  [Q] Drop  [T] Sort", 110f);
            LegendGamepad = Label("LegendGamepad", "(Y) Rotate  (X) Use  (B) Drop  (R3) Sort", 110f);
            sacrificeFeedbackText = Label("SacrificeFeedback", string.Empty, -180f).GetComponent<TextMeshProUGUI>();
            panel.SetActive(false);
        }

        // Keyboard and gamepad take turns: the row follows whichever was pressed last.
        private void Update()
        {
            bool gamepad = Gamepad.current.lastUpdateTime > Keyboard.current.lastUpdateTime;
            if (gamepad != usingGamepad)
            {
                usingGamepad = gamepad;
                if (IsOpened)
                {
                    ToggleGamepadLegend(gamepad);
                }
            }
        }

        private GameObject Label(string name, string text, float y)
        {
            GameObject label = Child(name, panel.transform, new Vector2(0f, y), new Vector2(360f, 24f));
            label.AddComponent<TextMeshProUGUI>().text = text;
            return label;
        }

        private static GameObject Child(string name, Transform parent, Vector2 position, Vector2 size)
        {
            GameObject child = new GameObject(name, typeof(RectTransform));
            RectTransform rect = (RectTransform)child.transform;
            rect.SetParent(parent, false);
            rect.sizeDelta = size;
            rect.anchoredPosition = position;
            return child;
        }
    }
}
