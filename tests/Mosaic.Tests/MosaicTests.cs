/*
 * End-to-end tests of the mosaic stages. A grid is built from a two-coloured target, tiles are
 * matched from a library of patterned red and blue photographs, and then the results are rendered,
 * written with a manifest and previewed. The constructor writes the target and twelve photographs
 * into a fresh temporary folder. Prepare loads the library without a cache, builds the grid and
 * builds the candidate index, in the order the command line uses. Each test then calls
 * Matcher.Match with the project's seed and checks the placement, the diagnostics, the output
 * files or the preview. The folder is deleted on Dispose after the SQLite pools are cleared.
 */
using Microsoft.Data.Sqlite;
using Mosaic.Core;
using SkiaSharp;
using Xunit;

namespace Mosaic.Tests;

/// <summary>Grid, matching, rendering and preview, in the order the command line runs them.</summary>
public sealed class MosaicTests : IDisposable
{
    private static readonly CancellationToken None = CancellationToken.None;
    private readonly string _folder = Directory.CreateTempSubdirectory("mosaic-").FullName;

    public MosaicTests()
    {
        // A target red on its left half and blue on its right, and six patterned photographs of each colour.
        using (var target = new SKBitmap(120, 80))
        using (var canvas = new SKCanvas(target))
        {
            canvas.Clear(new SKColor(220, 30, 30));
            using var blue = new SKPaint { Color = new SKColor(30, 40, 220) };
            // The blue rectangle starts at x = 60 of 120, so the target's right half is blue.
            canvas.DrawRect(60, 0, 60, 80, blue);
            Save(target, Target);
        }

        for (var i = 0; i < 6; i++)
        {
            // Red photographs have red channels from 200 to 240. Blue photographs use seeds 6 to
            // 11, so no two of the twelve share a pattern.
            Photo($"red{i}.png", new SKColor((byte)(200 + i * 8), (byte)(20 + i * 6), 30), i);
            Photo($"blue{i}.png", new SKColor(30, (byte)(30 + i * 6), (byte)(200 + i * 8)), i + 6);
        }
    }

    private string Library => Path.Combine(_folder, "photos");

    private string Target => Path.Combine(_folder, "target.png");

