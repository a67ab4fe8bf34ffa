using Mosaic.Core;

namespace Mosaic.App.Model;

/// <summary>The stages of a run, in the order they run.</summary>
public enum PipelineStage
{
    Library,
    Grid,
    Index,
    Match,
    Text,
    Composite,
}

/// <summary>What one cell of the preview asked for and what it got.</summary>
/// <param name="Target">The target's mean colour over the cell.</param>
/// <param name="Chosen">The mean colour of the photograph chosen for it.</param>
/// <param name="Label">The word drawn in the cell, or else a name for the target colour.</param>
/// <param name="IsText">Whether <paramref name="Label"/> is a word drawn in the cell.</param>
/// <param name="DeltaE">The distance between the two colours.</param>
public sealed record CellInspection(Rgb24 Target, Rgb24 Chosen, string Label, bool IsText, double DeltaE);

/// <summary>One finished run: the preview picture and everything it was made from.</summary>
/// <remarks>Export reads the analysis, plan and catalogue from here, so it draws what the preview showed.</remarks>
public sealed class PreviewOutcome
{
    // A few everyday names; a cell is called by the nearest of them in L*a*b*.
    private static readonly (string Name, Lab Colour)[] Names = new (string, Rgb24)[]
    {
        ("black", new(0, 0, 0)), ("dark grey", new(70, 70, 70)), ("grey", new(128, 128, 128)),
        ("light grey", new(195, 195, 195)), ("white", new(255, 255, 255)), ("red", new(200, 30, 35)),
        ("dark red", new(115, 20, 25)), ("orange", new(240, 135, 25)), ("brown", new(120, 75, 40)),
        ("beige", new(220, 200, 165)), ("yellow", new(240, 215, 40)), ("olive", new(120, 120, 30)),
        ("green", new(50, 160, 60)), ("dark green", new(25, 80, 35)), ("teal", new(20, 128, 128)),
        ("sky blue", new(125, 185, 235)), ("blue", new(35, 75, 200)), ("navy", new(20, 30, 95)),
        ("purple", new(120, 50, 150)), ("pink", new(240, 150, 185)),
    }.Select(n => (n.Item1, n.Item2.ToLab())).ToArray();

    public required Project Project { get; init; }

    public required LibraryCatalog Catalog { get; init; }

    /// <summary>Gets the grid at the preview's size; its cells are <see cref="Image"/>'s pixels.</summary>
    public required MosaicGrid Grid { get; init; }

    public required TargetAnalysis Analysis { get; init; }

    public required MosaicPlan Plan { get; init; }

    /// <summary>Gets the words drawn, or <c>null</c> when there are none.</summary>
    public TextPlan? Text { get; init; }

    public required PreviewResult Image { get; init; }

    public required MosaicDiagnostics Diagnostics { get; init; }

    /// <summary>Gets how many tiles had to be decoded from their files to draw the preview.</summary>
    public int Decodes { get; init; }

    /// <summary>Gets the first stage that ran to make this outcome.</summary>
    public PipelineStage From { get; init; }

    /// <summary>Gets how long the run took.</summary>
    public TimeSpan Elapsed { get; init; }

    /// <summary>The cell under a pixel of <see cref="Image"/>, or <c>null</c> outside the grid.</summary>
    public CellInspection? Inspect(int x, int y)
    {
        if (x < 0 || y < 0) return null;
        int column = x / Grid.CellWidth, row = y / Grid.CellHeight;
        if (column >= Grid.Columns || row >= Grid.Rows) return null;

        int cell = row * Grid.Columns + column;
        Rgb24 target = Grid.Colors[cell];
        string? word = Text?.WordAt(cell);
        return new CellInspection(target, Catalog.Tiles[Plan.Tiles[cell]].Mean,
            word ?? NameOf(target), word is not null, Plan.DeltaE[cell]);
    }

    private static string NameOf(Rgb24 colour)
    {
        Lab lab = colour.ToLab();
        return Names.MinBy(n => n.Colour.DeltaE(lab)).Name;
    }
}
