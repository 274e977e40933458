using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Midnight.Launcher.Content;
using Midnight.Launcher.Instances;
using MidnightLauncher.Ui;

namespace MidnightLauncher.Pages;

public sealed partial class InstanceView : UserControl
{
}
