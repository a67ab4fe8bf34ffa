using System.Buffers.Binary;
using Microsoft.Data.Sqlite;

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
    // "MPMM" in the header's application_id field tells this program's caches from any other file.
    private const int ApplicationId = 0x4D504D4D;

    // Raised whenever the table changes shape; an older cache is then rebuilt rather than misread.
    private const int SchemaVersion = 1;

    private readonly SqliteConnection _connection;
    private readonly Lock _gate = new();
    private int _reset;

    private IndexCache(string path, bool reset)
    {
        _connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Pooling = false,
        }.ToString());
        _reset = reset ? 1 : 0;
        try
        {
            _connection.Open();
            // The marks are written before WAL is switched on, so they stand in the main file's header
            // from the start and IsMosaicCache can read them there even after a crash.
            Execute($"""
                PRAGMA application_id = {ApplicationId};
                PRAGMA user_version = {SchemaVersion};
                PRAGMA journal_mode = WAL;
                PRAGMA synchronous = NORMAL;
                CREATE TABLE IF NOT EXISTS tiles (
                    path TEXT NOT NULL, thumbnail_size INTEGER NOT NULL, aspect REAL NOT NULL,
                    length INTEGER NOT NULL, written INTEGER NOT NULL,
                    mean INTEGER NOT NULL, hash INTEGER NOT NULL,
                    width INTEGER NOT NULL, height INTEGER NOT NULL, rgba BLOB NOT NULL,
                    PRIMARY KEY (path, thumbnail_size, aspect));
                """);
        }
        catch
        {
            // A damaged file is deleted next, which an open handle would prevent on Windows.
            _connection.Dispose();
            throw;
        }
    }

    /// <summary>Opens the cache at a path, replacing a file that is not one.</summary>
    public static CacheOpening OpenOrRebuild(string path)
    {
        try
        {
            var reason = File.Exists(path) ? Problem(path) : null;
            if (reason is not null)
            {
                Delete(path);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            try
            {
                return new CacheOpening(new IndexCache(path, reason is not null),
                    reason is null ? CacheOpenOutcome.Opened : CacheOpenOutcome.Rebuilt, reason);
            }
            catch (SqliteException error) when (error.SqliteErrorCode is SQLitePCL.raw.SQLITE_CORRUPT
                                                    or SQLitePCL.raw.SQLITE_NOTADB)
            {
                // Marked as ours but damaged inside: as unreadable as a foreign file.
                Delete(path);
                return new CacheOpening(new IndexCache(path, true), CacheOpenOutcome.Rebuilt, error.Message);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or SqliteException)
        {
            return new CacheOpening(null, CacheOpenOutcome.Unavailable, error.Message);
        }
    }

    /// <summary>Whether a file is one of this program's caches.</summary>
    public static bool IsMosaicCache(string path)
    {
        try
        {
            return File.Exists(path) && Header(path) is (true, _);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Deletes a cache and returns the bytes removed (0 when there was none).</summary>
    public static long Delete(string path)
    {
        // A pooled connection would keep the file open; this class never pools, others might.
        SqliteConnection.ClearAllPools();
        long removed = 0;
        foreach (var file in new[] { path, path + "-wal", path + "-shm", path + "-journal" })
        {
            var info = new FileInfo(file);
            if (info.Exists)
            {
                removed += info.Length;
                info.Delete();
            }
        }

        return removed;
    }

    /// <summary>The stored tile of a file, when the file is unchanged since it was stored under that set.</summary>
    internal LibraryTile? Lookup(string path, CacheSet set)
    {
        var file = new FileInfo(path);
        if (!file.Exists)
        {
            return null;
        }

        lock (_gate)
        {
            using var command = Command("""
                SELECT mean, hash, width, height, rgba FROM tiles
                WHERE path = $path AND thumbnail_size = $size AND aspect = $aspect
                    AND length = $length AND written = $written
                """, path, set, file);
            using var reader = command.ExecuteReader();
            if (!reader.Read())
            {
                return null;
            }

            var mean = reader.GetInt32(0);
            return new LibraryTile(path, new Rgb24((byte)(mean >> 16), (byte)(mean >> 8), (byte)mean),
                unchecked((ulong)reader.GetInt64(1)),
                new Thumbnail(reader.GetInt32(2), reader.GetInt32(3), (byte[])reader.GetValue(4)));
        }
    }

    /// <summary>Stores a tile under the file's current size and time.</summary>
    internal void Store(string path, CacheSet set, LibraryTile tile)
    {
        var file = new FileInfo(path);
        lock (_gate)
        {
            // One row per file and set: a changed file's old row is replaced, not kept beside it.
            using var command = Command("""
                INSERT OR REPLACE INTO tiles
                VALUES ($path, $size, $aspect, $length, $written, $mean, $hash, $width, $height, $rgba)
                """, path, set, file);
            command.Parameters.AddWithValue("$mean", tile.Mean.R << 16 | tile.Mean.G << 8 | tile.Mean.B);
            command.Parameters.AddWithValue("$hash", unchecked((long)tile.Hash));
            command.Parameters.AddWithValue("$width", tile.Thumbnail.Width);
            command.Parameters.AddWithValue("$height", tile.Thumbnail.Height);
            command.Parameters.AddWithValue("$rgba", tile.Thumbnail.Rgba);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>Whether the cache was rebuilt on opening; true only the first time it is asked.</summary>
    internal bool TakeReset() => Interlocked.Exchange(ref _reset, 0) == 1;

    /// <inheritdoc />
    public void Dispose() => _connection.Dispose();

    /// <summary>Why an existing file cannot serve as the cache, or <c>null</c> when it can.</summary>
    private static string? Problem(string path) => Header(path) switch
    {
        (false, _) => Strings.CacheForeign,
        (true, not SchemaVersion) => Strings.CacheOtherVersion,
        _ => null,
    };

    /// <summary>Reads the marks from a SQLite file's 100-byte header without opening it as a database.</summary>
    private static (bool Ours, int Version) Header(string path)
    {
        var head = new byte[100];
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            if (stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false) < head.Length
                || !head.AsSpan(0, 16).SequenceEqual("SQLite format 3\0"u8))
            {
                return (false, 0);
            }
        }

        return (BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(68)) == ApplicationId,
            BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(60)));
    }

    private void Execute(string sql)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>A command with the key of a file under a set bound.</summary>
    private SqliteCommand Command(string sql, string path, CacheSet set, FileInfo file)
    {
        var command = _connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("$path", path);
        command.Parameters.AddWithValue("$size", set.ThumbnailSize);
        command.Parameters.AddWithValue("$aspect", set.TileAspectRatio);
        command.Parameters.AddWithValue("$length", file.Length);
        command.Parameters.AddWithValue("$written", file.LastWriteTimeUtc.Ticks);
        return command;
    }
}
