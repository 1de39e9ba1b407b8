/*
 * Two small UI helpers. GameFonts reads the game's body font from its asset loader's font cache.
 * HoverTip forwards pointer enter and exit on a UI element to a callback, and also reports false
 * when the element is disabled.
 */
using System;
using PerfectRandom.Sulfur.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Branedor.Sulfur.Rummage.UserInterface
{
    // The game's own body font, or null while the game has not loaded one.
    internal static class GameFonts
    {
        public static TMP_FontAsset Current()
        {
            AsyncAssetLoading assets = AsyncAssetLoading.Instance;
            TMP_FontAsset[] cache = assets != null ? assets.fontCache : null;
            // Slot 0 of the cache is the body font.
            int body = 0;
            if (cache == null || body >= cache.Length)
            {
                return null;
            }

            // An empty slot asks the game to load its font cache, then the same slot is read again
            // and returned, even if it is still null.
            if (cache[body] == null)
            {
                FontLocalizer.LoadFontCache();
            }

            return cache[body];
        }
    }

    internal sealed class HoverTip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public Action<bool> Hover;

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (Hover != null)
            {
                Hover(true);
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (Hover != null)
            {
                Hover(false);
            }
        }

        private void OnDisable()
        {
            if (Hover != null)
            {
                Hover(false);
            }
        }
    }
}
