/*
 * Stores and queries audio file records in an SQLite AudioFiles table keyed by a unique FilePath,
 * and every method opens and disposes its own connection from the shared DatabaseContext. Scanned
 * files enter through UpsertAsync, whose parameters AddParams binds, and every row read back
 * passes through Map, so both must match the table's columns. Folder queries, prefix rewrites and
 * renames treat a backslash as the path separator and only work if stored paths use it. Trim
 * points and play counts are written by their own update methods, and a rescan through UpsertAsync
 * keeps them as stored.
 */
using Microsoft.Data.Sqlite;
using EvreRia.Data.Models;

namespace EvreRia.Data.Repositories;

public class AudioFileRepository
{
    /// <summary>
    /// Only a source of connections; no connection or transaction is held between calls, so each
    /// method stands alone.
    /// </summary>
    private readonly DatabaseContext _db;

    public AudioFileRepository(DatabaseContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Inserts a new row, or on a FilePath clash refreshes only the scanned tag and format columns,
    /// leaving TrimStartMs, TrimEndMs, DateAdded, LastPlayed, PlayCount and IsScanned as they were,
    /// and returns the row's Id.
    /// </summary>
    public async Task<long> UpsertAsync(AudioFile file)
    {
        await using var con = _db.OpenConnection();
        await using var cmd = con.CreateCommand();
        cmd.CommandText = @"
INSERT INTO AudioFiles
    (FilePath, FileName, Format, Duration, SampleRate, Channels, BitRate,
     TrimStartMs, TrimEndMs,
     Title, Artist, Album, Genre, Year, DateAdded, LastPlayed, PlayCount, IsScanned, SizeBytes)
VALUES
    (@fp, @fn, @fmt, @dur, @sr, @ch, @br,
     @trs, @tre,
     @tit, @art, @alb, @gen, @yr, @da, @lp, @pc, @isc, @size)
ON CONFLICT(FilePath) DO UPDATE SET
    FileName=excluded.FileName, Format=excluded.Format,
    Duration=excluded.Duration, SampleRate=excluded.SampleRate,
    Channels=excluded.Channels, BitRate=excluded.BitRate,
    Title=excluded.Title, Artist=excluded.Artist, Album=excluded.Album,
    Genre=excluded.Genre, Year=excluded.Year, SizeBytes=excluded.SizeBytes;
SELECT Id FROM AudioFiles WHERE FilePath=@fp;";
        AddParams(cmd, file);
        // The trailing SELECT in the same command yields the Id whether the row was just inserted
        // or already existed, so no separate last-insert-id query is needed.
        var result = await cmd.ExecuteScalarAsync();
        // Microsoft.Data.Sqlite returns SQLite integers as long; any other result falls back to
        // the Id already on the object.
        return result is long id ? id : file.Id;
    }

    /// <summary>
    /// Duration is stored in seconds while the trim points stay in milliseconds, so totalDurationMs
    /// 215500 becomes 215.5. A non-zero duration only fills a stored Duration that is NULL or 0,
    /// and the default 0 never overwrites one. If no row has the path, nothing changes.
    /// </summary>
    public async Task SaveTrimAsync(string filePath, int trimStartMs, int trimEndMs, int totalDurationMs = 0)
    {
        await using var con = _db.OpenConnection();
        await using var cmd = con.CreateCommand();
        cmd.CommandText = @"UPDATE AudioFiles
                            SET TrimStartMs=@trs, TrimEndMs=@tre, IsScanned=1,
                                Duration = CASE
                                    WHEN @dur > 0 AND (Duration IS NULL OR Duration = 0)
                                    THEN @dur ELSE Duration
                                END
                            WHERE FilePath=@fp";
        cmd.Parameters.AddWithValue("@trs", trimStartMs);
        cmd.Parameters.AddWithValue("@tre", trimEndMs);
        cmd.Parameters.AddWithValue("@dur", totalDurationMs / 1000.0);
        cmd.Parameters.AddWithValue("@fp", filePath);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns null when no row has exactly this path; with FilePath unique, at most one row can
    /// match.
    /// </summary>
    public async Task<AudioFile?> GetByPathAsync(string filePath)
    {
        await using var con = _db.OpenConnection();
        await using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT * FROM AudioFiles WHERE FilePath=@fp";
        cmd.Parameters.AddWithValue("@fp", filePath);
        await using var reader = await cmd.ExecuteReaderAsync();
        return reader.Read() ? Map(reader) : null;
    }

    /// <summary>Returns every file whose path starts with folderPath\ (any depth).</summary>
    public async Task<List<AudioFile>> GetByFolderAsync(string folderPath)
    {
        var list = new List<AudioFile>();
        await using var con = _db.OpenConnection();
        await using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT * FROM AudioFiles WHERE FilePath LIKE @pattern ORDER BY FileName";
        // Trimming first avoids a doubled separator: "C:\Music\" and "C:\Music" both give
        // "C:\Music\%", which matches files at any depth below the folder but not a sibling such
        // as "C:\Music2".
        cmd.Parameters.AddWithValue("@pattern", folderPath.TrimEnd('\\') + "\\%");
        await using var reader = await cmd.ExecuteReaderAsync();
        while (reader.Read()) list.Add(Map(reader));
        return list;
    }

    /// <summary>
    /// Returns only files whose FilePath begins with folderPath + "\"
    /// AND has no further backslash separator — i.e. direct children only,
    /// no sub-folder files.
    /// </summary>
    public async Task<List<AudioFile>> GetByFolderExactAsync(string folderPath)
    {
        var list = new List<AudioFile>();
        await using var con = _db.OpenConnection();
        await using var cmd = con.CreateCommand();
        // Normalise: ensure exactly one trailing backslash
        var prefix = folderPath.TrimEnd('\\');
        var pattern = prefix + "\\%";
        // SUBSTR is 1-based, so @len + 2 starts just after the separator. With prefix "C:\Music"
        // (length 8), "C:\Music\a.mp3" leaves "a.mp3" and is kept, while "C:\Music\Sub\b.mp3"
        // leaves "Sub\b.mp3", which still holds a backslash and is dropped. In both the SQL and
        // the verbatim C# string, '\' is a single backslash.
        cmd.CommandText = @"SELECT * FROM AudioFiles
                            WHERE FilePath LIKE @pattern
                              AND INSTR(SUBSTR(FilePath, @len + 2), '\') = 0
                            ORDER BY FileName";
        cmd.Parameters.AddWithValue("@pattern", pattern);
        cmd.Parameters.AddWithValue("@len", prefix.Length);
        await using var reader = await cmd.ExecuteReaderAsync();
        while (reader.Read()) list.Add(Map(reader));
        return list;
    }

    public async Task<List<AudioFile>> SearchAsync(string query)
    {
        var list = new List<AudioFile>();
        await using var con = _db.OpenConnection();
        await using var cmd = con.CreateCommand();
        cmd.CommandText = @"SELECT * FROM AudioFiles
                           WHERE FileName LIKE @q OR Artist LIKE @q OR Title LIKE @q
                           ORDER BY Artist, Title
                           LIMIT 500";
        // Wrapping the text in % makes this a substring match on any of the three columns,
        // case-insensitive for ASCII under SQLite's default LIKE. At most 500 rows come back, and
        // rows with NULL Artist sort first.
        cmd.Parameters.AddWithValue("@q", $"%{query}%");
        await using var reader = await cmd.ExecuteReaderAsync();
        while (reader.Read()) list.Add(Map(reader));
        return list;
    }

    public async Task<AudioFile?> GetByIdAsync(long id)
    {
        await using var con = _db.OpenConnection();
        await using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT * FROM AudioFiles WHERE Id=@id LIMIT 1";
        cmd.Parameters.AddWithValue("@id", id);
        await using var reader = await cmd.ExecuteReaderAsync();
        return reader.Read() ? Map(reader) : null;
    }

    /// <summary>
    /// PlayCount is raised in SQL rather than read and rewritten here, so the increment happens in
    /// a single statement.
    /// </summary>
    public async Task IncrementPlayCountAsync(long id)
    {
        await using var con = _db.OpenConnection();
        await using var cmd = con.CreateCommand();
        cmd.CommandText = @"UPDATE AudioFiles
                            SET PlayCount = PlayCount + 1, LastPlayed = @now
                            WHERE Id = @id";
        // LastPlayed uses the same local-time text format as the DateAdded default in AddParams.
        cmd.Parameters.AddWithValue("@now", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>Re-keys rows after a folder rename or move — updates path prefix for every file inside.</summary>
    public async Task UpdatePathPrefixAsync(string oldPrefix, string newPrefix)
    {
        // Both prefixes get exactly one trailing backslash so the LIKE does not catch sibling
        // folders that share leading characters.
        oldPrefix = oldPrefix.TrimEnd('\\') + "\\";
        newPrefix = newPrefix.TrimEnd('\\') + "\\";

        await using var con = _db.OpenConnection();
        await using var cmd = con.CreateCommand();
        // Each matching path keeps everything after the old prefix. With old "D:\A\" (length 5)
        // and new "E:\B\", "D:\A\x\y.mp3" keeps SUBSTR from 6, "x\y.mp3", and becomes
        // "E:\B\x\y.mp3". FileName is left alone because a folder move does not change it.
        cmd.CommandText = @"
            UPDATE AudioFiles
            SET FilePath = @new || SUBSTR(FilePath, LENGTH(@old) + 1)
            WHERE FilePath LIKE @old || '%'";
        cmd.Parameters.AddWithValue("@old", oldPrefix);
        cmd.Parameters.AddWithValue("@new", newPrefix);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>Deletes all rows.</summary>
    public async Task ClearAllAsync()
    {
        await using var con = _db.OpenConnection();
        await using var cmd = con.CreateCommand();
        cmd.CommandText = "DELETE FROM AudioFiles";
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>Returns all stored file paths.</summary>
    public async Task<List<string>> GetAllPathsAsync()
    {
        var list = new List<string>();
        await using var con = _db.OpenConnection();
        await using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT FilePath FROM AudioFiles";
        await using var reader = await cmd.ExecuteReaderAsync();
        while (reader.Read()) list.Add(reader.GetString(0));
        return list;
    }

    /// <summary>Deletes the rows for the given paths in one transaction.</summary>
    public async Task DeleteMissingAsync(IEnumerable<string> missingPaths)
    {
        await using var con = _db.OpenConnection();
        await using var transaction = con.BeginTransaction();
        foreach (var path in missingPaths)
        {
            await using var cmd = con.CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandText = "DELETE FROM AudioFiles WHERE FilePath=@fp";
            cmd.Parameters.AddWithValue("@fp", path);
            await cmd.ExecuteNonQueryAsync();
        }
        await transaction.CommitAsync();
    }

    /// <summary>
    /// Only FilePath and FileName change, so tags, trim points and play history stay with the
    /// renamed file. Because FilePath is unique, as the upsert's ON CONFLICT requires, a newPath
    /// that is already stored makes this update fail.
    /// </summary>
    public async Task RenameFileAsync(string oldPath, string newPath)
    {
        await using var con = _db.OpenConnection();
        await using var cmd = con.CreateCommand();
        cmd.CommandText = @"UPDATE AudioFiles
                            SET FilePath = @new, FileName = @fn
                            WHERE FilePath = @old";
        cmd.Parameters.AddWithValue("@new", newPath);
        cmd.Parameters.AddWithValue("@fn", Path.GetFileName(newPath));
        cmd.Parameters.AddWithValue("@old", oldPath);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Parameter names must match those in UpsertAsync's SQL. Null text fields are bound as DBNull
    /// so they are stored as SQL NULL, and a missing DateAdded becomes the current local time.
    /// </summary>
    private static void AddParams(SqliteCommand cmd, AudioFile f)
    {
        cmd.Parameters.AddWithValue("@fp",  f.FilePath);
        cmd.Parameters.AddWithValue("@fn",  f.FileName  ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@fmt", f.Format    ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@dur", f.Duration);
        cmd.Parameters.AddWithValue("@sr",  f.SampleRate);
        cmd.Parameters.AddWithValue("@ch",  f.Channels);
        cmd.Parameters.AddWithValue("@br",  f.BitRate);
        cmd.Parameters.AddWithValue("@trs", f.TrimStartMs);
        cmd.Parameters.AddWithValue("@tre", f.TrimEndMs);
        cmd.Parameters.AddWithValue("@tit", f.Title  ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@art", f.Artist ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@alb", f.Album  ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@gen", f.Genre  ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@yr",  f.Year   ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@da",  f.DateAdded ?? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        cmd.Parameters.AddWithValue("@lp",  f.LastPlayed ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@pc",  f.PlayCount);
        cmd.Parameters.AddWithValue("@isc", f.IsScanned);
        cmd.Parameters.AddWithValue("@size",f.SizeBytes);
    }

    /// <summary>
    /// Text columns read through the indexer and "as string" so that a DBNull becomes a C# null,
    /// while NULL numeric columns map to 0. The column names must exist in every SELECT * result
    /// passed in.
    /// </summary>
    private static AudioFile Map(SqliteDataReader r) => new()
    {
        Id         = r.GetInt64(r.GetOrdinal("Id")),
        FilePath   = r.GetString(r.GetOrdinal("FilePath")),
        FileName   = r["FileName"]   as string,
        Format     = r["Format"]     as string,
        Duration   = r.IsDBNull(r.GetOrdinal("Duration"))   ? 0    : r.GetDouble(r.GetOrdinal("Duration")),
        SampleRate = r.IsDBNull(r.GetOrdinal("SampleRate")) ? 0    : r.GetInt32(r.GetOrdinal("SampleRate")),
        Channels   = r.IsDBNull(r.GetOrdinal("Channels"))   ? 0    : r.GetInt32(r.GetOrdinal("Channels")),
        BitRate    = r.IsDBNull(r.GetOrdinal("BitRate"))    ? 0    : r.GetInt32(r.GetOrdinal("BitRate")),
        TrimStartMs= r.IsDBNull(r.GetOrdinal("TrimStartMs"))? 0    : r.GetInt32(r.GetOrdinal("TrimStartMs")),
        TrimEndMs  = r.IsDBNull(r.GetOrdinal("TrimEndMs"))  ? 0    : r.GetInt32(r.GetOrdinal("TrimEndMs")),
        Title      = r["Title"]      as string,
        Artist     = r["Artist"]     as string,
        Album      = r["Album"]      as string,
        Genre      = r["Genre"]      as string,
        Year       = r["Year"]       as string,
        DateAdded  = r["DateAdded"]  as string,
        LastPlayed = r["LastPlayed"] as string,
        PlayCount  = r.IsDBNull(r.GetOrdinal("PlayCount"))  ? 0    : r.GetInt32(r.GetOrdinal("PlayCount")),
        IsScanned  = r.IsDBNull(r.GetOrdinal("IsScanned"))  ? 0    : r.GetInt32(r.GetOrdinal("IsScanned")),
        SizeBytes  = r.IsDBNull(r.GetOrdinal("SizeBytes"))  ? 0    : r.GetInt64(r.GetOrdinal("SizeBytes")),
    };
}
