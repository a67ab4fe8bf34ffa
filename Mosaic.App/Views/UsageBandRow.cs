using Avalonia.Controls;

namespace Mosaic.App.Views;

/// <summary>One palette entry's label and tile count, plus the filled and empty parts of its band row.</summary>
public sealed record UsageBandRow(
    string Label,
    int Tiles,
    GridLength Filled,
    GridLength Empty);
