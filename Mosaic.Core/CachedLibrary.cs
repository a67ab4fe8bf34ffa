using System.Globalization;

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

    /// <summary>Gets how many picture files the folder holds.</summary>
    internal int Found { get; init; }

    /// <summary>Gets how many picture files no decoder could read.</summary>
    internal int Skipped { get; init; }

    /// <summary>Gets how many photographs were left out as smaller than the thumbnail size.</summary>
    internal int Undersized { get; init; }

    /// <summary>The line that says what was found.</summary>
    public string Summarise() => string.Format(CultureInfo.CurrentCulture, Strings.LibrarySummary,
        Found, FromCache, Indexed, Skipped, Undersized);

    /// <summary>Why this catalogue cannot make a mosaic, or <c>null</c> when it can.</summary>
    public string? Unusable(string folder) => Tiles.Count > 0
        ? null
        : string.Format(CultureInfo.CurrentCulture, Strings.LibraryUnusable, folder, Found, Skipped, Undersized);
}

/// <summary>Indexes a library folder through the cache.</summary>
public static class CachedLibrary
{
    private static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".webp", ".bmp", ".gif", ".tif", ".tiff",
    };

    /// <summary>Reads every photograph of the project's library, from the cache where it holds them.</summary>
    /// <exception cref="OperationCanceledException">The token was cancelled.</exception>
    public static LibraryCatalog Load(Project project, IndexCache? cache, IndexOptions? options,
        IProgress<IndexProgress>? progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(project);
        var settings = project.Library;
        var set = CacheSet.ForProject(project);
        var folder = string.IsNullOrEmpty(settings.FolderPath) ? null : Path.GetFullPath(settings.FolderPath);
        // Sorted, so a tile's index (which the match plan stores) is the same from run to run.
        var files = folder is null || !Directory.Exists(folder)
            ? []
            : Directory.EnumerateFiles(folder, "*", new EnumerationOptions { RecurseSubdirectories = true })
                // Checked file by file, so a folder too large to walk (the app asks as a path is typed) can be stopped.
                .TakeWhile(_ => !cancellationToken.IsCancellationRequested)
                .Where(file => Extensions.Contains(Path.GetExtension(file)))
                .Order(StringComparer.Ordinal)
                .ToArray();

        cancellationToken.ThrowIfCancellationRequested();
        var tiles = new LibraryTile?[files.Length];
        int processed = 0, indexed = 0, fromCache = 0, skipped = 0, undersized = 0;
        Parallel.For(0, files.Length, new ParallelOptions
        {
            MaxDegreeOfParallelism = (options ?? new IndexOptions()).MaxDegreeOfParallelism,
            CancellationToken = cancellationToken,
        }, i =>
        {
            var file = files[i];
            try
            {
                // The header is read even for a cached tile: the cache keeps no record of the
                // photograph's own size, and whether small ones count may have changed.
                if (!settings.IncludeUndersizedImages
                    && ThumbnailExtractor.Identify(file) is var size
                    && Math.Min(size.Width, size.Height) < settings.ThumbnailSize)
                {
                    Interlocked.Increment(ref undersized);
                }
                else if (cache?.Lookup(file, set) is { } cached)
                {
                    tiles[i] = cached;
                    Interlocked.Increment(ref fromCache);
                }
                else
                {
                    tiles[i] = Index(file, set);
                    cache?.Store(file, set, tiles[i]!);
                    Interlocked.Increment(ref indexed);
                }
            }
            catch (ImageDecodeException)
            {
                Interlocked.Increment(ref skipped);
            }

            progress?.Report(new IndexProgress(Interlocked.Increment(ref processed), files.Length));
        });

        return new LibraryCatalog
        {
            Tiles = tiles.OfType<LibraryTile>().ToArray(),
            Indexed = indexed,
            FromCache = fromCache,
            CacheWasReset = cache?.TakeReset() ?? false,
            Found = files.Length,
            Skipped = skipped,
            Undersized = undersized,
        };
    }

    /// <summary>Cuts one photograph's tile and measures it.</summary>
    private static LibraryTile Index(string file, CacheSet set)
    {
        var thumbnail = ThumbnailExtractor.Cut(file, set);
        return new LibraryTile(file, Mean(thumbnail.Rgba),
            DifferenceHash(thumbnail.Rgba, thumbnail.Width, thumbnail.Height), thumbnail);
    }

    private static Rgb24 Mean(byte[] rgba)
    {
        long r = 0, g = 0, b = 0;
        Rgb24.Sum(rgba, ref r, ref g, ref b);
        return Rgb24.Mean(r, g, b, rgba.Length / 4);
    }

    /// <summary>
    /// A difference hash: the tile in grey, averaged over 9 × 8 boxes, one bit per box brighter than its
    /// right-hand neighbour. Near copies differ in few bits, so NearDuplicateThreshold counts bits.
    /// </summary>
    private static ulong DifferenceHash(byte[] rgba, int width, int height)
    {
        Span<double> grey = stackalloc double[72];
        Span<int> count = stackalloc int[72];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var i = (y * width + x) * 4;
                var box = y * 8 / height * 9 + x * 9 / width;
                grey[box] += 0.299 * rgba[i] + 0.587 * rgba[i + 1] + 0.114 * rgba[i + 2];
                count[box]++;
            }
        }

        ulong hash = 0;
        for (var row = 0; row < 8; row++)
        {
            for (var column = 0; column < 8; column++)
            {
                var box = row * 9 + column;
                // A tile narrower than nine pixels leaves boxes empty; their NaN compares false.
                hash = hash << 1 | (grey[box] / count[box] > grey[box + 1] / count[box + 1] ? 1UL : 0UL);
            }
        }

        return hash;
    }
}
