/*
 * Holds the filter state that grids test items against: the raw text, its parsed SearchQuery, a
 * category and whether applied enchantments count. Each setter compares the new value with the
 * current one and raises Changed only on a real change, so listeners can redo their work on that
 * event alone. Accepts only reads this state.
 */
using System;
using System.Collections.Generic;
using Branedor.Sulfur.Rummage.Search;

namespace Branedor.Sulfur.Rummage.Filter
{
    // The one query shared by every grid: a category and a parsed text query.
    internal sealed class InventoryFilter
    {
        public event Action Changed;

        public string Text { get; private set; } = string.Empty;
        public SearchQuery Query { get; private set; } = SearchQuery.Empty;
        public ItemCategory Category { get; private set; }
        /// <summary>
        /// IsActive looks at the parsed query rather than Text, so a text that parses to an empty
        /// query leaves the filter inactive.
        /// </summary>
        public bool IsActive { get { return !Query.IsEmpty || Category != ItemCategory.All; } }
        public bool IncludeAppliedEnchantments { get; private set; }

        // The category is checked first, then the text query. Applied enchantments are only searched when
        // that setting is on.
        public bool Accepts(ItemCategory itemCategory, SearchableText text)
        {
            return Accepts(itemCategory, text, null);
        }

        public bool Accepts(ItemCategory itemCategory, SearchableText text, IReadOnlyList<SearchableText> applied)
        {
            if (Category != ItemCategory.All && itemCategory != Category)
            {
                return false;
            }
            // When the setting is off, the applied list is dropped here, so callers can always
            // pass it.
            return Query.Matches(text, IncludeAppliedEnchantments ? applied : null);
        }

        public void SetIncludeAppliedEnchantments(bool value)
        {
            if (value == IncludeAppliedEnchantments)
            {
                return;
            }
            IncludeAppliedEnchantments = value;
            Changed?.Invoke();
        }

        public void SetText(string text)
        {
            // Null is normalized to empty, so setting null on an empty filter compares equal and
            // raises no Changed.
            text = text ?? string.Empty;
            if (text == Text)
            {
                return;
            }
            Text = text;
            Query = SearchQuery.Parse(text);
            Changed?.Invoke();
        }

        public void SetCategory(ItemCategory category)
        {
            // Other is folded into All, so it is never the stored category and selecting it shows
            // every item.
            if (category == ItemCategory.Other)
            {
                category = ItemCategory.All;
            }
            if (category == Category)
            {
                return;
            }
            Category = category;
            Changed?.Invoke();
        }

        public void CycleCategory()
        {
            SetCategory(ItemCategories.Next(Category));
        }

        public void Clear()
        {
            // The test runs before the reset. Text alone stands for the query because SetText
            // always sets both together. IncludeAppliedEnchantments is left as it is.
            bool changed = Text.Length > 0 || Category != ItemCategory.All;
            Text = string.Empty;
            Query = SearchQuery.Empty;
            Category = ItemCategory.All;
            if (changed)
            {
                Changed?.Invoke();
            }
        }
    }
}
