using System;
using System.Collections.Generic;
using System.IO;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Mosaic.App.ViewModels;
using Mosaic.Core;

namespace Mosaic.App.Views;

/// <summary>
/// The main window: the title bar on top, the tuning rail at left, the canvas beside it
/// and the status strip beneath.  Dropping a file on the window loads it — a folder as the
/// library, a <c>.mosaic</c> document as a session, and an image as the target.
/// </summary>
public sealed partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragOverEvent, OnDragOver);
        AddHandler(DragDrop.DropEvent, OnDrop);
    }

    private MosaicViewModel? Model => DataContext as MosaicViewModel;

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // Offers a copy only when at least one dropped item has a local path, so non-file data is
        // refused.
        e.DragEffects = Paths(e).Count > 0 ? DragDropEffects.Copy : DragDropEffects.None;
    }

    private void OnDrop(object? sender, DragEventArgs e)
    {
        MosaicViewModel? model = Model;
        if (model is null)
        {
            return;
        }
        // Every dropped path is applied in order, so with several of the same kind the last one
        // wins.
        foreach (string path in Paths(e))
        {
            // Folders are tested first; anything that is neither a folder nor a .mosaic file,
            // whatever its extension, becomes the target.
            if (Directory.Exists(path))
            {
                model.LibraryPath = path;
            }
            else if (string.Equals(
                Path.GetExtension(path), ProjectFile.Extension, StringComparison.OrdinalIgnoreCase))
            {
                model.Open(path);
            }
            else
            {
                model.TargetPath = path;
            }
        }
    }

    private static List<string> Paths(DragEventArgs e)
    {
        List<string> paths = new();
        foreach (IStorageItem item in e.DataTransfer?.TryGetFiles() ?? Array.Empty<IStorageItem>())
        {
            // Items without a local file-system path are skipped.
            if (item.TryGetLocalPath() is { } path)
            {
                paths.Add(path);
            }
        }
        return paths;
    }
}
