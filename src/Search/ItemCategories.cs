/*
 * Steps the item-category filter through a fixed cycle, wrapping from the last entry back to the
 * first.
 */
using System;

namespace Branedor.Sulfur.Rummage.Search
{
    internal static class ItemCategories
    {
        // The categories the filter cycles through, in order.
        public static readonly ItemCategory[] Selectable =
        {
            ItemCategory.All,
            ItemCategory.Oils,
            ItemCategory.Scrolls,
            ItemCategory.Weapons,
            ItemCategory.Attachments,
            ItemCategory.Consumables
        };

        public static ItemCategory Next(ItemCategory current)
        {
            // A category not in Selectable gives -1 and so steps to All; Consumables at index 5
            // gives (5 + 1) % 6 = 0, which is All again.
            int index = Array.IndexOf(Selectable, current);
            return Selectable[(index + 1) % Selectable.Length];
        }
    }
}
