using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Collections;
using Mosaic.App.Model;
using Mosaic.App.Session;
using Mosaic.App.Theme;
using Mosaic.App.ViewModels;

namespace Mosaic.App.Views;

/// <summary>
/// Shows what was measured about a rendering: the colour error, the text
/// tiles, how often photographs were used and any notices. It stays hidden
/// while there is no result.
/// </summary>
public sealed partial class DiagnosticsPanel : UserControl
{
    private MosaicViewModel? _model;

    public DiagnosticsPanel()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Unsubscribe from the previous model first, so a panel that is given a new DataContext
        // stops refreshing from the old one and does not keep it alive through the event.
        if (_model is not null)
        {
            _model.PropertyChanged -= OnModelChanged;
        }

        _model = DataContext as MosaicViewModel;
        if (_model is not null)
        {
            _model.PropertyChanged += OnModelChanged;
            Refresh(_model);
        }
    }

    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only a new Outcome changes what the panel shows; other property changes are ignored.
        if (sender is MosaicViewModel model && e.PropertyName == nameof(MosaicViewModel.Outcome))
        {
            Refresh(model);
        }
    }

    private void Refresh(MosaicViewModel model)
    {
        // Visibility follows Outcome alone. When Outcome exists but has no Diagnostics, the panel
        // shows and the previous values stay on screen.
        Root.IsVisible = model.Outcome is not null;
        var diagnostics = model.Outcome?.Diagnostics;
        if (diagnostics is null)
        {
            return;
        }

        MeanDeltaE.Text = diagnostics.MeanDeltaE.ToString("F2", CultureInfo.CurrentCulture);
        WorstDeltaE.Text = diagnostics.WorstDeltaE.ToString("F2", CultureInfo.CurrentCulture);
        TextTiles.Text = string.Create(CultureInfo.CurrentCulture, $"{diagnostics.TextCells}  {diagnostics.TextShare:P0}");

        Histogram.ItemsSource = Rows(diagnostics);

        // Notices are rebuilt from scratch on each refresh, so earlier warnings never accumulate.
        Notices.Children.Clear();
        foreach (var control in Compose(diagnostics, model.Outcome!))
        {
            Notices.Children.Add(control);
        }
    }

    private static UsageBandRow[] Rows(MosaicDiagnostics diagnostics)
    {
        // The histogram is only meaningful as a profile: every bar is drawn
        // against the largest one, so that the shape of the distribution is
        // what is read, not the absolute count, which is already stated.
        int tallest = 0;
        // If every band has zero tiles, tallest stays 0 and both columns of each bar are 0*,
        // leaving the track empty.
        foreach (var band in diagnostics.Histogram)
        {
            tallest = Math.Max(tallest, band.Tiles);
        }

        // One row per histogram band, in the same order. Each bar splits its track into two star
        // columns: filled = Tiles, empty = tallest - Tiles. With tallest 40, a band of 10 gets 10*
        // and 30*, a quarter of the track; the tallest band gets 40* and 0*, the full track.
        var bands = new UsageBandRow[diagnostics.Histogram.Count];
        for (int i = 0; i < bands.Length; i++)
        {
            var band = diagnostics.Histogram[i];
            bands[i] = new UsageBandRow(
                band.Label,
                band.Tiles,
                new GridLength(band.Tiles, GridUnitType.Star),
                new GridLength(Math.Max(tallest - band.Tiles, 0), GridUnitType.Star));
        }

        return bands;
    }

    /// <summary>
    /// The separate notices written on the panel: unused photographs, the
    /// note that the text preview differs, then each warning in turn.
    /// </summary>
    private static List<Control> Compose(MosaicDiagnostics diagnostics, PreviewOutcome outcome)
    {
        var notices = new List<Control>();
        // The message takes the unused count as {0} and the library size as {1}.
        if (diagnostics.TilesUnused > 0)
        {
            notices.Add(Notice(Severity.Warning, string.Format(
                CultureInfo.CurrentCulture,
                Strings.PhotographsUnused,
                diagnostics.TilesUnused,
                diagnostics.LibraryCount)));
        }

        if (outcome.Text is not null)
        {
            notices.Add(Notice(Severity.None, Strings.TextPreviewDiffers));
        }

        foreach (var warning in diagnostics.Warnings)
        {
            notices.Add(Notice(Severity.Warning, warning));
        }

        return notices;
    }

    private static Control Notice(Severity severity, string message)
    {
        var ink = Marks.Ink(severity, Side.Rail);
        // The fixed 14 column holds the mark; the text wraps in the rest.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("14,*") };
        var mark = new Avalonia.Controls.Shapes.Path
        {
            Data = Marks.For(severity),
            Stroke = ink,
            StrokeThickness = 1.2,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 3, 0, 0),
        };

        var text = new TextBlock
        {
            Text = message,
            Foreground = ink,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11,
        };
        Grid.SetColumn(text, 1);
        row.Children.Add(mark);
        row.Children.Add(text);
        return row;
    }
}
