// Stand-in for the Unity engine's rendering types. Nothing is drawn: cameras, canvases,
// materials, textures and sprites only hold the state that is set on them.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, WorldSpace }

    public enum TextureFormat { RGBA32 }

    public enum TextureWrapMode { Clamp }

    public enum FilterMode { Bilinear }

    /// <summary>
    /// Camera.main here takes the first enabled camera found and ignores tags, while Unity's takes
    /// the first enabled camera tagged MainCamera.
    /// </summary>
    public sealed class Camera : Behaviour
    {
        public int cullingMask { get; set; } = -1;

        // The first live, enabled camera; the engine's main camera.
        public static Camera main => FindObjectsByType<Camera>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).FirstOrDefault(c => c.enabled);
    }

    public sealed class Canvas : Behaviour
    {
        private static readonly Material DefaultMaterial = new Material(null) { name = "Default UI Material" };

        public RenderMode renderMode { get; set; }

        public int sortingOrder { get; set; }

        // The topmost canvas above this one, itself included.
        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (Transform at = transform.parent; at != null; at = at.parent)
                {
                    top = at.GetComponent<Canvas>() ?? top;
                }
                return top;
            }
        }

        public static Material GetDefaultCanvasMaterial()
        {
            return DefaultMaterial;
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public sealed class CanvasRenderer : Component
    {
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, int> ints;

        public Material(Material source)
        {
            name = source?.name;
            ints = source == null ? new Dictionary<string, int>() : new Dictionary<string, int>(source.ints);
        }

        public void SetInt(string property, int value)
        {
            ints[property] = value;
        }
    }

    public sealed class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            Reinitialize(width, height);
        }

        public int width { get; private set; }

        public int height { get; private set; }

        public TextureWrapMode wrapMode { get; set; }

        public FilterMode filterMode { get; set; }

        public void Reinitialize(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public sealed class Sprite : Object
    {
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            // Every argument is ignored and the sprite keeps no texture or rect, unlike Unity,
            // whose Sprite.Create builds the sprite from them.
            return new Sprite();
        }
    }
}
