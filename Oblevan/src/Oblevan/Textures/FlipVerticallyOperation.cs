/*
 * Adds a stack step that mirrors the pixel array top to bottom, using the texture's width and
 * height as they were when the step was added.
 */
using UnityEngine;

namespace Oblevan.Textures
{
	internal static class FlipVerticallyOperation
	{
		private class Token : ITextureOperation
		{
			public int width;
			public int height;

			void ITextureOperation.Execute(Color[] pixels)
			{
				// Swaps row y with row height−y−1 for the first half of the rows only. With an odd
				// height the middle row stays in place; for example, height 5 swaps rows 0↔4 and
				// 1↔3.
				int halfHeight = height / 2;

				for (int y = 0; y < halfHeight; y++)
				{
					for (int x = 0; x < width; x++)
					{
						int originalIndex = x + y * width;
						int invertedIndex = x + (height - y - 1) * width;
						Color temp = pixels[originalIndex];
						pixels[originalIndex] = pixels[invertedIndex];
						pixels[invertedIndex] = temp;
					}
				}
			}
		}

		public static TextureOperationStack FlipVertically(this TextureOperationStack stack)
		{
			stack.Add(new Token 
			{
				width = stack.texture.width,
				height = stack.texture.height
			});
			return stack;
		}
	}
}
