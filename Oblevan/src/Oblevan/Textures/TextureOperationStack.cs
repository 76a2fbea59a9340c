/*
 * Collects pixel operations for one Texture2D, runs them in the order they were added on a single
 * pixel array, and then writes the array back. Create is the only way to build a stack. The
 * extension methods call Add and return the stack so that calls can be chained.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Oblevan.Textures
{
	public class TextureOperationStack
	{
		public Texture2D texture { get; private set; }

		private List<ITextureOperation> operations;

		private TextureOperationStack()
		{
		}

		public static TextureOperationStack Create(Texture2D texture)
		{
			return new TextureOperationStack
			{
				texture = texture,
				operations = new List<ITextureOperation>()
			};
		}

		public Texture2D Execute()
		{
			var pixels = texture.GetPixels();
			// loop through the operations that need to apply to the texture,
			// one after another
			foreach (var operation in operations)
			{
				operation.Execute(pixels);
			}

			texture.SetPixels(pixels);
			// Apply uploads the changed pixels; until it runs, the GPU copy does not reflect them.
			texture.Apply();
			return texture;
		}

		public void Add(ITextureOperation operation)
		{
			operations.Add(operation);
		}
	}
}
