using System.Globalization;
using SkiaSharp;

namespace Mosaic.Core;

/// <summary>How far text planning has got.</summary>
public readonly record struct TextProgress(int Considered, int Total);

/// <summary>One cell given a word.</summary>
public sealed record TextCell(int Cell, string Word, double RotationDegrees);

/// <summary>Which cells get words, and which words.</summary>
public sealed class TextPlan
{
    private Dictionary<int, TextCell>? _byCell;

    public required IReadOnlyList<TextCell> Cells { get; init; }

    public IReadOnlyList<string> Warnings { get; init; } = [];

    /// <summary>Gets the typeface the words were measured with, so they are drawn with it too.</summary>
    internal SKTypeface Typeface { get; init; } = SKTypeface.Default;

    internal TextTileMode Mode { get; init; }

    internal int CellCount { get; init; }

    /// <summary>Gets each word's ink bounds at a text size of one pixel, as planning measured them.</summary>
    internal IReadOnlyDictionary<string, SKRect> Bounds { get; init; } = new Dictionary<string, SKRect>();

    /// <summary>The word of a cell, or <c>null</c> when it has none.</summary>
    public string? WordAt(int cell) => Find(cell)?.Word;

    public string Summarise()
        => string.Format(CultureInfo.CurrentCulture, Strings.TextSummary, Cells.Count, CellCount, Mode);

    /// <summary>Draws the cell's word, if it has one, over the cell's rectangle on a canvas.</summary>
    /// <remarks>
    /// The word is clipped to its rectangle, so a picture drawn band by band comes out the same as
    /// one drawn whole. Renderers may call this from several threads: nothing shared is changed.
    /// </remarks>
    internal void Draw(SKCanvas canvas, int cell, SKRect rectangle, Rgb24 target)
    {
        if (Find(cell) is not { } text)
        {
            return;
        }

        using var fill = new SKPaint { Color = new SKColor(target.R, target.G, target.B) };
        // Black or white, whichever is further from the target's lightness, over the flat target colour.
        using var ink = new SKPaint
        {
            Color = target.ToLab().L > 50 ? SKColors.Black : SKColors.White,
            IsAntialias = true,
        };
        using var font = SkiaGlyphMetrics.NewFont(Typeface);
        var unit = Bounds[text.Word];
        font.Size = TextTilePlanner.FittedSize(unit, text.RotationDegrees, rectangle.Width, rectangle.Height);

        canvas.DrawRect(rectangle, fill);
        canvas.Save();
        canvas.ClipRect(rectangle);
        canvas.Translate(rectangle.MidX, rectangle.MidY);
        canvas.RotateDegrees((float)text.RotationDegrees);
        canvas.DrawText(text.Word, -unit.MidX * font.Size, -unit.MidY * font.Size, font, ink);
        canvas.Restore();
    }

    // A race here only builds the same dictionary twice.
    private TextCell? Find(int cell) => (_byCell ??= Cells.ToDictionary(c => c.Cell)).GetValueOrDefault(cell);
}

/// <summary>The font words are measured and drawn with.</summary>
public sealed class SkiaGlyphMetrics : IDisposable
{
    // Words are measured at a size where the outlines are exact, then scaled.
    private const float ReferenceSize = 64;

    private readonly SKFont _font;

    internal SkiaGlyphMetrics(SKTypeface typeface)
    {
        Typeface = typeface;
        _font = NewFont(typeface);
    }

    /// <summary>Gets the family actually opened.</summary>
    public string FamilyName => Typeface.FamilyName;

    internal SKTypeface Typeface { get; }

    /// <summary>The ink bounds of a word at a text size of one pixel.</summary>
    internal SKRect Measure(string word)
    {
        _font.MeasureText(word, out var bounds);
        var scale = 1 / _font.Size;
        return new SKRect(bounds.Left * scale, bounds.Top * scale, bounds.Right * scale, bounds.Bottom * scale);
    }

    internal static SKFont NewFont(SKTypeface typeface)
        => new(typeface, ReferenceSize) { Subpixel = true, Edging = SKFontEdging.Antialias };

    /// <remarks>
    /// Skia's font manager hands one shared typeface to everyone who asks for a family (the app's
    /// own text included), so only the font made here is disposed, never the typeface.
    /// </remarks>
    public void Dispose() => _font.Dispose();
}

/// <summary>Picks words for cells.</summary>
public static class StringSelector
{
    /// <summary>How many words a list needs so none repeats within <paramref name="radius"/> cells.</summary>
    public static int MinimumStringsFor(int radius) => (2 * radius + 1) * (2 * radius + 1);

    /// <summary>The widest radius, up to <paramref name="radius"/>, that <paramref name="count"/> words keep free of repeats.</summary>
    internal static int RadiusFor(int count, int radius) => Math.Min(radius, ((int)Math.Sqrt(count) - 1) / 2);

    /// <summary>Picks a word for a cell from a list long enough for <paramref name="radius"/>.</summary>
    /// <remarks>
    /// Each cell falls in one of (2r+1)² slots by its column and row modulo 2r+1, so two cells within
    /// r of each other never share a slot; each word belongs to one slot, so no word repeats within r.
    /// </remarks>
    internal static string Pick(IReadOnlyList<string> words, int radius, int column, int row, Random random)
    {
        var side = 2 * radius + 1;
        var slots = side * side;
        var slot = row % side * side + column % side;
        return words[slot + slots * random.Next((words.Count - slot + slots - 1) / slots)];
    }
}

