using System.Globalization;
using System.Runtime.InteropServices;
using BitMiracle.LibTiff.Classic;
using SkiaSharp;

namespace Mosaic.Core;

/// <summary>How far drawing has got.</summary>
public readonly record struct RenderProgress(int CellsDrawn, int CellCount);

/// <summary>What a render wrote.</summary>
public sealed record RenderResult(string OutputPath, string? ManifestPath, ImageDimensions Size)
{
    internal OutputFormat Format { get; init; }

    internal int Cells { get; init; }

    public string Summarise() => string.Format(CultureInfo.CurrentCulture, Strings.RenderSummary,
        Size, Format.ToString().ToUpperInvariant(), Cells);
}

/// <summary>A preview drawn in memory: opaque RGBA bytes, row after row.</summary>
public sealed record PreviewResult(int Width, int Height, byte[] Rgba, int SourcesLoaded);

/// <summary>Where a preview gets each tile's pixels.</summary>
public interface ITilePixels
{
    /// <summary>The tile cut to the set's aspect at the set's thumbnail size.</summary>
    Thumbnail Read(LibraryTile tile, CacheSet set);
}

/// <summary>Decodes every tile from its source file.</summary>
public sealed class DecodedTilePixels : ITilePixels
{
    public static DecodedTilePixels Instance { get; } = new();

    private DecodedTilePixels()
    {
    }

    public Thumbnail Read(LibraryTile tile, CacheSet set)
    {
        ArgumentNullException.ThrowIfNull(tile);
        ArgumentNullException.ThrowIfNull(set);
        // Cut as the library cuts its tiles: the longer side is the thumbnail size.
        var aspect = set.TileAspectRatio;
        var (width, height) = aspect >= 1
            ? (set.ThumbnailSize, Math.Max(1, (int)Math.Round(set.ThumbnailSize / aspect)))
            : (Math.Max(1, (int)Math.Round(set.ThumbnailSize * aspect)), set.ThumbnailSize);
        using var decoded = ThumbnailExtractor.Decode(tile.SourcePath, set.ThumbnailSize);
        using var cut = ThumbnailExtractor.Crop(decoded, set.TileAspectRatio, width, height);
        return new Thumbnail(width, height, cut.Bytes);
    }
}

/// <summary>Reads tiles from the cache, decoding only those it lacks.</summary>
public sealed class CachedTilePixels(IndexCache cache, CacheSet set) : ITilePixels
{
    private readonly CacheSet _set = set;

    /// <summary>Gets how many tiles had to be decoded from their files.</summary>
    public int Decodes { get; private set; }

    public Thumbnail Read(LibraryTile tile, CacheSet set)
    {
        ArgumentNullException.ThrowIfNull(tile);
        // The cache was opened for one set; a thumbnail of another shape has to be decoded.
        if (set == _set && cache.Lookup(tile.SourcePath, set)?.Thumbnail is { } stored)
        {
            return stored;
        }

        Decodes++;
        return DecodedTilePixels.Instance.Read(tile, set);
    }
}

/// <summary>Draws mosaics: to a file at full size, or to memory as a preview.</summary>
public static class Renderer
{
    public static RenderResult Render(Project project, MosaicGrid grid, MosaicPlan plan,
        IReadOnlyList<LibraryTile> tiles, string outputPath, IProgress<RenderProgress>? progress,
        CancellationToken cancellationToken, TextPlan? text = null)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(grid);
        ArgumentNullException.ThrowIfNull(tiles);
        var render = project.Render;
        var size = grid.OutputSize;
        var streams = Streams(render, size);
        // The source is decoded no smaller than the cell, then cut to it.
        using var painter = new Painter(grid, plan, text, render.ColorCorrectionBlend,
            tile => ThumbnailExtractor.Decode(tiles[tile].SourcePath, Math.Max(grid.CellWidth, grid.CellHeight)));

