// Stand-in for the game's input reader (PerfectRandom.Sulfur.Core.Input): the inventory's key
// bindings and their handlers. Each handler says on the console that it ran; Cancel closes the
// inventory and Drop drops the hovered item.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.UI.Inventory;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PerfectRandom.Sulfur.Core.Input
{
    public sealed class InputReader : MonoBehaviour
    {
        private readonly List<InputAction> actions = new List<InputAction>();

        private static InventoryUI Inventory => StaticInstance<UIManager>.Instance.InventoryUI;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InventoryRotateCurrentItem(InputAction.CallbackContext context) => Ran(nameof(InventoryRotateCurrentItem));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InventorySortCurrentGrid(InputAction.CallbackContext context) => Ran(nameof(InventorySortCurrentGrid));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InventoryUse(InputAction.CallbackContext context) => Ran(nameof(InventoryUse));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InventorySubmit(InputAction.CallbackContext context) => Ran(nameof(InventorySubmit));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void NavigateInventory(InputAction.CallbackContext context) => Ran(nameof(NavigateInventory));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InventoryDropOrAlternativeUse(InputAction.CallbackContext context)
        {
            Ran(nameof(InventoryDropOrAlternativeUse));
            InventoryItem item = Inventory.HoveredItem;
            ItemGrid grid = item != null ? item.GetComponentInParent<ItemGrid>() : null;
            if (Inventory.IsOpened && grid != null)
            {
                grid.Remove(item);
            }
        }

        // At a stash, closing leaves the stash, which saves it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InventoryCancel(InputAction.CallbackContext context)
        {
            Ran(nameof(InventoryCancel));
            if (Inventory.CurrentServiceStation is PlayerStash stash)
            {
                stash.Exit();
            }
            else if (Inventory.IsOpened)
            {
                Inventory.SetState(UIState.hidden);
            }
        }

        private void Awake()
        {
            Keyboard keyboard = Keyboard.current;
            Bind(InventoryRotateCurrentItem, keyboard[Key.R]);
            Bind(InventorySortCurrentGrid, keyboard[Key.T]);
            Bind(InventoryUse, keyboard[Key.E]);
            Bind(InventoryDropOrAlternativeUse, keyboard[Key.Q]);
            Bind(InventorySubmit, keyboard[Key.Enter]);
            Bind(NavigateInventory, keyboard[Key.UpArrow], keyboard[Key.DownArrow], keyboard[Key.LeftArrow], keyboard[Key.RightArrow]);
            Bind(InventoryCancel, keyboard.escapeKey, keyboard[Key.Tab]);
        }

        private void OnDestroy()
        {
            actions.ForEach(action => action.Disable());
        }

        // Only while the inventory is open, as the game's inventory action map.
        private void Bind(Action<InputAction.CallbackContext> handler, params InputControl[] controls)
        {
            InputAction action = new InputAction(controls);
            action.performed += context =>
            {
                if (Inventory.IsOpened)
                {
                    handler(context);
                }
            };
            action.Enable();
            actions.Add(action);
        }

        private static void Ran(string handler)
        {
            Console.WriteLine("[Game] InputReader." + handler + " ran");
        }
    }
}
