using System.Collections.Generic;

namespace Branedor.Sulfur.Rummage.Game
{
    /// <summary>What one location holds, after the active filter.</summary>
    internal sealed class LocationCount
    {
        /// <summary>
        /// Items is stored as given, not copied; the caller must not change the list afterwards.
        /// </summary>
        public LocationCount(string identifier, string label, int quantity, bool live, List<ItemCount> items)
        {
            Identifier = identifier;
            Label = label;
            Quantity = quantity;
            Live = live;
            Items = items;
        }

        public string Identifier { get; }
        public string Label { get; }
        /// <summary>
        /// Quantity for the whole location after filtering; it is stored as passed and not computed
        /// from Items.
        /// </summary>
        public int Quantity { get; }
        /// <summary>
        /// Passed in by the caller; nothing here sets or reads its meaning.
        /// </summary>
        public bool Live { get; }

        /// <summary>The filtered items the location holds.</summary>
        public List<ItemCount> Items { get; }
    }

    /// <summary>One filtered item and its quantity.</summary>
    internal sealed class ItemCount
    {
        /// <summary>
        /// Name is used only as a display label; equal names are not merged here.
        /// </summary>
        public ItemCount(string name, int quantity)
        {
            Name = name;
            Quantity = quantity;
        }

        public string Name { get; }
        public int Quantity { get; }
    }
}
