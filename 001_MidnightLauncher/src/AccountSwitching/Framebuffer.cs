/*
 * Holds a Width × Height frame as row-major color and depth arrays that share the index y * Width
 * + x.
 */
namespace AccountSwitching;

internal sealed class Framebuffer
{
	public readonly int Width;

	public readonly int Height;

	public readonly uint[] colors;

	public readonly float[] depths;

	public Framebuffer(int width, int height)
	{
		Width = width;
		Height = height;
		colors = new uint[width * height];
		depths = new float[width * height];
	}
}
