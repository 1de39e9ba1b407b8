// Stand-in for I2 Localization (I2.Loc): term sources with one column per language, the current
// language, and lookups in its column. Right-to-left text is only reversed; no glyph shaping is done.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace I2.Loc
{
    public sealed class TermData
    {
        public string Term;
        public string[] Languages;
    }

    public sealed class LanguageSourceData
    {
        public List<string> LanguageCodes = new List<string>();
        public List<TermData> mTerms = new List<TermData>();

        // Without an exact match, a column of the same language (zh-TW for zh-CN) will do.
        public int GetLanguageIndexFromCode(string code, bool exactMatch = true, bool ignoreDisabled = false)
        {
            int index = LanguageCodes.FindIndex(c => string.Equals(c, code, StringComparison.OrdinalIgnoreCase));
            return index >= 0 || exactMatch || code == null
                ? index
                : LanguageCodes.FindIndex(c => string.Equals(c.Split('-')[0], code.Split('-')[0], StringComparison.OrdinalIgnoreCase));
        }
    }

    public static class LocalizationManager
    {
        private static readonly string[] RightToLeftLanguages = { "ar", "he", "fa", "ur" };

        public static List<LanguageSourceData> Sources { get; } = new List<LanguageSourceData>();

        public static string CurrentLanguageCode { get; set; }

        public static bool IsRight2Left => CurrentLanguageCode != null && RightToLeftLanguages.Contains(CurrentLanguageCode.Split('-')[0]);

        // True with the term's text in the current language, when a source has a non-empty one.
        public static bool TryGetTranslation(string Term, out string Translation, bool FixForRTL = true, int maxLineLengthForRTL = 0,
            bool ignoreRTLnumbers = true, bool applyParameters = false, GameObject localParametersRoot = null,
            string overrideLanguage = null, bool allowLocalizedParameters = true)
        {
            foreach (LanguageSourceData source in Sources)
            {
                int column = source.GetLanguageIndexFromCode(overrideLanguage ?? CurrentLanguageCode);
                TermData term = source.mTerms.FirstOrDefault(t => t.Term == Term);
                Translation = term != null && column >= 0 && column < term.Languages.Length ? term.Languages[column] : null;
                if (!string.IsNullOrEmpty(Translation))
                {
                    return true;
                }
            }
            Translation = null;
            return false;
        }

        public static string FixRTL_IfNeeded(string text, int maxCharacters = 0, bool ignoreNumber = false)
        {
            if (!IsRight2Left || text == null)
            {
                return text;
            }
            char[] reversed = text.ToCharArray();
            Array.Reverse(reversed);
            return new string(reversed);
        }
    }
}
