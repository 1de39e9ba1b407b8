/*
 * Builds the labels and buttons and sets rectangle positions for the panel code. CreateText and
 * CreateButton add every label they make to the list that the caller passes in, so the caller can
 * later change all their fonts together. SetTopLeft and SetBottomLeft give a rect a fixed size at
 * a corner of its parent. ClearSelection drops the EventSystem's selected object.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Branedor.Sulfur.Rummage.UserInterface
{
    /// <summary>
    /// Primitives shared by the search control and the results panel. Every label is registered in a
    /// caller-owned list so a runtime language/font change reaches all of them.
    /// </summary>
    internal static class UiParts
    {
        /// <summary>Leaf label stretched over its parent.</summary>
        public static TextMeshProUGUI CreateText(RectTransform parent, string name,
            TMP_FontAsset font, float size, Color color, TextAlignmentOptions alignment,
            List<TextMeshProUGUI> registry,
            TextOverflowModes overflow = TextOverflowModes.Ellipsis)
        {
            var gameObject = new GameObject(name,
                typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
            var rect = gameObject.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            // Zero offsets with stretched anchors make the label fill its parent exactly; callers
            // then change the offsets to add insets.
            rect.offsetMax = Vector2.zero;

            var text = gameObject.GetComponent<TextMeshProUGUI>();
            // A null font keeps the component's default font.
            if (font != null) text.font = font;
            text.fontSize = size;
            text.color = color;
            text.alignment = alignment;
            // Labels ignore raycasts, so a click on a button's label reaches the button's image.
            text.raycastTarget = false;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = overflow;
            // The caller owns the registry; a label destroyed with its parent stays in the list as
            // a destroyed object.
            registry.Add(text);
            return text;
        }

        /// <summary>
        /// An amber button with a centered, auto-sizing label.
        /// </summary>
        public static Button CreateButton(RectTransform parent, string name, TMP_FontAsset font,
            List<TextMeshProUGUI> registry,
            out TextMeshProUGUI label)
        {
            var gameObject = new GameObject(name,
                typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
            var rect = gameObject.GetComponent<RectTransform>();
            rect.SetParent(parent, false);

            var image = gameObject.GetComponent<Image>();
            image.color = UiTheme.Button;

            var button = gameObject.GetComponent<Button>();
            button.targetGraphic = image;
            // Navigation is off, so keyboard or gamepad navigation never moves onto this button.
            button.navigation = new UnityEngine.UI.Navigation
                { mode = UnityEngine.UI.Navigation.Mode.None };

            var colors = button.colors;
            // The tint colors multiply the image's color, so white leaves the button's theme color
            // unchanged in its normal and selected states.
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1f, 0.92f, 0.8f, 1f);
            colors.pressedColor = new Color(0.75f, 0.7f, 0.62f, 1f);
            colors.selectedColor = Color.white;
            button.colors = colors;

            label = CreateText(rect, "Label", font, 15f, UiTheme.TextMuted, TextAlignmentOptions.Center,
                registry, TextOverflowModes.Ellipsis);
            // Auto-sizing shrinks a long caption down to 9 points before it is cut short with an
            // ellipsis.
            label.enableAutoSizing = true;
            label.fontSizeMin = 9f;
            label.fontSizeMax = 15f;
            label.rectTransform.offsetMin = new Vector2(3f, 1f);
            label.rectTransform.offsetMax = new Vector2(-3f, -1f);
            return button;
        }

        /// <summary>
        /// Anchors a rect's top-left corner and sets its size, for manual positioning under
        /// a layout container.
        /// </summary>
        public static void SetTopLeft(RectTransform rect, float x, float y, float width,
            float height)
        {
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.sizeDelta = new Vector2(width, height);
            // The y argument measures downward from the parent's top, so y = 10 becomes an
            // anchored Y of -10.
            rect.anchoredPosition = new Vector2(x, -y);
        }

        /// <summary>
        /// Anchors a rect's bottom-left corner (the results panel grows upward) and sets its size.
        /// </summary>
        public static void SetBottomLeft(RectTransform rect, float x, float y, float width,
            float height)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.zero;
            rect.pivot = Vector2.zero;
            rect.sizeDelta = new Vector2(width, height);
            // The x and y arguments measure right and up from the parent's bottom-left corner.
            rect.anchoredPosition = new Vector2(x, y);
        }

        public static void ClearSelection()
        {
            EventSystem eventSystem = EventSystem.current;
            // Without a current EventSystem, nothing happens.
            if (eventSystem != null) eventSystem.SetSelectedGameObject(null);
        }
    }
}
