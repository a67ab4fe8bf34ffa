using System;
using Avalonia.Controls;
using Avalonia.Input;
using Mosaic.Core;

namespace Mosaic.App.Views;

// The About window. It also serves as the first-run prompt (see ForFirstRun).
// It is laid out in three bands -- header bar / scrollable body / footer bar.
public sealed partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        // On macOS the window buttons sit over the top-left of the client area,
        // so the heading is inset past them.
        if (OperatingSystem.IsMacOS())
            Heading.Margin = new Avalonia.Thickness(96, 0, 0, 0);
        // The version is formatted with the current culture.
        VersionLine.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.VersionLabel, Product.VersionOf(typeof(AboutWindow).Assembly));
    }

    /// <summary>Raised when the user presses Accept on the first-run flavour of the window.</summary>
    public event EventHandler? Accepted;

    /// <summary>The first-run flavour of the window: centred on screen, with the
    /// prompt and the Quit / Accept buttons shown, and the licences section and the
    /// Close button hidden.</summary>
    public static AboutWindow ForFirstRun()
    {
        // This overrides the CenterOwner placement set in the XAML.
        var window = new AboutWindow { WindowStartupLocation = WindowStartupLocation.CenterScreen };
        window.Prompt.IsVisible = window.Quit.IsVisible = window.Accept.IsVisible = true;
        window.LicencesHeading.IsVisible = window.LicencesNote.IsVisible = window.ShowLicences.IsVisible = false;
        // Dismiss is hidden so that Quit and Accept are the only ways out of the first-run prompt.
        window.Dismiss.IsVisible = false;
        return window;
    }

    private void OnBarPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts a window drag. Other buttons on the bar do nothing.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    // The licences open in a second window, modal over this one.
    private void OnShowLicences(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        new LicencesWindow().ShowDialog(this);
    }

    private void OnAccept(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Accept only raises the event and leaves the window open, so the caller decides when to
        // close it. Quit closes without raising it, and that is the only way the caller can tell
        // the user refused.
        Accepted?.Invoke(this, EventArgs.Empty);
    }

    private void OnClose(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Close();
    }
}
