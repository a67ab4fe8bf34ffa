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
        => throw new NotImplementedException();

    /// <summary>The columns and rows a target's shape and the grid settings give.</summary>
    public static GridShape ShapeFor(ImageDimensions dimensions, GridSettings grid, double tileAspect)
        => throw new NotImplementedException();

    /// <summary>The output's size: the longest edge the render settings ask for, in whole cells.</summary>
    public static ImageDimensions OutputSizeFor(ImageDimensions dimensions, RenderSettings render, GridShape shape)
        => throw new NotImplementedException();
}

/// <summary>A target as read, from which grids of any size are taken.</summary>
public sealed class TargetAnalysis
{
    /// <summary>Reads a project's target, through a proxy in <paramref name="proxyFolder"/> when asked and needed.</summary>
    public static TargetAnalysis Read(Project project, string? proxyFolder, CancellationToken cancellationToken)
        => throw new NotImplementedException();

    /// <summary>Gets the full output size.</summary>
    public ImageDimensions OutputSize => throw new NotImplementedException();

    /// <summary>The output's shape with its longest edge at most <paramref name="edge"/>.</summary>
    public ImageDimensions PreviewSize(int edge) => throw new NotImplementedException();

    /// <summary>The grid at a size.</summary>
    public MosaicGrid At(ImageDimensions size) => throw new NotImplementedException();
}
