/*
 * Stash kinds numbered 0 to 13 in declaration order, with Main as the default.
 */
namespace Branedor.Sulfur.Rummage.Stashes
{
    internal enum StashKind
    {
        Main = 0,
        Wardrobe,
        Suitcase,
        Safe,
        Sideboard,
        Fridge,
        SnakeBasket,
        GunCabinet,
        WeaponRack,
        Coffin,
        Toilet,
        ItemFrame,
        WallMount,
        /// <summary>
        /// Unknown is 13; reordering the members renumbers them.
        /// </summary>
        Unknown,
    }
}
