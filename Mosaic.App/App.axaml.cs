using System;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Mosaic.App.Views;
using Mosaic.App.ViewModels;
using Mosaic.App.Theme;
using Mosaic.Core;

namespace Mosaic.App;

public sealed class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        // Set after loading XAML so markup can't overwrite it.
        Name = "Magic Photo Mosaic Maker";
        Palette.Install(Resources);
        // Last-resort net: a misbehaving component's event handler must never take
        // the app down. Anything that reaches this is a bug — the log says so.
        Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            Trace.WriteLine(e.Exception);
            e.Handled = true;
        };
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = Start(Acceptance.DefaultPath, () => Open(desktop));
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Opens the main window directly once the current notice has been accepted;
    /// otherwise shows the notice first. Accepting remembers the notice, opens the main
    /// window and closes the notice.</summary>
    internal static Window Start(string acceptance, Func<Window> open)
    {
        // Already accepted: no notice, the main window becomes the startup window directly.
        if (Acceptance.IsAccepted(acceptance)) return open();

        var notice = AboutWindow.ForFirstRun();
        notice.Accepted += delegate
        {
            // Remembered before opening, so a failure building the main window still leaves
            // acceptance recorded.
            Acceptance.Accept(acceptance);
            // Open before Close: closing the only visible window first could end a desktop
            // lifetime that shuts down on last window close.
            open().Show();
            notice.Close();
        };
        return notice;
    }

    private static MainWindow Open(IClassicDesktopStyleApplicationLifetime desktop)
    {
        var model = new MosaicViewModel(IndexCache.OpenOrRebuild(AppPaths.DefaultCachePath));
        // The view model owns the index cache; it's released at shutdown, not on window close.
        desktop.ShutdownRequested += (_, _) => model.Dispose();
        var main = new MainWindow { DataContext = model };
        // Repoints the lifetime's main window from the notice to this one, so closing the notice
        // doesn't count as closing the app.
        desktop.MainWindow = main;
        return main;
    }
}
