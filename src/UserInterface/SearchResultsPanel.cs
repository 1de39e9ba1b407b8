/*
 * Shows a summary line of per-location match counts and, when toggled open, a scrollable per-item
 * breakdown, positioned against a search bar's edges. Build creates the object tree. Place
 * supplies the bar's left edge, bottom, top, width and above/below choice. SetCounts, SetShown,
 * RefreshTexts and the toggle button feed state into Render, which writes the strings and then
 * calls Layout to size and position every part. Layout does nothing until Place has run, the root
 * exists and any font marked stale by SetFontStale has been applied through ApplyFont. Visibility
 * is decided separately by UpdateVisibility.
 */
using System.Collections.Generic;
using Branedor.Sulfur.Rummage.Config;
using Branedor.Sulfur.Rummage.Game;
using Branedor.Sulfur.Rummage.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Branedor.Sulfur.Rummage.UserInterface
{
    /// <summary>
    /// The per-location summary strip and its expandable per-item breakdown:
    ///
    ///   Rummage_SearchResults      (root; size = summary + gap + breakdown when expanded)
    ///     ├─ Summary
    ///     │    ├─ Text             summary of per-location counts
    ///     │    └─ Expand            expand/collapse the breakdown
    ///     └─ Details               scrollable, shown only when expanded
    ///          └─ Viewport
    ///               └─ Content
    ///                    └─ Text   breakdown of items per location
    /// </summary>
    internal sealed class SearchResultsPanel
    {
        /// <summary>
        /// Vertical space between the bar and the summary, and between the summary and the detail
        /// panel.
        /// </summary>
        private const float Gap = 4f;
        private const float ToggleSize = 24f;
        private const float SummaryMinimumHeight = 30f;
        private const float SummaryMaximumHeight = 64f;
        private const float SummaryFontSize = 14f;
        private const float DetailFontSize = 14f;
        private const float DetailPadding = 6f;
        private const float DetailMinimumHeight = 40f;
        /// <summary>
        /// Caps the detail panel's height when it opens above the bar; it is also the fallback room
        /// when no screen edge can be found.
        /// </summary>
        private const float AboveDetailMaximumHeight = 320f;
        private const float ScreenMargin = 8f;
        private const string Separator = "  ·  ";

        /// <summary>
        /// Shared buffer that GetWorldCorners fills in TryScreenEdge, reused on every call.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];

        /// <summary>
        /// Every label built by this panel, so ApplyFont can swap all their fonts in one pass.
        /// </summary>
        private readonly List<TextMeshProUGUI> texts = new List<TextMeshProUGUI>();
        private bool fontReady = true;

        private GameObject root;
        private RectTransform rootRect;
        private RectTransform summaryRow;
        private TextMeshProUGUI summaryText;
        private RectTransform toggleRect;
        private TextMeshProUGUI toggleLabel;
        private RectTransform detailPanel;
        private RectTransform detailContent;
        private TextMeshProUGUI detailText;
        private ScrollRect detailScroll;

        /// <summary>
        /// Null means no result yet, which keeps the panel hidden; an empty list means a search
        /// with no matches, shown as the "none" line.
        /// </summary>
        private List<LocationCount> counts;
        private bool expanded;
        private bool shown;

        private bool placed;
        /// <summary>
        /// Bar geometry in the parent's local space, as passed to Place; Layout positions the root
        /// from these values.
        /// </summary>
        private float left, barBottom, barTop, width;
        private ResultsPosition position = ResultsPosition.AboveSearchBar;

        public bool IsBuilt => root != null;

        // -- Construction -----------------------------------------------------

        public void Build(RectTransform parent, TMP_FontAsset font)
        {
            // A rebuild starts a new label list and waits for a new Place call; counts and the
            // expanded state carry over from before.
            texts.Clear();
            placed = false;
            fontReady = true;

            root = new GameObject("Rummage_SearchResults",
                typeof(RectTransform), typeof(LayoutElement));
            root.GetComponent<LayoutElement>().ignoreLayout = true;
            rootRect = root.GetComponent<RectTransform>();
            rootRect.SetParent(parent, false);
            // Bottom-left pivot so we position it by its bottom edge; the panel grows upward as it
            // expands (or downward when the placement is configured below the search bar).
            rootRect.anchorMin = new Vector2(0.5f, 0.5f);
            rootRect.anchorMax = new Vector2(0.5f, 0.5f);
            rootRect.pivot = Vector2.zero;

            // Render runs before Place here, so its Layout call returns early and only the strings
            // are set.
            BuildSummaryRow(font);
            BuildDetailPanel(font);
            Render();
            UpdateVisibility();
        }

        private void BuildSummaryRow(TMP_FontAsset font)
        {
            var summaryObject = new GameObject("Summary",
                typeof(RectTransform), typeof(CanvasRenderer),typeof(Image));
            summaryRow = summaryObject.GetComponent<RectTransform>();
            summaryRow.SetParent(rootRect, false);
            var image = summaryObject.GetComponent<Image>();
            image.color = UiTheme.Field;
            image.raycastTarget = false;
            summaryText = UiParts.CreateText(summaryRow, "Text", font, SummaryFontSize,
                UiTheme.Text, TextAlignmentOptions.MidlineLeft, texts, TextOverflowModes.Overflow);
            summaryText.textWrappingMode = TextWrappingModes.Normal;
            summaryText.rectTransform.offsetMin = new Vector2(8f, 2f);
            summaryText.rectTransform.offsetMax = new Vector2(-36f, -2f);

            var toggle = UiParts.CreateButton(summaryRow, "Expand", font, texts,
                out toggleLabel);
            toggleRect = toggle.GetComponent<RectTransform>();
            toggleLabel.enableAutoSizing = false;
            toggleLabel.fontSize = 18f;
            toggleLabel.overflowMode = TextOverflowModes.Overflow;
            toggleLabel.color = UiTheme.Text;
            toggle.onClick.AddListener(OnToggleClicked);
        }

        private void BuildDetailPanel(TMP_FontAsset font)
        {
            var panelObject = new GameObject("Details",
                typeof(RectTransform), typeof(CanvasRenderer),typeof(Image));
            detailPanel = panelObject.GetComponent<RectTransform>();
            detailPanel.SetParent(rootRect, false);
            panelObject.GetComponent<Image>().color = UiTheme.Panel;

            // Clipping viewport inside the panel's four-sided padding.
            var viewport = new GameObject("Viewport",
                typeof(RectTransform), typeof(RectMask2D)).GetComponent<RectTransform>();
            viewport.SetParent(detailPanel, false);
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            viewport.offsetMin = new Vector2(DetailPadding, DetailPadding);
            viewport.offsetMax = new Vector2(-DetailPadding, -DetailPadding);

            var contentObject = new GameObject("Content", typeof(RectTransform));
            detailContent = contentObject.GetComponent<RectTransform>();
            detailContent.SetParent(viewport, false);
            detailContent.anchorMin = new Vector2(0f, 1f);
            detailContent.anchorMax = new Vector2(1f, 1f);
            detailContent.pivot = new Vector2(0.5f, 1f);
            detailContent.sizeDelta = Vector2.zero;
            detailContent.anchoredPosition = Vector2.zero;

            detailText = UiParts.CreateText(detailContent, "Text", font, DetailFontSize,
                UiTheme.TextMuted, TextAlignmentOptions.TopLeft, texts, TextOverflowModes.Overflow);
            detailText.textWrappingMode = TextWrappingModes.Normal;
            detailText.richText = true;

            detailScroll = panelObject.AddComponent<ScrollRect>();
            detailScroll.viewport = viewport;
            detailScroll.content = detailContent;
            detailScroll.horizontal = false;
            detailScroll.vertical = true;
            detailScroll.movementType = ScrollRect.MovementType.Clamped;
            detailScroll.inertia = false;
            detailScroll.scrollSensitivity = 28f;
            panelObject.SetActive(false);
        }

        // -- Input ------------------------------------------------------------

        private void OnToggleClicked()
        {
            // Flipping the flag and re-rendering changes the label between "+" and "-", fills or
            // empties the breakdown text, and shows or hides the panel.
            expanded = !expanded;
            Render();
            // Clears the EventSystem selection so the toggle does not stay the selected object
            // after a click.
            UiParts.ClearSelection();
        }

        // -- Public API -------------------------------------------------------

        public void Place(float barLeft, float barBottomY, float barTopY, float barWidth,
            ResultsPosition resultsPosition)
        {
            left = barLeft;
            barBottom = barBottomY;
            barTop = barTopY;
            width = barWidth;
            position = resultsPosition;
            placed = true;
            // Place may come before Build; the geometry is stored and used by the next Layout.
            if (root != null)
            {
                // Keep it drawn above its siblings.
                rootRect.SetAsLastSibling();
                Layout();
            }
        }

        public void SetCounts(List<LocationCount> value)
        {
            // The list is kept by reference; later changes to it show only after another Render.
            counts = value;
            Render();
            UpdateVisibility();
        }

        public void SetShown(bool value)
        {
            shown = value;
            UpdateVisibility();
        }

        public void RefreshTexts()
        {
            Render();   // re-layouts the strip, since translated text can change its natural size
        }

        // The panel can be built before the selected language's font is ready; layout is held back
        // until ApplyFont runs.
        public void SetFontStale()
        {
            fontReady = false;
        }

        // Applies the current language's font to every label and re-measures.
        public void ApplyFont(TMP_FontAsset font)
        {
            if (font != null)
            {
                for (int i = 0; i < texts.Count; i++)
                    if (texts[i] != null) texts[i].font = font;
            }

            fontReady = true;
            // A null font leaves every label's font as it was, yet still clears the stale flag and
            // lays the panel out again.
            Layout();
        }

        public void Destroy()
        {
            // Destroying the root destroys every text object built from this panel.
            if (root != null) UnityEngine.Object.Destroy(root);
            // With root null, IsBuilt reports false and Render, Layout and UpdateVisibility all
            // return at once.
            root = null;
        }

        // -- Rendering / layout ----------------------------------------------

        private void Render()
        {
            if (root == null) return;

            // An empty list gives the localized "none" line with no toggle and no breakdown; a
            // null list gives an empty summary.
            bool any = counts != null && counts.Count > 0;
            summaryText.text = counts == null
                ? string.Empty
                : (any ? SummaryLine(counts) : RummageText.Get("summary.none", "No matches"));
            toggleRect.gameObject.SetActive(any);
            toggleLabel.text = expanded ? "-" : "+";
            // The breakdown string is built only while expanded, so a collapsed panel does no
            // per-item work.
            detailText.text = any && expanded ? DetailLines(counts) : string.Empty;
            Layout();
        }

        private void Layout()
        {
            if (root == null || !placed || !fontReady) return;
            bool below = position == ResultsPosition.BelowSearchBar;

            // The summary text spans the width less 44: 8 of left inset plus 36 of right inset,
            // which holds the 24-wide toggle. For a width of 300 this gives 256. The floor of 40
            // keeps a narrow bar from giving a zero or negative width.
            float contentWidth = Mathf.Max(DetailMinimumHeight, width - ToggleSize - 20f);
            // Adds 8 for the text's 2-unit vertical insets plus spacing, then clamps. A one-line
            // height of 18 becomes 26 and is raised to 30; long wrapped text stops at 64.
            float summaryHeight = Mathf.Clamp(PreferredHeight(summaryText, contentWidth) + 8f,
                SummaryMinimumHeight, SummaryMaximumHeight);
            // Matches the condition Render uses to fill detailText, so the panel is active exactly
            // when it has text.
            bool hasDetails = expanded && counts != null && counts.Count > 0;
            if (detailPanel.gameObject.activeSelf != hasDetails)
                detailPanel.gameObject.SetActive(hasDetails);

            float detailHeight = 0f;
            if (hasDetails)
            {
                // Matches the viewport, which is inset by 6 on each side.
                float detailTextWidth = Mathf.Max(DetailMinimumHeight, width - DetailPadding * 2f);
                float prefDetails = PreferredHeight(detailText, detailTextWidth);
                // The content gets the text's full height, so the ScrollRect can scroll once that
                // height exceeds the viewport.
                detailContent.sizeDelta = new Vector2(0f, prefDetails);
                // ScreenMargin is between the panel and the screen; Gap is between the summary and the panel.
                float room = below ? RoomBelow(barBottom - Gap - summaryHeight - Gap)
                    : Mathf.Min(AboveDetailMaximumHeight, RoomAbove(barTop + Gap + summaryHeight + Gap));
                // Flooring at 40 keeps the clamp's maximum from falling below its minimum when the
                // screen is nearly full.
                float available = Mathf.Max(DetailMinimumHeight, room);
                // Text height plus padding. A 200-high text needs 212, which fits inside 320, so
                // the panel is 212 tall and the total is 30 + 4 + 212 = 246.
                detailHeight = Mathf.Clamp(prefDetails + DetailPadding * 2f, DetailMinimumHeight,
                    available);
            }

            float totalHeight = summaryHeight + (hasDetails ? Gap + detailHeight : 0f);
            if (below)
            {
                // Below the bar, the summary sits on top of the details so that it stays next to
                // the bar.
                UiParts.SetBottomLeft(summaryRow, 0f, hasDetails ? detailHeight + Gap : 0f,
                    width, summaryHeight);
                if (hasDetails) UiParts.SetBottomLeft(detailPanel, 0f, 0f, width, detailHeight);
                // Sets the root's bottom so that its top edge lands one Gap below the bar's
                // bottom.
                rootRect.localPosition = new Vector3(left, barBottom - Gap - totalHeight, 0f);
            }
            else
            {
                UiParts.SetBottomLeft(summaryRow, 0f, 0f, width, summaryHeight);
                if (hasDetails) UiParts.SetBottomLeft(detailPanel, 0f, summaryHeight + Gap, width,
                        detailHeight);
                // Above the bar, the root's bottom sits one Gap above the bar's top, and the
                // details stack over the summary.
                rootRect.localPosition = new Vector3(left, barTop + Gap, 0f);
            }

            // Right-aligned with a 4-unit margin and centered vertically: for width 300 and a
            // summary of 30 this gives x = 272 and y = 3.
            UiParts.SetBottomLeft(toggleRect, width - ToggleSize - 4f,
                (summaryHeight - ToggleSize) * 0.5f, ToggleSize, ToggleSize);
            // The root's anchors are equal, so sizeDelta is the root's full size.
            rootRect.sizeDelta = new Vector2(width, totalHeight);
        }

        private void UpdateVisibility()
        {
            if (root == null) return;
            // Stays hidden when there is no count to show (uses still resolving, or nothing to find).
            bool visible = shown && counts != null;
            if (root.activeSelf != visible) root.SetActive(visible);
        }

        /// <summary>
        /// Joins each location as "label ×quantity", with the separator placed only between
        /// entries.
        /// </summary>
        private static string SummaryLine(List<LocationCount> locations)
        {
            var sb = new System.Text.StringBuilder();
            foreach (LocationCount location in locations)
            {
                if (sb.Length > 0) sb.Append(Separator);
                sb.Append(location.Label).Append(" ×").Append(location.Quantity);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Each location gets a highlighted header line with its total, followed by one line of its
        /// items joined by the separator. Blocks after the first are set off by an extra newline,
        /// which leaves a blank line between them.
        /// </summary>
        private static string DetailLines(List<LocationCount> locations)
        {
            var sb = new System.Text.StringBuilder();
            foreach (LocationCount location in locations)
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append("<color=").Append(UiTheme.TextHex).Append('>')
                  .Append(NoParse(location.Label)).Append(" ×").Append(location.Quantity)
                  .Append("</color>\n");
                for (int item = 0; item < location.Items.Count; item++)
                {
                    if (item > 0) sb.Append(Separator);
                    sb.Append(NoParse(location.Items[item].Name))
                      .Append(" ×").Append(location.Items[item].Quantity);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Wraps text containing '&lt;' in &lt;noparse&gt; so it is not read as a rich-text tag.
        /// </summary>
        private static string NoParse(string value)
        {
            // Null, empty and tag-free strings are returned unchanged.
            return !string.IsNullOrEmpty(value) && value.IndexOf('<') >= 0
                ? "<noparse>" + value + "</noparse>"
                : value;
        }

        private static float PreferredHeight(TextMeshProUGUI text, float width)
        {
            // Empty text measures as 0 rather than as an empty line's height. The height argument
            // of 0 leaves only the width to limit the text.
            return string.IsNullOrEmpty(text.text) ? 0f : text.GetPreferredValues(text.text, width, 0f).y;
        }

        /// <summary>
        /// Vertical room from <paramref name="localY"/> up to the screen's top edge, less the screen
        /// margin. The maximum detail height when the screen edge is unknown.
        /// </summary>
        private float RoomAbove(float localY)
        {
            // Corner 1 of GetWorldCorners is the top-left corner, so its Y is the screen's top
            // edge.
            if (!TryScreenEdge(1, out float surfaceTop)) return AboveDetailMaximumHeight;
            return surfaceTop - localY - ScreenMargin;
        }

        /// <summary>
        /// Vertical room from <paramref name="localY"/> down to the screen's bottom edge, less the
        /// screen margin. The maximum detail height when the screen edge is unknown.
        /// </summary>
        private float RoomBelow(float localY)
        {
            // Corner 0 is the bottom-left corner. When no screen edge is found, the below-bar room
            // also falls back to 320.
            if (!TryScreenEdge(0, out float surfaceBottom)) return AboveDetailMaximumHeight;
            return localY - surfaceBottom - ScreenMargin;
        }

        /// <summary>
        /// Y, in the panel's parent's local space, of one corner of the root canvas. False when no
        /// canvas or parent is found.
        /// </summary>
        private bool TryScreenEdge(int corner, out float y)
        {
            y = 0f;
            Canvas canvas = rootRect.GetComponentInParent<Canvas>();
            var parent = rootRect.parent as RectTransform;
            // Measures against the root canvas, which is the visible surface even when the panel
            // sits inside a nested canvas.
            var surface = canvas != null ? canvas.rootCanvas.transform as RectTransform : null;
            if (surface == null || parent == null) return false;
            surface.GetWorldCorners(Corners);
            // Converts into the parent's space, the same space as the bar coordinates and
            // rootRect.localPosition, so the two can be subtracted directly.
            y = parent.InverseTransformPoint(Corners[corner]).y;
            return true;
        }
    }
}
