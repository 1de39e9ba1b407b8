/*
 * A component that shows one of three marks on an inventory item. Dimmed lowers the item's opacity
 * through a CanvasGroup, Match turns on a thin four-edge frame drawn over the item, and Neutral
 * restores full opacity and hides the frame. Attach returns the existing component or adds one.
 * Show can be called any number of times: it creates the CanvasGroup and the frame the first time
 * each is needed and afterwards only toggles them.
 */
using PerfectRandom.Sulfur.Core.Items;
using UnityEngine;
using UnityEngine.UI;

namespace Branedor.Sulfur.Rummage.Filter
{
    /// <summary>
    /// Reversible per-item mark attached to inventory item instances only: it dims
    /// non-matches and shows an edge frame around matches.
    /// </summary>
    internal sealed class ItemFilterVisual : MonoBehaviour
    {
        const float DimmedAlpha = 0.22f;
        const float FrameThickness = 2f;
        static readonly Color FrameColor = new Color(0.90f, 0.63f, 0.18f);

        private CanvasGroup group;
        private RectTransform frame;
        public InventoryItem Item { get; private set; }
        public FilterMark Mark { get; private set; }

        public static ItemFilterVisual Attach(InventoryItem item)
        {
            var visual = item.GetComponent<ItemFilterVisual>();
            if (visual == null)
            {
                visual = item.gameObject.AddComponent<ItemFilterVisual>();
            }
            visual.Item = item;
            return visual;
        }

        public void Show(FilterMark mark)
        {
            Mark = mark;
            // The CanvasGroup is fetched or added only when dimming is first asked for, so items
            // that never dim get no extra component.
            if (mark == FilterMark.Dimmed && group == null)
            {
                group = GetComponent<CanvasGroup>();
                if (group == null)
                {
                    group = gameObject.AddComponent<CanvasGroup>();
                }
            }
            if (group != null)
            {
                // Written for every mark once the group exists, so leaving Dimmed restores alpha
                // 1.
                group.alpha = mark == FilterMark.Dimmed ? DimmedAlpha : 1f;
            }

            if (mark == FilterMark.Match)
            {
                EnsureFrame();
                frame.gameObject.SetActive(true);
                // Moved to the last sibling so the frame draws over the item's other children,
                // including any added after it.
                frame.SetAsLastSibling();
            }
            else if (frame != null)
            {
                frame.gameObject.SetActive(false);
            }
        }

        private void EnsureFrame()
        {
            if (frame != null)
            {
                return;
            }
            var rootObject = new GameObject("RummageMatchFrame", typeof(RectTransform));
            frame = rootObject.GetComponent<RectTransform>();
            // Stretched over the item's rect with zero offsets, so the frame follows the item's
            // size.
            frame.SetParent(transform, false);
            frame.anchorMin = Vector2.zero;
            frame.anchorMax = Vector2.one;
            frame.offsetMin = Vector2.zero;
            frame.offsetMax = Vector2.zero;

            Edge("Top", new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, FrameThickness));
            Edge("Bottom", new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, FrameThickness));
            Edge("Left", new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(0f, 0.5f), new Vector2(FrameThickness, 0f));
            Edge("Right", new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(1f, 0.5f), new Vector2(FrameThickness, 0f));
        }

        /// <summary>
        /// Each edge spans its whole side through its anchors, and size sets only the thickness
        /// across it. E.g. Top has anchors (0,1)-(1,1), pivot (0.5,1) and size (0,2), which gives a
        /// 2-unit strip hanging down inside the top edge.
        /// </summary>
        private void Edge(string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 size)
        {
            var edgeObject = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            var rect = edgeObject.GetComponent<RectTransform>();
            rect.SetParent(frame, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.pivot = pivot;
            rect.sizeDelta = size;
            rect.anchoredPosition = Vector2.zero;
            var image = edgeObject.GetComponent<Image>();
            image.color = FrameColor;
            // Not a raycast target, so clicks and drags still reach the item underneath.
            image.raycastTarget = false;
        }
    }
}
