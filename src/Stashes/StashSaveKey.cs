using System;

namespace Branedor.Sulfur.Rummage.Stashes
{
    // The save-bin key for a stash slot: the bare prefix for a stash with an empty identifier,
    // otherwise the prefix, an underscore and the identifier.
    internal static class StashSaveKey
    {
        public const string Prefix = "Stash";

        private const char Separator = '_';

        public static string FromIdentifier(string identifier)
        {
            return string.IsNullOrEmpty(identifier) ? Prefix : Prefix + Separator + identifier;
        }

        /// <summary>
        /// Inverse of FromIdentifier: "Stash" gives the empty identifier, "Stash_Fridge" gives
        /// "Fridge", while "Stash_" and "StashX" are rejected.
        /// </summary>
        public static bool TryGetIdentifier(string key, out string identifier)
        {
            identifier = null;
            if (key == null || !key.StartsWith(Prefix, StringComparison.Ordinal))
            {
                return false;
            }

            if (key.Length == Prefix.Length)
            {
                identifier = string.Empty;
                return true;
            }

            if (key[Prefix.Length] != Separator || key.Length == Prefix.Length + 1)
            {
                return false;
            }

            identifier = key.Substring(Prefix.Length + 1);
            return true;
        }
    }
}
