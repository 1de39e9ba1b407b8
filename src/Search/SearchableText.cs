using System;
using System.Collections.Generic;

namespace Branedor.Sulfur.Rummage.Search
{
    // Everything one result can be matched on. Trimmed and folded to lower case once, at the
    // boundary: a query matches hundreds of items as the player types.
    internal sealed class SearchableText
    {
        private static readonly PinyinName[] NoSpokenNames = new PinyinName[0];

        private readonly string[] texts;

        // The pinyin readings of the texts that have any, read once here. Empty when none has.
        private readonly PinyinName[] spokenNames;

        private SearchableText(string[] texts, PinyinName[] spokenNames)
        {
            this.texts = texts;
            this.spokenNames = spokenNames;
        }

        public static SearchableText Create(IEnumerable<string> sources)
        {
            List<string> collected = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            if (sources != null)
            {
                foreach (string source in sources)
                {
                    if (string.IsNullOrWhiteSpace(source))
                    {
                        continue;
                    }

                    // Duplicates are detected after trimming and folding, so "Gold" and " gold"
                    // count once.
                    string text = source.Trim().ToLowerInvariant();
                    if (seen.Add(text))
                    {
                        collected.Add(text);
                    }
                }
            }

            List<PinyinName> spoken = null;
            foreach (string source in collected)
            {
                PinyinName spokenName = PinyinName.Create(source);
                if (spokenName != null)
                {
                    (spoken ?? (spoken = new List<PinyinName>())).Add(spokenName);
                }
            }

            // A shared empty array when no text has a reading.
            return new SearchableText(collected.ToArray(), spoken == null ? NoSpokenNames : spoken.ToArray());
        }

        // A plain substring match on any text first. A term of Latin letters alone is then also
        // matched against the pinyin readings.
        internal bool Contains(string term, bool latinOnly)
        {
            for (int i = 0; i < texts.Length; i++)
            {
                // Terms from SearchQuery are already lower case, so an ordinal comparison matches
                // regardless of case.
                if (texts[i].IndexOf(term, StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
            }

            if (!latinOnly)
            {
                return false;
            }

            for (int i = 0; i < spokenNames.Length; i++)
            {
                if (spokenNames[i].Matches(term))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
