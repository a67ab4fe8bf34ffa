using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Mosaic.App.Theme;
using Mosaic.App.ViewModels;

namespace Mosaic.App.Views;

/// <summary>
/// The canvas surface. <see cref="Preview"/> is the rendered picture; as the pointer moves over it, the
/// inspector card on <see cref="Overlay"/> reports the cell underneath the pointer.
/// </summary>
public sealed partial class CanvasView : UserControl
{
    // Gap between the card and the pointer.
    private const double Offset = 18;

    public CanvasView()
    {
        InitializeComponent();

        // The fade the theme asks for is declared explicitly on the inspector card.
        Inspector.Transitions =
        [
            new Avalonia.Animation.DoubleTransition { Property = OpacityProperty, Duration = Motion.Fade },
        ];
    }

    /// <summary>
    /// Null until a MosaicViewModel is the data context; every inspection then hides the card.
    /// </summary>
    private MosaicViewModel? Model => DataContext as MosaicViewModel;

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        Inspect(e.GetPosition(Preview));
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        Hide();
    }

    private void Inspect(Point position)
    {
        var outcome = Model?.Outcome;
        if (outcome is null || Preview.Source is not { } picture)
        {
            Hide();
            return;
        }

        var bounds = Preview.Bounds;
        if (bounds.Width <= 0 || bounds.Height <= 0
            || position.X < 0 || position.Y < 0 || position.X >= bounds.Width || position.Y >= bounds.Height)
        {
            Hide();
            return;
        }

        // VIEW coordinates -> the rendered image's own pixels, so a cell reports the same grid position
        // whatever size the picture is displayed at.
        var scale = picture.Size.Width / bounds.Width;
        // Bounds can be larger than the drawn picture when Uniform letterboxes it, so only the
        // width ratio is used, e.g. a 1200-pixel image shown 400 wide gives scale 3, and view x
        // 100 reads pixel 300.
        var inspection = outcome.Inspect((int)(position.X * scale), (int)(position.Y * scale));
        if (inspection is null)
        {
            Hide();
            return;
        }

        Inspector.Show(inspection);
        Inspector.Opacity = 1;
        // TranslatePoint returns null when the two visuals share no common ancestor; the raw
        // position is the fallback.
        Place(Preview.TranslatePoint(position, this) ?? position);
    }

    private void Place(Point pointer)
    {
        // The card is measured here because DesiredSize is needed before it is first laid out.
        Inspector.Measure(Bounds.Size);
        var size = Inspector.DesiredSize;

        var left = pointer.X + Offset;
        var top = pointer.Y + Offset;

        // Opens to the left or upwards rather than the default right and down whenever the natural spot
        // would push the card off the canvas on that axis.
        if (left + size.Width > Bounds.Width)
        {
            left = pointer.X - Offset - size.Width;
        }

        if (top + size.Height > Bounds.Height)
        {
            top = pointer.Y - Offset - size.Height;
        }

        // Clamping to zero keeps the top-left corner on the canvas when the card is flipped near a
        // small edge; a card larger than the canvas still overflows right or down.
        Canvas.SetLeft(Inspector, Math.Max(left, 0));
        Canvas.SetTop(Inspector, Math.Max(top, 0));
    }

    /// <summary>
    /// Only opacity changes, so the card fades through its transition rather than vanishing.
    /// </summary>
    private void Hide() => Inspector.Opacity = 0;
}
