/*
 * Adds a stack step that rescales one channel so that its lowest value across the image becomes 0
 * and its highest becomes 1.
 */
using UnityEngine;

namespace Oblevan.Textures
{
	internal static class NormalizeChannelOperation
	{
		private class Token : ITextureOperation
		{
			public ColorChannel channel;

			void ITextureOperation.Execute(Color[] pixels)
			{
				int channel = (int)this.channel;
				float min = float.MaxValue;
				float max = float.MinValue;
				int count = pixels.Length;
				float range;

				for (int i = 0; i < count; i++)
				{
					float value = pixels[i][channel];

					if (value < min)
					{
						min = value;
					}

					if (value > max)
					{
						max = value;
					}
				}

				range = max - min;

				// A flat channel is left unchanged, which also avoids dividing by zero.
				if (range == 0f)
				{
					return;
				}

				for (int i = 0; i < count; i++)
				{
					// For example, values from 0.2 to 0.6 give a range of 0.4, so 0.3 becomes
					// (0.3−0.2)/0.4 = 0.25.
					float value = (pixels[i][channel] - min) / range;
					pixels[i][channel] = value;
				}
			}
		}

		public static TextureOperationStack NormalizeChannel(this TextureOperationStack stack, ColorChannel channel)
		{
			stack.Add(new Token { channel = channel });
			return stack;
		}
	}
}
