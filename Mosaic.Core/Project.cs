namespace Mosaic.Core;

/// <summary>Everything that decides one mosaic: the target, the library and how the two are joined.</summary>
/// <remarks>
/// Every part is a record, so two projects with the same settings are equal; the app keys its
/// stages on that equality.
/// </remarks>
public sealed record Project
{
    /// <summary>Gets the picture the mosaic recreates, or <c>null</c> before one is chosen.</summary>
    public string? TargetImagePath { get; init; }

    /// <summary>Gets a value indicating whether an oversized target is read through a smaller copy.</summary>
    public bool UseTargetProxy { get; init; }

    /// <summary>Gets the seed that orders the matching; one seed gives one plan.</summary>
    public int Seed { get; init; }

    /// <summary>Gets where the photographs come from and how they are cut.</summary>
    public LibrarySettings Library { get; init; } = new();

    /// <summary>Gets how the target is divided into cells.</summary>
    public GridSettings Grid { get; init; } = new();

    /// <summary>Gets how photographs are chosen for cells.</summary>
    public MatchingSettings Matching { get; init; } = new();

    /// <summary>Gets the words drawn as tiles, if any.</summary>
    public TextTileSettings Text { get; init; } = new();

    /// <summary>Gets the size, format and finish of the written picture.</summary>
    public RenderSettings Render { get; init; } = new();

    /// <summary>Checks every setting against its range.</summary>
    /// <returns>One sentence per problem; empty when the project is fine.</returns>
    public IReadOnlyList<string> Validate()
    {
        var problems = new List<string>();
        void Range(string name, double value, double minimum, double maximum)
        {
            // NaN fails both comparisons, so it is tested for on its own.
            if (double.IsNaN(value) || value < minimum || value > maximum)
            {
                problems.Add(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Strings.OutOfRange, name, value, minimum, maximum));
            }
        }

        Range(nameof(Library.ThumbnailSize), Library.ThumbnailSize, 8, 1024);
        Range(nameof(Library.TileAspectRatio), Library.TileAspectRatio, 0.2, 5);
        Range(nameof(Grid.TilesAcross), Grid.TilesAcross, 1, 2000);
        Range(nameof(Grid.ApproximateTileCount), Grid.ApproximateTileCount, 1, 1_000_000);
        Range(nameof(Matching.CandidateCount), Matching.CandidateCount, 1, 1000);
        Range(nameof(Matching.NearDuplicateThreshold), Matching.NearDuplicateThreshold, 0, 64);
        Range(nameof(Matching.GlobalReuseWeight), Matching.GlobalReuseWeight, 0, 10_000);
        Range(nameof(Matching.LocalReuseWeight), Matching.LocalReuseWeight, 0, 10_000);
        Range(nameof(Text.Threshold), Text.Threshold, 0, 200);
        Range(nameof(Text.MaximumRotationDegrees), Text.MaximumRotationDegrees, 0, 90);
        Range(nameof(Text.ProximityRadius), Text.ProximityRadius, 0, 100);
        Range(nameof(Text.QuotaShare), Text.QuotaShare, 0, 1);
        Range(nameof(Text.MaximumShare), Text.MaximumShare, 0, 1);
        Range(nameof(Render.ColorCorrectionBlend), Render.ColorCorrectionBlend, 0, 1);
        Range(nameof(Render.LongestEdgePixels), Render.LongestEdgePixels, 16, 60_000);
        Range(nameof(Render.LongestEdgeInches), Render.LongestEdgeInches, 0.5, 200);
        Range(nameof(Render.Dpi), Render.Dpi, 10, 2400);
        Range(nameof(Render.JpegQuality), Render.JpegQuality, 1, 100);
        Range(nameof(Render.StreamingThresholdMegapixels), Render.StreamingThresholdMegapixels, 1, 10_000);
        return problems;
    }
}

/// <summary>Where the photographs come from and how each is cut into a tile.</summary>
public sealed record LibrarySettings
{
    /// <summary>Gets the folder of photographs, subfolders included.</summary>
    public string? FolderPath { get; init; }

    /// <summary>Gets the edge of a tile's thumbnail in pixels; smaller photographs are left out.</summary>
    public int ThumbnailSize { get; init; } = 64;

    /// <summary>Gets the width of a tile divided by its height.</summary>
    public double TileAspectRatio { get; init; } = 1.0;

    /// <summary>Gets a value indicating whether photographs under the thumbnail size are used anyway.</summary>
    public bool IncludeUndersizedImages { get; init; }
}

/// <summary>How the target is divided into cells.</summary>
public sealed record GridSettings
{
    /// <summary>Gets which of the two counts below decides the grid.</summary>
    public GridDensityMode DensityMode { get; init; } = GridDensityMode.TilesAcrossWidth;

    /// <summary>Gets the number of columns, under <see cref="GridDensityMode.TilesAcrossWidth"/>.</summary>
    public int TilesAcross { get; init; } = 60;

