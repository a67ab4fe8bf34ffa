using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Mosaic.App.ViewModels;
using System;
using System.IO;

namespace Mosaic.App.Views;

public sealed partial class SettingsRail : UserControl
{
    public SettingsRail()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Typed <c>DataContext</c>. It is null when no model is set, and the pickers tolerate that.
    /// </summary>
    private MosaicViewModel? Model => DataContext as MosaicViewModel;

    // Measure at a width snapped down to whole device pixels, so that repeated layout passes
    // with the same input give the same desired size. Arrange is left alone.
    protected override Size MeasureOverride(Size availableSize)
    {
        double scale = LayoutHelper.GetLayoutScale(this);
        // With scale 1.5 and 201 available pixels, 201 × 1.5 = 301.5 floors to 301, giving 301 /
        // 1.5 ≈ 200.67, which maps to exactly 301 device pixels.
        return base.MeasureOverride(availableSize.WithWidth(Math.Floor(availableSize.Width * scale) / scale));
    }

    private async void OnBrowseTarget(object? sender, RoutedEventArgs e)
    {
        // The handler is async void, so any early exit here must happen before awaiting; no
        // TopLevel means the control is detached and there is no storage provider to ask.
        if (Model is null || TopLevel.GetTopLevel(this) is not { } top)
            return;
        var picks = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Strings.ChooseTarget,
            AllowMultiple = false,
            FileTypeFilter = [OpenableImages]
        });
        // An empty list means the picker was cancelled. A pick with no local path, such as a
        // provider-only item, leaves the model unchanged.
        if (picks.Count > 0 && picks[0].TryGetLocalPath() is { } path)
            Model.TargetPath = path;
    }

    private async void OnBrowseLibrary(object? sender, RoutedEventArgs e)
    {
        if (Model is null || TopLevel.GetTopLevel(this) is not { } top)
            return;
        var picks = await top.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Strings.ChooseLibrary,
            AllowMultiple = false
        });
        if (picks.Count > 0 && picks[0].TryGetLocalPath() is { } path)
            Model.LibraryPath = path;
    }

    private async void OnImportWords(object? sender, RoutedEventArgs e)
    {
        if (Model is null || TopLevel.GetTopLevel(this) is not { } top)
            return;
        var picks = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Strings.ImportWordList,
            AllowMultiple = false,
            FileTypeFilter = [TextFiles]
        });
        if (picks.Count > 0 && picks[0].TryGetLocalPath() is { } path)
            Import(Model, path);
    }

    /// <summary>
    /// Imports a word list into the model, reporting rather than throwing when the file can't
    /// be read.
    /// </summary>
    internal static void Import(MosaicViewModel model, string file)
    {
        // Only read failures are caught, so a bad word list shows in the status line. Any other
        // exception still propagates out of the async void handler.
        try
        {
            model.ImportWords(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The exception message is shown as is, and the severity is set with it so the status
            // line renders it as an error.
            model.Status = ex.Message;
            model.StatusSeverity = Severity.Error;
        }
    }

    /// <summary>The image files the target picker offers.</summary>
    private static FilePickerFileType OpenableImages => new(Strings.FileTypeImages)
    {
        Patterns = ["*.jpg", "*.jpeg", "*.png", "*.webp", "*.bmp", "*.tif", "*.tiff"]
    };

    /// <summary>The plain-text word list format.</summary>
    private static FilePickerFileType TextFiles => new(Strings.FileTypeText) { Patterns = ["*.txt"] };
}
