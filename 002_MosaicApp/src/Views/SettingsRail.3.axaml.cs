using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Mosaic.App.Dialogs;

namespace Mosaic.App.Views;

/// <summary>The settings rail: assembly and rendering (UX-SPEC.md §8.2).</summary>
public sealed partial class SettingsRail : UserControl
{
    /// <summary>
    /// The layout and bindings live in the markup; this only loads it.
    /// </summary>
    public SettingsRail() => InitializeComponent();
}
