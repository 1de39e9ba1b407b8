/*
 * Turns each item definition into a cached Entry of category plus SearchableText, built from
 * translated and raw names, the enchantment the item applies, modifier wording and description
 * lines. Get memoizes per definition in Entries, and GetApplied memoizes per enchantment in
 * EnchantmentTexts unless it can reuse the applying item's entry. Text comes from the I2
 * LocalizationManager with fallbacks, with rich-text tags removed and runtime placeholder tokens
 * dropped. An exception while building yields the shared Unindexed entry and is logged only the
 * first time. Invalidate clears both caches, so later calls rebuild from the current translations.
 */
using System;
using System.Collections.Generic;
using System.Text;
using I2.Loc;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using Branedor.Sulfur.Rummage.Search;

namespace Branedor.Sulfur.Rummage.Game
{
    /// <summary>
    /// Builds one searchable text and one category per item definition, from the item's
    /// translated and plain names, the enchantment it applies and that enchantment's modifiers,
    /// the modifiers it gives when attached, and the texts of its description.
    /// </summary>
    internal static class ItemSearchCatalog
    {
        /// <summary>Drops every cached entry.</summary>
        public static void Invalidate()
        {
            // Both caches hold translated text, so they are cleared together.
            Entries.Clear();
            EnchantmentTexts.Clear();
        }

        /// <summary>
        /// The searchable text of an applied enchantment: that of the item that applied it when
        /// known, otherwise its own name and the attributes its modifiers change.
        /// </summary>
        public static SearchableText GetApplied(EnchantmentDefinition enchantment)
        {
            if (enchantment == null)
            {
                return null;
            }
            // Reusing the applying item's entry makes an applied enchantment match the same words
            // as the item that applied it.
            if (enchantment.ItemThatAppliedThis != null)
            {
                return Get(enchantment.ItemThatAppliedThis).Text;
            }
            if (!EnchantmentTexts.TryGetValue(enchantment, out SearchableText text))
            {
                List<string> sources = new List<string>();
                try
                {
                    // The translated name, with the raw name as fallback, comes first, and then
                    // the raw name, so both spellings are searchable.
                    sources.Add(Translate("EnchantmentDefinitions/" + enchantment.name, enchantment.enchantmentName)
                        ?? enchantment.enchantmentName);
                    sources.Add(enchantment.enchantmentName);
                    AddModifierTexts(enchantment.modifiersApplied, onlyShownInDescription: true, sources);
                }
                catch (Exception)
                {
                    // Best effort, like everything else below.
                }
                // Whatever was gathered before an exception is still indexed, and the result is
                // cached either way.
                text = SearchableText.Create(sources);
                EnchantmentTexts[enchantment] = text;
            }
            return text;
        }

        public static Entry Get(ItemDefinition item)
        {
            if (item == null)
            {
                // Null definitions get the shared Unindexed entry and are never stored in the
                // cache.
                return Unindexed;
            }
            if (!Entries.TryGetValue(item, out Entry entry))
            {
                entry = Build(item);
                // Unindexed results from a failed Build are cached as well, so a failing item is
                // not rebuilt on every search.
                Entries[item] = entry;
            }
            return entry;
        }

        private static Entry Build(ItemDefinition item)
        {
            try
            {
                List<string> sources = new List<string>();
                sources.Add(Translate("Items/" + item.name, item.displayName) ?? item.displayName);
                sources.Add(item.displayName);

                // An invalid id means the item applies no enchantment; Classify then decides by
                // item type alone.
                EnchantmentDefinition enchantment = item.appliesEnchantment.IsValid
                    ? AssetAccess.GetAsset(item.appliesEnchantment)
                    : null;
                if (enchantment != null)
                {
                    sources.Add(Translate("EnchantmentDefinitions/" + enchantment.name, enchantment.enchantmentName)
                        ?? enchantment.enchantmentName);
                    sources.Add(enchantment.enchantmentName);
                    AddModifierTexts(enchantment.modifiersApplied, onlyShownInDescription: true, sources);
                }

                // Attachment modifiers pass onlyShownInDescription false, so they are indexed even
                // for attributes hidden from descriptions, while enchantment modifiers are limited
                // to shown ones.
                AddModifierTexts(item.modifiersOnAttachToItem, onlyShownInDescription: false, sources);
                AddDescriptionTexts(item, sources);

                return new Entry(Classify(item, enchantment), SearchableText.Create(sources));
            }
            catch (Exception ex)
            {
                // The flag is never reset, not even by Invalidate, so only one failure is ever
                // logged.
                if (!indexFailureReported)
                {
                    indexFailureReported = true;
                    RummagePlugin.Log.LogWarning("Could not index item '" + item.name
                        + "' for search; it will not match any search or category. "
                        + "Further indexing failures are not logged. " + ex);
                }
                return Unindexed;
            }
        }

