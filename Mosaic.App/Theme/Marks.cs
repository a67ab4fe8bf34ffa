using Avalonia;
using Avalonia.Media;
using Mosaic.App.Model;

namespace Mosaic.App.Theme;

/// <summary>Which ground a mark or text stands on, since each has its own inks.</summary>
public enum Side
{
    Rail,
    Canvas,
}

/// <summary>How long things take to come and go.</summary>
public static class Motion
{
    /// <summary>Gets the time a fade in or out takes.</summary>
    public static TimeSpan Fade { get; } = TimeSpan.FromMilliseconds(160);
}

/// <summary>
/// The shape beside each message, stroked at about 11 pixels: a shape as well as a colour, so the
/// outcome reads without telling colours apart.
/// </summary>
public static class Marks
{
    private static readonly Geometry Note = Geometry.Parse("M 5.5,1 A 4.5,4.5 0 1 1 5.49,1 Z M 5.5,5 V 8.5 M 5.5,3 V 3.6");
    private static readonly Geometry Tick = Geometry.Parse("M 1,6 L 4.5,9.5 L 10.5,1.5");
    private static readonly Geometry Cross = Geometry.Parse("M 1.5,1.5 L 9.5,9.5 M 9.5,1.5 L 1.5,9.5");

    /// <summary>Gets the warning mark: a triangle with a bar and a point.</summary>
    public static Geometry Warning { get; } = Geometry.Parse("M 5.5,0.5 L 10.5,10 H 0.5 Z M 5.5,4 V 6.8 M 5.5,8 V 8.6");

    /// <summary>The mark of a severity.</summary>
    public static Geometry For(Severity severity) => severity switch
    {
        Severity.Success => Tick,
        Severity.Warning => Warning,
        Severity.Error => Cross,
        _ => Note,
    };

    /// <summary>The ink of a severity on a side, from the resources of Theme/Brushes.axaml.</summary>
    public static IBrush Ink(Severity severity, Side side)
    {
        string key = side + (severity == Severity.None ? "InkMuted" : severity.ToString());
        return Application.Current?.TryGetResource(key, Application.Current.ActualThemeVariant, out var found) == true
               && found is IBrush brush
            ? brush
            : Brushes.Gray;
    }
}
