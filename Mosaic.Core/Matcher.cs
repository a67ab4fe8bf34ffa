namespace Mosaic.Core;

/// <summary>How far matching has got.</summary>
public readonly record struct MatchProgress(int Matched, int Total);

/// <summary>The library's tiles as matching searches them, near copies collapsed when asked.</summary>
public sealed class CandidateIndex
{
    /// <summary>Builds the index.</summary>
    public static CandidateIndex Build(IReadOnlyList<LibraryTile> tiles, MatchingSettings matching,
        CancellationToken cancellationToken) => throw new NotImplementedException();

    /// <summary>Gets how many tiles may be chosen.</summary>
    public int Count => throw new NotImplementedException();

    /// <summary>Gets how many near copies were dropped.</summary>
    public int Collapsed => throw new NotImplementedException();
}

/// <summary>Which tile each cell gets.</summary>
public sealed class MosaicPlan
{
    /// <summary>Gets the chosen tile of each cell, as an index into the library's tiles, row after row.</summary>
    public required IReadOnlyList<int> Tiles { get; init; }

    /// <summary>Gets the delta E between each cell and its tile.</summary>
    public required IReadOnlyList<double> DeltaE { get; init; }

    public double MeanDeltaE => DeltaE.Count == 0 ? 0 : DeltaE.Average();

    public double WorstDeltaE => DeltaE.Count == 0 ? 0 : DeltaE.Max();
}

/// <summary>Chooses a tile for every cell.</summary>
public static class Matcher
{
    public static MosaicPlan Match(MosaicGrid grid, CandidateIndex index, MatchingSettings matching, int seed,
        IProgress<MatchProgress>? progress, CancellationToken cancellationToken)
        => throw new NotImplementedException();
}