        private static bool indexFailureReported;

        /// <summary>
        /// Resolves modifier containers to their attribute wording: the plain item description
        /// name, or the simplified increase/decrease text.
        /// </summary>
        private static void AddModifierTexts(
            List<ItemModifierContainer> modifiers, bool onlyShownInDescription, List<string> sources)
        {
            if (modifiers == null)
            {
                return;
            }
            foreach (ItemModifierContainer container in modifiers)
            {
                // Null containers and NONE carry no attribute to name.
                if (container == null || container.attribute == ItemAttributes.NONE)
                {
                    continue;
                }
                ItemAttribute attribute = AssetAccess.GetAsset(container.attribute);
                if (attribute == null || (onlyShownInDescription && !attribute.showInItemDescription))
                {
                    continue;
                }
                string key = "ItemAttributes/" + container.attribute;
                // Simplified attributes index only the direction wording: a value of 0.1 picks the
                // increase text, while 0 or -0.1 picks the decrease text.
                if (attribute.simplifiedModAmount)
                {
                    sources.Add(container.value > 0f
                        ? Translate(key + "_simplifiedIncrease", attribute.simplifiedIncreaseString)
                        : Translate(key + "_simplifiedDecrease", attribute.simplifiedDecreaseString));
                }
                else
                {
                    // Translate returns the fallback unchanged, so a null itemDescriptionName with
                    // no translation adds null to the sources.
                    sources.Add(Translate(key + "_itemDescription", attribute.itemDescriptionName));
                }
            }
        }

        /// <summary>
        /// The item's description texts: its own text, the repair texts for anything that
        /// repairs, one line per buff or status a consumable adds or removes, and the attributes
        /// an equipable changes.
        /// </summary>
        private static void AddDescriptionTexts(ItemDefinition item, List<string> sources)
        {
            if (item.hasCustomDescription)
            {
                // There is no fallback here, so a missing description term adds null.
                sources.Add(Translate("Items/" + item.name + "_description", null));
            }
            if (item.valueChangeOnItemConsume != null)
            {
                foreach (ItemConsumeContainer container in item.valueChangeOnItemConsume)
                {
                    // Each container with this attribute adds both repair lines, so two such
                    // containers add four.
                    if (container != null && container.attribute == ItemAttributes.RepairSpecificHealth)
                    {
                        sources.Add(Template("ItemDescriptions/Instruction_Repair"));
                        sources.Add(Template("ItemDescriptions/DynamicString_RepairValue"));
                    }
                }
            }
            if (item.buffsOnConsume != null)
            {
                foreach (BuffDefinition buff in item.buffsOnConsume)
                {
                    if (buff == null || buff.attributeId == EntityAttributes.NONE)
                    {
                        continue;
                    }
                    if (buff.attributeId == EntityAttributes.MaxHealth)
                    {
                        sources.Add(Template("ItemDescriptions/DynamicString_HealthConsumable"));
                    }
                    else if (buff.attributeId == EntityAttributes.Movespeed)
                    {
                        // A fixed English phrase, not a translated term.
                        sources.Add("extra movement speed");
                    }
                    else
                    {
                        // Any other attribute fills the generic bonus template with the
                        // attribute's translated name.
                        sources.Add(Fill("ItemDescriptions/DynamicString_AttributeBonusBuff", "ATTRIBUTE_X",
                            EntityName(buff.attributeId)));
                    }
                }
            }
            if (item.addStatusOnConsume != null)
            {
                foreach (ApplyStatusContainer container in item.addStatusOnConsume)
                {
                    if (container != null && container.status != EntityAttributes.NONE)
                    {
                        sources.Add(Fill("ItemDescriptions/DynamicString_StatusAdd", "STATUS_X",
                            EntityName(container.status)));
                    }
                }
            }
            if (item.removeStatusOnConsume != null)
            {
                foreach (EntityAttributes status in item.removeStatusOnConsume)
                {
                    // NONE and REAL_HEALTH add no text.
                    if (status == EntityAttributes.NONE || status == EntityAttributes.REAL_HEALTH)
                    {
                        continue;
                    }
                    sources.Add(Fill("ItemDescriptions/DynamicString_RemovesStatus", "STATUS_X",
                        EntityName(status)));
                }
            }
            if (item.modifiersOnEquipNew != null)
            {
                foreach (ModifierContainer container in item.modifiersOnEquipNew)
                {
                    if (container == null || container.attribute == EntityAttributes.NONE)
                    {
                        continue;
                    }
                    EntityAttribute attribute = AssetAccess.GetAsset(container.attribute);
                    // Entity attributes use a hide flag, the opposite of the show flag checked for
                    // item attributes.
                    if (attribute != null && !attribute.hideFromItemDescriptions)
                    {
                        sources.Add(Translate("EntityAttributes/" + container.attribute.ToString()
                            + "_itemDescription", attribute.itemDescriptionName));
                    }
                }
            }
        }

