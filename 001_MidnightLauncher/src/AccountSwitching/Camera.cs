/*
 * Holds the four numbers the rasterizer's projection reads: the eye's distance along Z, a focal
 * scale, and the screen point that the view axis maps to. The struct only stores, compares,
 * hashes, prints and deconstructs these values. Equality compares the fields one by one through
 * the default float comparer, so two cameras are equal only when all four values match.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Resources;

namespace AccountSwitching;

internal readonly struct Camera : IEquatable<Camera>
{
	private readonly float distance;

	private readonly float focal;

	private readonly float centerX;

	private readonly float centerY;

	public Camera(float distance, float focal, float centerX, float centerY)
	{
		this.distance = distance;
		this.focal = focal;
		this.centerX = centerX;
		this.centerY = centerY;
	}

	/// <summary>
	/// Init accessors write the readonly backing fields, so a `with` expression or object
	/// initializer can replace one value and keep the rest.
	/// </summary>
	public float Distance
	{
		get
		{
			return distance;
		}
		init
		{
			distance = value;
		}
	}

	public float Focal
	{
		get
		{
			return focal;
		}
		init
		{
			focal = value;
		}
	}

	public float CenterX
	{
		get
		{
			return centerX;
		}
		init
		{
			centerX = value;
		}
	}

	public float CenterY
	{
		get
		{
			return centerY;
		}
		init
		{
			centerY = value;
		}
	}

	/// <summary>
	/// The text starts with two StringTable pieces, then the four labelled values in declaration
	/// order, then a space and a closing brace; PrintMembers returns true, so the space is always
	/// appended.
	/// </summary>
	public override string ToString()
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append(StringTable.Mg());
		stringBuilder.Append(StringTable.GR());
		if (PrintMembers(stringBuilder))
		{
			stringBuilder.Append(' ');
		}
		stringBuilder.Append('}');
		return stringBuilder.ToString();
	}

	private bool PrintMembers(StringBuilder builder)
	{
		builder.Append(StringTable.MH());
		builder.Append(Distance.ToString());
		builder.Append(StringTable.Mh());
		builder.Append(Focal.ToString());
		builder.Append(StringTable.MI());
		builder.Append(CenterX.ToString());
		builder.Append(StringTable.Mi());
		builder.Append(CenterY.ToString());
		return true;
	}

	public static bool operator !=(Camera left, Camera right)
	{
		return !(left == right);
	}

	public static bool operator ==(Camera left, Camera right)
	{
		return left.Equals(right);
	}

	/// <summary>
	/// Combines the four field hashes in declaration order by repeated multiply-and-add, so the
	/// same values in different fields usually hash differently.
	/// </summary>
	public override int GetHashCode()
	{
		return ((EqualityComparer<float>.Default.GetHashCode(distance) * -1521134295 + EqualityComparer<float>.Default.GetHashCode(focal)) * -1521134295 + EqualityComparer<float>.Default.GetHashCode(centerX)) * -1521134295 + EqualityComparer<float>.Default.GetHashCode(centerY);
	}

	public override bool Equals(object? obj)
	{
		return obj is Camera && Equals((Camera)obj);
	}

	public bool Equals(Camera other)
	{
		return EqualityComparer<float>.Default.Equals(distance, other.distance) && EqualityComparer<float>.Default.Equals(focal, other.focal) && EqualityComparer<float>.Default.Equals(centerX, other.centerX) && EqualityComparer<float>.Default.Equals(centerY, other.centerY);
	}

	/// <summary>
	/// The out order matches the constructor, so `var (d, f, x, y) = camera` yields distance,
	/// focal, centerX and centerY.
	/// </summary>
	public void Deconstruct(out float distance, out float focal, out float centerX, out float centerY)
	{
		distance = Distance;
		focal = Focal;
		centerX = CenterX;
		centerY = CenterY;
	}
}
