/*
 * Keeps a status display in step with a MosaicViewModel: when the DataContext changes it swaps its
 * PropertyChanged subscription to the new model and redraws. Each relevant property change runs
 * one Refresh, which shows progress and the progress label while busy, and otherwise shows usage
 * and counts from the outcome's diagnostics.
 */
using System;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Mosaic.App.Theme;
using Mosaic.App.ViewModels;

namespace Mosaic.App.Views;

/// <summary>
/// The status strip. The mark convention is a shape paired with colour, so
/// the outcome reads without the colour.
/// </summary>
public sealed partial class StatusStrip : UserControl
{
    private MosaicViewModel? _model;

    public StatusStrip() => InitializeComponent();

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Detach from the previous model first, so it no longer drives this strip.
        if (_model is not null) _model.PropertyChanged -= OnModelChanged;
        _model = DataContext as MosaicViewModel;
        if (_model is not null)
        {
            _model.PropertyChanged += OnModelChanged;
            // Draw the current state at once, since no change event reports it.
            Refresh(_model);
        }
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these five properties feed the strip, so other changes skip the redraw.
        if (sender is MosaicViewModel model && e.PropertyName is nameof(MosaicViewModel.StatusSeverity) or nameof(MosaicViewModel.Busy)
            or nameof(MosaicViewModel.Progress) or nameof(MosaicViewModel.ProgressLabel) or nameof(MosaicViewModel.Outcome))
            Refresh(model);
    }

    private void Refresh(MosaicViewModel model)
    {
        var severity = model.StatusSeverity;
        Mark.IsVisible = severity is not Severity.None;
        Mark.Data = Marks.For(severity);
        Mark.Stroke = Marks.Ink(severity, Side.Canvas);

        Stop.IsVisible = model.Busy;
        Progress.IsVisible = model.Busy;
        Progress.Fraction = model.Progress;
        Usage.IsVisible = !model.Busy;
        // While busy, the progress label takes the counts text and the outcome is not read.
        if (model.Busy)
        {
            Counts.Text = model.ProgressLabel;
            return;
        }

        var outcome = model.Outcome;
        // With no outcome, usage and counts are cleared instead.
        if (outcome is null)
        {
            Usage.Usage = null;
            Counts.Text = string.Empty;
            return;
        }

        var diag = outcome.Diagnostics;
        Usage.Usage = diag.Usage;
        Usage.HeaviestUse = diag.HeaviestUse;
        Counts.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.UsageCounts, diag.TilesUsed, diag.LibraryCount, diag.TilesUnused);
    }

    /// <summary>
    /// Does nothing when the DataContext is not a MosaicViewModel.
    /// </summary>
    private void OnCancel(object? sender, RoutedEventArgs e) => (DataContext as MosaicViewModel)?.Cancel();
}
