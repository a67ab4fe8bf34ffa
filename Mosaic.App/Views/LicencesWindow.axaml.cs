using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Mosaic.App.Views;

/// <summary>
/// The read-only licences window: the embedded notices in ordinal order of their names.
/// </summary>
public sealed partial class LicencesWindow : Window
{
    /// <summary>The directory the embedded notices live under.</summary>
    private const string Prefix = "Licences/";

    /// <summary>
    /// Builds the notice text once, when the window is created; resources added later are not
    /// picked up.
    /// </summary>
    public LicencesWindow()
    {
        InitializeComponent();
        if (OperatingSystem.IsMacOS())
        {
            // Keep the heading clear of the window's traffic lights.
            Heading.Margin = new Avalonia.Thickness(96, 0, 0, 0);
        }

        Assembly assembly = typeof(LicencesWindow).Assembly;
        // Ordinal ordering keeps the notice sequence the same on every machine and culture. Each
        // notice is trimmed and joined by one blank line, so an empty set leaves the text empty.
        Texts.Text = string.Join(
            "\n\n",
            assembly.GetManifestResourceNames()
                .Where(name => name.StartsWith(Prefix, StringComparison.Ordinal))
                .OrderBy(name => name, StringComparer.Ordinal)
                .Select(name =>
                {
                    using StreamReader reader = new(assembly.GetManifestResourceStream(name)!);
                    return reader.ReadToEnd().Trim();
                }));
    }

    private void OnBarPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button starts a window drag; other buttons on the bar do nothing.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
