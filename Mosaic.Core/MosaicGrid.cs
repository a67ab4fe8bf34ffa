namespace Mosaic.Core;

/// <summary>The columns and rows of a grid.</summary>
public readonly record struct GridShape(int Columns, int Rows);

/// <summary>The target divided into cells, each holding the target's mean colour over it.</summary>
public sealed class MosaicGrid
{
    public required int Columns { get; init; }

    public required int Rows { get; init; }

    /// <summary>Gets the width of one cell in pixels.</summary>
    public required int CellWidth { get; init; }

    /// <summary>Gets the height of one cell in pixels.</summary>
    public required int CellHeight { get; init; }

    /// <summary>Gets the target's mean colour of each cell, row after row.</summary>
    public required IReadOnlyList<Rgb24> Colors { get; init; }

    /// <summary>Gets the number of cells.</summary>
    public int CellCount => Columns * Rows;

    /// <summary>Gets the size of the picture the grid draws: whole cells.</summary>
    public ImageDimensions OutputSize => new(Columns * CellWidth, Rows * CellHeight);
}

/// <summary>Shapes a grid and sizes its output.</summary>
public static class GridBuilder
{
    /// <summary>The grid of a project's target at its full output size.</summary>
    public static MosaicGrid Build(Project project, string? folder, CancellationToken cancellationToken)
    {
        var analysis = TargetAnalysis.Read(project, folder, cancellationToken);
        return analysis.At(analysis.OutputSize);
    }

    /// <summary>The columns and rows a target's shape and the grid settings give.</summary>
    public static GridShape ShapeFor(ImageDimensions dimensions, GridSettings grid, double tileAspect)
    {
        ArgumentNullException.ThrowIfNull(grid);
        // A column is 1/columns of the width; a cell as tall as its width over the tile aspect
        // fits this many times down the height per column across.
        var rowsPerColumn = (double)dimensions.Height / dimensions.Width * tileAspect;
        GridShape With(int columns) => new(columns, Math.Max(1, (int)Math.Round(columns * rowsPerColumn)));
        if (grid.DensityMode == GridDensityMode.TilesAcrossWidth)
        {
            return With(grid.TilesAcross);
        }

        // columns² × rowsPerColumn ≈ count; the whole column counts either side of the root are
        // tried, and the one whose grid lands nearer the count wins.
        var root = Math.Sqrt(grid.ApproximateTileCount / rowsPerColumn);
        var below = With(Math.Max(1, (int)Math.Floor(root)));
        var above = With(Math.Max(1, (int)Math.Ceiling(root)));
        long Miss(GridShape shape) => Math.Abs((long)shape.Columns * shape.Rows - grid.ApproximateTileCount);
        return Miss(above) < Miss(below) ? above : below;
    }

    /// <summary>The output's size: the longest edge the render settings ask for, in whole cells.</summary>
    public static ImageDimensions OutputSizeFor(ImageDimensions dimensions, RenderSettings render, GridShape shape)
    {
        ArgumentNullException.ThrowIfNull(render);
        double edge = render.SizeMode == OutputSizeMode.PhysicalInches
            ? Math.Round(render.LongestEdgeInches * render.Dpi)
            : render.LongestEdgePixels;
        // The target's own shape gives the other edge; each cell is then cut down to whole pixels,
        // so the picture may come out a few pixels short of the edge asked for, never over it.
        var landscape = dimensions.Width >= dimensions.Height;
        var width = landscape ? edge : edge * dimensions.Width / dimensions.Height;
        var height = landscape ? edge * dimensions.Height / dimensions.Width : edge;
        var cellWidth = Math.Max(1, (int)(width / shape.Columns));
        var cellHeight = Math.Max(1, (int)(height / shape.Rows));
        return new ImageDimensions(shape.Columns * cellWidth, shape.Rows * cellHeight);
    }
}

