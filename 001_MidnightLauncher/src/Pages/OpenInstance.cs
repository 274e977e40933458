using Midnight.Launcher.Instances;

namespace MidnightLauncher.Pages
{
    /// <summary>Open an instance's detail page on one of its tabs.</summary>
    public sealed record OpenInstance(Instance Instance, string Tab);
}
