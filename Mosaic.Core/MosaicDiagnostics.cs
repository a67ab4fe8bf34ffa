using System.Globalization;

namespace Mosaic.Core;

/// <summary>One band of the usage histogram: how many photographs were used that many times.</summary>
public sealed record UsageBand(string Label, int Tiles);

/// <summary>What was measured about a mosaic.</summary>
public sealed class MosaicDiagnostics
{
    /// <summary>A cell further than this delta E from its photograph reads as a wrong colour.</summary>
    private const double FarDeltaE = 20;

    /// <summary>The share of far cells past which the library is said to lack colours.</summary>
    private const double FarShare = 0.25;

    /// <summary>The share of cells past which one photograph is said to dominate.</summary>
    private const double HeavyShare = 0.1;

    /// <summary>The histogram's bands: the least use each counts, with its label.</summary>
    private static readonly (int From, string Label)[] Bands = [(0, "0"), (1, "1"), (2, "2–3"), (4, "4–7"), (8, "8+")];

    public static MosaicDiagnostics Of(MosaicGrid grid, MosaicPlan plan, int libraryCount, TextPlan? text)
    {
        ArgumentNullException.ThrowIfNull(grid);
        ArgumentNullException.ThrowIfNull(plan);
        // A cell given a word shows the word, not its photograph, so it uses none.
        var worded = text?.Cells.Select(c => c.Cell).ToHashSet() ?? [];
        var usage = new int[libraryCount];
        for (var cell = 0; cell < plan.Tiles.Count; cell++)
        {
            if (!worded.Contains(cell))
            {
                usage[plan.Tiles[cell]]++;
            }
        }

        var cells = Math.Max(1, grid.CellCount);
        var heaviest = usage.Length == 0 ? 0 : usage.Max();
        var far = (double)plan.DeltaE.Count(d => d > FarDeltaE) / cells;
        var warnings = new List<string>();
        if (far > FarShare)
        {
            warnings.Add(string.Format(CultureInfo.CurrentCulture, Strings.ManyCellsFar, far, FarDeltaE));
        }

        // A handful of uses is no domination, however small the grid.
        if (heaviest > 2 && heaviest > HeavyShare * cells)
        {
            warnings.Add(string.Format(CultureInfo.CurrentCulture, Strings.OneTileDominates,
                (double)heaviest / cells, heaviest));
        }

        var used = usage.Count(u => u > 0);
        return new MosaicDiagnostics
        {
            MeanDeltaE = plan.MeanDeltaE,
            WorstDeltaE = plan.WorstDeltaE,
            TilesUsed = used,
            TilesUnused = libraryCount - used,
            LibraryCount = libraryCount,
            TextCells = worded.Count,
            TextShare = (double)worded.Count / cells,
            Histogram = [.. Bands.Select((band, i) => new UsageBand(band.Label, usage.Count(u =>
                u >= band.From && (i == Bands.Length - 1 || u < Bands[i + 1].From))))],
            Usage = usage,
            HeaviestUse = heaviest,
            Warnings = warnings,
        };
    }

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
