using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Branedor.Sulfur.Rummage.UserInterface
{
    /// <summary>
    /// Icons carried inside the mod assembly and decoded at runtime. Runtime decoding
    /// needs no dependency on TMP Sprite Assets and no file shipped alongside the plugin.
    /// </summary>
    internal static class UiIcons
    {
        private const string AppliedOilsGunResource =
            "Branedor.Sulfur.Rummage.UserInterface.Icons.AppliedOilsGun.png";

        /// <summary>
        /// The sprite stays null after a failed load, and the loaded flag keeps the decode from
        /// being retried.
        /// </summary>
        private static Sprite appliedOilsGun;
        private static bool appliedOilsGunLoaded;

        /// <summary>
        /// The game's applied-oils gun mark, decoded once. A consumer that finds nothing
        /// (decoding failed, the resource is missing) shows its fallback behavior.
        /// </summary>
        public static Sprite AppliedOilsGun
        {
            get
            {
                if (!appliedOilsGunLoaded)
                {
                    // The flag is set before loading, so a failure is logged once and never
                    // retried.
                    appliedOilsGunLoaded = true;
                    appliedOilsGun = Load(AppliedOilsGunResource,
                        "the applied-oils checkbox shows without its gun icon");
                }
                return appliedOilsGun;
            }
        }

        // Resolved by reflection, so this assembly needs no reference to the
        // ImageConversion module.
        private static bool LoadImage(Texture2D texture, byte[] bytes)
        {
            Type type = Type.GetType(
                "UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
            // The exact parameter types select the two-argument overload.
            MethodInfo method = type != null
                ? type.GetMethod("LoadImage", BindingFlags.Public | BindingFlags.Static,
                    null, new[] { typeof(Texture2D), typeof(byte[]) }, null)
                : null;
            if (method == null)
            {
                RummagePlugin.Log.LogWarning("UnityEngine.ImageConversion.LoadImage(Texture2D, byte[]) " +
                    "was not found; embedded icons cannot be decoded.");
                return false;
            }

            object result = method.Invoke(null, new object[] { texture, bytes });
            // A non-bool or null result counts as a failure.
            return result is bool decoded && decoded;
        }

        /// <summary>
        /// Decodes an embedded 100-PPU PNG into a Sprite. null — with a warning — when the
        /// resource is missing or decoding fails.
        /// </summary>
        private static Sprite Load(string resource, string consequence)
        {
            try
            {
                byte[] bytes;
                using (Stream stream = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream(resource))
                {
                    if (stream == null)
                    {
                        RummagePlugin.Log.LogWarning("Embedded image " + resource +
                            " is missing from this build; " + consequence + ".");
                        return null;
                    }
                    using (var buffer = new MemoryStream())
                    {
                        stream.CopyTo(buffer);
                        bytes = buffer.ToArray();
                    }
                }

                // 2×2 is a placeholder size; LoadImage replaces the size and contents.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!LoadImage(texture, bytes))
                {
                    RummagePlugin.Log.LogWarning("Embedded image " + resource +
                        " could not be decoded; " + consequence + ".");
                    return null;
                }

                texture.name = resource;
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Bilinear;
                var sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f), 100f);
                sprite.name = resource;
                return sprite;
            }
            catch (Exception exception)
            {
                RummagePlugin.Log.LogWarning("Loading embedded image " + resource +
                    " failed; " + consequence + ". " + exception.Message);
                return null;
            }
        }
    }
}
