/*
 * Hides the inventory screen's keyboard and gamepad key-hint rows while a config setting is on,
 * and brings the right row back when it is turned off. A Harmony postfix on
 * InventoryUI.ToggleGamepadLegend calls AfterToggle, which records the requested row and, if
 * hiding is on, deactivates both row objects through field accessors resolved once in Initialize.
 * Changing the setting at runtime reaches OnSettingChanged, which finds the inventory through the
 * UIManager instance and either hides the rows or replays the last recorded toggle. Shutdown
 * detaches that setting handler.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.UI.Inventory;
using UnityEngine;

namespace Branedor.Sulfur.Rummage.Game
{
    /// <summary>
    /// The inventory screen shows its own key hints on every switch between keyboard and gamepad
    /// (InventoryUI.ToggleGamepadLegend); the mod can hide both rows of them.
    /// </summary>
    internal static class InventoryLegend
    {
        private static ConfigEntry<bool> hide;
        /// <summary>
        /// Both accessors are null when either field lookup fails, which turns HideRows into a
        /// no-op.
        /// </summary>
        private static AccessTools.FieldRef<InventoryUI, GameObject> keyboardRow;
        private static AccessTools.FieldRef<InventoryUI, GameObject> gamepadRow;
        /// <summary>
        /// Holds the last state passed to ToggleGamepadLegend; hasLastState records whether any
        /// toggle has been seen, so turning hiding off before the first toggle restores nothing.
        /// </summary>
        private static bool lastGamepadState;
        private static bool hasLastState;

        public static void Initialize(ConfigEntry<bool> hideSetting)
        {
            hide = hideSetting;
            try
            {
                keyboardRow = AccessTools.FieldRefAccess<InventoryUI, GameObject>("LegendKeyboard");
                gamepadRow = AccessTools.FieldRefAccess<InventoryUI, GameObject>("LegendGamepad");
            }
            catch (Exception ex)
            {
                // Both are cleared so that a first lookup that succeeded is not kept alone after
                // the second one threw.
                keyboardRow = null;
                gamepadRow = null;
                RummagePlugin.Log.LogWarning("InventoryUI.LegendKeyboard / LegendGamepad were not found; the "
                    + "inventory key hints cannot be hidden. " + ex.Message);
            }
            hide.SettingChanged += OnSettingChanged;
        }

        public static void Shutdown()
        {
            // Null when Initialize never ran, so there is nothing to detach.
            if (hide != null)
            {
                hide.SettingChanged -= OnSettingChanged;
            }
        }

        /// <summary>Called after the game changes between the two legend rows.</summary>
        public static void AfterToggle(InventoryUI ui, bool gamepadState)
        {
            // The state is recorded even while hiding is off, so that OnSettingChanged can later
            // replay it.
            lastGamepadState = gamepadState;
            hasLastState = true;
            if (hide != null && hide.Value)
            {
                HideRows(ui);
            }
        }

        private static void OnSettingChanged(object sender, EventArgs e)
        {
            // When there is no UIManager or inventory, nothing is done here; the setting is
            // applied at the next toggle, where AfterToggle reads hide.Value.
            UIManager ui = StaticInstance<UIManager>.Instance;
            InventoryUI inventory = ui != null ? ui.InventoryUI : null;
            if (inventory == null)
            {
                return;
            }
            try
            {
                if (hide.Value)
                {
                    HideRows(inventory);
                }
                else if (hasLastState)
                {
                    // Put back whichever row the game would show now.
                    inventory.ToggleGamepadLegend(lastGamepadState);
                }
            }
            catch (Exception ex)
            {
                RummagePlugin.Log.LogWarning("Applying the key hint setting failed: " + ex.Message);
            }
        }

        private static void HideRows(InventoryUI ui)
        {
            if (keyboardRow == null || gamepadRow == null || ui == null)
            {
                return;
            }
            GameObject keyboard = keyboardRow(ui);
            GameObject gamepad = gamepadRow(ui);
            // Only active rows are switched off; a missing row object is skipped.
            if (keyboard != null && keyboard.activeSelf)
            {
                keyboard.SetActive(false);
            }
            if (gamepad != null && gamepad.activeSelf)
            {
                gamepad.SetActive(false);
            }
        }
    }

    /// <summary>
    /// As a postfix it runs after the game has activated its chosen row, so hiding overrides it,
    /// and any exception is logged instead of reaching the game's toggle call.
    /// </summary>
    [HarmonyPatch(typeof(InventoryUI), "ToggleGamepadLegend")]
    internal static class InventoryLegendPatch
    {
        private static void Postfix(InventoryUI __instance, bool state)
        {
            try
            {
                InventoryLegend.AfterToggle(__instance, state);
            }
            catch (Exception ex)
            {
                RummagePlugin.Log.LogWarning("Hiding the inventory key hints failed: " + ex.Message);
            }
        }
    }
}
