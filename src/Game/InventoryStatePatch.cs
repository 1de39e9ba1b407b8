/*
 * Relays every InventoryUI.SetState call to the StateSet subscribers after the game has applied
 * it, passing the inventory and its new state, and logs any handler exception instead of letting
 * it reach the game's caller.
 */
using System;
using HarmonyLib;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.UI.Inventory;

namespace Branedor.Sulfur.Rummage.Game
{
    /// <summary>
    /// One postfix for every change of the inventory's state, forwarded to the mod's listeners.
    /// </summary>
    [HarmonyPatch(typeof(InventoryUI), "SetState")]
    internal static class InventoryStatePatch
    {
        internal static event Action<InventoryUI, UIState> StateSet;

        private static void Postfix(InventoryUI __instance, UIState state)
        {
            // Copied to a local so that the null check and the call use the same delegate.
            Action<InventoryUI, UIState> handler = StateSet;
            if (handler == null)
            {
                return;
            }
            try
            {
                handler(__instance, state);
            }
            catch (Exception ex)
            {
                RummagePlugin.Log.LogError("Inventory open/close handling failed: " + ex);
            }
        }
    }
}
