using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Mosaic.App.ViewModels;
using Mosaic.Core;

namespace Mosaic.App.Views;

/// <summary>The custom title bar that replaces the native window chrome.</summary>
public sealed partial class TitleBar : UserControl
{
    /// <summary>
    /// The space the platform's own buttons need on macOS, in points.
    /// </summary>
    private const double TrafficLightWidth = 78;

    /// <summary>The view model this bar drives, or <see langword="null"/> before one is set.</summary>
    private MosaicViewModel? Model => DataContext as MosaicViewModel;

    /// <inheritdoc/>
    public TitleBar()
    {
        InitializeComponent();

        // macOS keeps its buttons and paints them over the left edge. Reserve that
        // space and drop the app's own, so the title never draws under them.
        if (OperatingSystem.IsMacOS())
        {
            TrafficLightInset.Width = TrafficLightWidth;
            WindowButtons.IsVisible = false;
        }
    }

    /// <inheritdoc/>
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);

        // The strip between the controls is what the user reads as the title bar, so a
        // drag anywhere on it moves the window. A press that starts on a button stays
        // with the button.
        var pressed = e.GetCurrentPoint(this).Properties.IsLeftButtonPressed;
        if (pressed && e.Source is not Button && TopLevel.GetTopLevel(this) is Window window)
        {
            window.BeginMoveDrag(e);
        }
    }

    private async void OnOpenProject(object? sender, RoutedEventArgs e)
    {
        // Every handler does nothing while no MosaicViewModel is the data context.
        if (Model is not { } model) return;
        if (await Pick(ProjectFiles) is { } path) model.Open(path);
    }

    private async void OnSaveProject(object? sender, RoutedEventArgs e)
    {
        if (Model is not { } model) return;

        var path = await Save(Strings.SaveProject, ProjectFiles, ProjectFile.Extension);
        if (path is not null) model.Save(path);
    }

    private async void OnExport(object? sender, RoutedEventArgs e)
    {
        if (Model is not { } model) return;

        var path = await Save(Strings.ExportMosaic, ExportableImages, ".png");
        // The export path may have any of the output extensions, not only the suggested ".png".
        if (path is not null) await model.ExportAsync(path);
    }

    private void OnAbout(object? sender, RoutedEventArgs e)
    {
        new AboutWindow().ShowDialog(Window());
    }

    private async Task<string?> Pick(FilePickerFileType type)
    {
        // Before the bar is attached to a top level there is no storage provider, so this acts as
        // a cancel.
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return null;

        var chosen = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
            FileTypeFilter = [type],
        });

        // A cancelled picker returns an empty list. A file with no local path, such as one from a
        // non-local provider, also yields null, so callers treat both like a cancel.
        return chosen.Count > 0 ? chosen[0].TryGetLocalPath() : null;
    }

    private async Task<string?> Save(string title, FilePickerFileType type, string extension)
    {
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return null;

        var saved = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            FileTypeChoices = [type],
            DefaultExtension = extension.TrimStart('.'),
            SuggestedFileName = Suggest(extension),
        });

        // Null when the dialog is cancelled or the chosen file has no local path.
        return saved?.TryGetLocalPath();
    }

    private string Suggest(string extension)
    {
        var source = Model?.TargetPath;
        // With a target at "/photos/beach.jpg" and ".png", this suggests "beach-mosaic.png".
        // Without a target it is "mosaic.png".
        return source is null
            ? "mosaic" + extension
            : SafeFileName.Sanitise(System.IO.Path.GetFileNameWithoutExtension(source) + "-mosaic" + extension);
    }

    private void OnMinimise(object? sender, RoutedEventArgs e) => Window().WindowState = WindowState.Minimized;

    /// <summary>
    /// This toggles the window, so a second press restores it from maximised.
    /// </summary>
    private void OnMaximise(object? sender, RoutedEventArgs e) =>
        Window().WindowState = Window().WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;

    private void OnClose(object? sender, RoutedEventArgs e) => Window().Close();

    /// <summary>
    /// The window buttons and About assume the bar sits inside a Window, and they throw rather than
    /// act on another root.
    /// </summary>
    private Window Window() => TopLevel.GetTopLevel(this) as Window
        ?? throw new InvalidOperationException("The title bar is not in a window.");

    /// <summary>The project file type, for open and save alike.</summary>
    private static FilePickerFileType ProjectFiles => new(Strings.FileTypeProject)
    {
        Patterns = ["*" + ProjectFile.Extension],
    };

    /// <summary>The images the app writes, as a pick type.</summary>
    private static FilePickerFileType ExportableImages => new(Strings.FileTypeImages)
    {
        Patterns = [.. OutputFormats.Extensions.Select(extension => "*" + extension)],
    };
}