/// <summary>A target as read, from which grids of any size are taken.</summary>
/// <remarks>
/// Every grid taken from one analysis has the same columns and rows, and a cell covers the same
/// part of the target at any size, so the cells' colours are worked out once, on reading, and the
/// picture itself is not kept.
/// </remarks>
public sealed class TargetAnalysis
{
    /// <summary>The longest edge the target is decoded at: plenty for a mean per cell.</summary>
    private const int WorkingEdge = 2000;

    private readonly ImageDimensions _dimensions;
    private readonly RenderSettings _render;
    private readonly GridShape _shape;
    private readonly Rgb24[] _colors;

    private TargetAnalysis(ImageDimensions dimensions, RenderSettings render, GridShape shape, Rgb24[] colors)
    {
        _dimensions = dimensions;
        _render = render;
        _shape = shape;
        _colors = colors;
        OutputSize = GridBuilder.OutputSizeFor(dimensions, render, shape);
    }

    /// <summary>Reads a project's target, through a proxy in <paramref name="proxyFolder"/> when asked and needed.</summary>
    public static TargetAnalysis Read(Project project, string? proxyFolder, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(project);
        var target = project.TargetImagePath
            ?? throw new ArgumentException("The project has no target.", nameof(project));
        var dimensions = ThumbnailExtractor.Identify(target);
        var shape = GridBuilder.ShapeFor(dimensions, project.Grid, project.Library.TileAspectRatio);
        var source = project.UseTargetProxy && proxyFolder is not null && TargetLimits.Oversized(dimensions) is not null
            ? TargetProxy.Ensure(target, dimensions, proxyFolder, cancellationToken)
            : target;
        cancellationToken.ThrowIfCancellationRequested();

        // A JPEG decodes straight down to about the working edge; sizes are taken from the original,
        // whose shape the proxy shares.
        var shortSide = (int)Math.Ceiling((double)WorkingEdge * Math.Min(dimensions.Width, dimensions.Height)
            / Math.Max(dimensions.Width, dimensions.Height));
        using var picture = ThumbnailExtractor.Decode(source, shortSide);
        return new TargetAnalysis(dimensions, project.Render, shape, Means(picture, shape, cancellationToken));
    }

    /// <summary>Gets the full output size.</summary>
    public ImageDimensions OutputSize { get; }

    /// <summary>The output's shape with its longest edge at most <paramref name="edge"/>.</summary>
    public ImageDimensions PreviewSize(int edge)
        => GridBuilder.OutputSizeFor(_dimensions,
            _render with { SizeMode = OutputSizeMode.PixelEdge, LongestEdgePixels = edge }, _shape);

    /// <summary>The grid at a size.</summary>
    public MosaicGrid At(ImageDimensions size) => new()
    {
        Columns = _shape.Columns,
        Rows = _shape.Rows,
        CellWidth = Math.Max(1, size.Width / _shape.Columns),
        CellHeight = Math.Max(1, size.Height / _shape.Rows),
        Colors = _colors,
    };

    /// <summary>The mean colour of the part of the picture under each cell, row after row.</summary>
    private static Rgb24[] Means(SkiaSharp.SKBitmap picture, GridShape shape, CancellationToken cancellationToken)
    {
        var pixels = picture.GetPixelSpan();
        int width = picture.Width, height = picture.Height, stride = picture.RowBytes;
        var colors = new Rgb24[shape.Columns * shape.Rows];
        for (var row = 0; row < shape.Rows; row++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A cell narrower than a pixel still reads the pixel it falls in.
            var top = Math.Min(height - 1, row * height / shape.Rows);
            var bottom = Math.Max(top + 1, (row + 1) * height / shape.Rows);
            for (var column = 0; column < shape.Columns; column++)
            {
                var left = Math.Min(width - 1, column * width / shape.Columns);
                var right = Math.Max(left + 1, (column + 1) * width / shape.Columns);
                long r = 0, g = 0, b = 0;
                for (var y = top; y < bottom; y++)
                {
                    Rgb24.Sum(pixels.Slice(y * stride + left * 4, (right - left) * 4), ref r, ref g, ref b);
                }

                colors[row * shape.Columns + column] = Rgb24.Mean(r, g, b, (long)(right - left) * (bottom - top));
            }
        }

        return colors;
    }
}