    /// <summary>Gets the number of cells aimed at, under <see cref="GridDensityMode.ApproximateTileCount"/>.</summary>
    public int ApproximateTileCount { get; init; } = 2400;
}

/// <summary>How photographs are chosen for cells.</summary>
public sealed record MatchingSettings
{
    /// <summary>Gets how many of the nearest photographs each cell weighs.</summary>
    public int CandidateCount { get; init; } = 16;

    /// <summary>Gets a value indicating whether near copies are used as one photograph.</summary>
    public bool CollapseNearDuplicates { get; init; }

    /// <summary>Gets the perceptual-hash distance (0..64 bits) under which two photographs are near copies.</summary>
    public int NearDuplicateThreshold { get; init; } = 6;

    /// <summary>Gets the penalty for each time a photograph has already been used anywhere.</summary>
    public double GlobalReuseWeight { get; init; } = 4;

    /// <summary>Gets the penalty for a photograph that already sits nearby.</summary>
    public double LocalReuseWeight { get; init; } = 25;
}

/// <summary>The words drawn as tiles.</summary>
public sealed record TextTileSettings
{
    /// <summary>Gets where words go, if anywhere.</summary>
    public TextTileMode Mode { get; init; } = TextTileMode.Off;

    /// <summary>Gets the words to draw.</summary>
    public WordList Strings { get; init; } = WordList.Empty;

    /// <summary>Gets the delta E past which a cell's match counts as poor enough for a word.</summary>
    public double Threshold { get; init; } = 20;

    /// <summary>Gets the font family to draw with, or <c>null</c> for the default.</summary>
    public string? FontFamily { get; init; }

    /// <summary>Gets the most a word is turned, either way, in degrees.</summary>
    public double MaximumRotationDegrees { get; init; } = 8;

    /// <summary>Gets the distance in cells within which one word does not repeat.</summary>
    public int ProximityRadius { get; init; } = 3;

    /// <summary>Gets the share of cells given words under <see cref="TextTileMode.QuotaSpread"/>.</summary>
    public double QuotaShare { get; init; } = 0.05;

    /// <summary>Gets the most cells, as a share, that words may take under any other mode.</summary>
    public double MaximumShare { get; init; } = 0.1;
}

/// <summary>The size, format and finish of the written picture.</summary>
public sealed record RenderSettings
{
    /// <summary>Gets how the output's size is given.</summary>
    public OutputSizeMode SizeMode { get; init; } = OutputSizeMode.PixelEdge;

    /// <summary>Gets how far each tile is moved toward its cell's colour: 0 none, 1 flat colour.</summary>
    public double ColorCorrectionBlend { get; init; } = 0.25;

    /// <summary>Gets a value indicating whether a manifest of the cells is written beside the picture.</summary>
    public bool ExportManifest { get; init; }

    /// <summary>Gets the longest edge in pixels, under <see cref="OutputSizeMode.PixelEdge"/>.</summary>
    public int LongestEdgePixels { get; init; } = 4000;

    /// <summary>Gets the longest edge in inches, under <see cref="OutputSizeMode.PhysicalInches"/>.</summary>
    public double LongestEdgeInches { get; init; } = 12;

    /// <summary>Gets the print resolution in dots per inch.</summary>
    public double Dpi { get; init; } = 300;

    /// <summary>Gets the file format written.</summary>
    public OutputFormat Format { get; init; } = OutputFormat.Png;

    /// <summary>Gets the JPEG quality, 1 to 100.</summary>
    public int JpegQuality { get; init; } = 90;

    /// <summary>Gets the size, in megapixels, past which a writer that can works band by band.</summary>
    public int StreamingThresholdMegapixels { get; init; } = 100;
}

/// <summary>Where words go.</summary>
public enum TextTileMode
{
    /// <summary>No words.</summary>
    Off,

    /// <summary>Words fill the cells whose match is worst.</summary>
    GapFillLast,

    /// <summary>Words take a set share of cells spread over the picture.</summary>
    QuotaSpread,
}

/// <summary>Which count decides the grid.</summary>
public enum GridDensityMode
{
    /// <summary>A uniform grid, TilesAcross wide.</summary>
    TilesAcrossWidth,

    /// <summary>The columns and rows nearest a number of cells.</summary>
    ApproximateTileCount,
}

/// <summary>How the output's size is given.</summary>
public enum OutputSizeMode
{
    /// <summary>The longest edge in pixels.</summary>
    PixelEdge,

    /// <summary>The longest edge in inches at a print resolution.</summary>
    PhysicalInches,
}

/// <summary>The picture formats written.</summary>
public enum OutputFormat
{
    /// <summary>Portable Network Graphics.</summary>
    Png,

    /// <summary>JPEG.</summary>
    Jpeg,

    /// <summary>TIFF, written band by band when large.</summary>
    Tiff,
}
