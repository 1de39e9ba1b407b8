// Stand-in for Unity's image conversion module: decodes PNG or JPEG bytes with StbImageSharp and
// gives the texture the image's size.
using System;
using StbImageSharp;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            try
            {
                ImageResult image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
                tex.Reinitialize(image.Width, image.Height);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
