using Avalonia.Controls;
using Avalonia.Media;
using Mosaic.Core;

namespace Mosaic.App.Theme;

/// <summary>The app's colours, kept in Theme/Colors.axaml, as code needs them.</summary>
public static class Palette
{
    /// <summary>
    /// Gives Fluent's own controls (slider thumbs, checked boxes, focus) the app's accent instead of
    /// the platform's, in the light and dark steps Fluent reads.
    /// </summary>
    public static void Install(IResourceDictionary resources)
    {
        ArgumentNullException.ThrowIfNull(resources);
        if (!resources.TryGetResource("AccentColor", null, out var found) || found is not Color accent) return;

        resources["SystemAccentColor"] = accent;
        for (int step = 1; step <= 3; step++)
        {
            resources[$"SystemAccentColorDark{step}"] = Mix(accent, Colors.Black, step * 0.15);
            resources[$"SystemAccentColorLight{step}"] = Mix(accent, Colors.White, step * 0.2);
        }
    }

    /// <summary>A colour of the engine as Avalonia draws it, opaque.</summary>
    public static Color ToColor(Rgb24 colour) => Color.FromRgb(colour.R, colour.G, colour.B);

    private static Color Mix(Color a, Color b, double share)
    {
        byte Blend(byte x, byte y) => (byte)Math.Round(x + (y - x) * share);
        return Color.FromRgb(Blend(a.R, b.R), Blend(a.G, b.G), Blend(a.B, b.B));
    }
}
