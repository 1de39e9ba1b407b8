using UnityEngine;

namespace Branedor.Sulfur.Rummage.UserInterface
{
    /// <summary>
    /// Shared colors for the inventory's controls — one source of truth for the
    /// translucent amber shades used by every button and the search field.
    /// </summary>
    internal static class UiTheme
    {
        /// <summary>
        /// Must be kept equal to Text by hand; (0.96, 0.77, 0.42) maps to about F4, C4, 6A.
        /// </summary>
        public const string TextHex = "#F4C46A";    // matches UiTheme.Text, for TMP <color=...>

        public static readonly Color Field = new Color(0.07f, 0.05f, 0.03f, 0.90f);
        public static readonly Color Panel = new Color(0.03f, 0.02f, 0.01f, 0.92f);
        public static readonly Color Button = new Color(0.13f, 0.08f, 0.03f, 0.91f);
        public static readonly Color ButtonSelected = new Color(0.29f, 0.19f, 0.07f, 0.95f);
        public static readonly Color Text = new Color(0.96f, 0.77f, 0.42f, 1f);
        public static readonly Color TextMuted = new Color(0.72f, 0.52f, 0.21f, 0.9f);
        /// <summary>
        /// These colours are static readonly fields, not constants, because Color is a struct.
        /// </summary>
        public static readonly Color CheckboxFilled = new Color(0.9f, 0.63f, 0.18f, 1f);
    }
}
