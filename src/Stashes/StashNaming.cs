/*
 * Turns a storage identifier into a kind and a number. Fixed names map to their kind with number
 * 0, and an empty or null identifier is the main stash. WeaponRack and WallMount carry a
 * zero-based digit suffix that is shifted to one-based, while ItemFrame's suffix is used as it
 * stands and must be above zero. Anything else is Unknown with 0.
 */
using System;

namespace Branedor.Sulfur.Rummage.Stashes
{
    // Maps a game storage identifier, which may have a number baked in, to a kind and a number.
    internal readonly struct StashName
    {
        public StashName(StashKind kind, int number)
        {
            Kind = kind;
            Number = number;
        }

        public StashKind Kind { get; }
        public int Number { get; }
    }

    internal static class StashNaming
    {
        public static StashName Resolve(string identifier)
        {
            // Null is treated as empty, so it also resolves to Main.
            switch (identifier ?? string.Empty)
            {
                case "": return new StashName(StashKind.Main, 0);
                case "Wardrobe": return new StashName(StashKind.Wardrobe, 0);
                case "Suitcase": return new StashName(StashKind.Suitcase, 0);
                case "Safe": return new StashName(StashKind.Safe, 0);
                case "Sideboard": return new StashName(StashKind.Sideboard, 0);
                case "Fridge": return new StashName(StashKind.Fridge, 0);
                case "SnakeBasket": return new StashName(StashKind.SnakeBasket, 0);
                case "GunCabinet": return new StashName(StashKind.GunCabinet, 0);
                case "Coffin": return new StashName(StashKind.Coffin, 0);
                case "Toilet": return new StashName(StashKind.Toilet, 0);
            }

            if (TryNumberedSuffix(identifier, "WeaponRack", out int rack))
            {
                // "WeaponRack0" gives 1 and "WeaponRack12" gives 13.
                return new StashName(StashKind.WeaponRack, rack + 1);
            }

            if (TryNumberedSuffix(identifier, "WallMount", out int wall))
            {
                return new StashName(StashKind.WallMount, wall + 1);
            }

            // "ItemFrame3" gives 3; "ItemFrame0" fails the check and falls through to Unknown.
            if (TryNumberedSuffix(identifier, "ItemFrame", out int frame) && frame > 0)
            {
                return new StashName(StashKind.ItemFrame, frame);
            }

            return new StashName(StashKind.Unknown, 0);
        }

        private static bool TryNumberedSuffix(string identifier, string prefix, out int number)
        {
            number = 0;
            // The prefix alone, with no digits after it, is rejected, and the comparison is
            // case-sensitive.
            if (identifier == null || identifier.Length <= prefix.Length
                || !identifier.StartsWith(prefix, StringComparison.Ordinal))
            {
                return false;
            }

            for (int i = prefix.Length; i < identifier.Length; i++)
            {
                char c = identifier[i];
                // Any non-digit, including a sign or space, rejects the whole identifier.
                if (c < '0' || c > '9')
                {
                    return false;
                }

                number = number * 10 + (c - '0');
                // Leading zeros are allowed ("WallMount007" gives 7, then 8), but any value above
                // 9999 is rejected.
                if (number > 9999)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
