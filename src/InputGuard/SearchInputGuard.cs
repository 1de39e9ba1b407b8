using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using PerfectRandom.Sulfur.Core.Input;
using UnityEngine.InputSystem;

namespace Branedor.Sulfur.Rummage.InputGuard
{
    /// <summary>
    /// Typing in the search box must not also act on the inventory through the game's
    /// InputReader key handlers. These patches skip those handlers while the search box has focus.
    /// </summary>
    internal static class SearchInputGuard
    {
        /// <summary>Set by the mod: true while the search box has focus. The game does not set it.</summary>
        public static Func<bool> IsTyping;

        /// <summary>Runs when Escape is pressed while typing, so the mod can leave the search
        /// box without the game taking the press as an order to close the inventory.</summary>
        public static Action StopTyping;

        internal static bool Typing()
        {
            try
            {
                // A throwing focus callback is treated as not typing, so a fault in it cannot lock
                // the inventory keys.
                return IsTyping != null && IsTyping();
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    [HarmonyPatch]
    internal static class InventoryKeyGuardPatch
    {
        private static readonly string[] Handlers =
        {
            "InventoryRotateCurrentItem",
            "InventorySortCurrentGrid",
            "InventoryUse",
            "InventoryDropOrAlternativeUse",
            "InventorySubmit",
            "NavigateInventory"
        };

        /// <summary>
        /// Each handler is looked up separately; a renamed handler is skipped and logged rather
        /// than failing the whole patch.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            List<MethodBase> targets = new List<MethodBase>(Handlers.Length);
            List<string> missing = new List<string>();
            foreach (string name in Handlers)
            {
                // Only the overload taking a CallbackContext is matched, the signature of Input
                // System action callbacks.
                MethodInfo method = AccessTools.Method(typeof(InputReader), name,
                    new[] { typeof(InputAction.CallbackContext) });
                if (method == null)
                {
                    missing.Add(name);
                    continue;
                }
                targets.Add(method);
            }
            string status = "Typing guard covers " + targets.Count + " of " + Handlers.Length
                + " InputReader inventory key handlers";
            if (missing.Count == 0)
            {
                RummagePlugin.Log.LogInfo(status + ".");
            }
            else
            {
                RummagePlugin.Log.LogWarning(status + "; not found: " + string.Join(", ", missing.ToArray())
                    + ". Their keys may act on the inventory while typing in the search box.");
            }
            return targets;
        }

        /// <summary>
        /// Returning false skips the original handler, so while typing these keys do nothing.
        /// </summary>
        private static bool Prefix()
        {
            return !SearchInputGuard.Typing();
        }
    }

    [HarmonyPatch(typeof(InputReader), "InventoryCancel")]
    internal static class InventoryCancelGuardPatch
    {
        /// <summary>
        /// InventoryCancel goes through whenever the search box does not have focus. While typing
        /// it is always dropped, and Escape on the keyboard leaves the search box instead.
        /// </summary>
        private static bool Prefix(InputAction.CallbackContext context)
        {
            // Cancel is left untouched unless the search box has focus.
            if (!SearchInputGuard.Typing())
            {
                return true;
            }
            Keyboard keyboard = Keyboard.current;
            // Only the keyboard Escape key leaves the search box; other cancel bindings are simply
            // dropped while typing.
            if (keyboard != null && context.control == keyboard.escapeKey)
            {
                SearchInputGuard.StopTyping?.Invoke();
            }
            // Always swallowed while typing, so the inventory never closes from the same press
            // that leaves the box.
            return false;
        }
    }
}
