namespace Mosaic.Core;

/// <summary>One band of the usage histogram: how many photographs were used that many times.</summary>
public sealed record UsageBand(string Label, int Tiles);

/// <summary>What was measured about a mosaic.</summary>
public sealed class MosaicDiagnostics
{
    public static MosaicDiagnostics Of(MosaicGrid grid, MosaicPlan plan, int libraryCount, TextPlan? text)
        => throw new NotImplementedException();

    public double MeanDeltaE { get; init; }
    public double WorstDeltaE { get; init; }
    public int TilesUsed { get; init; }
    public int TilesUnused { get; init; }
    public int LibraryCount { get; init; }
    public int TextCells { get; init; }
    public double TextShare { get; init; }
    public IReadOnlyList<UsageBand> Histogram { get; init; } = [];

    /// <summary>Gets how often each library tile was used, by its index.</summary>
    public IReadOnlyList<int> Usage { get; init; } = [];

    /// <summary>Gets the most uses of any one tile.</summary>
    public int HeaviestUse { get; init; }

    public IReadOnlyList<string> Warnings { get; init; } = [];
}
