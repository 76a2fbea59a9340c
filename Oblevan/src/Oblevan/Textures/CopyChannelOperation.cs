/*
 * Adds a texture-stack step that copies one colour channel into red, green and blue, giving a grey
 * image, and into alpha as well unless keepAlpha is set.
 */
using UnityEngine;

namespace Oblevan.Textures
{
	public static class CopyChannelOperation
	{
		private class Token : ITextureOperation
		{
			public ColorChannel channel;
			public bool keepAlpha;

			void ITextureOperation.Execute(Color[] pixels)
			{
				int count = pixels.Length;
				// Color's indexer takes 0 to 3 for r, g, b and a, so the channel's numeric value
				// must lie in that range.
				int channel = (int)this.channel;

				if (keepAlpha)
				{
					for (int i = 0; i < count; ++i)
					{
						float value = pixels[i][channel];
						pixels[i].r = value;
						pixels[i].g = value;
						pixels[i].b = value;
					}
				}
				else
				{
					for (int i = 0; i < count; ++i)
					{
						float value = pixels[i][channel];
						pixels[i].r = value;
						pixels[i].g = value;
						pixels[i].b = value;
						pixels[i].a = value;
					}
				}
			}
		}

		public static TextureOperationStack CopyChannel(this TextureOperationStack stack, ColorChannel channel, bool keepAlpha = true)
		{
			stack.Add(new Token { channel = channel, keepAlpha = keepAlpha });
			return stack;
		}
	}
}
