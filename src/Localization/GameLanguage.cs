using System;
using I2.Loc;

namespace Branedor.Sulfur.Rummage.Localization
{
    // Asks the game's own localisation what language is showing, and maps it to a language
    // Rummage ships a table for.
    internal static class GameLanguage
    {
        public const string FallbackCode = "en";

        // Every code we ship a table for. Any other language falls back.
        private static readonly string[] ShippedCodes =
        {
            "en", "sv", "fr", "it", "de", "es", "pt",
            "ru", "pl", "ja", "ko", "zh-CN", "tr", "ar"
        };

        /// <summary>
        /// Null when the localisation is not ready or throws, which callers take as "not known
        /// yet".
        /// </summary>
        public static string CurrentCode()
        {
            try
            {
                string code = LocalizationManager.CurrentLanguageCode;
                return string.IsNullOrEmpty(code) ? null : code;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static bool IsRightToLeft()
        {
            try
            {
                return LocalizationManager.IsRight2Left;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static string FixRightToLeft(string text)
        {
            try
            {
                // Reshapes right-to-left text for display; on failure the text is returned
                // unchanged.
                return LocalizationManager.FixRTL_IfNeeded(text, 0, false);
            }
            catch (Exception)
            {
                return text;
            }
        }

        // The best shipped code for the given language code. A shipped code is its own answer; a
        // variant of one (zh-TW) takes the first shipped code of the same language (zh-CN); anything
        // else takes the fallback.
        public static string ResolveCode(string languageCode)
        {
            if (string.IsNullOrEmpty(languageCode))
            {
                return FallbackCode;
            }

            // Exact matches come first, so "zh-CN" is never replaced by another code of the same
            // language.
            foreach (string code in ShippedCodes)
            {
                if (string.Equals(code, languageCode, StringComparison.OrdinalIgnoreCase))
                {
                    return code;
                }
            }

            string prefix = LanguageOf(languageCode);
            foreach (string code in ShippedCodes)
            {
                if (string.Equals(LanguageOf(code), prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return code;
                }
            }

            return FallbackCode;
        }

        private static string LanguageOf(string languageCode)
        {
            int hyphen = languageCode.IndexOf('-');
            // A code starting with a hyphen has no language part and is compared whole.
            return hyphen > 0 ? languageCode.Substring(0, hyphen) : languageCode;
        }
    }
}
