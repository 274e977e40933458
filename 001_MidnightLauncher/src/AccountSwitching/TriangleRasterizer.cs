/*
 * Draws textured quads from a list of render states into a framebuffer, using perspective
 * projection, a depth buffer and alpha blending. Draw clears both buffers and projects each quad's
 * four corners through Project. It then picks a flat light level and splits the quad into two
 * triangles for DrawTriangle. DrawTriangle walks each row of the triangle's bounding box, trims
 * the row with ClipSpan, and interpolates inverse depth and perspective-divided texture
 * coordinates linearly. The depth buffer holds inverse depth, so larger means nearer. Shade,
 * BlendOver and Tint work on packed pixels with alpha in the top byte.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using MidnightLauncher.Ui;

namespace AccountSwitching;

internal static class TriangleRasterizer
{
	/// <summary>
	/// A projected corner: screen position, W as the reciprocal of view depth, and U and V already
	/// multiplied by W so they interpolate linearly across the screen.
	/// </summary>
	private struct ScreenVertex
	{
		public float X;

		public float Y;

		public float W;

		public float U;

		public float V;
	}

	public static void Draw(Framebuffer target, List<CapeRenderState> states, Camera camera)
	{
		Array.Clear(target.colors);
		Array.Clear(target.depths);
		// Four corners are reused for every quad, and ProjectQuad overwrites them before each use.
		Span<ScreenVertex> corners = stackalloc ScreenVertex[4];
		Vector3 eye = new Vector3(0f, 0f, camera.Distance);
		// Everything but the top layer first, then the top layer over it.
		for (int pass = 0; pass < 2; pass++)
		{
			foreach (CapeRenderState item in states)
			{
				// A quad is skipped when it belongs to the other pass, when any corner is less
				// than one unit in front of the eye, or when IsVisible is false and the signed
				// screen area of corners 0, 1 and 2 is not positive, which drops that winding.
				if (item.Side == ViewSide.Top != (pass == 1) || !ProjectQuad(in item, camera, corners) || (!item.IsVisible && (corners[1].X - corners[0].X) * (corners[2].Y - corners[0].Y) - (corners[1].Y - corners[0].Y) * (corners[2].X - corners[0].X) <= 0f))
				{
					continue;
				}
				float light = 1f;
				// Mirrored and Top quads keep full light; the others darken as their plane turns
				// away from the eye. Worked: facing 1 gives 0.955 and shade 244, facing 0 gives
				// 0.8213 and shade 210.
				if (!item.IsMirrored && item.Side != ViewSide.Top)
				{
					// ProjectQuad uses Origin, Offset, Normal and Tangent as corners 0 to 3, so
					// this normal comes from corners 3 and 1 relative to corner 0. toEye is
					// measured from the midpoint of the 0–2 diagonal, and a near-zero normal
					// counts as fully facing.
					Vector3 normal = Vector3.Cross(item.Tangent - item.Origin, item.Offset - item.Origin);
					float length = normal.Length();
					Vector3 toEye = eye - (item.Origin + item.Normal) * 0.5f;
					float facing = ((!(length < 1E-06f)) ? MathF.Abs(Vector3.Dot(normal / length, Vector3.Normalize(toEye))) : 1f);
					light = 0.955f * (0.86f + 0.14f * facing);
				}
				// Fixed-point light where 256 means unchanged; Shade returns the color as it is at
				// 256 or more.
				int shade = (int)(light * 256f);
				// The quad is split along its 0–2 diagonal into two triangles.
				DrawTriangle(target, in corners[0], in corners[1], in corners[2], in item, shade);
				DrawTriangle(target, in corners[0], in corners[2], in corners[3], in item, shade);
			}
		}
	}

	private static bool ProjectQuad(in CapeRenderState state, Camera camera, Span<ScreenVertex> corners)
	{
		// The checks short-circuit, so a failed corner leaves the later corners unwritten; Draw
		// skips the quad when this returns false.
		return Project(state.Origin, state.UvMin, camera, ref corners[0]) && Project(state.Offset, state.UvMax, camera, ref corners[1]) && Project(state.Normal, state.UvScale, camera, ref corners[2]) && Project(state.Tangent, state.UvShift, camera, ref corners[3]);
	}

	private static void DrawTriangle(Framebuffer target, in ScreenVertex a, in ScreenVertex b, in ScreenVertex c, in CapeRenderState state, int shade)
	{
		// This is twice the signed area. Near-zero areas cover no pixels and would make
		// inverseArea blow up, so they return early.
		float area = (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
		if (MathF.Abs(area) < 1E-06f)
		{
			return;
		}
		float inverseArea = 1f / area;
		// Barycentric weight of each corner as a plane over the screen: weight = dx * x + dy * y + offset.
		float weight0Dx = -(c.Y - b.Y) * inverseArea;
		float weight0Dy = (c.X - b.X) * inverseArea;
		float weight0Offset = ((c.Y - b.Y) * b.X - (c.X - b.X) * b.Y) * inverseArea;
		float weight1Dx = -(a.Y - c.Y) * inverseArea;
		float weight1Dy = (a.X - c.X) * inverseArea;
		float weight1Offset = ((a.Y - c.Y) * c.X - (a.X - c.X) * c.Y) * inverseArea;
		float weight2Dx = -(b.Y - a.Y) * inverseArea;
		float weight2Dy = (b.X - a.X) * inverseArea;
		float weight2Offset = ((b.Y - a.Y) * a.X - (b.X - a.X) * a.Y) * inverseArea;
		// After projection, W, U and V are linear in screen space, so each becomes a plane built
		// from the three weights; moving one pixel in x adds its Dx term.
		float depthDx = weight0Dx * a.W + weight1Dx * b.W + weight2Dx * c.W;
		float depthDy = weight0Dy * a.W + weight1Dy * b.W + weight2Dy * c.W;
		float depthOffset = weight0Offset * a.W + weight1Offset * b.W + weight2Offset * c.W;
		float uDx = weight0Dx * a.U + weight1Dx * b.U + weight2Dx * c.U;
		float uDy = weight0Dy * a.U + weight1Dy * b.U + weight2Dy * c.U;
		float uOffset = weight0Offset * a.U + weight1Offset * b.U + weight2Offset * c.U;
		float vDx = weight0Dx * a.V + weight1Dx * b.V + weight2Dx * c.V;
		float vDy = weight0Dy * a.V + weight1Dy * b.V + weight2Dy * c.V;
		float vOffset = weight0Offset * a.V + weight1Offset * b.V + weight2Offset * c.V;
		int width = target.Width;
		int height = target.Height;
		// This is the triangle's bounding box clamped to the framebuffer; a triangle that lies
		// wholly off-screen returns below.
		int minY = Math.Max(0, (int)MathF.Floor(MathF.Min(a.Y, MathF.Min(b.Y, c.Y))));
		int maxY = Math.Min(height - 1, (int)MathF.Ceiling(MathF.Max(a.Y, MathF.Max(b.Y, c.Y))));
		int minX = Math.Max(0, (int)MathF.Floor(MathF.Min(a.X, MathF.Min(b.X, c.X))));
		int maxX = Math.Min(width - 1, (int)MathF.Ceiling(MathF.Max(a.X, MathF.Max(b.X, c.X))));
		if (minX > maxX || minY > maxY)
		{
			return;
		}
		// Flipped quads store a slightly smaller inverse depth, so at equal depth they lose the
		// depth test to unflipped surfaces.
		float depthBias = (state.IsFlipped ? 0.9994f : 1f);
		uint[] colors = target.colors;
		float[] depths = target.depths;
		PixelImage? texture = state.Texture;
		// Texel coordinates are clamped between the state's Width/Height and its OffsetX/OffsetY,
		// and these bounds are shifted down by the chosen level.
		int minU = state.Width;
		int minV = state.Height;
		int maxU = state.OffsetX;
		int maxV = state.OffsetY;
		int level = 0;
		if (texture != null && texture.MaxLevel > 0)
		{
			// Dividing U and V by W recovers the texture coordinates, so footprint is the square
			// root of texture area over screen area, roughly texels per pixel along one side.
			// Worked: a footprint of 3 gives ceil(log2 3) = 2, the quarter-size level, capped at
			// MaxLevel.
			float footprint = MathF.Sqrt(MathF.Abs((b.U / b.W - a.U / a.W) * (c.V / c.W - a.V / a.W) - (b.V / b.W - a.V / a.W) * (c.U / c.W - a.U / a.W)) / MathF.Abs(area));
			if (footprint > 1.1f)
			{
				level = Math.Min(texture.MaxLevel, (int)MathF.Ceiling(MathF.Log2(footprint)));
				texture = texture.Level(level);
				minU >>= level;
				minV >>= level;
				maxU >>= level;
				maxV >>= level;
			}
		}
		// Level-0 texel coordinates times this give coordinates in the chosen level.
		float levelScale = 1f / (float)(1 << level);
		uint[]? texels = texture?.Px;
		int stride = texture?.W ?? 0;
		ViewSide side = state.Side;
		uint color = state.Color;
		for (int y = minY; y <= maxY; y++)
		{
			float centerY = (float)y + 0.5f;
			float row0 = weight0Dy * centerY + weight0Offset;
			float row1 = weight1Dy * centerY + weight1Offset;
			float row2 = weight2Dy * centerY + weight2Offset;
			float spanStart = (float)minX + 0.5f;
			float spanEnd = (float)maxX + 0.5f;
			// Each barycentric weight must be at least -1e-5 at the pixel center. ClipSpan narrows
			// the row to where all three hold, and the small tolerance keeps pixels on a shared
			// edge from falling between two triangles.
			if (!ClipSpan(weight0Dx, row0, ref spanStart, ref spanEnd) || !ClipSpan(weight1Dx, row1, ref spanStart, ref spanEnd) || !ClipSpan(weight2Dx, row2, ref spanStart, ref spanEnd))
			{
				continue;
			}
			// Span bounds are measured at pixel centers, so half a pixel is taken off before
			// rounding to pixel indices.
			int firstX = Math.Max(minX, (int)MathF.Ceiling(spanStart - 0.5f));
			int lastX = Math.Min(maxX, (int)MathF.Floor(spanEnd - 0.5f));
			if (firstX > lastX)
			{
				continue;
			}
			float centerX = (float)firstX + 0.5f;
			// The planes are evaluated once at the first pixel, and the inner loop then adds the
			// Dx steps.
			float inverseDepth = depthDx * centerX + depthDy * centerY + depthOffset;
			float u = uDx * centerX + uDy * centerY + uOffset;
			float v = vDx * centerX + vDy * centerY + vOffset;
			int index = y * width + firstX;
			for (int x = firstX; x <= lastX; x++)
			{
				float depth = inverseDepth * depthBias;
				// The pixel is drawn only when nearer than the stored value; a cleared depth of
				// zero lets any positive value through.
				if (!(depth <= depths[index]))
				{
					uint texel;
					if (texels != null)
					{
						// Dividing by the interpolated W undoes the per-vertex multiply, which
						// makes the texture lookup perspective-correct.
						float scale = levelScale / inverseDepth;
						int texelX = (int)MathF.Floor(u * scale);
						int texelY = (int)MathF.Floor(v * scale);
						if (texelX < minU)
						{
							texelX = minU;
						}
						else if (texelX > maxU)
						{
							texelX = maxU;
						}
						if (texelY < minV)
						{
							texelY = minV;
						}
						else if (texelY > maxV)
						{
							texelY = maxV;
						}
						texel = texels[texelY * stride + texelX];
						// A Top quad that has a color uses the texel's alpha only as a mask for
						// that color.
						if (side == ViewSide.Top && color != 0)
						{
							texel = Tint(color, texel >> 24);
						}
					}
					else
					{
						texel = color;
					}
					uint alpha = texel >> 24;
					// Front quads are written opaque, with alpha forced to 255, and always write
					// depth, even where the texel is transparent. Other sides skip alpha 0,
					// overwrite at 250 or above and blend below that. Top does not write depth, so
					// it never hides what is drawn later.
					if (side == ViewSide.Front)
					{
						colors[index] = Shade(texel, shade) | 0xFF000000u;
						depths[index] = depth;
					}
					else if (alpha != 0)
					{
						texel = Shade(texel, shade);
						if (alpha >= 250)
						{
							colors[index] = texel;
						}
						else
						{
							colors[index] = BlendOver(texel, colors[index]);
						}
						if (side != ViewSide.Top)
						{
							depths[index] = depth;
						}
					}
				}
				index++;
				inverseDepth += depthDx;
				u += uDx;
				v += vDx;
			}
		}
	}

	/// <summary>
	/// Solves slope * x + offset &gt;= -1e-5 for x and intersects the result with [start, end]. A
	/// positive slope raises start and a negative slope lowers end. A flat weight leaves the span
	/// as it is unless its constant value is negative, which rejects the row.
	/// </summary>
	private static bool ClipSpan(float slope, float offset, ref float start, ref float end)
	{
		if (slope > 1E-12f)
		{
			start = MathF.Max(start, (-1E-05f - offset) / slope);
		}
		else if (slope < -1E-12f)
		{
			end = MathF.Min(end, (-1E-05f - offset) / slope);
		}
		else if (offset < -1E-05f)
		{
			return false;
		}
		return start <= end;
	}

	/// <summary>
	/// Red and blue are scaled together in one multiply under the 0xFF00FF mask and green
	/// separately, keeping alpha. Worked: shade 128 turns a channel of 0xFF into 0x7F.
	/// </summary>
	private static uint Shade(uint color, int shade)
	{
		if (shade >= 256)
		{
			return color;
		}
		uint factor = (uint)shade;
		uint redBlue = (color & 0xFF00FFu) * factor >> 8 & 0xFF00FFu;
		uint green = (color & 0xFF00u) * factor >> 8 & 0xFF00u;
		return color & 0xFF000000u | redBlue | green;
	}

	/// <summary>
	/// Adds the source to the destination scaled by (255 - source alpha) / 256 on all four
	/// channels, alpha included, with the source added unscaled. Alpha and green are first shifted
	/// into the 0xFF00FF lanes, so after the multiply they land back in place under the 0xFF00FF00
	/// mask.
	/// </summary>
	private static uint BlendOver(uint source, uint destination)
	{
		uint remaining = 255 - (source >> 24);
		uint redBlue = (destination & 0xFF00FF) * remaining >> 8 & 0xFF00FF;
		uint alphaGreen = (destination >> 8 & 0xFF00FF) * remaining & 0xFF00FF00u;
		return source + (redBlue | alphaGreen);
	}

	/// <summary>
	/// Returns the color's RGB scaled by alpha / 255, with alpha as the alpha byte; alpha 0 gives
	/// zero. Worked: 0xFF8040 at alpha 128 gives red 128, green 64 and blue 32.
	/// </summary>
	private static uint Tint(uint color, uint alpha)
	{
		if (alpha == 0)
		{
			return 0u;
		}
		uint red = (color >> 16 & 0xFFu) * alpha / 255;
		uint green = (color >> 8 & 0xFFu) * alpha / 255;
		uint blue = (color & 0xFFu) * alpha / 255;
		return alpha << 24 | red << 16 | green << 8 | blue;
	}

	/// <summary>
	/// Fails when the point is less than one unit in front of the eye; screen Y grows downward,
	/// hence the minus. Worked: Distance 10, Focal 100, center (50, 50) and point (1, 2, 0) give
	/// depth 10, X 60, Y 30 and W 0.1.
	/// </summary>
	private static bool Project(Vector3 point, Vector2 uv, Camera camera, ref ScreenVertex vertex)
	{
		float depth = camera.Distance - point.Z;
		if (depth < 1f)
		{
			return false;
		}
		float inverse = 1f / depth;
		vertex.X = camera.CenterX + point.X * camera.Focal * inverse;
		vertex.Y = camera.CenterY - point.Y * camera.Focal * inverse;
		vertex.W = inverse;
		vertex.U = uv.X * inverse;
		vertex.V = uv.Y * inverse;
		return true;
	}
}
