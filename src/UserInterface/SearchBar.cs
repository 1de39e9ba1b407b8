using System;
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core.UI.Inventory;
using Branedor.Sulfur.Rummage.Config;
using Branedor.Sulfur.Rummage.Diagnostics;
using Branedor.Sulfur.Rummage.Filter;
using Branedor.Sulfur.Rummage.Game;
using Branedor.Sulfur.Rummage.Localization;
using Branedor.Sulfur.Rummage.Search;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Branedor.Sulfur.Rummage.UserInterface
{
    /// The search bar, built at runtime as a sibling of the backpack grid so it sits in the
    /// same coordinate space just above the grid. One input field, an applied-oils checkbox,
    /// a clear button and a row of category buttons, built the first time Tick sees a bag open.
    internal sealed class SearchBar : IDisposable
    {
        // The input field owns a full row of its own. The text inside it is sized against the
        // game's font, see FitInputFontSize.
        private const float RowHeight = 32f;
        private const float InputAreaPadding = 1f;
        private const float InputFontSize = 18f;
        private const float MinimumInputFontSize = 12f;
        private const float ButtonRowHeight = 26f;
        private const float Gap = 4f;
        private const float MarginAboveGrid = 6f;
        private const float ClearButtonWidth = 72f;

        /// Inset of the applied-oils icon inside the checkbox.
        private const float CheckboxIconInset = 3f;

        /// Inset used when the icon fails to load.
        private const float CheckboxFallbackInset = 7f;

        /// Alpha of the applied-oils icon while its filter is off.
        private const float CheckboxIconOffAlpha = 0.45f;

        /// Font size of the hover description shown by the applied-oils checkbox.
        private const float TooltipFontSize = 14f;
        private const float MinimumWidth = 360f;

        /// Maximum length of the search query.
        private const int CharacterLimit = 64;

        private readonly InventoryFilter filter;
        private readonly DiagnosticsConfig diagnostics;
        private readonly DisplayConfig display;
        private readonly SearchResultsPanel results = new SearchResultsPanel();
        private readonly List<CategoryButton> categoryButtons = new List<CategoryButton>();
        private readonly List<TextMeshProUGUI> texts = new List<TextMeshProUGUI>();

        private GameObject root;
        private RectTransform rootRect;
        private TMP_InputField input;
        private RectTransform inputRect;
        private RectTransform clearRect;
        private TextMeshProUGUI placeholder;
        private TextMeshProUGUI clearLabel;
        private RectTransform checkboxRect;
        private Image checkboxBackground;
        private Image checkboxIcon;
        private RectTransform tooltipRect;
        private TextMeshProUGUI tooltipText;

        // Width of the whole bar, used by the tooltip to anchor it under the checkbox, which
        // sits flush against the clear button at the bar's right edge.
        private float barWidth;
        private static readonly Vector3[] Corners = new Vector3[4];
        private RectTransform placedFor;
        private Rect placedForRect;
        private Vector3 placedForPosition;
        private bool fontStale;
        private bool buildFailed;

        public SearchBar(InventoryFilter filter, DiagnosticsConfig diagnostics, DisplayConfig display)
        {
            this.filter = filter;
            this.diagnostics = diagnostics;
            this.display = display;
            filter.Changed += RefreshSelection;

            // Re-place the whole bar when the results placement setting changes at runtime.
            display.ResultsPlacement.SettingChanged += OnResultsPlacementChanged;
        }

        private void OnResultsPlacementChanged(object sender, EventArgs e)
        {
            // Forces the next Tick to re-run Place, which repositions the results panel from
            // the new setting. Place itself returns early when nothing about the grid has moved.
            placedFor = null;
        }

        public bool IsFocused => input != null && input.isFocused;

        public bool IsVisible => root != null && root.activeInHierarchy && input != null;

        /// Hands keyboard focus to the input.
        public void FocusInput()
        {
            if (!IsVisible)
            {
                return;
            }

            var eventSystem = EventSystem.current;
            if (eventSystem != null)
            {
                // Claim the EventSystem's selected slot too, not just the TMP caret, so the
                // menu's previously selected object does not keep reacting while we are typing.
                eventSystem.SetSelectedGameObject(input.gameObject);
            }
            input.ActivateInputField();
        }

        public void Tick(InventoryUI ui)
        {
            var grid = ui.PlayerBackpackGrid;
            if (grid == null)
            {
                return;
            }

            var gridRect = grid.RectTransform != null ? grid.RectTransform : grid.GetComponent<RectTransform>();
            if (gridRect == null || !(gridRect.parent is RectTransform))
            {
                return;
            }

            // A failed build sets buildFailed, so after one failure TryBuild returns false every
            // frame without retrying or logging again.
            if (root == null && !TryBuild(ui, gridRect))
            {
                return;
            }

            if (!root.activeSelf)
            {
                root.SetActive(true);
            }

            // The results panel is shown every frame the bag is open, which undoes the hide done
            // in OnInventoryHidden.
            results.SetShown(true);

            // fontStale is only cleared once a font is actually found, so a language change keeps
            // retrying each Tick until GameFonts or the feedback text supplies one.
            if (fontStale)
            {
                var font = SampleFont(ui);
                if (font != null)
                {
                    fontStale = false;
                    ApplyFont(font);
                    LogFont(font);
                }
            }

            Place(gridRect);
        }

        public void SetSummary(List<LocationCount> counts)
        {
            results.SetCounts(counts);
        }

        /// Called from the menu's close hook: releases focus and hides the bar, its results
        /// and its tooltip.
        public void OnInventoryHidden()
        {
            // The bar is unfocused before it is hidden so the EventSystem does not keep a selected
            // object that is inactive.
            Unfocus();
            if (root != null)
            {
                root.SetActive(false);
            }

            results.SetShown(false);
            ShowTooltip(false);
        }

        public void Unfocus()
        {
            if (input == null)
            {
                return;
            }

            if (input.isFocused)
            {
                input.DeactivateInputField(false);
            }

            var eventSystem = EventSystem.current;
            // The EventSystem selection is cleared only if the input still owns it, so another
            // control's selection is left as it is.
            if (eventSystem != null && eventSystem.currentSelectedGameObject == input.gameObject)
            {
                eventSystem.SetSelectedGameObject(null);
            }
        }

        public void RefreshTexts()
        {
            fontStale = true;
            results.SetFontStale();
            results.RefreshTexts();

            if (root == null)
            {
                return;
            }

            placeholder.text = RummageText.Get("search.placeholder", "Search name, oil or effect");
            clearLabel.text = RummageText.Get("search.clear", "Clear");
            tooltipText.text = RummageText.Get("search.appliedOils.tooltip", "Also find weapons by the oils applied to them");

            foreach (var entry in categoryButtons)
            {
                entry.Label.text = CategoryLabel(entry.Category);
            }
        }

        public void Dispose()
        {
            // Both subscriptions are removed so the filter and the config setting do not keep this
            // bar reachable after disposal.
            filter.Changed -= RefreshSelection;
            display.ResultsPlacement.SettingChanged -= OnResultsPlacementChanged;
            results.Destroy();

            if (root != null)
            {
                UnityEngine.Object.Destroy(root);
            }

            root = null;
        }

        // ---- construction ------------------------------------------------

        private bool TryBuild(InventoryUI ui, RectTransform gridRect)
        {
            if (buildFailed)
            {
                return false;
            }

            try
            {
                // These are cleared first so a rebuild after Dispose does not keep references to
                // destroyed buttons and texts.
                categoryButtons.Clear();
                texts.Clear();

                root = new GameObject("Rummage_SearchBar", typeof(RectTransform), typeof(LayoutElement));
                // A layout group higher up must not reserve space for this element; it is
                // positioned only from Place.
                root.GetComponent<LayoutElement>().ignoreLayout = true;
                rootRect = root.GetComponent<RectTransform>();
                rootRect.SetParent(gridRect.parent, false);
                rootRect.anchorMin = new Vector2(0.5f, 0.5f);
                rootRect.anchorMax = new Vector2(0.5f, 0.5f);
                rootRect.pivot = Vector2.zero;

                var font = SampleFont(ui);
                if (font == null)
                {
                    RummagePlugin.Log.LogWarning("No game font found to sample for the search bar; its text uses the TextMeshPro default font and may not render.");
                }

                LogFont(font);

                input = CreateInput(rootRect, font);
                inputRect = input.GetComponent<RectTransform>();

                var clearButton = UiParts.CreateButton(rootRect, "Clear", font, texts, out clearLabel);
                clearRect = clearButton.GetComponent<RectTransform>();
                clearButton.onClick.AddListener(OnClearClicked);

                BuildCheckbox(font);
                BuildTooltip(font);

                foreach (ItemCategory category in ItemCategories.Selectable)
                {
                    var button = UiParts.CreateButton(rootRect, "Category_" + category, font, texts, out var label);
                    button.onClick.AddListener(() => OnCategoryClicked(category));

                    categoryButtons.Add(new CategoryButton
                    {
                        Category = category,
                        Rect = button.GetComponent<RectTransform>(),
                        Background = button.GetComponent<Image>(),
                        Label = label,
                    });
                }

                // Any results panel left from an earlier build is destroyed before a new one is
                // made, so two panels never exist at once.
                results.Destroy();
                results.Build(gridRect.parent as RectTransform, font);

                // SetTextWithoutNotify restores an existing query without firing onValueChanged,
                // so filter.SetText is not called back with its own value.
                input.SetTextWithoutNotify(filter.Text);
                placedFor = null;
                // RefreshTexts sets fontStale, and the line after clears it, because the font
                // sampled just above is already applied at build time.
                RefreshTexts();
                fontStale = false;
                results.ApplyFont(font);
                RefreshSelection();
                return true;
            }
            catch (Exception ex)
            {
                // This flag disables the bar for the rest of the session. Partially built objects
                // are torn down so Tick's root == null check stays true.
                buildFailed = true;
                RummagePlugin.Log.LogError("Could not build the search bar; searching and category buttons are unavailable this session. " + ex);
                results.Destroy();
                if (root != null)
                {
                    UnityEngine.Object.Destroy(root);
                }

                root = null;
                return false;
            }
        }

        private void Place(RectTransform gridRect)
        {
            var canvasRect = gridRect.parent as RectTransform;

            // Keep the bar hosted in the grid's current parent, so a reparented grid is
            // followed instead of the bar staying behind.
            if (rootRect.parent != canvasRect)
            {
                // Passing false keeps local values, and the next lines recompute them against the
                // new parent anyway.
                rootRect.SetParent(canvasRect, false);
                placedFor = null;
            }

            // Position and width are recomputed only when the grid's rect or position moves.
            if (placedFor == gridRect && placedForRect == gridRect.rect && placedForPosition == gridRect.localPosition)
            {
                return;
            }

            placedFor = gridRect;
            placedForRect = gridRect.rect;
            placedForPosition = gridRect.localPosition;

            gridRect.GetWorldCorners(Corners);
            // Corners from GetWorldCorners run bottom-left, top-left, top-right, bottom-right, so
            // index 1 is the grid's top-left and index 2 its top-right, and the bar sits above the
            // grid.
            var topLeft = canvasRect.InverseTransformPoint(Corners[1]);
            var topRight = canvasRect.InverseTransformPoint(Corners[2]);
            // The bar never gets narrower than MinimumWidth. With a 300-wide grid the bar is still
            // 360 wide and runs past the grid's right edge.
            float width = Mathf.Max(MinimumWidth, topRight.x - topLeft.x);
            // With the current constants this is 32 + 4 + 26 = 62 units: the input row, a gap,
            // then the category row.
            float totalHeight = RowHeight + Gap + ButtonRowHeight;

            rootRect.sizeDelta = new Vector2(width, totalHeight);
            // Positions are converted through the parent rather than taken from an assumed
            // scale. The bar's bottom edge sits a small margin above the grid's top-left corner.
            rootRect.localPosition = new Vector3(topLeft.x, topLeft.y + MarginAboveGrid, 0f);
            // Moving the bar to the last sibling makes it draw over siblings such as the grid,
            // which it could otherwise render under after the grid is reparented or rebuilt.
            rootRect.SetAsLastSibling();

            Layout(width);
            float barBottom = topLeft.y + MarginAboveGrid;
            // The results panel is positioned between the bar's bottom and its top
            // (barBottom + totalHeight), so it can line up with the bar in either placement.
            results.Place(topLeft.x, barBottom, barBottom + totalHeight, width, display.ResultsPlacement.Value);

            if (diagnostics.LogSearchFilter.Value)
            {
                RummagePlugin.Log.LogInfo("[SearchBar] placed in '" + canvasRect.name + "' above backpack grid " + gridRect.rect.width.ToString("0") + "x" + gridRect.rect.height.ToString("0")
                    + " at (" + topLeft.x.ToString("0") + ", " + topLeft.y.ToString("0") + "), bar width " + width.ToString("0"));
            }
        }

        private void Layout(float width)
        {
            barWidth = width;

            // Clear button at the right edge, the checkbox immediately to its left.
            const float checkboxWidth = RowHeight; // Square, same height as the input field beside it.
            // Input width is what is left after the clear button, the square checkbox and two
            // gaps. At width 360 that is 360 - 72 - 4 - 32 - 4 = 248.
            UiParts.SetTopLeft(inputRect, 0f, 0f, width - ClearButtonWidth - Gap - checkboxWidth - Gap, RowHeight);
            // The checkbox starts just left of the clear button and one gap from it: 360 - 72 - 4
            // - 32 = 252 at width 360.
            UiParts.SetTopLeft(checkboxRect, width - ClearButtonWidth - Gap - checkboxWidth, 0f, checkboxWidth, RowHeight);
            UiParts.SetTopLeft(clearRect, width - ClearButtonWidth, 0f, ClearButtonWidth, RowHeight);

            int categoryCount = categoryButtons.Count;
            // The gaps are taken out first and the rest is split evenly. At width 400 with six
            // buttons, (400 - 4*5) / 6 = 63.33 each. With no category buttons this divides by
            // zero, but the loop below then runs zero times.
            float categoryButtonWidth = (width - Gap * (categoryCount - 1)) / categoryCount;

            for (int i = 0; i < categoryCount; i++)
            {
                UiParts.SetTopLeft(categoryButtons[i].Rect, i * (categoryButtonWidth + Gap), RowHeight + Gap, categoryButtonWidth, ButtonRowHeight);
            }
        }

        private void RefreshSelection()
        {
            foreach (var entry in categoryButtons)
            {
                bool selected = entry.Category == filter.Category;
                entry.Background.color = selected ? UiTheme.ButtonSelected : UiTheme.Button;
                entry.Label.color = selected ? UiTheme.Text : UiTheme.TextMuted;
            }

            // The checkbox's state is shown by its fill colour and the icon's alpha.
            if (checkboxIcon != null)
            {
                // The checkbox colours follow the filter state, whether it was toggled here or
                // changed elsewhere.
                bool enabled = filter.IncludeAppliedEnchantments;
                checkboxBackground.color = enabled ? UiTheme.CheckboxFilled : UiTheme.Button;

                // Without a sprite the plain fill stands in for the whole toggle.
                if (checkboxIcon.sprite != null)
                {
                    checkboxIcon.color = new Color(1f, 1f, 1f, enabled ? 1f : CheckboxIconOffAlpha);
                }
                else
                {
                    // Once disabled here, the icon is never re-enabled, because the sprite is
                    // assigned only once, in BuildCheckbox.
                    checkboxIcon.enabled = false;
                }
            }

            // The text is only written back when it differs, so the caret and selection are not
            // reset while the user types.
            if (input != null && input.text != filter.Text)
            {
                input.SetTextWithoutNotify(filter.Text);
            }
        }

        /// The "Also find by applied oils" checkbox, built from a flat button with an icon on
        /// top. The hover tooltip fires from anywhere on the button.
        private void BuildCheckbox(TMP_FontAsset font)
        {
            var button = UiParts.CreateButton(rootRect, "IncludeAppliedOils", font, texts, out var label);
            // The shared button factory always adds a label, and it is blanked here because the
            // icon takes its place. The label stays in texts, so it still receives font changes.
            label.text = string.Empty;
            checkboxRect = button.GetComponent<RectTransform>();
            checkboxBackground = button.GetComponent<Image>();

            var sprite = UiIcons.AppliedOilsGun;
            // The fallback inset is larger, leaving a smaller filled square when there is no icon
            // sprite.
            float inset = sprite != null ? CheckboxIconInset : CheckboxFallbackInset;

            var iconObject = new GameObject("Icon", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            var iconRect = iconObject.GetComponent<RectTransform>();
            iconRect.SetParent(checkboxRect, false);
            iconRect.anchorMin = Vector2.zero;
            iconRect.anchorMax = Vector2.one;
            iconRect.offsetMin = new Vector2(inset, inset);
            iconRect.offsetMax = new Vector2(-inset, -inset);
            checkboxIcon = iconObject.GetComponent<Image>();
            checkboxIcon.sprite = sprite;
            checkboxIcon.preserveAspect = true;
            // Turning off raycasts on the icon lets clicks and hover reach the button underneath.
            checkboxIcon.raycastTarget = false;

            button.onClick.AddListener(OnIncludeAppliedClicked);

            var hover = button.gameObject.AddComponent<HoverTip>();
            hover.Hover = ShowTooltip;
        }

        /// A plain backing panel with a masked text area, so a long query scrolls inside the
        /// field instead of escaping its border.
        private TMP_InputField CreateInput(RectTransform parent, TMP_FontAsset font)
        {
            var root = new GameObject("SearchInput", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            var rootRect = root.GetComponent<RectTransform>();
            rootRect.SetParent(parent, false);

            // Kept inactive while it is being configured; SetActive(true) at the end wakes it.
            root.SetActive(false);

            var background = root.GetComponent<Image>();
            background.color = UiTheme.Field;
            background.raycastTarget = true;

            var inputField = root.AddComponent<SearchInputField>();
            inputField.targetGraphic = background;
            inputField.lineType = TMP_InputField.LineType.SingleLine;
            inputField.characterLimit = CharacterLimit;
            // Both flags suppress the on-screen keyboard so it never opens over the inventory.
            inputField.shouldHideMobileInput = true;
            inputField.shouldHideSoftKeyboard = true;
            inputField.onFocusSelectAll = false;
            // resetOnDeActivation is off so that losing focus keeps the query, which is the
            // filter's live state.
            inputField.resetOnDeActivation = false;
            // Escape keeps the typed text instead of reverting, so the filter and the field stay
            // in step.
            inputField.restoreOriginalTextOnEscape = false;
            inputField.customCaretColor = true;
            inputField.caretColor = UiTheme.Text;
            inputField.caretWidth = 2;
            inputField.selectionColor = new Color(UiTheme.Text.r, UiTheme.Text.g, UiTheme.Text.b, 0.25f);
            // Navigation is off so arrow keys move the caret instead of moving selection to the
            // menu's other controls.
            inputField.navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.None };

            var textArea = new GameObject("TextArea", typeof(RectTransform), typeof(RectMask2D));
            var textAreaRect = textArea.GetComponent<RectTransform>();
            textAreaRect.SetParent(rootRect, false);
            textAreaRect.anchorMin = Vector2.zero;
            textAreaRect.anchorMax = Vector2.one;
            textAreaRect.offsetMin = new Vector2(8f, InputAreaPadding);
            textAreaRect.offsetMax = new Vector2(-8f, -InputAreaPadding);

            // The text size is measured off the font so it fits inside the field.
            float inputFontSize = FitInputFontSize(font);
            // Overflow is used together with the RectMask2D on the text area, so overflow is
            // clipped by the mask rather than by TMP.
            var text = UiParts.CreateText(textAreaRect, "Text", font, inputFontSize, UiTheme.Text, TextAlignmentOptions.MidlineLeft, texts, TextOverflowModes.Overflow);
            placeholder = UiParts.CreateText(textAreaRect, "Placeholder", font, inputFontSize, UiTheme.TextMuted, TextAlignmentOptions.MidlineLeft, texts, TextOverflowModes.Overflow);

            inputField.textViewport = textAreaRect;
            inputField.textComponent = text;
            inputField.placeholder = placeholder;
            inputField.pointSize = inputFontSize;
            // Each keystroke goes straight to the filter, and the filter's Changed event calls
            // RefreshSelection back.
            inputField.onValueChanged.AddListener(filter.SetText);

            root.SetActive(true);
            return inputField;
        }

        /// Picks the largest point size for the input's text that still fits in the field's
        /// inner viewport, measured against the font asset's own line height. Capped at
        /// InputFontSize and floored at MinimumInputFontSize.
        private static float FitInputFontSize(TMP_FontAsset font)
        {
            // This is the viewport height after the padding above and below: 32 - 2 = 30.
            const float innerHeight = RowHeight - 2f * InputAreaPadding;

            // Without usable face metrics the ratio cannot be computed, and a zero point size
            // would divide by zero, so the default size is used.
            if (font == null || font.faceInfo.pointSize <= 0f || font.faceInfo.lineHeight <= 0f)
            {
                return InputFontSize;
            }

            float lineHeightRatio = font.faceInfo.lineHeight / font.faceInfo.pointSize;
            // The height is divided by the font's line height per point. For example, a line
            // height ratio of 1.2 gives floor(30 / 1.2) = 25, which the clamp then caps at 18. A
            // ratio of 3 gives 10, which is raised to 12.
            float fitted = Mathf.Floor(innerHeight / lineHeightRatio);
            return Mathf.Clamp(fitted, MinimumInputFontSize, InputFontSize);
        }

        /// The applied-oils toggle's hover description, a single line laid out manually.
        private void BuildTooltip(TMP_FontAsset font)
        {
            var root = new GameObject("Tooltip", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            tooltipRect = root.GetComponent<RectTransform>();
            tooltipRect.SetParent(rootRect, false);
            var background = root.GetComponent<Image>();
            background.color = UiTheme.Panel;
            background.raycastTarget = false;

            tooltipText = UiParts.CreateText(tooltipRect, "Text", font, TooltipFontSize, UiTheme.Text, TextAlignmentOptions.MidlineLeft, texts, TextOverflowModes.Overflow);
            tooltipText.textWrappingMode = TextWrappingModes.NoWrap;
            tooltipText.rectTransform.offsetMin = new Vector2(8f, 4f);
            tooltipText.rectTransform.offsetMax = new Vector2(-8f, -4f);
            // The tooltip starts hidden and is only shown through ShowTooltip while the checkbox
            // is hovered.
            root.SetActive(false);
        }

        /// Sizes and shows the tooltip only while hovering (HoverTip) and only once the font has
        /// settled (fontStale).
        private void ShowTooltip(bool show)
        {
            if (tooltipRect == null)
            {
                return;
            }

            // While the font is stale, the preferred size would be measured with the old font, so
            // the tooltip stays hidden until Tick applies the new one.
            if (!show || fontStale || string.IsNullOrEmpty(tooltipText.text))
            {
                tooltipRect.gameObject.SetActive(false);
                return;
            }

            // Unbounded width measures the text as one line, which matches NoWrap. The 16 and 8
            // added below equal the text's 8 + 8 and 4 + 4 insets.
            var preferred = tooltipText.GetPreferredValues(tooltipText.text, float.PositiveInfinity, 0f);
            float tooltipWidth = preferred.x + 16f;
            float tooltipHeight = preferred.y + 8f;

            // The tooltip's right edge lines up with the checkbox's right edge (see Layout),
            // so it does not overlap the clear button.
            float checkboxLeft = barWidth - ClearButtonWidth - Gap - RowHeight;
            // The tooltip is right-aligned to the checkbox and clamped at 0 so a long translation
            // cannot push it past the bar's left edge. It is placed 2 units below the input row.
            UiParts.SetTopLeft(tooltipRect, Mathf.Max(0f, checkboxLeft + RowHeight - tooltipWidth), RowHeight + 2f, tooltipWidth, tooltipHeight);
            tooltipRect.SetAsLastSibling();
            tooltipRect.gameObject.SetActive(true);
        }

        // ---- interaction ---------------------------------------------------

        private void OnIncludeAppliedClicked()
        {
            filter.SetIncludeAppliedEnchantments(!filter.IncludeAppliedEnchantments);
            // Clearing the selection afterwards stops the clicked button from staying selected and
            // answering later submit input.
            UiParts.ClearSelection();
        }

        private void OnClearClicked()
        {
            filter.Clear();
            // Clearing also drops focus so that keys pressed afterwards go back to the game's
            // menu.
            Unfocus();
            UiParts.ClearSelection();
        }

        private void OnCategoryClicked(ItemCategory category)
        {
            // Clicking the already-selected category toggles back to All.
            filter.SetCategory(category == filter.Category ? ItemCategory.All : category);
            UiParts.ClearSelection();
        }

        private static string CategoryLabel(ItemCategory category)
        {
            switch (category)
            {
                case ItemCategory.Oils: return RummageText.Get("category.oils", "Oils");
                case ItemCategory.Scrolls: return RummageText.Get("category.scrolls", "Scrolls");
                case ItemCategory.Weapons: return RummageText.Get("category.weapons", "Weapons");

                // These prefer the game's own localised terms and fall back to this mod's text.
                case ItemCategory.Attachments: return GameTerms.Get(GameTerms.Attachments) ?? RummageText.Get("category.attachments", "Attachments");
                case ItemCategory.Consumables: return GameTerms.Get(GameTerms.Consumable) ?? RummageText.Get("category.consumables", "Consumables");
                default: return RummageText.Get("category.all", "All");
            }
        }

        // ---- fonts ---------------------------------------------------------

        // Prefers the font GameFonts reports; the inventory's sacrificeFeedbackText font is
        // only used as a fallback.
        private static TMP_FontAsset SampleFont(InventoryUI ui)
        {
            // This is checked first because the feedback text can still carry the font from before
            // a language change.
            var gameFont = GameFonts.Current();
            if (gameFont != null)
            {
                return gameFont;
            }

            var feedback = ui.sacrificeFeedbackText;
            return feedback != null ? feedback.font : null;
        }

        private void LogFont(TMP_FontAsset font)
        {
            if (diagnostics.LogSearchFilter.Value)
            {
                RummagePlugin.Log.LogInfo("[SearchBar] font: " + (font != null ? font.name : "<none>"));
            }
        }

        private void ApplyFont(TMP_FontAsset font)
        {
            if (font == null)
            {
                return;
            }

            foreach (var text in texts)
            {
                if (text != null)
                {
                    text.font = font;
                }
            }

            // TMP_InputField keeps its own font asset and point size for the editable text.
            if (input != null)
            {
                // fontAsset and pointSize are set on the input directly as well as on its text
                // components, so the input's own settings match.
                input.fontAsset = font;
                input.pointSize = FitInputFontSize(font);
            }

            results.ApplyFont(font);
        }

        private sealed class CategoryButton
        {
            public ItemCategory Category;
            public RectTransform Rect;
            public Image Background;
            public TextMeshProUGUI Label;
        }
    }

    /// A TMP_InputField that ignores a Cancel event while Backspace is held, so deleting
    /// characters never triggers the base cancel path.
    internal sealed class SearchInputField : TMP_InputField
    {
        public override void OnCancel(BaseEventData eventData)
        {
            // Checks the live keyboard state; guarded against a missing keyboard device.
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            // Holding Backspace can arrive as a Cancel, and this return keeps it from reaching the
            // base cancel path. If no keyboard is present, the cancel proceeds as normal.
            if (keyboard != null && keyboard.backspaceKey.isPressed)
            {
                return;
            }

            base.OnCancel(eventData);
        }
    }
}
