namespace Mosaic.Core;

/// <summary>How an index is run.</summary>
public sealed record IndexOptions
{
    /// <summary>Gets the most photographs read at once.</summary>
    public int MaxDegreeOfParallelism { get; init; } = Environment.ProcessorCount;
}

/// <summary>How far indexing has got.</summary>
public readonly record struct IndexProgress(int Processed, int Total);

/// <summary>The library as indexed: its usable tiles and where they came from.</summary>
public sealed class LibraryCatalog
{
    public required IReadOnlyList<LibraryTile> Tiles { get; init; }

    /// <summary>Gets how many photographs were read from their files this time.</summary>
    public int Indexed { get; init; }

    /// <summary>Gets how many tiles came from the cache.</summary>
    public int FromCache { get; init; }

    /// <summary>Gets a value indicating whether the cache had to be rebuilt before this load.</summary>
    public bool CacheWasReset { get; init; }

    /// <summary>The line that says what was found.</summary>
    public string Summarise() => throw new NotImplementedException();

    /// <summary>Why this catalogue cannot make a mosaic, or <c>null</c> when it can.</summary>
    public string? Unusable(string folder) => throw new NotImplementedException();
}

/// <summary>Indexes a library folder through the cache.</summary>
public static class CachedLibrary
{
    public static LibraryCatalog Load(Project project, IndexCache? cache, IndexOptions? options,
        IProgress<IndexProgress>? progress, CancellationToken cancellationToken)
        => throw new NotImplementedException();
}
