// Replacement for the GIF recorder's frame: one captured picture, pixels in the engine's row order.
using UnityEngine;

namespace Moments
{
	public class GifFrame
	{
		public int Width;
		public int Height;
		public Color32[] Data; // Width * Height pixels, row 0 is the bottom one.
	}
}
