using System;
using System.Collections.Generic;

namespace Branedor.Sulfur.Rummage.Search
{
    // A parsed search: lower-case terms separated by whitespace.
    internal sealed class SearchQuery
    {
        public static readonly SearchQuery Empty = new SearchQuery(new string[0]);

        private readonly string[] terms;

        // Which terms are plain Latin letters, and so are the only kind a spoken name is read for.
        // Decided once, where the terms are: each name is read once and tested against them all.
        private readonly bool[] latinOnly;

        private SearchQuery(string[] terms)
        {
            this.terms = terms;
            latinOnly = new bool[terms.Length];
            for (int i = 0; i < terms.Length; i++)
            {
                // A term with a digit, a space or any non-ASCII letter is matched only as plain
                // text.
                latinOnly[i] = IsLatin(terms[i]);
            }
        }

        public bool IsEmpty
        {
            get { return terms.Length == 0; }
        }

        public int TermCount
        {
            get { return terms.Length; }
        }

        // Null or all whitespace matches everything. A space separates terms rather than splitting
        // a word, so each term has to appear and they need not be adjacent: "gold 130" is both,
        // as "130 gold" is.
        public static SearchQuery Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return Empty;
            }

            // A null separator splits on any whitespace, and empty entries from repeated spaces
            // are dropped.
            string[] split = text.ToLowerInvariant().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // An empty query matches every result, since the loop over terms has nothing to fail.
            return split.Length == 0 ? Empty : new SearchQuery(split);
        }

        // Every term must appear in the searchable text or in one of the further ones; the terms
        // need not all be found in the same one.
        public bool Matches(SearchableText searchable)
        {
            return Matches(searchable, null);
        }

        public bool Matches(SearchableText searchable, IReadOnlyList<SearchableText> more)
        {
            for (int i = 0; i < terms.Length; i++)
            {
                // A null searchable counts as no match for that source; the further ones may still
                // supply the term.
                bool found = searchable != null && searchable.Contains(terms[i], latinOnly[i]);
                if (!found && more != null)
                {
                    for (int m = 0; !found && m < more.Count; m++)
                    {
                        found = more[m] != null && more[m].Contains(terms[i], latinOnly[i]);
                    }
                }

                if (!found)
                {
                    return false;
                }
            }

            return true;
        }

        private static bool IsLatin(string term)
        {
            for (int i = 0; i < term.Length; i++)
            {
                if (term[i] < 'a' || term[i] > 'z')
                {
                    return false;
                }
            }

            // The empty string is not counted as Latin.
            return term.Length > 0;
        }
    }
}
