namespace Mosaic.Core;

/// <summary>How far drawing has got.</summary>
public readonly record struct RenderProgress(int CellsDrawn, int CellCount);

/// <summary>What a render wrote.</summary>
public sealed record RenderResult(string OutputPath, string? ManifestPath, ImageDimensions Size)
{
    public string Summarise() => throw new NotImplementedException();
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

    public Thumbnail Read(LibraryTile tile, CacheSet set) => throw new NotImplementedException();
}

/// <summary>Reads tiles from the cache, decoding only those it lacks.</summary>
public sealed class CachedTilePixels(IndexCache cache, CacheSet set) : ITilePixels
{
    /// <summary>Gets how many tiles had to be decoded from their files.</summary>
    public int Decodes { get; private set; }

    public Thumbnail Read(LibraryTile tile, CacheSet set) => throw new NotImplementedException();
}

/// <summary>Draws mosaics: to a file at full size, or to memory as a preview.</summary>
public static class Renderer
{
    public static RenderResult Render(Project project, MosaicGrid grid, MosaicPlan plan,
        IReadOnlyList<LibraryTile> tiles, string outputPath, IProgress<RenderProgress>? progress,
        CancellationToken cancellationToken, TextPlan? text = null)
        => throw new NotImplementedException();

    /// <summary>Whether a render of this size is written band by band.</summary>
    public static bool Streams(RenderSettings render, ImageDimensions size) => throw new NotImplementedException();

    public static PreviewResult Preview(Project project, MosaicGrid grid, MosaicPlan plan,
        IReadOnlyList<LibraryTile> tiles, ITilePixels pixels, IProgress<RenderProgress>? progress,
        CancellationToken cancellationToken, TextPlan? text = null)
        => throw new NotImplementedException();
}
