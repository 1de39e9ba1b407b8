using System;
using I2.Loc;

namespace Branedor.Sulfur.Rummage.Localization
{
    // Terms the game already translates, reached by key rather than by copying its strings. A key is
    // resolved against the language the game is showing, so the day the game changes the value,
    // Rummage changes with it, because nothing here holds the value.
    internal static class GameTerms
    {
        public const string Consumable = "ItemDescriptions/UseType_Consumable";
        public const string Attachments = "ItemDescriptions/Label_Attachments";

        public static string Get(string term)
        {
            try
            {
                // Looked up in the language the game is showing; null when the term has no translation.
                string value;
                // Any failure, including a lookup throwing, returns null, so callers need their
                // own default text.
                if (LocalizationManager.TryGetTranslation(
                        term, out value, true, 0, true, false, null, null, true))
                {
                    return string.IsNullOrWhiteSpace(value) ? null : value;
                }
            }
            catch (Exception)
            {
            }

            return null;
        }
    }
}
