/*
 * Owns the filter and the three parts that react to it (the presenter that marks items, the search
 * bar and the world markers) and routes game events and per-frame updates to them. Match totals
 * come either from the presenter's SummaryChanged or from a recount after a spawn or language
 * change, and pass through PublishCounts to both the search bar and the world markers. Tick
 * recounts whenever the counts are stale, but it handles input and item marking only while the
 * inventory is opened. The constructor installs the input guard callbacks, and Dispose clears them
 * before tearing down the parts.
 */
using System;
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.UI.Inventory;
using Branedor.Sulfur.Rummage.Config;
using Branedor.Sulfur.Rummage.Diagnostics;
using Branedor.Sulfur.Rummage.Filter;
using Branedor.Sulfur.Rummage.InputGuard;
using Branedor.Sulfur.Rummage.UserInterface;
using UnityEngine.InputSystem;

namespace Branedor.Sulfur.Rummage.Game
{
    /// <summary>
    /// Game-facing facade that wires the filter, the search bar and the world markers together.
    /// </summary>
    internal sealed class RummageController : IDisposable
    {
        private readonly InventoryFilter filter = new InventoryFilter();
        private readonly InventoryFilterPresenter presenter;
        private readonly SearchBar searchBar;
        private readonly WorldMarkers worldMarkers;
        private bool countsStale;
        private bool tickFailureReported;

        public RummageController(
            DiagnosticsConfig diagnostics,
            DisplayConfig display)
        {
            presenter = new InventoryFilterPresenter(filter, diagnostics);
            searchBar = new SearchBar(filter, diagnostics, display);
            worldMarkers = new WorldMarkers(diagnostics);
            // Subscribed in the constructor, before any Tick, so the totals from the first pass
            // reach both consumers.
            presenter.SummaryChanged += PublishCounts;

            // A held key must not become gameplay input while the field has focus.
            SearchInputGuard.IsTyping = () => searchBar.IsFocused;
            SearchInputGuard.StopTyping = searchBar.Unfocus;
        }

        public void OnInventoryStateSet(InventoryUI ui, UIState state)
        {
            if (ui == null)
            {
                return;
            }
            // The shown state alone is not an open; it is only acted on once the
            // inventory is actually opened.
            if (state == UIState.shown)
            {
                if (ui.IsOpened)
                {
                    presenter.OnInventoryShown(ui);
                }
            }
            else
            {
                // Any state other than shown counts as hidden: grid subscriptions are dropped and
                // the search bar is told the inventory closed.
                presenter.OnInventoryHidden();
                searchBar.OnInventoryHidden();
            }
        }

        public void OnPlayerSpawned()
        {
            worldMarkers.OnPlayerSpawned();
            // Forces a recount on the next Tick even while the inventory stays closed, so the
            // world markers receive totals without needing a filter pass.
            countsStale = true;
        }

        public void OnLanguageChanged()
        {
            // Drops cached search data and queues a new filter pass and recount, so matches are
            // computed again under the new language.
            ItemSearchCatalog.Invalidate();
            worldMarkers.OnLanguageChanged();
            presenter.MarkDirty();
            countsStale = true;
            searchBar.RefreshTexts();
        }

        public void Tick()
        {
            UIManager manager = StaticInstance<UIManager>.Instance;
            InventoryUI ui = manager != null ? manager.InventoryUI : null;
            if (ui == null)
            {
                return;
            }

            try
            {
                if (countsStale)
                {
                    // Cleared before counting, so a throw inside the count does not repeat every
                    // frame.
                    countsStale = false;
                    // Runs even with the inventory closed; null again means no search is active.
                    PublishCounts(filter.IsActive ? StashInventoryCounter.Count(ui, filter) : null);
                }

                // Returns while the inventory is closed; a dirty flag already set in the presenter
                // waits for the next open.
                if (!ui.IsOpened)
                {
                    return;
                }

                searchBar.Tick(ui);
                // Only while the field is unfocused and visible, so Ctrl+F while typing leaves the
                // field as it is.
                if (!searchBar.IsFocused && searchBar.IsVisible && FocusShortcutPressed())
                {
                    searchBar.FocusInput();
                }
                // The category button only changes the filter while the field is not focused.
                if (!searchBar.IsFocused && GamepadCategoryPressed(manager))
                {
                    filter.CycleCategory();
                }
                // The presenter runs last, after the search bar and input handling have had their
                // chance to change the filter this frame.
                presenter.Tick(ui);
            }
            catch (Exception ex)
            {
                if (!tickFailureReported)
                {
                    tickFailureReported = true;
                    RummagePlugin.Log.LogError(
                        "Search and filter update failed; further failures are not logged. " + ex);
                }
            }
        }

        public void LateTick()
        {
            worldMarkers.LateTick();
        }

        public void Dispose()
        {
            // Cleared first, so the input guard stops querying a search bar that is about to be
            // disposed.
            SearchInputGuard.IsTyping = null;
            SearchInputGuard.StopTyping = null;
            presenter.SummaryChanged -= PublishCounts;
            presenter.Dispose();
            searchBar.Dispose();
            worldMarkers.Dispose();
        }

        private void PublishCounts(List<LocationCount> counts)
        {
            searchBar.SetSummary(counts);
            worldMarkers.SetCounts(counts);
        }

        // Ctrl+F focuses the search field.
        private static bool FocusShortcutPressed()
        {
            Keyboard keyboard = Keyboard.current;
            // F must go down this frame while either Ctrl key is held, so holding Ctrl+F triggers
            // only once.
            return keyboard != null && keyboard.fKey.wasPressedThisFrame
                && (keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed);
        }

        // Select on a gamepad cycles the category while no information dialog is open.
        private static bool GamepadCategoryPressed(UIManager manager)
        {
            Gamepad gamepad = Gamepad.current;
            // Needs a press this frame and is ignored while any information dialog is listed as
            // active.
            return gamepad != null && gamepad.selectButton.wasPressedThisFrame
                && manager.informationDialogsActive.Count == 0;
        }
    }
}
