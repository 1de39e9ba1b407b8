using PerfectRandom.Sulfur.Core;
using Branedor.Sulfur.Rummage.Diagnostics;
using Branedor.Sulfur.Rummage.Game;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Branedor.Sulfur.Rummage.UserInterface
{
    // World-space labels over the containers that hold the searched item.
    internal sealed class WorldMarkers : IDisposable
    {
        /// <summary>
        /// Raised by this much above the storage anchor, in world units, so the label sits over the
        /// container rather than inside it.
        /// </summary>
        private const float HeightAboveAnchor = 0.9f;
        /// <summary>
        /// Canvas pixels become world units at this rate before distance scaling: a 200-pixel-wide
        /// label is 0.8 units across at the reference distance.
        /// </summary>
        private const float WorldUnitsPerPixel = 0.004f;
        /// <summary>
        /// Up to this distance the label keeps its base size; beyond it the scale grows linearly,
        /// so at 10 units it is doubled.
        /// </summary>
        private const float ReferenceDistance = 5.0f;
        /// <summary>
        /// Caps the distance growth: from 15 units on, the label stays at three times its base
        /// size.
        /// </summary>
        private const float MaximumDistanceScale = 3.0f;
        private const float FontSize = 36.0f;
        private const float PaddingX = 18.0f;
        private const float PaddingY = 8.0f;

        /// <summary>
        /// A high sorting order keeps these canvases drawn after most other world-space canvases.
        /// </summary>
        private const int SortingOrder = 500;
        private const int DefaultLayer = 0;

        private readonly StorageIndex index;

        private GameObject root;
        private List<LocationCount> counts;
        private TMP_FontAsset font;
        /// <summary>
        /// Set after the first failure so a fault that repeats every frame logs once instead of
        /// flooding the log.
        /// </summary>
        private bool failureReported;
        /// <summary>
        /// One marker per storage identifier, kept across frames and hidden rather than destroyed
        /// when not in use.
        /// </summary>
        private readonly Dictionary<string, Marker> markers = new Dictionary<string, Marker>(StringComparer.Ordinal);

        // The identifiers drawn this frame. Cleared at the start of Update rather than allocated
        // each frame.
        private readonly HashSet<string> shownThisFrame = new HashSet<string>(StringComparer.Ordinal);

        // True until the game's font is known, and again after a language change, so it is
        // re-checked every tick until a font arrives.
        private bool fontStale = true;

        public WorldMarkers(DiagnosticsConfig diagnostics)
        {
            index = new StorageIndex(diagnostics);
        }

        public void SetCounts(List<LocationCount> value)
        {
            counts = value;
        }

        /// <summary>
        /// A new spawn can mean a different scene, so the cached storage positions are dropped and
        /// rebuilt.
        /// </summary>
        public void OnPlayerSpawned()
        {
            index.Invalidate();
        }

        // The game has switched language: the next tick builds labels in the new one.
        public void OnLanguageChanged()
        {
            fontStale = true;
        }

        /// <summary>
        /// Meant to run after the frame's movement, so labels follow the final camera and container
        /// positions. Any exception hides every label, so stale labels never stay on screen.
        /// </summary>
        public void LateTick()
        {
            try
            {
                Update();
            }
            catch (Exception exception)
            {
                if (!failureReported)
                {
                    failureReported = true;
                    RummagePlugin.Log.LogError(
                        "Updating world markers failed; further failures are not logged. " + exception);
                }

                HideAll();
            }
        }

        public void Dispose()
        {
            if (root != null)
            {
                // Destroying the shared root also destroys every marker object beneath it; only
                // their material copies are left to destroy.
                UnityEngine.Object.Destroy(root);
            }

            foreach (Marker marker in markers.Values)
            {
                ReleaseMaterials(marker);
            }

            root = null;
            markers.Clear();
        }

        private void Update()
        {
            // Null and empty counts are treated alike: there is nothing searched, so nothing
            // shows.
            if (counts == null || counts.Count == 0)
            {
                HideAll();
                return;
            }

            GameManager gameManager = StaticInstance<GameManager>.Instance;
            GameObject player = gameManager != null ? gameManager.PlayerObject : null;
            Camera camera = PlayerCamera(gameManager);
            if (player == null || camera == null)
            {
                HideAll();
                return;
            }

            if (fontStale)
            {
                TMP_FontAsset resolved = GameFonts.Current();
                if (resolved == null)
                {
                    // No game font this frame - hide the markers and try again next frame.
                    HideAll();
                    return;
                }

                font = resolved;
                fontStale = false;
                // Existing markers take the new font too, and ApplyFont clears their cached text
                // so they resize next placement; one destroyed with its scene takes it when rebuilt.
                foreach (Marker marker in markers.Values)
                {
                    if (marker.Root != null)
                    {
                        ApplyFont(marker);
                    }
                }
            }

            Vector3 origin = player.transform.position;
            shownThisFrame.Clear();
            // Each count already carries the container's own quantity of the item.
            foreach (LocationCount count in counts)
            {
                if (count.Identifier == null)
                {
                    continue;
                }

                // Only the nearest container with this identifier to the player gets a label;
                // others with the same identifier do not.
                StorageIndex.Entry target = index.Nearest(count.Identifier, origin);
                if (target == null)
                {
                    continue;
                }

                Marker marker = GetOrCreate(count.Identifier);
                Place(marker, target, count, camera);
                shownThisFrame.Add(count.Identifier);
            }

            // Markers whose identifier dropped out of the counts, or whose container was not
            // found, are hidden but kept for reuse; one destroyed with its scene is left to be
            // rebuilt.
            foreach (KeyValuePair<string, Marker> pair in markers)
            {
                if (!shownThisFrame.Contains(pair.Key) && pair.Value.Root != null && pair.Value.Root.activeSelf)
                {
                    pair.Value.Root.SetActive(false);
                }
            }
        }

        // The player's own camera, or the main camera when the player has none.
        private static Camera PlayerCamera(GameManager gameManager)
        {
            return gameManager != null && gameManager.PlayerScript != null && gameManager.PlayerScript.playerCamera != null
                ? gameManager.PlayerScript.playerCamera
                : Camera.main;
        }

        private void Place(Marker marker, StorageIndex.Entry target, LocationCount count, Camera camera)
        {
            Vector3 cameraPosition = camera.transform.position;

            if (!marker.Root.activeSelf)
            {
                marker.Root.SetActive(true);
            }

            // Only a changed label needs new text and a new size.
            string shown = count.Label + " ×" + count.Quantity;
            if (marker.Shown != shown)
            {
                marker.Shown = shown;
                marker.Text.text = shown;
                // Measured on the text itself, then padded on both sides, so a 100-pixel-wide
                // text gives a 136-pixel box.
                Vector2 preferred = marker.Text.GetPreferredValues(shown);
                marker.Rect.sizeDelta = new Vector2(
                    preferred.x + PaddingX * 2.0f,
                    preferred.y + PaddingY * 2.0f);
            }

            Transform transform = marker.Root.transform;
            transform.position = target.Anchor.position + Vector3.up * HeightAboveAnchor;

            // Turned to face away from the camera, so the label reads the right way round.
            Vector3 direction = transform.position - cameraPosition;
            // Skipped when the camera sits almost on the label, where LookRotation has no usable
            // direction.
            if (direction.sqrMagnitude > 0.0001f)
            {
                transform.rotation = Quaternion.LookRotation(direction, Vector3.up);
            }

            // Readable at any distance, without growing close up.
            float distanceScale = Mathf.Clamp(
                direction.magnitude / ReferenceDistance,
                1.0f,
                MaximumDistanceScale);
            transform.localScale = Vector3.one * (WorldUnitsPerPixel * distanceScale);

            // On the storage's own layer when the camera renders that layer, otherwise on Default.
            int layer = MarkerLayer(target.Owner.layer, camera);
            if (marker.Root.layer != layer)
            {
                SetLayer(marker.Root, layer);
            }
        }

        private static int MarkerLayer(int storageLayer, Camera camera)
        {
            // The layer's bit in the culling mask, for example layer 8 tests 1 << 8 = 256.
            return (camera.cullingMask & (1 << storageLayer)) != 0
                ? storageLayer
                : DefaultLayer;
        }

        private Marker GetOrCreate(string identifier)
        {
            // A marker whose object was destroyed elsewhere is rebuilt and replaces its old entry.
            if (markers.TryGetValue(identifier, out Marker existing) && existing.Root != null)
            {
                return existing;
            }

            if (existing != null)
            {
                ReleaseMaterials(existing);
            }

            if (root == null)
            {
                root = new GameObject("Rummage_WorldMarkers");
            }

            GameObject rootObject = new GameObject("Marker_" + identifier, typeof(RectTransform), typeof(Canvas));
            rootObject.transform.SetParent(root.transform, false);

            Canvas canvas = rootObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.sortingOrder = SortingOrder;

            RectTransform rect = rootObject.GetComponent<RectTransform>();
            // Pivot at the bottom centre, so the label grows upwards from the point above the
            // container.
            rect.pivot = new Vector2(0.5f, 0.0f);

            GameObject background = new GameObject("Background", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            RectTransform backgroundRect = background.GetComponent<RectTransform>();
            backgroundRect.SetParent(rect, false);
            backgroundRect.anchorMin = Vector2.zero;
            backgroundRect.anchorMax = Vector2.one;
            backgroundRect.offsetMin = Vector2.zero;
            backgroundRect.offsetMax = Vector2.zero;

            Image image = background.GetComponent<Image>();
            image.color = UiTheme.Panel;
            // Labels never block clicks or aims on what lies behind them.
            image.raycastTarget = false;
            // Drawn over the world rather than depth-tested against it.
            image.material = OnTop(new Material(Canvas.GetDefaultCanvasMaterial()));

            TextMeshProUGUI text = UiParts.CreateText(
                rect,
                "Text",
                null,
                FontSize,
                UiTheme.Text,
                TextAlignmentOptions.Center,
                new List<TextMeshProUGUI>(),
                TextOverflowModes.Overflow);

            Marker created = new Marker
            {
                Root = rootObject,
                Rect = rect,
                Background = backgroundRect,
                Text = text,
                BackgroundMaterial = image.material
            };

            ApplyFont(created);

            markers[identifier] = created;
            return created;
        }

        // Applies the current game font to a marker and makes its text rebuild on the next placement.
        private void ApplyFont(Marker marker)
        {
            if (font != null)
            {
                marker.Text.font = font;
            }

            // The text's own material instance, drawn over the world like the background.
            marker.TextMaterial = OnTop(marker.Text.fontMaterial);
            // Clearing the cached text forces Place to set and measure the text again in the new
            // font.
            marker.Shown = null;
        }

        // Sets the UI shader's depth test to Always, so the label is not hidden by world geometry.
        private static Material OnTop(Material material)
        {
            if (material != null)
            {
                // 8 is the Always comparison of Unity's depth test, the value the UI shader reads
                // from this property.
                material.SetInt("unity_GUIZTestMode", 8);
            }

            return material;
        }

        // The material copies outlive the marker's destroyed objects, so they are destroyed apart.
        private static void ReleaseMaterials(Marker marker)
        {
            UnityEngine.Object.Destroy(marker.BackgroundMaterial);
            UnityEngine.Object.Destroy(marker.TextMaterial);
        }

        private void HideAll()
        {
            foreach (Marker marker in markers.Values)
            {
                if (marker.Root != null && marker.Root.activeSelf)
                {
                    marker.Root.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Applied to every child too, as each renderer is culled by its own layer.
        /// </summary>
        private static void SetLayer(GameObject go, int layer)
        {
            go.layer = layer;
            foreach (Transform child in go.transform)
            {
                SetLayer(child.gameObject, layer);
            }
        }

        private sealed class Marker
        {
            public GameObject Root;
            public RectTransform Rect;
            public RectTransform Background;
            public TextMeshProUGUI Text;
            public string Shown;
            public Material BackgroundMaterial;
            public Material TextMaterial;
        }
    }
}
