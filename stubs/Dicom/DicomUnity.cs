// Stand-in for fo-dicom's Unity platform extension (Dicom.Imaging.UnityImageExtensions, not served by the
// package registry): a rendered image as a Unity texture. Built only into fo-dicom 4.
using UnityEngine;

namespace Dicom.Imaging
{
    public static class UnityImageExtensions
    {
        /// <summary>The ARGB pixels, top row first, as a texture (whose rows run from the bottom).</summary>
        public static Texture2D AsTexture2D(this IImage image)
        {
            var texture = new Texture2D(image.Width, image.Height, TextureFormat.ARGB32, false, false);
            var colors = new Color[image.Width * image.Height];
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    int argb = image.Pixels[y * image.Width + x];
                    colors[(image.Height - 1 - y) * image.Width + x] = new Color32((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb, (byte)(argb >> 24));
                }
            texture.SetPixels(colors);
            texture.Apply();
            return texture;
        }
    }
}
