// Stand-in for TextMesh Pro: font assets, text that keeps its content and style and measures
// itself with a per-character width and a line height taken from its size, and the input field.
using System;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.TextCore;
using UnityEngine.UI;

namespace UnityEngine.TextCore
{
    public struct FaceInfo
    {
        public float pointSize;
        public float lineHeight;
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Center, MidlineLeft }

    public enum TextOverflowModes { Overflow, Ellipsis }

    public enum TextWrappingModes { NoWrap, Normal }

    public sealed class TMP_FontAsset : ScriptableObject
    {
        public FaceInfo faceInfo { get; set; }
    }

    public class TMP_Text : MaskableGraphic
    {
        // Width of one character, and height of one line, per unit of font size.
        public const float CharacterWidth = 0.5f;
        public const float LineHeight = 1.2f;

        private Material ownMaterial;

        public string text { get; set; } = string.Empty;
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool richText { get; set; } = true;

        // The text's own material instance.
        public Material fontMaterial => ownMaterial ??= new Material(null) { name = (font != null ? font.name : "Default") + " Material" };

        public Vector2 GetPreferredValues(string value)
        {
            return GetPreferredValues(value, float.PositiveInfinity, float.PositiveInfinity);
        }

        // Lines are broken at '\n' and, with wrapping on, wherever a line would pass the width.
        public Vector2 GetPreferredValues(string value, float width, float height)
        {
            float characterWidth = fontSize * CharacterWidth;
            bool wrap = textWrappingMode != TextWrappingModes.NoWrap && width > 0f && !float.IsInfinity(width);
            float widest = 0f;
            int lines = 0;
            foreach (string line in Visible(value ?? string.Empty).Split('\n'))
            {
                float lineWidth = line.Length * characterWidth;
                int count = wrap ? Math.Max(1, (int)Math.Ceiling(lineWidth / width)) : 1;
                lines += count;
                widest = Math.Max(widest, wrap ? Math.Min(lineWidth, width) : lineWidth);
            }
            return new Vector2(widest, lines * fontSize * LineHeight);
        }

        // Rich-text tags take no room.
        private string Visible(string value)
        {
            if (!richText)
            {
                return value;
            }
            StringBuilder visible = new StringBuilder();
            bool inTag = false;
            foreach (char c in value)
            {
                // Any '<' here opens a tag that hides everything up to the next '>', while
                // TextMesh Pro hides only tags it recognises and shows other text in angle
                // brackets.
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
                    visible.Append(c);
                }
            }
            return visible.ToString();
        }
    }

    public sealed class TextMeshProUGUI : TMP_Text
    {
    }

    // Takes typed characters while focused, up to characterLimit; shows the placeholder only
    // while the text is empty.
    public class TMP_InputField : Selectable, ICancelHandler, IDeselectHandler, IPointerClickHandler
    {
        public enum LineType { SingleLine }

        public sealed class OnChangeEvent : UnityEvent<string>
        {
        }

        private string value = string.Empty;
        private string originalText = string.Empty;
        private TMP_Text shownText;
        private Graphic placeholderGraphic;

        public OnChangeEvent onValueChanged { get; } = new OnChangeEvent();
        public bool isFocused { get; private set; }
        public int characterLimit { get; set; }
        /// <summary>
        /// From lineType to fontAsset, every setting except restoreOriginalTextOnEscape is only
        /// stored and never read in this stub, while TextMesh Pro's input field acts on them.
        /// </summary>
        public LineType lineType { get; set; }
        public bool shouldHideMobileInput { get; set; }
        public bool shouldHideSoftKeyboard { get; set; }
        public bool onFocusSelectAll { get; set; }
        public bool resetOnDeActivation { get; set; }
        public bool restoreOriginalTextOnEscape { get; set; }
        public bool customCaretColor { get; set; }
        public Color caretColor { get; set; }
        public int caretWidth { get; set; }
        public Color selectionColor { get; set; }
        public RectTransform textViewport { get; set; }
        public float pointSize { get; set; }
        public TMP_FontAsset fontAsset { get; set; }

        public TMP_Text textComponent
        {
            get => shownText;
            set
            {
                shownText = value;
                Show();
            }
        }

        public Graphic placeholder
        {
            get => placeholderGraphic;
            set
            {
                placeholderGraphic = value;
                Show();
            }
        }

        public string text
        {
            get => value;
            set
            {
                string limited = value ?? string.Empty;
                if (limited != this.value)
                {
                    SetTextWithoutNotify(limited);
                    onValueChanged.Invoke(this.value);
                }
            }
        }

        public void SetTextWithoutNotify(string input)
        {
            value = input ?? string.Empty;
            Show();
        }

        public void ActivateInputField()
        {
            if (!isFocused)
            {
                isFocused = true;
                originalText = value;
                Keyboard.current.onTextInput += OnTextInput;
            }
        }

        public void DeactivateInputField(bool clearSelection = false)
        {
            if (isFocused)
            {
                isFocused = false;
                Keyboard.current.onTextInput -= OnTextInput;
            }
        }

        public virtual void OnCancel(BaseEventData eventData)
        {
            if (!isFocused)
            {
                return;
            }
            if (restoreOriginalTextOnEscape)
            {
                text = originalText;
            }
            DeactivateInputField();
        }

        public void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(gameObject);
            }
            ActivateInputField();
        }

        private void OnTextInput(char character)
        {
            // A typed character is always appended at the end here, while TextMesh Pro inserts it
            // at the caret and replaces any selection.
            if (!char.IsControl(character) && (characterLimit <= 0 || value.Length < characterLimit))
            {
                text = value + character;
            }
        }

        private void Update()
        {
            // Backspace always removes the last character here, not the one before the caret as in
            // TextMesh Pro.
            if (isFocused && Keyboard.current.backspaceKey.wasPressedThisFrame && value.Length > 0)
            {
                text = value.Substring(0, value.Length - 1);
            }
        }

        private void OnDisable()
        {
            DeactivateInputField();
        }

        private void Show()
        {
            if (shownText != null)
            {
                shownText.text = value;
            }
            if (placeholderGraphic != null)
            {
                placeholderGraphic.enabled = value.Length == 0;
            }
        }
    }
}
