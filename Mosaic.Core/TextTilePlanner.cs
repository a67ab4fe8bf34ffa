namespace Mosaic.Core;

/// <summary>How far text planning has got.</summary>
public readonly record struct TextProgress(int Considered, int Total);

/// <summary>One cell given a word.</summary>
public sealed record TextCell(int Cell, string Word, double RotationDegrees);

/// <summary>Which cells get words, and which words.</summary>
public sealed class TextPlan
{
    public required IReadOnlyList<TextCell> Cells { get; init; }

    public IReadOnlyList<string> Warnings { get; init; } = [];

    /// <summary>The word of a cell, or <c>null</c> when it has none.</summary>
    public string? WordAt(int cell) => throw new NotImplementedException();

    public string Summarise() => throw new NotImplementedException();

    /// <summary>Draws the cell's word, if it has one, over the cell's rectangle on a canvas.</summary>
    internal void Draw(SkiaSharp.SKCanvas canvas, int cell, SkiaSharp.SKRect rectangle, Rgb24 target)
        => throw new NotImplementedException();
}

/// <summary>The font words are measured and drawn with.</summary>
public sealed class SkiaGlyphMetrics : IDisposable
{
    /// <summary>Gets the family actually opened.</summary>
    public string FamilyName => throw new NotImplementedException();

    public void Dispose()
    {
    }
}

/// <summary>Picks words for cells.</summary>
public static class StringSelector
{
    /// <summary>How many words a list needs so none repeats within <paramref name="radius"/> cells.</summary>
    public static int MinimumStringsFor(int radius) => throw new NotImplementedException();
}

/// <summary>Plans the words drawn as tiles.</summary>
public static class TextTilePlanner
{
    public static SkiaGlyphMetrics OpenFont(TextTileSettings settings) => throw new NotImplementedException();

    public static TextPlan Plan(Project project, MosaicGrid grid, MosaicPlan plan, SkiaGlyphMetrics metrics,
        IProgress<TextProgress>? progress, CancellationToken cancellationToken)
        => throw new NotImplementedException();
}
