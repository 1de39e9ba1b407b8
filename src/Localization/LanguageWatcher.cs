using System;
using PerfectRandom.Sulfur.Core;
using UnityEngine;

namespace Branedor.Sulfur.Rummage.Localization
{
    // Tracks the game's language for as long as the game runs, reloading Rummage's strings when it
    // changes.
    internal sealed class LanguageWatcher : IDisposable
    {
        private const float RetrySeconds = 1.0f;

        private readonly string pluginDirectory;
        private readonly AsyncAssetLoading.OnLanguageChange handler;

        private AsyncAssetLoading subscribedTo;

        // The game's code arrives only after its localisation has been loaded, which is not the frame
        // the watcher starts on, so loading is retried until the game has said a language.
        private bool gameLanguageKnown;
        private float nextAttempt;

        public LanguageWatcher(string pluginDirectory)
        {
            this.pluginDirectory = pluginDirectory;
            handler = OnGameLanguageChanged;
        }

        // Fired when the language Rummage is drawing in has changed, or when the game reports a
        // language change - not on every retry.
        public event Action LanguageChanged;

        public void Tick()
        {
            // The game may replace this instance, so the subscription moves to whichever one is
            // current each tick.
            AsyncAssetLoading current = StaticInstance<AsyncAssetLoading>.Instance;
            if (!ReferenceEquals(current, subscribedTo))
            {
                Unsubscribe();
                if (current != null)
                {
                    // The game's own hook for a language change.
                    current.onLanguageChange += handler;
                    subscribedTo = current;
                }
            }

            if (!gameLanguageKnown && Time.unscaledTime >= nextAttempt)
            {
                // Retries at most once a second of real time, so it still runs while the game is
                // paused.
                nextAttempt = Time.unscaledTime + RetrySeconds;
                Load(fromGameEvent: false);
            }
        }

        public void Dispose()
        {
            Unsubscribe();
            // Drops subscribers so the disposed watcher keeps no references to them.
            LanguageChanged = null;
        }

        private void OnGameLanguageChanged()
        {
            Load(fromGameEvent: true);
        }

        private void Load(bool fromGameEvent)
        {
            bool changed = RummageText.Reload(pluginDirectory);
            // Once the game has given a code, ticks stop reloading; later changes come only from
            // the game's event.
            gameLanguageKnown = RummageText.GameCode != null;

            if (changed)
            {
                string report = "Language: " + RummageText.LoadedCode + " (game language code: "
                    + (RummageText.GameCode ?? "<not loaded yet>") + ") - " + RummageText.LoadedCount
                    + " strings from " + (RummageText.LoadedFrom ?? "<nowhere>");

                if (RummageText.LoadedCount == 0 || RummageText.LastLoadNote != null)
                {
                    RummagePlugin.Log.LogWarning(
                        report + " | " + (RummageText.LastLoadNote ?? "no strings"));
                }
                else
                {
                    RummagePlugin.Log.LogInfo(report);
                }
            }

            // A game event is passed on even when the loaded strings did not change, since terms
            // taken from the game may have.
            if (changed || fromGameEvent)
            {
                Raise();
            }
        }

        private void Raise()
        {
            // Copied first so a listener added or removed meanwhile does not change this round.
            Action handlers = LanguageChanged;
            if (handlers == null)
            {
                return;
            }

            // A subscriber's exception must not stop the rest of the list from being told.
            foreach (Delegate d in handlers.GetInvocationList())
            {
                try
                {
                    ((Action)d)();
                }
                catch (Exception exception)
                {
                    RummagePlugin.Log.LogError("Language change listener failed: " + exception);
                }
            }
        }

        private void Unsubscribe()
        {
            if (!ReferenceEquals(subscribedTo, null))
            {
                subscribedTo.onLanguageChange -= handler;
                subscribedTo = null;
            }
        }
    }
}
