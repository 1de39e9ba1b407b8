namespace Branedor.Sulfur.Rummage.Search
{
    // A name's characters with their pinyin readings, so that a Latin query can match a Chinese
    // name: by whole syllables, by the start of a reading, or by initials.
    internal sealed class PinyinName
    {
        /// <summary>
        /// Bounds the recursive matching work per name.
        /// </summary>
        private const int MaxLength = 64;

        private readonly string text;

        // Only the characters that have a reading carry one, so a kana, a digit or a stray letter costs an
        // array slot and nothing else.
        private readonly string[][] readings;

        private PinyinName(string text, string[][] readings)
        {
            this.text = text;
            this.readings = readings;
        }

        // Null when there is nothing to read - no table available, or no character of the name has a
        // reading. Long names are cut to MaxLength characters to bound the work.
        internal static PinyinName Create(string text)
        {
            if (string.IsNullOrEmpty(text) || !PinyinTable.IsAvailable)
            {
                return null;
            }

            if (text.Length > MaxLength)
            {
                // Characters past the limit are not matched at all, by reading or as themselves.
                text = text.Substring(0, MaxLength);
            }

            string[][] readings = null;
            for (int i = 0; i < text.Length; i++)
            {
                string[] reading = PinyinTable.GetReadings(text[i]);
                if (reading.Length == 0)
                {
                    continue;
                }

                if (readings == null)
                {
                    // Allocated only at the first character with a reading, so a name with none
                    // allocates nothing.
                    readings = new string[text.Length][];
                }

                readings[i] = reading;
            }

            return readings != null ? new PinyinName(text, readings) : null;
        }

        internal bool Matches(string query)
        {
            if (string.IsNullOrEmpty(query))
            {
                return true;
            }

            // The match may start at any character, so a query can match from the middle of the
            // name.
            for (int i = 0; i < text.Length; i++)
            {
                if (MatchFrom(i, query, 0))
                {
                    return true;
                }
            }

            return false;
        }

        // Matches the rest of the query from this character on. A character without a reading is
        // matched as itself, or skipped when it is not a letter or digit. A reading spelled whole lets
        // the match go on; the first reading may also be given by its first letter alone, or by its
        // retroflex initial (zh, ch, sh). The query may end inside the first reading or at the end of
        // any reading.
        private bool MatchFrom(int index, string query, int queryIndex)
        {
            if (queryIndex >= query.Length)
            {
                return true;
            }

            if (index >= text.Length)
            {
                return false;
            }

            string[] reading = readings[index];
            if (reading == null)
            {
                char c = text[index];
                if (c == query[queryIndex]
                    && MatchFrom(index + 1, query, queryIndex + 1))
                {
                    return true;
                }

                return !char.IsLetterOrDigit(c)
                    && MatchFrom(index + 1, query, queryIndex);
            }

            for (int r = 0; r < reading.Length; r++)
            {
                string yin = reading[r];
                bool leading = r == 0;
                int shared = 0;
                // Counts how many letters of this reading the query spells from its current
                // position.
                for (int k = 0; k < yin.Length && queryIndex + k < query.Length && yin[k] == query[queryIndex + k]; k++)
                {
                    shared++;
                }

                if (shared == 0)
                {
                    continue;
                }

                // The query ends here: a partial spelling is accepted only for the first reading,
                // a later reading must be spelled whole.
                if (queryIndex + shared >= query.Length)
                {
                    if (leading || shared == yin.Length)
                    {
                        return true;
                    }

                    continue;
                }

                if (shared == yin.Length && MatchFrom(index + 1, query, queryIndex + shared))
                {
                    return true;
                }

                if (!leading)
                {
                    continue;
                }

                // The first reading's first letter alone counts as the initial, for example "zg"
                // for two characters read "zhong" and "guo".
                if (MatchFrom(index + 1, query, queryIndex + 1))
                {
                    return true;
                }

                // "zh", "ch" or "sh" typed as a two-letter initial also stands for the character.
                if (shared >= 2 && IsRetroflex(yin) && MatchFrom(index + 1, query, queryIndex + 2))
                {
                    return true;
                }
            }

            return false;
        }

        // The reading's own initial: zh, ch or sh.
        private static bool IsRetroflex(string reading)
        {
            if (reading.Length < 2 || reading[1] != 'h')
            {
                return false;
            }

            char initial = reading[0];
            return initial == 'z' || initial == 'c' || initial == 's';
        }
    }
}
