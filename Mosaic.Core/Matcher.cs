using System.Numerics;

namespace Mosaic.Core;

/// <summary>How far matching has got.</summary>
public readonly record struct MatchProgress(int Matched, int Total);

/// <summary>The library's tiles as matching searches them, near copies collapsed when asked.</summary>
public sealed class CandidateIndex
{
    private readonly int[] _sources;
    private readonly Lab[] _colors;

    private CandidateIndex(int[] sources, Lab[] colors, int collapsed)
    {
        _sources = sources;
        _colors = colors;
        Collapsed = collapsed;
    }

    /// <summary>Builds the index.</summary>
    public static CandidateIndex Build(IReadOnlyList<LibraryTile> tiles, MatchingSettings matching,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(tiles);
        ArgumentNullException.ThrowIfNull(matching);
        var kept = new List<int>();
        for (var i = 0; i < tiles.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Near copies lie few bits apart in the perceptual hash; the first of them stands for the rest.
            var hash = tiles[i].Hash;
            if (matching.CollapseNearDuplicates
                && kept.Exists(k => BitOperations.PopCount(tiles[k].Hash ^ hash) <= matching.NearDuplicateThreshold))
            {
                continue;
            }

            kept.Add(i);
        }

        return new CandidateIndex([.. kept], [.. kept.Select(k => tiles[k].MeanLab)], tiles.Count - kept.Count);
    }

    /// <summary>Gets how many tiles may be chosen.</summary>
    public int Count => _sources.Length;

    /// <summary>Gets how many near copies were dropped.</summary>
    public int Collapsed { get; }

    /// <summary>The index in the caller's tile list of a candidate.</summary>
    internal int SourceOf(int candidate) => _sources[candidate];

    /// <summary>The candidates nearest a colour by CIE76 delta E, nearest first, at most <paramref name="count"/>.</summary>
    /// <remarks>A linear scan: at a few thousand photographs it beats building a tree.</remarks>
    internal (int Candidate, double DeltaE)[] Nearest(Lab colour, int count)
    {
        var best = new (int Candidate, double DeltaE)[Math.Min(count, _colors.Length)];
        var filled = 0;
        for (var candidate = 0; candidate < _colors.Length; candidate++)
        {
            var distance = colour.DeltaE(_colors[candidate]);
            if (filled == best.Length && distance >= best[^1].DeltaE)
            {
                continue;
            }

            // Insertion into the short sorted list; the farthest falls off the end when it is full.
            var at = filled < best.Length ? filled++ : best.Length - 1;
            for (; at > 0 && best[at - 1].DeltaE > distance; at--)
            {
                best[at] = best[at - 1];
            }

            best[at] = (candidate, distance);
        }

        return best;
    }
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
    /// <summary>How far, in cells either way, a tile already placed counts as nearby.</summary>
    private const int Neighbourhood = 2;

    /// <summary>Chooses, for each cell, the candidate of least delta E once reuse has been charged for.</summary>
    /// <remarks>
    /// Colour distance is CIE76 (<see cref="Lab.DeltaE"/>). Cells are visited in an order shuffled
    /// from the seed, so that reuse penalties do not pile up at one corner, and one seed gives one plan.
    /// </remarks>
    public static MosaicPlan Match(MosaicGrid grid, CandidateIndex index, MatchingSettings matching, int seed,
        IProgress<MatchProgress>? progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(grid);
        ArgumentNullException.ThrowIfNull(index);
        ArgumentNullException.ThrowIfNull(matching);
        if (index.Count == 0)
        {
            throw new ArgumentException("There are no tiles to match.", nameof(index));
        }

        var cells = grid.CellCount;
        var chosen = new int[cells];
        Array.Fill(chosen, -1);
        var deltaE = new double[cells];
        var uses = new int[index.Count];
        var order = Enumerable.Range(0, cells).ToArray();
        new Random(seed).Shuffle(order);
        var nearby = new HashSet<int>();
        var step = Math.Max(1, cells / 100);
        for (var done = 0; done < cells; done++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var cell = order[done];
            int column = cell % grid.Columns, row = cell / grid.Columns;
            nearby.Clear();
            for (var y = Math.Max(0, row - Neighbourhood); y <= Math.Min(grid.Rows - 1, row + Neighbourhood); y++)
            {
                for (var x = Math.Max(0, column - Neighbourhood); x <= Math.Min(grid.Columns - 1, column + Neighbourhood); x++)
                {
                    if (chosen[y * grid.Columns + x] is var placed and >= 0)
                    {
                        nearby.Add(placed);
                    }
                }
            }

            var bestScore = double.MaxValue;
            foreach (var (candidate, distance) in index.Nearest(grid.Colors[cell].ToLab(), matching.CandidateCount))
            {
                var score = distance + matching.GlobalReuseWeight * uses[candidate]
                    + (nearby.Contains(candidate) ? matching.LocalReuseWeight : 0);
                if (score < bestScore)
                {
                    bestScore = score;
                    chosen[cell] = candidate;
                    deltaE[cell] = distance;
                }
            }

            uses[chosen[cell]]++;
            if ((done + 1) % step == 0 || done + 1 == cells)
            {
                progress?.Report(new MatchProgress(done + 1, cells));
            }
        }

        return new MosaicPlan { Tiles = Array.ConvertAll(chosen, index.SourceOf), DeltaE = deltaE };
    }
}
