/*
 * Each move is a function from time to a Pose. Make wraps a motion routine so that it starts from
 * a PoseBuilder's neutral stand, gets time folded into the move's length, and ends with Settle.
 * The routines only add to or blend the builder's pose fields. Ease, Hold, Bump and Pulse shape
 * 0-to-1 weights over time windows, which the routines scale by fixed amounts. Pick ignores I/O
 * and permission failures on both the read and the write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Resources;

namespace MidnightLauncher.Ui;

/// <summary>
/// Named looping moves a skin can be posed with, each layering a motion over the neutral stand.
/// Every move that isn't the one played last gets an equal chance to be picked next, and the pick is
/// remembered in a file, so consecutive visits to the skin show different moves.
/// </summary>
public static class PlayerMoves
{
	/// <summary>Pick a move that isn't the one shown last, record it as last shown, and return it.</summary>
	public static Move Pick(string file)
	{
		// A missing or unreadable file leaves last null, so every move stays in the pool.
		string? last = null;
		try
		{
			if (File.Exists(file))
			{
				last = File.ReadAllText(file).Trim();
			}
		}
		catch (IOException)
		{
		}
		catch (UnauthorizedAccessException)
		{
		}

		// If the stored name matches no move, nothing is excluded.
		var pool = All.Where(move => move.Name != last).ToArray();
		var chosen = pool[Random.Shared.Next(pool.Length)];
		try
		{
			// A failed write is ignored, so the next pick may repeat this move.
			Directory.CreateDirectory(Path.GetDirectoryName(file)!);
			File.WriteAllText(file, chosen.Name);
		}
		catch (IOException)
		{
		}
		catch (UnauthorizedAccessException)
		{
		}

		return chosen;
	}

	/// <summary>A pose as offsets to the default model angles (radians) plus the model's up shift.</summary>
	public struct Pose
	{
		public Vector3 Hips;
		public Vector3 Torso;
		public Vector3 Head;
		public Vector3 RightArm;
		public Vector3 LeftArm;
		public Vector3 RightLeg;
		public Vector3 LeftLeg;
		public float Shoulders;
		/// <summary>
		/// After Settle this is never above zero.
		/// </summary>
		public float Rise;
	}

	/// <summary>
	/// The builder gets the unwrapped time, so the neutral sway keeps running across loops while
	/// the move restarts. Worked: with seconds 6.4 and time -1, (-1 % 6.4 + 6.4) % 6.4 = 5.4.
	/// </summary>
	private static Move Make(string name, double seconds, Action<double, PoseBuilder> body) => new(name, seconds,
		zeta =>
		{
			var builder = new PoseBuilder(zeta);
			body((zeta % seconds + seconds) % seconds, builder); // double modulo for negative time
			builder.Settle();
			return builder.pose;
		});

	/// <summary>Eases smoothly from 0 at <paramref name="from"/> to 1 at <paramref name="to"/>.</summary>
	private static double Ease(double t, double from, double to) => Math.Clamp((t - from) / (to - from), 0.0, 1.0) switch { var x => x * x * x * (x * (x * 6 - 15) + 10) };

	/// <summary>Eases in over [from, to], then eases back out over [fadeFrom, fadeTo].</summary>
	private static double Hold(double t, double from, double to, double fadeFrom, double fadeTo) => Ease(t, from, to) * (1 - Ease(t, fadeFrom, fadeTo));

	/// <summary>A parabolic bump that is zero outside (from, to) and one in its middle.</summary>
	private static double Bump(double t, double from, double to)
	{
		var x = (t - from) / (to - from);
		return x is > 0 and < 1 ? 4 * x * (1 - x) : 0;
	}

	/// <summary>
	/// The double target and amount are combined in double and narrowed to float only at the end.
	/// </summary>
	private static float Lerp(float from, double to, double amount) => (float)(from + (to - from) * amount);
	private static Vector3 Lerp(Vector3 from, Vector3 to, double amount) => Vector3.Lerp(from, to, (float)amount);

	/// <summary>Eases up from <paramref name="from"/> to one at <paramref name="peak"/>, then back down by <paramref name="to"/>.</summary>
	private static double Pulse(double t, double from, double peak, double to) => Ease(t, from, peak) * (1 - Ease(t, peak, to));

	/// <summary>
	/// Zero before 0.6, 0.62 after 1.25, -0.62 after 3.2 and zero again after 5.05, with smooth
	/// ramps in between.
	/// </summary>
	internal static double Bob(double t) => 0.62 * (Ease(t, 0.6, 1.25) - 2 * Ease(t, 2.3, 3.2) + Ease(t, 4.4, 5.05));

	private static void StepAndSwing(double z, PoseBuilder x)
	{
		ref var pose = ref x.pose;
		// compose, lunged, swing and turn are overlapping in-and-out windows. angle and cosine
		// oscillate 1.9 times per second from z = 1, and swing gates them so the oscillation shows
		// only between about 1.0 and 3.85.
		var compose = Hold(z, 0.5, 1.15, 3.75, 4.50);
		var lunged = Hold(z, 0.4, 0.95, 3.85, 4.50);
		var swing = Hold(z, 1.0, 1.4, 3.4, 3.85);
		var angle = Math.Sin((z - 1) * 2 * Math.PI * 1.9);
		var cosine = Math.Cos((z - 1) * 2 * Math.PI * 1.9);
		// This blends toward a target instead of adding, so at full weight the neutral arm value
		// is replaced.
		pose.RightArm.Z = Lerp(pose.RightArm.Z, -0.64 - 0.30 * angle * swing, compose);
		pose.RightArm.X = Lerp(pose.RightArm.X, -2.89 + 0.10 * cosine * swing, lunged);
		pose.LeftArm.Z -= (float)(0.02 * compose);
		var turn = Hold(z, 0.7, 1.4, 3.7, 4.5);
		pose.Head.Z += (float)(0.09 * turn + 0.03 * angle * swing);
		pose.Head.X -= (float)(0.07 * turn);
		pose.Torso.Z -= (float)(0.035 * compose + 0.012 * angle * swing);
		pose.Torso.Y += (float)(0.07 * compose);
		// Rise only decreases here; Settle later clamps it to zero or below.
		pose.Rise -= (float)(0.50 * Pulse(z, 0.3, 0.6, 1.0) + 0.35 * swing * (0.5 - 0.5 * cosine) + 0.40 * Pulse(z, 4.2, 4.55, 5.0));
		pose.Hips.X += (float)(0.5 * compose);
	}

	private static void BobAndLean(double z, PoseBuilder x)
	{
		ref var pose = ref x.pose;
		var upward = Bob(z);
		// lean follows the same curve as upward, 0.15 later.
		var lean = Bob(z - 0.15);
		// over makes five cycles in 7.2 seconds, the length of this move.
		var over = Hold(z, 0.6, 1.2, 4.9, 5.4) * Math.Sin(z * 2 * Math.PI * 5 / 7.2);
		// sin(π · ease) rises from 0 to 1 and falls back to 0 as the ease runs across 2.3 to 3.2.
		var rise = Math.Sin(Math.PI * Ease(z, 2.3, 3.2));
		pose.Head.Y += (float)(upward + 0.035 * over);
		pose.Head.X += (float)(0.07 * rise - 0.22 * Hold(z, 5.45, 5.95, 6.3, 6.95));
		pose.Head.Z -= (float)(0.06 * upward);
		pose.Torso.Y += (float)(0.22 * lean);
		pose.RightArm.X += (float)(0.06 * lean);
		pose.LeftArm.X -= (float)(0.06 * lean);
		pose.Rise -= (float)(0.55 * rise);
		pose.Hips.X += (float)(0.9 * lean);
	}

	private static void Roll(double z, PoseBuilder x)
	{
		ref var pose = ref x.pose;
		// turn and lag share the move's 8-second period, so they match at the loop seam; the Rise
		// term uses half that period.
		var turn = Math.Sin(z * 2 * Math.PI / 8);
		var lag = Math.Sin((z - 0.35) * 2 * Math.PI / 8);
		pose.Hips.X += (float)(1.0 * turn);
		pose.Rise -= (float)(0.45 * (0.5 + 0.5 * Math.Cos(z * 4 * Math.PI / 8)));
		pose.Torso.Z += (float)(0.03 * lag);
		pose.Head.Z -= (float)(0.025 * lag);
		pose.Head.Y += (float)(0.16 * Math.Sin(z * 2 * Math.PI / 8 + 1.2));
		pose.RightArm.Z -= (float)(0.025 * lag);
		pose.LeftArm.Z -= (float)(0.025 * lag);
		// back eases in over 4.8 to 5.6 and out over 5.9 to 6.9.
		var back = Hold(z, 4.8, 5.6, 5.9, 6.9);
		pose.Shoulders += (float)(0.7 * back);
		pose.Head.X += (float)(-0.05 * back + 0.07 * Hold(z, 6.0, 6.6, 7.0, 7.8));
	}

	private static void Spin(double z, PoseBuilder x)
	{
		ref var pose = ref x.pose;
		var bend = Hold(z, 0.3, 0.55, 0.6, 0.85);
		var spin = Hold(z, 0.6, 0.95, 3.1, 3.7);
		// Two bumps, peaking at 1.21 and 1.77, drive the turns; the dip pulses fall before,
		// between and after them.
		var turns = Bump(z, 1.0, 1.42) + Bump(z, 1.56, 1.98);
		var dip = Pulse(z, 0.35, 0.8, 1.0) + Pulse(z, 1.42, 1.49, 1.56) + Pulse(z, 1.98, 2.06, 2.35);
		var held = Hold(z, 2.05, 2.2, 2.85, 3.0);
		// quiver oscillates with a 0.45 period while held is on.
		var quiver = held * Math.Sin((z - 2.1) * 2 * Math.PI / 0.45);
		pose.RightArm.X += (float)(0.35 * bend);
		pose.LeftArm.X += (float)(0.35 * bend);
		// The arms blend as whole vectors toward a raised target, replacing the neutral values at
		// full spin.
		pose.RightArm = Lerp(pose.RightArm, new Vector3((float)(-2.95 + 0.25 * quiver), 0, (float)(-0.44 - 0.15 * turns)), spin);
		pose.LeftArm = Lerp(pose.LeftArm, new Vector3((float)(-2.95 + 0.25 * quiver), 0, (float)(0.44 + 0.15 * turns)), spin);
		// Settle leaves Hips.Y alone, so this value comes through unchanged, reaching 2.2 at the
		// middle of each bump.
		pose.Hips.Y += (float)(2.2 * turns);
		pose.Rise -= (float)(1.2 * dip + 0.35 * held * (0.5 - 0.5 * Math.Cos((z - 2.1) * 2 * Math.PI / 0.45)));
		pose.Head.X += (float)(-0.16 * spin + 0.05 * turns + 0.05 * quiver + 0.06 * dip);
		pose.Torso.X += (float)(-0.04 * spin + 0.05 * dip);
	}

	private static void Tuck(double z, PoseBuilder x)
	{
		ref var pose = ref x.pose;
		var tuck = Hold(z, 0.4, 1.1, 5.8, 6.5);
		var roll = Hold(z, 0.5, 1.2, 5.7, 6.4);
		var fall = Hold(z, 1.0, 1.8, 5.6, 6.4);
		// Each arm has its own window, so the two reach their targets at slightly different times.
		pose.RightArm = Lerp(pose.RightArm, new Vector3(-0.86f, 0, 0.72f), tuck);
		pose.LeftArm = Lerp(pose.LeftArm, new Vector3(-0.74f, 0, -0.66f), roll);
		pose.Hips.X -= (float)(0.8 * fall);
		pose.Rise -= (float)(0.35 * fall);
		pose.Torso.Z += (float)(0.02 * fall);
		pose.Torso.X -= (float)(0.03 * tuck);
		var peek = Hold(z, 2.0, 2.6, 3.8, 4.4);
		pose.Head.Y += (float)(0.28 * peek);
		pose.Head.Z += (float)(0.07 * peek);
	}

	private static void Hop(double z, PoseBuilder x)
	{
		ref var pose = ref x.pose;
		var flap = Hold(z, 0.6, 1.0, 1.9, 2.5);
		var jump = Hold(z, 0.5, 1.0, 2.4, 3.0);
		pose.Shoulders += (float)(1.3 * flap);
		pose.RightArm = Lerp(pose.RightArm, new Vector3(-0.62f, 0, -0.42f), flap);
		pose.LeftArm = Lerp(pose.LeftArm, new Vector3(-0.62f, 0, 0.42f), flap);
		pose.Head.Z += (float)(0.17 * Hold(z, 0.65, 1.1, 1.9, 2.6));
		pose.Head.X -= (float)(0.05 * flap);
		pose.Head.Y += (float)(0.12 * Hold(z, 1.0, 1.2, 1.9, 2.2) * Math.Sin((z - 1.0) * 2 * Math.PI / 0.55));
		pose.Torso.X -= (float)(0.03 * flap);
		pose.Rise -= (float)(0.6 * Pulse(z, 2.3, 2.75, 3.4));
		pose.Hips.X += (float)(0.5 * jump);
	}

	private static void Run(double z, PoseBuilder x)
	{
		ref var pose = ref x.pose;
		// straddle and step repeat every 1.2 and flight every 0.6, so the 4.8 length holds four
		// strides and every term matches at the loop seam.
		var change = z / 0.6;
		var straddle = Math.Sin(2 * Math.PI * z / 1.2);
		var step = Math.Sin(2 * Math.PI * (z - 0.08) / 1.2);
		var flight = 0.5 + 0.5 * Math.Cos(2 * Math.PI * change);
		pose.Hips.X += (float)(1.3 * straddle);
		pose.Rise -= (float)(1.0 * flight);
		pose.Torso.Z += (float)(0.05 * step);
		pose.Torso.Y += (float)(0.1 * step);
		pose.Torso.X += (float)(0.04 * flight);
		pose.Shoulders += (float)(0.4 * (1 - flight));
		pose.Head.Z -= (float)(0.08 * step);
		pose.Head.X += (float)(0.08 * flight);
		// The arms are set from these vectors outright rather than blended, so the builder's arm
		// lift has no effect in this move.
		var run = new Vector3((float)(-0.55 - 0.20 * flight), 0, (float)(-0.12 + 0.25 * step));
		var mixedLeft = new Vector3((float)(-0.55 - 0.20 * flight), 0, (float)(0.12 + 0.25 * step));
		// The cosine term peaks at z = 3.0 and 4.2, and the window limits it to roughly 2.3 to
		// 4.8.
		var reachWeight = Hold(z, 2.3, 2.55, 4.5, 4.8) * (0.5 - 0.5 * Math.Cos(2 * Math.PI * (z - 2.4) / 1.2));
		var reach = new Vector3(-2.85f, 0, -0.52f);
		pose.RightArm = Lerp(run, reach, reachWeight);
		pose.LeftArm = mixedLeft;
	}

	private static void Glide(double z, PoseBuilder x)
	{
		ref var pose = ref x.pose;
		var fold = Hold(z, 0.5, 1.4, 3.9, 4.8);
		var settle = Hold(z, 0.6, 1.5, 3.95, 4.9);
		pose.RightArm = Lerp(pose.RightArm, new Vector3(-3.05f, 0, -0.15f), fold);
		pose.LeftArm = Lerp(pose.LeftArm, new Vector3(-3.05f, 0, 0.15f), settle);
		pose.Shoulders += (float)(0.8 * fold);
		// Three separate dips in Rise, peaking at 0.5, 5.1 and 5.75.
		pose.Rise -= (float)(0.5 * Pulse(z, 0.2, 0.5, 0.9) + 0.6 * Pulse(z, 4.8, 5.1, 5.5) + 0.3 * Pulse(z, 5.5, 5.75, 6.1));
		// A side sway with a 2.5 period, gated by its own window.
		pose.Torso.Z += (float)(0.13 * Hold(z, 1.3, 1.7, 3.6, 4.0) * Math.Sin((z - 1.4) * 2 * Math.PI / 2.5));
		pose.Torso.X -= (float)(0.04 * fold);
		pose.Head.X -= (float)(0.18 * Hold(z, 0.7, 1.5, 3.7, 4.5));
	}

	/// <summary>The neutral stand a move starts from, settled once the move has been applied.</summary>
	private sealed class PoseBuilder
	{
		public Pose pose;

		public PoseBuilder(double z)
		{
			// The stand breathes on a 3.6 cycle: Shoulders moves between 0 and 0.2, and lift
			// spreads the arms symmetrically.
			var lift = (float)(0.03 * Math.Cos(z * 2)) + 0.06283186f;
			var roll = Math.Sin(z * 2 * Math.PI / 3.6);
			pose.RightArm.Z = -lift;
			pose.LeftArm.Z = lift;
			pose.Shoulders = (float)(0.2 * (roll + 1) / 2);
			pose.Torso.X = (float)(-0.012 * roll);
			pose.Head.X = (float)(0.018 * Math.Sin(z * 2 * Math.PI / 3.6 - 0.7));
		}

		/// <summary>Turns hip sway into torso lean, straightens the legs and keeps the body from rising above rest.</summary>
		public void Settle()
		{
			// Hip sway becomes torso lean of atan(hips / 12). Worked: Hips.X of 1.3 gives about
			// 0.108 of Torso.Z, which then lowers Rise by about 0.43.
			pose.Torso.Z -= (float)Math.Atan(pose.Hips.X / 12);
			pose.Torso.X += (float)Math.Atan(pose.Hips.Z / 12);
			pose.Hips.X = pose.Hips.Z = 0;
			// Any leg offsets set by a move are discarded here, and Hips.Y is the only hip value
			// that survives.
			pose.RightLeg = pose.LeftLeg = Vector3.Zero;
			pose.Rise = Math.Min(0, pose.Rise) - 4 * float.Abs(float.Sin(pose.Torso.Z)) - 2 * float.Abs(float.Sin(pose.Torso.X));
		}
	}

	/// <summary>One named move: a name, how long it runs, and the pose it passes at each moment.</summary>
	public sealed class Move
	{
		/// <summary>
		/// Takes raw time; folding it into the move's length happens inside the function Make
		/// builds.
		/// </summary>
		private readonly Func<double, Pose> at;

		public Move(string name, double seconds, Func<double, Pose> at)
		{
			Name = name;
			Seconds = seconds;
			this.at = at;
		}

		public string Name { get; }
		public double Seconds { get; }
		public Pose At(double seconds) => at(seconds);
	}

	/// <summary>The eight moves, each with its own length in seconds.</summary>
	public static readonly IReadOnlyList<Move> All =
	[
		Make(StringTable.Mc(), 6.4, StepAndSwing),
		Make(StringTable.MD(), 7.2, BobAndLean),
		Make(StringTable.Md(), 8, Roll),
		Make(StringTable.ME(), 5.6, Spin),
		Make(StringTable.Me(), 7.6, Tuck),
		Make(StringTable.MF(), 5.4, Hop),
		Make(StringTable.Mf(), 4.8, Run),
		Make(StringTable.MG(), 7, Glide)
	];
}
