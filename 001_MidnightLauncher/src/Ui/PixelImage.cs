/*
 * Holds a decoded picture as packed pixels and builds half-size copies on demand for the
 * rasterizer's texture levels. Decode fills the pixel array through SkiaSharp. MaxLevel says how
 * many halvings the size allows. Level builds each halving from the one above it with a 2 × 2
 * average and caches it in a five-slot array, so each level is computed once per image.
 */
using System.Runtime.InteropServices;
using SkiaSharp;

namespace MidnightLauncher.Ui;

public sealed class PixelImage
{
	public readonly uint[] Px;
	public readonly int W;
	public readonly int H;
	/// <summary>
	/// The cache is indexed by level; slot 0 stays empty because level 0 is the image itself.
	/// </summary>
	private PixelImage[]? levels;

	public PixelImage(uint[] px, int w, int h)
	{
		this.Px = px;
		this.W = w;
		this.H = h;
	}

	/// <summary>The picture's pixels as 0xAARRGGBB with straight alpha; null when there is none or it doesn't decode.</summary>
	public static unsafe PixelImage? Decode(byte[]? picture)
	{
		if (picture is null) return null;
		using var codec = SKCodec.Create(new SKMemoryStream(picture));
		if (codec is null) return null;
		var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
		var px = new uint[info.Width * info.Height];
		// Bgra8888 bytes read as a little-endian uint are 0xAARRGGBB.
		fixed (uint* p = px)
			return codec.GetPixels(info, (IntPtr)p) is SKCodecResult.Success or SKCodecResult.IncompleteInput ? new PixelImage(px, info.Width, info.Height) : null;
	}

	/// <summary>
	/// Counts halvings, up to four, while the next size is at least 64 wide and 32 high and both
	/// sizes divide evenly. Worked: 256 × 128 allows levels 1 and 2, then a width of 32 fails, so
	/// MaxLevel is 2.
	/// </summary>
	public int MaxLevel
	{
		get
		{
			int f = 0;
			for (; f < 4; f++)
			{
				if (W >> f + 1 < 64 || H >> f + 1 < 32 || W % (2 << f) != 0 || H % (2 << f) != 0)
				{
					break;
				}
			}
			return f;
		}
	}

	public PixelImage Level(int level)
	{
		if (level <= 0)
		{
			return this;
		}
		if (levels == null)
		{
			levels = new PixelImage[5];
		}
		PixelImage? result;
		if ((result = levels[level]) != null)
		{
			return result;
		}
		// The recursion builds and caches every lower level first.
		PixelImage source = Level(level - 1);
		int width = source.W / 2;
		int height = source.H / 2;
		uint[] pixels = new uint[width * height];
		for (int i = 0; i < height; i++)
		{
			for (int j = 0; j < width; j++)
			{
				Quad quad;
				quad.TopLeft = source.Px[2 * i * source.W + 2 * j];
				quad.TopRight = source.Px[2 * i * source.W + 2 * j + 1];
				quad.BottomLeft = source.Px[(2 * i + 1) * source.W + 2 * j];
				quad.BottomRight = source.Px[(2 * i + 1) * source.W + 2 * j + 1];
				pixels[i * width + j] = (AverageChannel(24, ref quad) | AverageChannel(16, ref quad) | AverageChannel(8, ref quad) | AverageChannel(0, ref quad));
			}
		}
		return levels[level] = new PixelImage(pixels, width, height);
	}

	/// <summary>
	/// Averages one byte lane of the four pixels, adding 2 before dividing by 4 to round; alpha is
	/// averaged like the colors. Worked: lanes 0, 0, 0 and 255 give 257 / 4 = 64.
	/// </summary>
	private static uint AverageChannel(int shift, ref Quad quad)
	{
		return ((quad.TopLeft >> shift & 0xFFu) + (quad.TopRight >> shift & 0xFFu) + (quad.BottomLeft >> shift & 0xFFu) + (quad.BottomRight >> shift & 0xFFu) + 2) / 4 << shift;
	}

	[StructLayout(LayoutKind.Auto)]
	private struct Quad
	{
		public uint TopLeft;
		public uint TopRight;
		public uint BottomLeft;
		public uint BottomRight;
	}
}
