/*
 * Searches the I2 localisation sources once per session for terms that could label inventory
 * controls. For each candidate it logs the key, the English text and the text in the current
 * language. OnInventoryStateSet is the entry point: it waits until the switch is on, the state is
 * shown and GameLanguage reports a code, then marks itself done and runs Dump. Dump walks every
 * term of every source. IsCandidate selects terms by key fragment or by normalised English value,
 * Column reads a language entry with bounds checks, and OneLine escapes line breaks for the log.
 */
using System;
using System.Collections.Generic;
using System.Text;
using I2.Loc;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.UI.Inventory;
using Branedor.Sulfur.Rummage.Localization;

namespace Branedor.Sulfur.Rummage.Diagnostics
{
    /// <summary>
    /// Lists every localisation term the game defines that looks like the inventory's own
    /// vocabulary, once per session, when Debug.LogGameTerms is on: any term whose key
    /// contains one of the fragments below, or whose English value is one of the words
    /// below. Bounded at MaximumLines.
    /// </summary>
    internal static class GameTermProbe
    {
        private const string Tag = "[GameTerms] ";
        private const int MaximumLines = 400;

        // Compared against an English value with markup stripped, trimmed, a trailing
        // colon removed and lower-cased.
        private static readonly HashSet<string> EnglishValues = new HashSet<string>(StringComparer.Ordinal)
        {
            "all", "clear", "clear all", "search", "filter", "sort",
            "oil", "oils", "scroll", "scrolls", "enchantment", "enchantments",
            "weapon", "weapons", "attachment", "attachments", "consumable", "consumables",
            "item", "items", "backpack", "bag", "inventory", "storage", "stash", "chest",
            "priest's chest", "no results", "no matches", "none", "empty", "category", "categories"
        };

        /// <summary>
        /// Matched as substrings of the lower-cased key, so a key containing Search in any case
        /// matches "search".
        /// </summary>
        private static readonly string[] KeyFragments = { "stash", "backpack", "inventory", "itemtype", "category", "priest", "search", "filter", "storage" };

        private static DiagnosticsConfig config;
        private static bool done;

        public static void Initialize(DiagnosticsConfig diagnostics)
        {
            config = diagnostics;
        }

        /// <summary>
        /// Runs once, the first time the inventory is shown after the game language is known.
        /// </summary>
        public static void OnInventoryStateSet(InventoryUI ui, UIState state)
        {
            // While any of these checks fails nothing is recorded, so a later show can still
            // trigger the dump.
            if (done || state != UIState.shown || config == null || !config.LogGameTerms.Value)
            {
                return;
            }
            // With no language code yet, the method returns without setting done, so the dump
            // waits for a later show instead of being used up.
            if (GameLanguage.CurrentCode() == null)
            {
                return;
            }
            // Set before Dump, so an exception is reported once and not retried on every later
            // show.
            done = true;
            try
            {
                Dump();
            }
            catch (Exception ex)
            {
                RummagePlugin.Log.LogWarning(Tag + "term search failed: " + ex);
            }
        }

        private static void Dump()
        {
            List<LanguageSourceData> sources = LocalizationManager.Sources;
            string current = LocalizationManager.CurrentLanguageCode;
            RummagePlugin.Log.LogInfo(Tag + (sources != null ? sources.Count : 0) + " localisation source(s); current language " + current);
            if (sources == null)
            {
                return;
            }

            int listed = 0;
            int candidates = 0;
            foreach (LanguageSourceData source in sources)
            {
                if (source == null || source.mTerms == null)
                {
                    continue;
                }
                // Column indexes are looked up per source because each source has its own language
                // layout; an index outside a term's array makes Column return null.
                int englishColumn = source.GetLanguageIndexFromCode("en", true, false);
                int currentColumn = source.GetLanguageIndexFromCode(current, true, false);
                RummagePlugin.Log.LogInfo(Tag + "source with " + source.mTerms.Count + " terms, English column " + englishColumn + ", current column " + currentColumn);

                foreach (TermData term in source.mTerms)
                {
                    if (term == null || string.IsNullOrEmpty(term.Term))
                    {
                        continue;
                    }
                    string englishValue = Column(term, englishColumn);
                    // A term with no English entry can still pass on its key alone, because
                    // IsCandidate tests the value only when it is non-null.
                    if (!IsCandidate(term.Term, englishValue))
                    {
                        continue;
                    }
                    // candidates keeps counting past the cap so the summary can say how many were
                    // left out, e.g. 450 matches give 400 lines and "450 candidate term(s), first
                    // 400 listed."
                    candidates++;
                    if (listed < MaximumLines)
                    {
                        listed++;
                        RummagePlugin.Log.LogInfo(Tag + "'" + term.Term + "' en='" + OneLine(englishValue) + "' "
                            + current + "='" + OneLine(Column(term, currentColumn)) + "'");
                    }
                }
            }

            RummagePlugin.Log.LogInfo(Tag + candidates + " candidate term(s)" + (candidates > listed ? ", first " + listed + " listed" : string.Empty) + ".");
        }

        private static bool IsCandidate(string key, string englishValue)
        {
            // Key fragments are tested first, so a matching key returns true without normalising
            // the English text.
            string lower = key.ToLowerInvariant();
            foreach (string fragment in KeyFragments)
            {
                if (lower.Contains(fragment))
                {
                    return true;
                }
            }
            return englishValue != null && EnglishValues.Contains(Normalise(englishValue));
        }

        private static string Column(TermData term, int index)
        {
            // Covers a missing array as well as negative or too-large indexes, returning null in
            // each case.
            if (term.Languages == null || index < 0 || index >= term.Languages.Length)
            {
                return null;
            }
            return term.Languages[index];
        }

        // Strips rich-text tags, surrounding whitespace and a trailing colon, and lower-cases.
        private static string Normalise(string value)
        {
            var builder = new StringBuilder(value.Length);
            // Text from a < up to the next > is dropped; a > with no open tag is kept, and an
            // unclosed < drops the rest. E.g. "<b>Search:</b> " becomes "Search: ", is trimmed to
            // "Search:", loses the colon and ends as "search".
            bool inTag = false;
            foreach (char c in value)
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
                    builder.Append(c);
                }
            }
            return builder.ToString().Trim().TrimEnd(':').ToLowerInvariant();
        }

        private static string OneLine(string value)
        {
            // Escapes line breaks so each term stays on one log line, and shows a missing entry as
            // <null> rather than as an empty value.
            return value != null ? value.Replace("\r", "\\r").Replace("\n", "\\n") : "<null>";
        }
    }
}
