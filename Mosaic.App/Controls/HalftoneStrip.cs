using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Mosaic.App.Controls;

/// <summary>
/// One dot per photograph of the library, in library order, each as large as that photograph's
/// share of the heaviest use: the mosaic's variety at a glance, like a halftone.
/// </summary>
public sealed class HalftoneStrip : Control
{
    public static readonly StyledProperty<IBrush?> DotBrushProperty =
        AvaloniaProperty.Register<HalftoneStrip, IBrush?>(nameof(DotBrush));

    public static readonly StyledProperty<IReadOnlyList<int>?> UsageProperty =
        AvaloniaProperty.Register<HalftoneStrip, IReadOnlyList<int>?>(nameof(Usage));

    public static readonly StyledProperty<int> HeaviestUseProperty =
        AvaloniaProperty.Register<HalftoneStrip, int>(nameof(HeaviestUse));

    static HalftoneStrip() => AffectsRender<HalftoneStrip>(DotBrushProperty, UsageProperty, HeaviestUseProperty);

    /// <summary>Gets or sets the ink of the dots.</summary>
    public IBrush? DotBrush { get => GetValue(DotBrushProperty); set => SetValue(DotBrushProperty, value); }

    /// <summary>Gets or sets how often each photograph was used, or <c>null</c> to draw nothing.</summary>
    public IReadOnlyList<int>? Usage { get => GetValue(UsageProperty); set => SetValue(UsageProperty, value); }

    /// <summary>Gets or sets the most uses of any one photograph: the full-size dot.</summary>
    public int HeaviestUse { get => GetValue(HeaviestUseProperty); set => SetValue(HeaviestUseProperty, value); }

    /// <inheritdoc />
    public override void Render(DrawingContext context)
    {
        if (Usage is not { Count: > 0 } usage || DotBrush is not { } ink || HeaviestUse <= 0) return;
        double width = Bounds.Width, height = Bounds.Height;
        if (width <= 0 || height <= 0) return;

        // The pitch that fits every dot into the strip in whole rows, no larger than its height.
        double pitch = Math.Min(height, Math.Sqrt(width * height / usage.Count));
        int columns = Math.Max(1, (int)(width / pitch));
        while (Math.Ceiling((double)usage.Count / columns) * pitch > height && pitch > 1)
        {
            pitch *= 0.95;
            columns = Math.Max(1, (int)(width / pitch));
        }

        int rows = (int)Math.Ceiling((double)usage.Count / columns);
        double top = (height - rows * pitch) / 2;
        for (int i = 0; i < usage.Count; i++)
        {
            if (usage[i] <= 0) continue;
            // Area, not radius, follows use, as the eye reads a halftone.
            double radius = pitch * 0.45 * Math.Sqrt(Math.Min(1, (double)usage[i] / HeaviestUse));
            var centre = new Point((i % columns + 0.5) * pitch, top + (i / columns + 0.5) * pitch);
            context.DrawEllipse(ink, null, centre, radius, radius);
        }
    }
}