/// <summary>Plans the words drawn as tiles.</summary>
public static class TextTilePlanner
{
    // Under this text size, in pixels, a word cannot be read.
    private const double LegibleSize = 6;

    // The share of the cell's width and height a word may take.
    private const double Margin = 0.9;

    /// <summary>Opens the family asked for, or the default one when none is asked or it is not installed.</summary>
    public static SkiaGlyphMetrics OpenFont(TextTileSettings settings)
        => new((settings.FontFamily is { Length: > 0 } family ? SKFontManager.Default.MatchFamily(family) : null)
               ?? SKTypeface.Default);

    /// <summary>Chooses the cells that get words, their words and their turns.</summary>
    public static TextPlan Plan(Project project, MosaicGrid grid, MosaicPlan plan, SkiaGlyphMetrics metrics,
        IProgress<TextProgress>? progress, CancellationToken cancellationToken)
    {
        var settings = project.Text;
        var empty = new TextPlan { Cells = [], Mode = settings.Mode, CellCount = grid.CellCount, Typeface = metrics.Typeface };
        if (settings.Mode == TextTileMode.Off || settings.Strings.Count == 0)
        {
            return empty;
        }

        var random = new Random(project.Seed);
        var words = settings.Strings.Entries.ToArray();
        random.Shuffle(words);
        var chosen = settings.Mode == TextTileMode.QuotaSpread
            ? Spread(grid, (int)(settings.QuotaShare * grid.CellCount), random, cancellationToken)
            : Enumerable.Range(0, plan.DeltaE.Count)
                .Where(c => plan.DeltaE[c] > settings.Threshold)
                .OrderByDescending(c => plan.DeltaE[c])
                .Take((int)(settings.MaximumShare * grid.CellCount))
                .ToList();

        var warnings = new List<string>();
        var radius = StringSelector.RadiusFor(words.Length, settings.ProximityRadius);
        if (radius < settings.ProximityRadius)
        {
            warnings.Add(string.Format(CultureInfo.CurrentCulture, Strings.TextListShort, words.Length,
                StringSelector.MinimumStringsFor(settings.ProximityRadius), settings.ProximityRadius));
        }

        var bounds = new Dictionary<string, SKRect>();
        var cells = new List<TextCell>(chosen.Count);
        var step = Math.Max(1, chosen.Count / 100);
        foreach (var cell in chosen)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var word = StringSelector.Pick(words, radius, cell % grid.Columns, cell / grid.Columns, random);
            var angle = (random.NextDouble() * 2 - 1) * settings.MaximumRotationDegrees;
            if (!bounds.TryGetValue(word, out var unit))
            {
                bounds[word] = unit = metrics.Measure(word);
                // Judged at the first cell the word lands in; its turn there changes the fit only a little.
                if (FittedSize(unit, angle, grid.CellWidth, grid.CellHeight) < LegibleSize)
                {
                    warnings.Add(string.Format(CultureInfo.CurrentCulture, Strings.TextWordTooLong, word,
                        grid.CellWidth, grid.CellHeight));
                }
            }

            cells.Add(new TextCell(cell, word, angle));
            if (cells.Count % step == 0 || cells.Count == chosen.Count)
            {
                progress?.Report(new TextProgress(cells.Count, chosen.Count));
            }
        }

        return new TextPlan
        {
            Cells = cells, Warnings = warnings, Mode = settings.Mode, CellCount = grid.CellCount, Typeface = metrics.Typeface,
            Bounds = bounds,
        };
    }

    /// <summary>The text size at which a word, its ink bounds at size one given, fits its cell turned.</summary>
    internal static float FittedSize(SKRect unit, double degrees, double cellWidth, double cellHeight)
    {
        double radians = Math.Abs(degrees) * Math.PI / 180, cos = Math.Cos(radians), sin = Math.Sin(radians);
        var width = unit.Width * cos + unit.Height * sin;
        var height = unit.Width * sin + unit.Height * cos;
        return (float)(Margin * Math.Min(cellWidth / Math.Max(width, 1e-3), cellHeight / Math.Max(height, 1e-3)));
    }

    /// <summary>Cells spread evenly over the grid, as many as asked.</summary>
    /// <remarks>
    /// The R2 sequence (the golden ratio generalised to two dimensions) stays even in both
    /// directions for any count; a plain stride through the rows would line words up in columns
    /// whenever it divides the width. The seed only moves where the sequence starts.
    /// </remarks>
    private static List<int> Spread(MosaicGrid grid, int count, Random random, CancellationToken cancellationToken)
    {
        const double StepX = 0.7548776662466927, StepY = 0.5698402909980532;
        double x = random.NextDouble(), y = random.NextDouble();
        var taken = new bool[grid.CellCount];
        var cells = new List<int>(count);
        while (cells.Count < count)
        {
            cancellationToken.ThrowIfCancellationRequested();
            x = (x + StepX) % 1;
            y = (y + StepY) % 1;
            var cell = (int)(y * grid.Rows) * grid.Columns + (int)(x * grid.Columns);
            if (!taken[cell])
            {
                taken[cell] = true;
                cells.Add(cell);
            }
        }

        return cells;
    }
}
