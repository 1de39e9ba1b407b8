/*
 * Turns the onPlayerSpawned delegate of the current GameManager into a plain PlayerSpawned event.
 * Tick must be called repeatedly: it compares the current GameManager with the one it subscribed
 * to, by reference, and on a change moves the handler from the old instance to the new one. Raise
 * calls each listener separately, so a throwing listener is logged without stopping the rest.
 * Dispose unhooks the handler and drops every listener.
 */
using System;
using PerfectRandom.Sulfur.Core;

namespace Branedor.Sulfur.Rummage.Game
{
    /// <summary>
    /// Watches the current game manager for its player spawn event and notifies subscribers.
    /// The instance is re-read every tick, so the subscription follows a new game manager.
    /// </summary>
    internal sealed class PlayerSpawnSource : IDisposable
    {
        private readonly GameManager.OnPlayerSpawned handler;
        private GameManager subscribedTo;

        public PlayerSpawnSource()
        {
            // A single delegate instance is kept so that Delegate.Remove finds exactly the handler
            // that Delegate.Combine added.
            handler = Raise;
        }

        public event Action PlayerSpawned;

        /// <summary>Keep the subscription on the instance the game currently uses.</summary>
        public void Tick()
        {
            GameManager current = StaticInstance<GameManager>.Instance;
            // The same instance, or still no instance, needs no work, which keeps each repeated
            // Tick cheap.
            if (ReferenceEquals(current, subscribedTo))
            {
                return;
            }
            // The old instance is always unhooked before a new one is hooked, so the handler sits
            // on at most one GameManager.
            Unsubscribe();
            if (current != null)
            {
                current.onPlayerSpawned = (GameManager.OnPlayerSpawned)
                    Delegate.Combine(current.onPlayerSpawned, handler);
                subscribedTo = current;
            }
        }

        public void Dispose()
        {
            Unsubscribe();
            PlayerSpawned = null;
        }

        private void Unsubscribe()
        {
            if (ReferenceEquals(subscribedTo, null))
            {
                return;
            }
            subscribedTo.onPlayerSpawned = (GameManager.OnPlayerSpawned)
                Delegate.Remove(subscribedTo.onPlayerSpawned, handler);
            subscribedTo = null;
        }

        private void Raise()
        {
            Action subscribers = PlayerSpawned;
            if (subscribers == null)
            {
                return;
            }
            // Invoking entries one by one isolates failures; a single multicast call would stop at
            // the first exception.
            foreach (Delegate subscriber in subscribers.GetInvocationList())
            {
                try
                {
                    ((Action)subscriber).Invoke();
                }
                catch (Exception ex)
                {
                    RummagePlugin.Log.LogError("Player spawned listener "
                        + subscriber.Method.DeclaringType?.Name + "." + subscriber.Method.Name
                        + " failed: " + ex);
                }
            }
        }
    }
}
