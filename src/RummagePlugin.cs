/*
 * Boots the Rummage mod under BepInEx. Awake reads diagnostics and display settings from the
 * plugin config, starts the static probes and the inventory legend, then creates the controller.
 * It hooks the controller and the probes to inventory state changes, player spawns and language
 * changes before installing the Harmony patches. Each patch class is installed on its own, so a
 * failure disables only that capability and is counted in the load message. Each frame Update
 * ticks the spawn source, the language watcher and the controller, LateUpdate gives the controller
 * a second pass, and OnDestroy unhooks, disposes and unpatches.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Branedor.Sulfur.Rummage.Config;
using Branedor.Sulfur.Rummage.Diagnostics;
using Branedor.Sulfur.Rummage.Game;
using Branedor.Sulfur.Rummage.InputGuard;
using Branedor.Sulfur.Rummage.Localization;
using Branedor.Sulfur.Rummage.Patches;

namespace Branedor.Sulfur.Rummage
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class RummagePlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "branedor.sulfur.rummage";
        public const string PluginName = "Rummage";
        public const string PluginVersion = "1.0.1";

        /// <summary>
        /// Set from the plugin's Logger at the start of Awake so other classes can log, and null
        /// before then.
        /// </summary>
        internal static ManualLogSource Log;

        private Harmony harmony;
        private PlayerSpawnSource playerSpawnSource;
        private LanguageWatcher languageWatcher;
        private RummageController controller;

        private void Awake()
        {
            Log = Logger;

            DiagnosticsConfig diagnostics = new DiagnosticsConfig(Config);
            StashProbe.Initialize(diagnostics);
            EnchantmentCatalogProbe.Initialize(diagnostics);
            GameTermProbe.Initialize(diagnostics);

            DisplayConfig display = new DisplayConfig(Config);
            InventoryLegend.Initialize(display.HideInventoryKeyHints);

            controller = new RummageController(diagnostics, display);
            // Multicast handlers run in subscription order, so the controller sees each inventory
            // state change before the term probe does.
            InventoryStatePatch.StateSet += controller.OnInventoryStateSet;
            InventoryStatePatch.StateSet += GameTermProbe.OnInventoryStateSet;

            playerSpawnSource = new PlayerSpawnSource();
            playerSpawnSource.PlayerSpawned += controller.OnPlayerSpawned;
            playerSpawnSource.PlayerSpawned += StashProbe.OnPlayerSpawned;
            playerSpawnSource.PlayerSpawned += EnchantmentCatalogProbe.OnPlayerSpawned;

            languageWatcher = new LanguageWatcher(Path.GetDirectoryName(Info.Location));
            languageWatcher.LanguageChanged += controller.OnLanguageChanged;

            // The Harmony ID is the plugin GUID, so UnpatchAll(harmony.Id) in OnDestroy removes
            // only patches made under this ID.
            harmony = new Harmony(PluginGuid);
            int failures = 0;
            failures += Patch(typeof(InventoryStatePatch), "search bar, item filter and world markers");
            failures += Patch(typeof(InventoryLegendPatch), "hiding of the inventory key hints");
            failures += Patch(typeof(InventoryKeyGuardPatch), "typing guard for inventory keys");
            failures += Patch(typeof(InventoryCancelGuardPatch), "typing guard for the close inventory keys");
            failures += Patch(typeof(PlayerStashDoSetupProbePatch), "stash setup probe");
            failures += Patch(typeof(PlayerStashEnterProbePatch), "stash open probe");
            failures += Patch(typeof(PlayerStashExitProbePatch), "stash close probe");
            failures += Patch(typeof(InventoryUISetStateProbePatch), "inventory open/close probe");

            // With two failed patches, for example, the message ends with "with 2 patch
            // failure(s), see above.".
            Log.LogInfo(PluginName + " " + PluginVersion + " loaded"
                + (failures == 0 ? "." : " with " + failures + " patch failure(s), see above."));
        }

        /// <summary>
        /// The null checks cover frames after OnDestroy has cleared these fields, and an Awake that
        /// threw before assigning them.
        /// </summary>
        private void Update()
        {
            if (playerSpawnSource != null)
            {
                playerSpawnSource.Tick();
            }

            if (languageWatcher != null)
            {
                languageWatcher.Tick();
            }

            if (controller != null)
            {
                controller.Tick();
            }
        }

        private void LateUpdate()
        {
            if (controller != null)
            {
                controller.LateTick();
            }
        }

        private void OnDestroy()
        {
            if (controller != null)
            {
                // StateSet is static and would keep calling the controller's handler after the
                // plugin is gone, so the handlers added in Awake are removed here.
                InventoryStatePatch.StateSet -= controller.OnInventoryStateSet;
            }

            InventoryStatePatch.StateSet -= GameTermProbe.OnInventoryStateSet;

            if (languageWatcher != null)
            {
                languageWatcher.Dispose();
                languageWatcher = null;
            }

            if (playerSpawnSource != null)
            {
                playerSpawnSource.Dispose();
                playerSpawnSource = null;
            }

            if (controller != null)
            {
                controller.Dispose();
                controller = null;
            }

            StashProbe.Shutdown();
            InventoryLegend.Shutdown();

            if (harmony != null)
            {
                harmony.UnpatchAll(harmony.Id);
                harmony = null;
            }
        }

        /// <summary>
        /// Returns 0 on success and 1 on any exception so Awake can sum failures. The exception is
        /// logged with the patch class and capability name and is not rethrown, so the remaining
        /// patches still install.
        /// </summary>
        private int Patch(Type patchClass, string capability)
        {
            try
            {
                harmony.CreateClassProcessor(patchClass).Patch();
                return 0;
            }
            catch (Exception ex)
            {
                Log.LogError("Could not install " + patchClass.Name + ", the " + capability + " is disabled. "
                    + ex.GetType().Name + ": " + ex.Message);
                return 1;
            }
        }
    }
}