    public void Dispose()
    {
        // Pooled SQLite connections can hold a database file open and block the folder's deletion.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void RedTilesGoOnTheRedHalfAndOneSeedGivesOnePlan()
    {
        var project = Project();
        var (grid, index, tiles) = Prepare(project);
        // From the 120 by 80 target, 8 columns give 5 rows. The asserted 160 by 105 output means
        // cells 20 pixels wide (160 / 8) and 21 high (105 / 5).
        Assert.Equal((8, 5), (grid.Columns, grid.Rows));
        Assert.Equal(new ImageDimensions(160, 105), grid.OutputSize);

        var plan = Matcher.Match(grid, index, project.Matching, project.Seed, null, None);
        for (var cell = 0; cell < grid.CellCount; cell++)
        {
            var name = Path.GetFileName(tiles[plan.Tiles[cell]].SourcePath);
            // Columns 0 to 3 cover the red half of the target, and columns 4 to 7 cover the blue
            // half.
            Assert.StartsWith(cell % grid.Columns < 4 ? "red" : "blue", name, StringComparison.Ordinal);
        }

        // A second match with the same seed must give the same tile for every cell.
        Assert.Equal(plan.Tiles, Matcher.Match(grid, index, project.Matching, project.Seed, null, None).Tiles);
    }

    [Fact]
    public void ReuseWeightsSpreadTheTiles()
    {
        var project = Project();
        var (grid, index, tiles) = Prepare(project);
        var spread = Matcher.Match(grid, index, project.Matching, project.Seed, null, None);
        var heavy = Matcher.Match(grid, index,
            project.Matching with { GlobalReuseWeight = 0, LocalReuseWeight = 0 }, project.Seed, null, None);
        // Without reuse penalties each half takes only its single nearest photograph.
        Assert.Equal(2, heavy.Tiles.Distinct().Count());
        Assert.True(spread.Tiles.Distinct().Count() > 2);

        // Each colour's nearest photograph fills half the picture, which the diagnostics call out.
        var diagnostics = MosaicDiagnostics.Of(grid, heavy, tiles.Count, null);
        // 20 is half of the 40 cells, and the other 10 of the 12 photographs are never placed.
        Assert.Equal((2, tiles.Count - 2, 20), (diagnostics.TilesUsed, diagnostics.TilesUnused, diagnostics.HeaviestUse));
        // The first histogram entry holds the tiles used zero times.
        Assert.Equal(tiles.Count - 2, diagnostics.Histogram[0].Tiles);
        Assert.Single(diagnostics.Warnings);
    }

    [Fact]
    public void CollapseDropsANearCopy()
    {
        // The copy bears a small mark of its own.
        using (var copy = SKBitmap.Decode(Path.Combine(Library, "red0.png")))
        using (var canvas = new SKCanvas(copy))
        {
            using var mark = new SKPaint { Color = SKColors.White };
            // A 3 by 3 mark on a 48 by 48 photograph leaves the copy near, but not equal, to red0.
            canvas.DrawRect(44, 44, 3, 3, mark);
            Save(copy, Path.Combine(Library, "red0-copy.png"));
        }

        var tiles = CachedLibrary.Load(Project(), null, null, null, None).Tiles;
        var collapsing = new MatchingSettings { CollapseNearDuplicates = true };
        var index = CandidateIndex.Build(tiles, collapsing, None);
        // Of the 13 loaded tiles, one is folded away and 12 remain as candidates.
        Assert.Equal((1, tiles.Count - 1), (index.Collapsed, index.Count));
        // Default settings collapse nothing.
        Assert.Equal(0, CandidateIndex.Build(tiles, new MatchingSettings(), None).Collapsed);
    }

    [Fact]
    public void EachFormatDecodesBackAtThePlannedSizeWithItsManifest()
    {
        var project = Project();
        var (grid, index, tiles) = Prepare(project);
        var plan = Matcher.Match(grid, index, project.Matching, project.Seed, null, None);
        foreach (var format in new[] { OutputFormat.Png, OutputFormat.Jpeg, OutputFormat.Tiff })
        {
            // ExtensionFor gives the file names .png, .jpg and .tif that are checked below.
            var path = Path.Combine(_folder, "out", "mosaic" + OutputFormats.ExtensionFor(format));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Only the PNG pass asks for a manifest, so exactly one manifest.csv appears among the
            // outputs.
            var render = project.Render with { Format = format, ExportManifest = format == OutputFormat.Png };
            var result = Renderer.Render(project with { Render = render }, grid, plan, tiles, path, null, None);

            Assert.Equal(path, result.OutputPath);
            Assert.Equal(grid.OutputSize, ThumbnailExtractor.Identify(path));
            using var decoded = ThumbnailExtractor.Decode(path);
            // A pixel inside the top-left cell is red, one inside the top-right cell blue.
            Assert.True(decoded.GetPixel(10, 10).Red > 150 && decoded.GetPixel(150, 10).Blue > 150);
        }

        var written = Directory.GetFiles(Path.Combine(_folder, "out")).Select(Path.GetFileName).Order();
        Assert.Equal(["mosaic.jpg", "mosaic.manifest.csv", "mosaic.png", "mosaic.tif"], written);
        var lines = File.ReadAllLines(Path.Combine(_folder, "out", "mosaic.manifest.csv"));
        // One header line plus one line for each of the 40 cells.
        Assert.Equal(grid.CellCount + 1, lines.Length);
        // The last line belongs to the last cell, in column 7 and row 4 of the 8 by 5 grid.
        Assert.StartsWith("7,4,", lines[^1], StringComparison.Ordinal);
    }

    [Fact]
    public void AStreamedTiffEqualsTheOneDrawnWholeAndCancellingRemovesIt()
    {
        var project = Project() with { Render = Project().Render with { Format = OutputFormat.Tiff } };
        var (grid, index, tiles) = Prepare(project);
        var plan = Matcher.Match(grid, index, project.Matching, project.Seed, null, None);
        // A threshold of 0 megapixels makes even this 160 by 105 output stream in bands. The
        // default threshold does not.
        var streamed = project with { Render = project.Render with { StreamingThresholdMegapixels = 0 } };
        Assert.True(Renderer.Streams(streamed.Render, grid.OutputSize));
        Assert.False(Renderer.Streams(project.Render, grid.OutputSize));

        var whole = Path.Combine(_folder, "whole.tif");
        var banded = Path.Combine(_folder, "banded.tif");
        Renderer.Render(project, grid, plan, tiles, whole, null, None);
        Renderer.Render(streamed, grid, plan, tiles, banded, null, None);
        using (var a = ThumbnailExtractor.Decode(whole))
        using (var b = ThumbnailExtractor.Decode(banded))
        {
            // The two files must match pixel for pixel, so streaming in bands must not change a
            // single value.
            Assert.True(a.GetPixelSpan().SequenceEqual(b.GetPixelSpan()));
        }

        // Stopped after its first band, the streamed file is removed rather than left half written.
        using var stop = new CancellationTokenSource();
        var halfway = Path.Combine(_folder, "halfway.tif");
        Assert.Throws<OperationCanceledException>(() => Renderer.Render(streamed, grid, plan, tiles, halfway,
            new Callback<RenderProgress>(_ => stop.Cancel()), stop.Token));
        Assert.False(File.Exists(halfway));
    }

    [Fact]
    public void APreviewFromAWarmCacheDecodesNothing()
    {
        // A blend of 0.5 turns colour correction on for this preview.
        var project = Project() with { Render = Project().Render with { ColorCorrectionBlend = 0.5 } };
        using var cache = IndexCache.OpenOrRebuild(Path.Combine(_folder, "cache.db")).Cache!;
        // Loading through the cache fills it, so the preview below can take every thumbnail from
        // it.
        var tiles = CachedLibrary.Load(project, cache, null, null, None).Tiles;
        var analysis = TargetAnalysis.Read(project, _folder, None);
        var grid = analysis.At(analysis.PreviewSize(80));
        var full = analysis.At(analysis.OutputSize);
        // The preview has the same cell layout and target colours as the full size. Only the pixel
        // size of each cell shrinks.
        Assert.Equal((grid.Columns, grid.Rows, grid.Colors), (full.Columns, full.Rows, full.Colors));
        Assert.True(grid.OutputSize.Width <= 80 && grid.CellWidth < full.CellWidth);

        var plan = Matcher.Match(grid, CandidateIndex.Build(tiles, project.Matching, None), project.Matching,
            project.Seed, null, None);
        var pixels = new CachedTilePixels(cache, CacheSet.ForProject(project));
        var preview = Renderer.Preview(project, grid, plan, tiles, pixels, null, None);

        // Every thumbnail comes from the cache, so no source image is decoded.
        Assert.Equal(0, pixels.Decodes);
        // One source is loaded for each distinct tile in the plan.
        Assert.Equal(plan.Tiles.Distinct().Count(), preview.SourcesLoaded);
        Assert.Equal(grid.OutputSize.PixelCount * 4, preview.Rgba.Length);
        // The top-left pixel is red and opaque.
        Assert.True(preview.Rgba[0] > 150 && preview.Rgba[2] < 100 && preview.Rgba[3] == 255);
    }

    private Project Project() => new()
    {
        TargetImagePath = Target,
        Seed = 7,
        Library = new LibrarySettings { FolderPath = Library, ThumbnailSize = 32 },
        Grid = new GridSettings { TilesAcross = 8 },
        Render = new RenderSettings { LongestEdgePixels = 160, ColorCorrectionBlend = 0 },
    };

    /// <summary>The library, grid and index, as the command line makes them.</summary>
    private static (MosaicGrid Grid, CandidateIndex Index, IReadOnlyList<LibraryTile> Tiles) Prepare(Project project)
    {
        var tiles = CachedLibrary.Load(project, null, null, null, None).Tiles;
        var grid = GridBuilder.Build(project, null, None);
        return (grid, CandidateIndex.Build(tiles, project.Matching, None), tiles);
    }

    /// <summary>A photograph of one colour with a pattern of lighter and darker blocks its seed decides.</summary>
    private void Photo(string name, SKColor colour, int seed)
    {
        // Seeding with the photo's number makes the pattern repeat on every run of the tests.
        var random = new Random(seed);
        using var bitmap = new SKBitmap(48, 48);
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(colour);
        using var paint = new SKPaint();
        for (var i = 0; i < 6; i++)
        {
            // Each block is 60 lighter or darker on all three channels, clamped to the byte range.
            var shift = random.Next(2) == 0 ? -60 : 60;
            paint.Color = new SKColor((byte)Math.Clamp(colour.Red + shift, 0, 255),
                (byte)Math.Clamp(colour.Green + shift, 0, 255), (byte)Math.Clamp(colour.Blue + shift, 0, 255));
            // Blocks start within x and y 0 to 39 and are 8 to 23 pixels on each side, so some run
            // past the 48-pixel edge.
            canvas.DrawRect(random.Next(40), random.Next(40), 8 + random.Next(16), 8 + random.Next(16), paint);
        }

        Directory.CreateDirectory(Library);
        Save(bitmap, Path.Combine(Library, name));
    }

    private static void Save(SKBitmap bitmap, string path)
    {
        using var stream = File.Create(path);
        bitmap.Encode(stream, SKEncodedImageFormat.Png, 100);
    }

    private sealed class Callback<T>(Action<T> action) : IProgress<T>
    {
        /// <summary>
        /// Runs the action at once on the reporting thread, so a cancel inside it is seen before
        /// the renderer goes on.
        /// </summary>
        public void Report(T value) => action(value);
    }
}
