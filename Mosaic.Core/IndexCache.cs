namespace Mosaic.Core;

/// <summary>How opening a cache went.</summary>
public enum CacheOpenOutcome
{
    /// <summary>The cache was opened as it was.</summary>
    Opened,

    /// <summary>The file was not a readable cache of this program and was replaced.</summary>
    Rebuilt,

    /// <summary>No cache could be had; the run goes on without one.</summary>
    Unavailable,
}

/// <summary>The result of <see cref="IndexCache.OpenOrRebuild"/>.</summary>
public sealed record CacheOpening(IndexCache? Cache, CacheOpenOutcome Outcome, string? Reason);

/// <summary>The thumbnail cache: one SQLite file of the tiles already indexed.</summary>
public sealed class IndexCache : IDisposable
{
    /// <summary>Opens the cache at a path, replacing a file that is not one.</summary>
    public static CacheOpening OpenOrRebuild(string path) => throw new NotImplementedException();

    /// <summary>Whether a file is one of this program's caches.</summary>
    public static bool IsMosaicCache(string path) => throw new NotImplementedException();

    /// <summary>Deletes a cache and returns the bytes removed (0 when there was none).</summary>
    public static long Delete(string path) => throw new NotImplementedException();

    /// <summary>The stored tile of a file, when the file is unchanged since it was stored under that set.</summary>
    internal LibraryTile? Lookup(string path, CacheSet set) => throw new NotImplementedException();

    /// <summary>Stores a tile under the file's current size and time.</summary>
    internal void Store(string path, CacheSet set, LibraryTile tile) => throw new NotImplementedException();

    /// <inheritdoc />
    public void Dispose()
    {
    }
}
