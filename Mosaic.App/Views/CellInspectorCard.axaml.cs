using System.Globalization;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Mosaic.App.Model;
using Mosaic.App.Theme;
using Mosaic.Core;

namespace Mosaic.App.Views;

/// <summary>
/// What one cell wanted, what it got, and how far apart the two colours are.
/// </summary>
public sealed partial class CellInspectorCard : UserControl
{
    public CellInspectorCard() => this.InitializeComponent();

    /// <summary>The second line: the inspector's name for the cell, a colour name or the text in quotes.</summary>
    public string Naming => this.Label.Text!;

    public void Show(CellInspection? cell)
    {
        // A null inspection hides the card and keeps the previous swatches, label and delta text,
        // so Naming still returns the last shown label.
        this.IsVisible = cell is not null;
        if (cell is not { } c)
        {
            return;
        }

        this.TargetSwatch.Background = Fill(c.Target);
        this.ChosenSwatch.Background = Fill(c.Chosen);
        // Text cells are wrapped in the localised quote pattern; colour names are shown as given.
        this.Label.Text = c.IsText
            ? string.Format(CultureInfo.CurrentCulture, Strings.QuotedLabel, c.Label)
            : c.Label;
        // Two decimals in the current culture, so 3.456 shows as 3.46, or 3,46 where comma is the
        // decimal mark.
        this.DeltaE.Text = c.DeltaE.ToString("F2", CultureInfo.CurrentCulture);
    }

    /// <summary>Straight conversion, full opacity.</summary>
    private static IBrush Fill(Rgb24 colour)
        => new ImmutableSolidColorBrush(Palette.ToColor(colour));
}
