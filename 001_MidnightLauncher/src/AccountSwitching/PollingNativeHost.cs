using Avalonia.Controls;
using Avalonia.Threading;

namespace AccountSwitching;

/// <summary>
/// The sign-in browser host for macOS, where no embedded browser ships with the launcher: it reports that the
/// embedded sign-in is not available, so the sign-in falls back to the system browser and the paste-the-address card.
/// </summary>
internal sealed class PollingNativeHost : Border
{
    public PollingNativeHost(string url, Func<string, bool> accepts, Action failed, Action abandon)
    {
        Dispatcher.UIThread.Post(() =>
        {
            failed();
            abandon();
        });
    }
}