        // A streamed picture is drawn a row of cells at a time into a band one cell high.
        using var picture = Canvas(size.Width, streams ? grid.CellHeight : size.Height, out var canvas);
        using (canvas)
        {
            // The file is ours from the moment it is opened: any failure after that removes it,
            // so a half-written picture never passes for a finished one.
            Tiff? tiff = null;
            var opened = false;
            try
            {
                tiff = streams ? OpenTiff(outputPath, size) : null;
                opened = streams;
                for (var row = 0; row < grid.Rows; row++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    painter.DrawRow(canvas, row, streams ? 0 : row * grid.CellHeight);
                    if (tiff is not null)
                    {
                        WriteRows(tiff, picture, row * grid.CellHeight, outputPath);
                    }

                    progress?.Report(new RenderProgress((row + 1) * grid.Columns, grid.CellCount));
                }

                cancellationToken.ThrowIfCancellationRequested();
                opened = true;
                if (render.Format != OutputFormat.Tiff)
                {
                    Encode(picture, render, outputPath);
                }
                else if (tiff is null)
                {
                    tiff = OpenTiff(outputPath, size);
                    WriteRows(tiff, picture, 0, outputPath);
                }

                // Closing flushes the last strip, so it belongs inside the guarded part.
                var finished = tiff;
                tiff = null;
                finished?.Dispose();
            }
            catch
            {
                tiff?.Dispose();
                if (opened && File.Exists(outputPath))
                {
                    File.Delete(outputPath);
                }

                throw;
            }
        }

        var manifest = render.ExportManifest ? Path.ChangeExtension(outputPath, ".manifest.csv") : null;
        if (manifest is not null)
        {
            WriteManifest(manifest, grid, plan, tiles);
        }

