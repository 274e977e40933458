/*
 * Defines an immutable value type that pairs a Bedrock setup with a tab name.
 */
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Midnight.Bedrock;
using SkiaSharp;

namespace MidnightLauncher.Pages;

/// <summary>
/// Being a positional record, two instances are equal when both Setup and Tab compare equal.
/// </summary>
public sealed record OpenBedrock(BedrockSetup Setup, string Tab);
