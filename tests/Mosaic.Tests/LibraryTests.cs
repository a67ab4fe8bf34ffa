/*
 * Tests for loading a photo library into a catalogue of tiles. They check the counts of found,
 * indexed, skipped and undersized files, a thumbnail cache that is reused or rebuilt, and
 * cancellation during indexing. Each test builds its own pictures in a fresh temporary folder with
 * Picture, then loads them through Load or CachedLibrary.Load using the settings from Project().
 * The folder is removed on Dispose.
 */
using Microsoft.Data.Sqlite;
using Mosaic.Core;
using SkiaSharp;
using Xunit;

namespace Mosaic.Tests;

public sealed class LibraryTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("library-").FullName;

    private string Library => Path.Combine(_folder, "photos");

    private string CachePath => Path.Combine(_folder, "cache", "thumbnails.db");

    public void Dispose()
    {
        // Pooled SQLite connections can keep the cache file open, and an open file would stop the
        // recursive delete below.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void CountsGoodUndersizedAndCorruptFiles()
    {
        Picture("b.png", 80, 60, SKColors.Red);
        Picture("sub/a.jpg", 60, 90, SKColors.Blue);
        Picture("small.png", 20, 20, SKColors.Lime);
        // A file with an image extension but no image data inside, so it is counted as found and
        // then skipped.
        File.WriteAllText(Path.Combine(Library, "broken.jpg"), "not a picture");
        // notes.txt is not among the four files that Found counts.
        File.WriteAllText(Path.Combine(Library, "notes.txt"), "ignored");

        var catalog = Load(Project(), null);

        // The asserted order puts b.png before sub/a.jpg, so tiles from subfolders are listed
        // along with the top-level files.
        Assert.Equal([Path.Combine(Library, "b.png"), Path.Combine(Library, "sub", "a.jpg")],
            catalog.Tiles.Select(tile => tile.SourcePath));
        Assert.Equal((2, 0, 4, 1, 1), (catalog.Indexed, catalog.FromCache, catalog.Found, catalog.Skipped, catalog.Undersized));
        var red = catalog.Tiles[0];
        // ThumbnailSize 32 with TileAspectRatio 1.5 gives 32 by 21, since 32 / 1.5 = 21.3. At 4
        // bytes per pixel that is 2688 bytes of RGBA.
        Assert.Equal((32, 21), (red.Thumbnail.Width, red.Thumbnail.Height));
        Assert.Equal(32 * 21 * 4, red.Thumbnail.Rgba.Length);
        Assert.Equal(new Rgb24(255, 0, 0), red.Mean);
        // A null result means the library has usable tiles. The 512 case below returns a message
        // that names the folder.
        Assert.Null(catalog.Unusable(Library));
        Assert.Contains("4", catalog.Summarise());

        // With IncludeUndersizedImages set, the 20 by 20 picture becomes a tile and nothing is
        // counted as undersized.
        var withSmall = Load(Project() with { Library = Project().Library with { IncludeUndersizedImages = true } }, null);
        Assert.Equal(3, withSmall.Tiles.Count);
        Assert.Equal(0, withSmall.Undersized);

        // At a thumbnail size of 512 every picture here is too small, so no tile remains.
        var tooSmall = Load(Project() with { Library = Project().Library with { ThumbnailSize = 512 } }, null);
        Assert.Empty(tooSmall.Tiles);
        Assert.Contains(Library, tooSmall.Unusable(Library));
    }

    [Fact]
    public void SecondLoadComesFromTheCacheAndAChangedFileIsReindexed()
    {
        Picture("a.png", 64, 64, SKColors.Red);
        Picture("b.png", 64, 64, SKColors.Blue);
        var opening = IndexCache.OpenOrRebuild(CachePath);
        Assert.Equal(CacheOpenOutcome.Opened, opening.Outcome);
        using var cache = opening.Cache!;

        var first = Load(Project(), cache);
        Assert.Equal((2, 0, false), (first.Indexed, first.FromCache, first.CacheWasReset));

        var second = Load(Project(), cache);
        Assert.Equal((0, 2), (second.Indexed, second.FromCache));
        Assert.Equal(first.Tiles[0].Hash, second.Tiles[0].Hash);
        Assert.Equal(first.Tiles[0].Thumbnail.Rgba, second.Tiles[0].Thumbnail.Rgba);

        var changed = Picture("b.png", 64, 64, SKColors.White);
        // The timestamp is moved a minute ahead so the rewrite is seen as a change even when the
        // new write time would otherwise look the same as the first one.
        File.SetLastWriteTimeUtc(changed, DateTime.UtcNow.AddMinutes(1));
        var third = Load(Project(), cache);
        Assert.Equal((1, 1), (third.Indexed, third.FromCache));
        // Tiles[1] is b.png, now white, which shows that its cached thumbnail was replaced.
        Assert.Equal(new Rgb24(255, 255, 255), third.Tiles[1].Mean);
    }

    [Fact]
    public void AForeignFileIsRebuiltAndNeverTakenForACache()
    {
        Picture("a.png", 64, 64, SKColors.Red);
        Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
        var foreign = Path.Combine(_folder, "cache", "other.db");
        // Pooling=False closes the file when the connection is disposed, so it can be copied
        // straight afterwards.
        using (var connection = new SqliteConnection($"Data Source={foreign};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "CREATE TABLE notes (text TEXT)";
            command.ExecuteNonQuery();
        }

        File.Copy(foreign, CachePath);
        var opening = IndexCache.OpenOrRebuild(CachePath);
        Assert.Equal(CacheOpenOutcome.Rebuilt, opening.Outcome);
        Assert.NotNull(opening.Reason);
        using (var cache = opening.Cache!)
        {
            // Only the first load after a rebuild reports the reset. The second sees the cache as
            // ordinary.
            Assert.True(Load(Project(), cache).CacheWasReset);
            Assert.False(Load(Project(), cache).CacheWasReset);
        }

        Assert.True(IndexCache.IsMosaicCache(CachePath));
        Assert.False(IndexCache.IsMosaicCache(foreign));
        Assert.True(IndexCache.Delete(CachePath) > 0);
        Assert.False(File.Exists(CachePath));
        // The expected length is read before Delete runs, because arguments are evaluated left to
        // right.
        Assert.Equal(new FileInfo(foreign).Length, IndexCache.Delete(foreign));
    }

    [Fact]
    public void CancellationStopsIndexing()
    {
        for (var i = 0; i < 5; i++)
        {
            Picture($"{i}.png", 64, 64, SKColors.Gray);
        }

        using var stop = new CancellationTokenSource();
        var processed = 0;
        // Reports run synchronously on the indexing thread, unlike Progress<T>, so the cancel
        // takes effect before the next file.
        var progress = new Inline(p =>
        {
            processed = p.Processed;
            stop.Cancel();
        });

        Assert.ThrowsAny<OperationCanceledException>(() => CachedLibrary.Load(Project(), null,
            new IndexOptions { MaxDegreeOfParallelism = 1 }, progress, stop.Token));
        Assert.Equal(1, processed);
    }

    private Project Project() => new()
    {
        Library = new LibrarySettings { FolderPath = Library, ThumbnailSize = 32, TileAspectRatio = 1.5 },
    };

    private static LibraryCatalog Load(Project project, IndexCache? cache) =>
        CachedLibrary.Load(project, cache, null, null, CancellationToken.None);

    private string Picture(string name, int width, int height, SKColor colour)
    {
        var path = Path.Combine(Library, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(colour);
        // The extension chooses the encoder, so .jpg names get real JPEG data at quality 95.
        using var data = bitmap.Encode(path.EndsWith(".jpg") ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png, 95);
        File.WriteAllBytes(path, data.ToArray());
        // The path is returned so a caller can change the file's timestamp afterwards.
        return path;
    }

    private sealed class Inline(Action<IndexProgress> report) : IProgress<IndexProgress>
    {
        public void Report(IndexProgress value) => report(value);
    }
}
