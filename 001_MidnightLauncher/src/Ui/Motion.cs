using System;
using System.Threading.Tasks;

namespace MidnightLauncher.Ui;

/// <summary>
/// Process-wide motion hold. Instead of starting a second transition over a half-moved one, a
/// transition announces how long it runs and the start waits out whatever is still running.
/// </summary>
public static class Motion
{
	/// <summary>
	/// Absolute deadline in Environment.TickCount64 milliseconds; zero means nothing has been held
	/// yet.
	/// </summary>
	private static long holdUntil;
	/// <summary>
	/// Max keeps a longer running hold from being shortened by a shorter new one.
	/// </summary>
	public static void Hold(int ms) => holdUntil = Math.Max(holdUntil, Environment.TickCount64 + ms);

	public static Task SettledAsync()
	{
		var left = holdUntil - Environment.TickCount64;
		// A past deadline completes at once instead of delaying.
		return left <= 0 ? Task.CompletedTask : Task.Delay((int)left);
	}
}
