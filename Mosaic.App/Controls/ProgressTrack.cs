using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Mosaic.App.Controls;

/// <summary>A flat bar: the track, filled from the left by <see cref="Fraction"/> of its width.</summary>
public sealed class ProgressTrack : Control
{
    public static readonly StyledProperty<IBrush?> TrackBrushProperty =
        AvaloniaProperty.Register<ProgressTrack, IBrush?>(nameof(TrackBrush));

    public static readonly StyledProperty<IBrush?> FillBrushProperty =
        AvaloniaProperty.Register<ProgressTrack, IBrush?>(nameof(FillBrush));

    public static readonly StyledProperty<double> FractionProperty =
        AvaloniaProperty.Register<ProgressTrack, double>(nameof(Fraction));

    static ProgressTrack() => AffectsRender<ProgressTrack>(TrackBrushProperty, FillBrushProperty, FractionProperty);

    public IBrush? TrackBrush { get => GetValue(TrackBrushProperty); set => SetValue(TrackBrushProperty, value); }

    public IBrush? FillBrush { get => GetValue(FillBrushProperty); set => SetValue(FillBrushProperty, value); }

    /// <summary>Gets or sets the share done, 0 to 1.</summary>
    public double Fraction { get => GetValue(FractionProperty); set => SetValue(FractionProperty, value); }

    /// <inheritdoc />
    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(Bounds.Size);
        context.FillRectangle(TrackBrush ?? Brushes.Transparent, bounds);
        context.FillRectangle(FillBrush ?? Brushes.Transparent,
            bounds.WithWidth(bounds.Width * Math.Clamp(Fraction, 0, 1)));
    }
}