        private static string EntityName(EntityAttributes attribute)
        {
            // Falls back to the enum member's name, so an untranslated attribute still contributes
            // a word.
            return Translate("EntityAttributes/" + attribute.ToString() + "_itemDescription",
                attribute.ToString());
        }

        private static string Fill(string term, string token, string value)
        {
            // Returns null when the template term is missing, and a null value fills the token
            // with nothing; e.g. a template "STATUS_X for DURATION_X" filled with "Bleed" becomes
            // "Bleed for ".
            string template = Translate(term, null);
            return template == null ? null : StripPlaceholders(template.Replace(token, value ?? string.Empty));
        }

        private static string Template(string term)
        {
            string template = Translate(term, null);
            return template == null ? null : StripPlaceholders(template);
        }

        /// <summary>
        /// Durations, values and amounts are runtime numbers the catalog cannot know; their
        /// placeholder tokens are dropped.
        /// </summary>
        private static string StripPlaceholders(string text)
        {
            foreach (string token in Placeholders)
            {
                text = text.Replace(token, string.Empty);
            }
            return text;
        }

        private static ItemCategory Classify(ItemDefinition item, EnchantmentDefinition enchantment)
        {
            // Consumables that apply an enchantment are oils, or scrolls when it is elemental.
            if (item.useType == UseType.Consume && enchantment != null)
            {
                // An elemental enchantment makes the item a scroll; any other enchantment makes it
                // an oil.
                return enchantment.IsElemental ? ItemCategory.Scrolls : ItemCategory.Oils;
            }
            switch (item.ItemType)
            {
                case ItemType.Weapon:
                    return ItemCategory.Weapons;
                case ItemType.Attachment:
                    return ItemCategory.Attachments;
                case ItemType.Consumable:
                    return ItemCategory.Consumables;
                default:
                    return ItemCategory.Other;
            }
        }

        private static string Translate(string term, string fallback)
        {
            // A missing or empty translation returns the fallback, which is not tag-stripped.
            if (LocalizationManager.TryGetTranslation(term, out string text)
                && !string.IsNullOrEmpty(text))
            {
                return StripTags(text);
            }
            return fallback;
        }

        private static string StripTags(string text)
        {
            // Terms can hold rich-text tags, which are not searchable words.
            return text.IndexOf('<') < 0 ? text : StripTagsSlow(text);
        }

        /// <summary>
        /// Drops everything from '&lt;' through the next '&gt;', keeps a '&gt;' outside a tag, and
        /// drops the rest of the text after an unclosed '&lt;'; e.g. "&lt;b&gt;Fire&lt;/b&gt; oil"
        /// becomes "Fire oil".
        /// </summary>
        private static string StripTagsSlow(string text)
        {
            StringBuilder result = new StringBuilder(text.Length);
            bool inTag = false;
            foreach (char c in text)
            {
                if (c == '<')
                {
                    inTag = true;
                }
                else if (c == '>' && inTag)
                {
                    inTag = false;
                }
                else if (!inTag)
                {
                    result.Append(c);
                }
            }
            return result.ToString();
        }

        private static readonly Dictionary<ItemDefinition, Entry> Entries
            = new Dictionary<ItemDefinition, Entry>();
        /// <summary>
        /// Shared result for null or failed definitions: category Other, with text created from no
        /// sources.
        /// </summary>
        private static readonly Entry Unindexed = new Entry(ItemCategory.Other, SearchableText.Create(null));
        private static readonly Dictionary<EnchantmentDefinition, SearchableText> EnchantmentTexts
            = new Dictionary<EnchantmentDefinition, SearchableText>();

        /// <summary>
        /// Tokens for runtime amounts, removed from templates after any Fill replacement.
        /// </summary>
        private static readonly string[] Placeholders =
        {
            "VALUE_X", "DURATION_X", "AMOUNT_X", "STATUS_X", "ATTRIBUTE_X"
        };

        internal sealed class Entry
        {
            public Entry(ItemCategory category, SearchableText text)
            {
                Category = category;
                Text = text;
            }

            public ItemCategory Category { get; }
            public SearchableText Text { get; }
        }
    }
}
