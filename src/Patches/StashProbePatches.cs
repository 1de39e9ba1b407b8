/*
 * Harmony hooks that forward the game's stash and inventory events to StashProbe. DoSetup has a
 * prefix and a postfix, and the snapshot the prefix takes reaches the postfix through Harmony's
 * __state. Exit is also bracketed, so the saved copy is logged both before and after the game's
 * own Exit runs. Enter and SetState get postfixes only.
 */
using System;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.UI.Inventory;
using Branedor.Sulfur.Rummage.Diagnostics;
// Read-only listeners for the stash probe. Acts on nothing: every probe call
// is inside its own catch, so a probe bug can only cost log lines.
namespace Branedor.Sulfur.Rummage.Patches
{
    [HarmonyPatch(typeof(PlayerStash), "DoSetup")]
    internal static class PlayerStashDoSetupProbePatch
    {
        private static void Prefix(PlayerStash __instance, out StashProbe.SetupSnapshot __state)
        {
            // Assigned first because an out parameter must be set, and so a throwing probe passes
            // a snapshot with Captured false, which makes the postfix stay silent.
            __state = default;
            try
            {
                __state = StashProbe.BeforeStashSetup(__instance);
            }
            catch (Exception ex)
            {
                StashProbe.ReportFailure("before stash setup", ex);
            }
        }

        private static void Postfix(PlayerStash __instance, StashProbe.SetupSnapshot __state)
        {
            try
            {
                StashProbe.AfterStashSetup(__instance, __state);
            }
            catch (Exception ex)
            {
                StashProbe.ReportFailure("after stash setup", ex);
            }
        }
    }

    /// <summary>
    /// The empty type array selects the parameterless Enter overload.
    /// </summary>
    [HarmonyPatch(typeof(PlayerStash), nameof(PlayerStash.Enter), new Type[] { })]
    internal static class PlayerStashEnterProbePatch
    {
        private static void Postfix(PlayerStash __instance)
        {
            try
            {
                StashProbe.AfterStashOpened(__instance);
            }
            catch (Exception ex)
            {
                StashProbe.ReportFailure("stash opened", ex);
            }
        }
    }

    [HarmonyPatch(typeof(PlayerStash), nameof(PlayerStash.Exit))]
    internal static class PlayerStashExitProbePatch
    {
        private static void Prefix(PlayerStash __instance)
        {
            try
            {
                StashProbe.BeforeStashClosed(__instance);
            }
            catch (Exception ex)
            {
                StashProbe.ReportFailure("before stash closed", ex);
            }
        }

        private static void Postfix(PlayerStash __instance)
        {
            try
            {
                StashProbe.AfterStashClosed(__instance);
            }
            catch (Exception ex)
            {
                StashProbe.ReportFailure("after stash closed", ex);
            }
        }
    }


    [HarmonyPatch(typeof(InventoryUI), nameof(InventoryUI.SetState))]
    internal static class InventoryUISetStateProbePatch
    {
        /// <summary>
        /// Harmony binds the state argument by name, so this parameter must match the name used by
        /// SetState.
        /// </summary>
        private static void Postfix(InventoryUI __instance, UIState state)
        {
            try
            {
                StashProbe.AfterInventoryStateSet(__instance, state);
            }
            catch (Exception ex)
            {
                StashProbe.ReportFailure("inventory state set", ex);
            }
        }
    }
}
