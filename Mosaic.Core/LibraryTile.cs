namespace Mosaic.Core;

/// <summary>One photograph of the library, with what matching and drawing need of it.</summary>
/// <param name="SourcePath">The photograph's file.</param>
/// <param name="Mean">The mean colour of the tile as cut (centre-cropped to the tile aspect).</param>
/// <param name="Hash">A 64-bit perceptual hash of the tile; near copies lie few bits apart.</param>
/// <param name="Thumbnail">The tile as cut, at the thumbnail size.</param>
public sealed record LibraryTile(string SourcePath, Rgb24 Mean, ulong Hash, Thumbnail Thumbnail)
{
    /// <summary>Gets the mean colour in L*a*b*.</summary>
    public Lab MeanLab { get; } = Mean.ToLab();
}

/// <summary>A small opaque picture, as RGBA bytes, row after row.</summary>
public sealed record Thumbnail(int Width, int Height, byte[] Rgba);

/// <summary>Which thumbnails a project's settings need: a cache entry serves only its own set.</summary>
public sealed record CacheSet(int ThumbnailSize, double TileAspectRatio)
{
    /// <summary>The set a project's library settings ask for.</summary>
    public static CacheSet ForProject(Project project)
    {
        ArgumentNullException.ThrowIfNull(project);
        return new CacheSet(project.Library.ThumbnailSize, project.Library.TileAspectRatio);
    }
}
