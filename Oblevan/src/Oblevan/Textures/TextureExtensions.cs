/*
 * Copies a RenderTexture into a new readable Texture2D and writes either texture kind to disk as
 * PNG. CopyToTexture2D returns a new texture that the caller owns and must destroy. SaveAsPng
 * makes such a copy when given a RenderTexture.
 */
using UnityEngine;
using System.IO;

namespace Oblevan.Textures
{
	public static class TextureExtensions
	{
		public static Texture2D CopyToTexture2D(this RenderTexture renderTexture, TextureFormat format, bool flipVertically = false)
		{
			// REMEMBER TO DESTROY IN YOUR CODE
			RenderTexture lastRT = RenderTexture.active;
			// ReadPixels reads from the active render texture, so this one is made active here and
			// the previous one is restored before returning.
			RenderTexture.active = renderTexture;
			int width = renderTexture.width;
			int height = renderTexture.height;
			Rect rect = new Rect(0, 0, width, height); // Use the full size of the RenderTexture
			Texture2D newTexture = new Texture2D(width, height, format, false, false);
			newTexture.ReadPixels(rect, 0, 0);

			if (flipVertically)
			{
				// The flip runs through a texture stack, whose Execute also writes the pixels back
				// and calls Apply.
				TextureOperationStack.Create(newTexture).FlipVertically().Execute();
			}

			RenderTexture.active = lastRT;
			return newTexture;
		}

		public static void SaveAsPng(this Texture texture, string filename)
		{
			Texture2D convertedTexture = null;
			if (texture is RenderTexture)
			{
				convertedTexture = (texture as RenderTexture).CopyToTexture2D(TextureFormat.RGBAFloat);
			}
			else if (texture is Texture2D)
			{
				convertedTexture = texture as Texture2D;
			}
			else
			{
				Debug.LogError("Texture type other than RenderTexture or Texture2D are not supported.");
			}
			byte[] bytes = convertedTexture.EncodeToPNG();
			File.WriteAllBytes(filename, bytes);
		}
	}
}