        return new RenderResult(outputPath, manifest, size) { Format = render.Format, Cells = grid.CellCount };
    }

    /// <summary>Whether a render of this size is written band by band.</summary>
    /// <remarks>Only the TIFF writer takes a picture a strip at a time; PNG and JPEG are encoded whole.</remarks>
    public static bool Streams(RenderSettings render, ImageDimensions size)
    {
        ArgumentNullException.ThrowIfNull(render);
        return render.Format == OutputFormat.Tiff && size.PixelCount > render.StreamingThresholdMegapixels * 1_000_000L;
    }

    public static PreviewResult Preview(Project project, MosaicGrid grid, MosaicPlan plan,
        IReadOnlyList<LibraryTile> tiles, ITilePixels pixels, IProgress<RenderProgress>? progress,
        CancellationToken cancellationToken, TextPlan? text = null)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(grid);
        ArgumentNullException.ThrowIfNull(tiles);
        ArgumentNullException.ThrowIfNull(pixels);
        var set = CacheSet.ForProject(project);
        using var painter = new Painter(grid, plan, text, project.Render.ColorCorrectionBlend,
            tile => FromThumbnail(pixels.Read(tiles[tile], set)));
        var size = grid.OutputSize;
        using var picture = Canvas(size.Width, size.Height, out var canvas);
        using (canvas)
        {
            for (var row = 0; row < grid.Rows; row++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                painter.DrawRow(canvas, row, row * grid.CellHeight);
                progress?.Report(new RenderProgress((row + 1) * grid.Columns, grid.CellCount));
            }
        }

        return new PreviewResult(size.Width, size.Height, picture.Bytes, painter.Loaded);
    }

    private static SKBitmap Canvas(int width, int height, out SKCanvas canvas)
    {
        // Opaque, so PNG is written as RGB without an alpha channel.
        var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Opaque));
        canvas = new SKCanvas(bitmap);
        return bitmap;
    }

    private static SKBitmap FromThumbnail(Thumbnail thumbnail)
    {
        var bitmap = new SKBitmap(new SKImageInfo(thumbnail.Width, thumbnail.Height, SKColorType.Rgba8888,
            SKAlphaType.Premul));
        Marshal.Copy(thumbnail.Rgba, 0, bitmap.GetPixels(), thumbnail.Width * thumbnail.Height * 4);
        return bitmap;
    }

    private static void Encode(SKBitmap picture, RenderSettings render, string path)
    {
        using var stream = File.Create(path);
        var format = render.Format == OutputFormat.Jpeg ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png;
        if (!picture.Encode(stream, format, render.JpegQuality))
        {
            throw Unwritable(path);
        }
    }

    private static Tiff OpenTiff(string path, ImageDimensions size)
    {
        var tiff = Tiff.Open(path, "w") ?? throw Unwritable(path);
        tiff.SetField(TiffTag.IMAGEWIDTH, size.Width);
        tiff.SetField(TiffTag.IMAGELENGTH, size.Height);
        tiff.SetField(TiffTag.SAMPLESPERPIXEL, 3);
        tiff.SetField(TiffTag.BITSPERSAMPLE, 8);
        tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
        tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
        tiff.SetField(TiffTag.COMPRESSION, Compression.LZW);
        tiff.SetField(TiffTag.ROWSPERSTRIP, tiff.DefaultStripSize(0));
        return tiff;
    }

    /// <summary>Writes a bitmap's rows as RGB scanlines, from <paramref name="first"/> down.</summary>
    private static void WriteRows(Tiff tiff, SKBitmap rows, int first, string path)
    {
        var line = new byte[rows.Width * 3];
        for (var y = 0; y < rows.Height; y++)
        {
            var source = rows.GetPixelSpan().Slice(y * rows.RowBytes, rows.Width * 4);
            for (int from = 0, to = 0; to < line.Length; from += 4, to += 3)
            {
                line[to] = source[from];
                line[to + 1] = source[from + 1];
                line[to + 2] = source[from + 2];
            }

            if (!tiff.WriteScanline(line, first + y))
            {
                throw Unwritable(path);
            }
        }
    }

    private static void WriteManifest(string path, MosaicGrid grid, MosaicPlan plan, IReadOnlyList<LibraryTile> tiles)
    {
        using var writer = new StreamWriter(path);
        writer.WriteLine("column,row,source,delta_e");
        for (var cell = 0; cell < grid.CellCount; cell++)
        {
            var source = tiles[plan.Tiles[cell]].SourcePath.Replace("\"", "\"\"", StringComparison.Ordinal);
            writer.WriteLine(string.Create(CultureInfo.InvariantCulture,
                $"{cell % grid.Columns},{cell / grid.Columns},\"{source}\",{plan.DeltaE[cell]:F2}"));
        }
    }

    private static IOException Unwritable(string path)
        => new(string.Format(CultureInfo.CurrentCulture, Strings.PictureUnwritable, path));

    /// <summary>Draws rows of cells, each tile fetched once and let go after the last row that uses it.</summary>
    private sealed class Painter : IDisposable
    {
        private readonly MosaicGrid _grid;
        private readonly MosaicPlan _plan;
        private readonly TextPlan? _text;
        private readonly Func<int, SKBitmap> _load;
        private readonly Dictionary<int, int> _lastRow = [];
        private readonly Dictionary<int, SKBitmap> _held = [];
        private readonly SKPaint _tint = new();
        private readonly byte _alpha;

        public Painter(MosaicGrid grid, MosaicPlan plan, TextPlan? text, double blend, Func<int, SKBitmap> load)
        {
            ArgumentNullException.ThrowIfNull(plan);
            _grid = grid;
            _plan = plan;
            _text = text;
            _load = load;
            // Laying the cell's colour over the tile at this opacity moves every pixel that far toward it.
            _alpha = (byte)Math.Round(Math.Clamp(blend, 0, 1) * 255);
            for (var cell = 0; cell < grid.CellCount; cell++)
            {
                _lastRow[plan.Tiles[cell]] = cell / grid.Columns;
            }
        }

        /// <summary>Gets how many tiles were fetched.</summary>
        public int Loaded { get; private set; }

        public void DrawRow(SKCanvas canvas, int row, int top)
        {
            int width = _grid.CellWidth, height = _grid.CellHeight;
            for (var column = 0; column < _grid.Columns; column++)
            {
                var cell = row * _grid.Columns + column;
                var tile = _plan.Tiles[cell];
                if (!_held.TryGetValue(tile, out var bitmap))
                {
                    using var source = _load(tile);
                    bitmap = ThumbnailExtractor.Crop(source, (double)width / height, width, height);
                    _held[tile] = bitmap;
                    Loaded++;
                }

                var rectangle = SKRect.Create(column * width, top, width, height);
                canvas.DrawBitmap(bitmap, rectangle.Left, rectangle.Top);
                var target = _grid.Colors[cell];
                if (_alpha > 0)
                {
                    _tint.Color = new SKColor(target.R, target.G, target.B, _alpha);
                    canvas.DrawRect(rectangle, _tint);
                }

                _text?.Draw(canvas, cell, rectangle, target);
            }

            // Tiles no lower row needs are let go, so a streamed render holds only those still to come.
            for (var column = 0; column < _grid.Columns; column++)
            {
                var tile = _plan.Tiles[row * _grid.Columns + column];
                if (_lastRow[tile] == row && _held.Remove(tile, out var done))
                {
                    done.Dispose();
                }
            }
        }

        public void Dispose()
        {
            foreach (var bitmap in _held.Values)
            {
                bitmap.Dispose();
            }

            _tint.Dispose();
        }
    }
}
