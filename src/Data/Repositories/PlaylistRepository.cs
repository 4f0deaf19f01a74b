/*
 * Reads and writes playlists and their tracks in a SQLite database through a shared
 * DatabaseContext. Each method opens its own connection from that context, runs parameterized SQL
 * and disposes the connection before returning, so no state is held between calls. Each
 * PlaylistItems row links a playlist to an AudioFiles row and carries a Position that orders the
 * playlist. Track details come from joining items to AudioFiles.
 */
using System.Data;
using Microsoft.Data.Sqlite;
using EvreRia.Data.Models;

namespace EvreRia.Data.Repositories;

public class PlaylistRepository
{
    private readonly DatabaseContext _db;
    public PlaylistRepository(DatabaseContext db) { _db = db; }

    // ── Read ──────────────────────────────────────────────────────────────

    public async Task<List<Playlist>> GetAllAsync()
    {
        var results = new List<Playlist>();
        await using var conn = _db.OpenConnection();
        await using var cmd  = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM Playlists ORDER BY Name";
        await using var r = await cmd.ExecuteReaderAsync();
        // The first two columns are read by position, so the table must keep Id and Name first.
        // Type and DateCreated are read by name and become null when the column holds NULL.
        while (r.Read())
            results.Add(new Playlist
            {
                Id          = r.GetInt64(0),
                Name        = r.GetString(1),
                Type        = r["Type"]        as string,
                DateCreated = r["DateCreated"] as string,
            });
        return results;
    }

    public async Task<long> CreateAsync(Playlist pl)
    {
        await using var conn = _db.OpenConnection();
        await using var cmd  = conn.CreateCommand();
        // The new id is fetched in the same command because last_insert_rowid() reports the last
        // insert made on that connection.
        cmd.CommandText = @"INSERT INTO Playlists(Name,Type,DateCreated)
                            VALUES(@n,@t,@d);
                            SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("@n", pl.Name);
        cmd.Parameters.AddWithValue("@t", (object?)pl.Type ?? DBNull.Value);
        // The creation time is stored as local-time text in a fixed-width, year-first layout, so
        // string order matches time order.
        cmd.Parameters.AddWithValue("@d", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        // If the query yields no value, the method returns 0.
        return (long)(await cmd.ExecuteScalarAsync() ?? 0L);
    }

    public async Task RenameAsync(long playlistId, string newName)
    {
        await using var conn = _db.OpenConnection();
        await using var cmd  = conn.CreateCommand();
        // An unknown id updates no row and raises no error.
        cmd.CommandText = "UPDATE Playlists SET Name=@n WHERE Id=@id";
        cmd.Parameters.AddWithValue("@n",  newName);
        cmd.Parameters.AddWithValue("@id", playlistId);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task DeleteAsync(long playlistId)
    {
        await using var conn = _db.OpenConnection();
        // Items are deleted before the playlist, both under one transaction. If anything throws
        // before CommitAsync, disposing tx rolls back both deletes.
        await using var tx   = conn.BeginTransaction();
        await using var cmd1 = conn.CreateCommand();
        // Microsoft.Data.Sqlite rejects commands on a connection with an open transaction unless
        // they are enlisted in it, so each command sets Transaction.
        cmd1.Transaction = tx;
        cmd1.CommandText = "DELETE FROM PlaylistItems WHERE PlaylistId=@id";
        cmd1.Parameters.AddWithValue("@id", playlistId);
        await cmd1.ExecuteNonQueryAsync();
        await using var cmd2 = conn.CreateCommand();
        cmd2.Transaction = tx;
        cmd2.CommandText = "DELETE FROM Playlists WHERE Id=@id";
        cmd2.Parameters.AddWithValue("@id", playlistId);
        await cmd2.ExecuteNonQueryAsync();
        await tx.CommitAsync();
    }

    // ── Items ─────────────────────────────────────────────────────────────

    public async Task<List<PlaylistItem>> GetItemsAsync(long playlistId)
    {
        var results = new List<PlaylistItem>();
        await using var conn = _db.OpenConnection();
        await using var cmd  = conn.CreateCommand();
        // The inner join leaves out items whose AudioFiles row is missing.
        cmd.CommandText = @"
            SELECT pi.*, af.*
            FROM PlaylistItems pi
            JOIN AudioFiles af ON af.Id = pi.AudioFileId
            WHERE pi.PlaylistId = @pl
            ORDER BY pi.Position";
        cmd.Parameters.AddWithValue("@pl", playlistId);
        await using var r = await cmd.ExecuteReaderAsync();
        while (r.Read())
            results.Add(new PlaylistItem
            {
                // Column 0 is pi.Id; GetOrdinal("Id") would give af.Id, the last column of that name.
                Id          = r.GetInt64(0),
                PlaylistId  = playlistId,
                AudioFileId = r.GetInt64(r.GetOrdinal("AudioFileId")),
                Position    = r.GetInt32(r.GetOrdinal("Position")),
                AudioFile   = new AudioFile
                {
                    Id       = r.GetInt64(r.GetOrdinal("AudioFileId")),
                    FilePath = r.GetString(r.GetOrdinal("FilePath")),
                    FileName = r["FileName"] as string,
                    Format   = r["Format"]   as string,
                    Duration = r.IsDBNull(r.GetOrdinal("Duration")) ? 0 : r.GetDouble(r.GetOrdinal("Duration")),
                    Title    = r["Title"]  as string,
                    Artist   = r["Artist"] as string,
                    Album    = r["Album"]  as string,
                    Genre    = r["Genre"]  as string,
                    Year     = r["Year"]   as string,
                }
            });
        return results;
    }

    public async Task<long> AddItemAsync(PlaylistItem item)
    {
        await using var conn = _db.OpenConnection();
        await using var cmd  = conn.CreateCommand();
        // Position is stored as given and other items are not shifted, so the caller chooses the
        // slot.
        cmd.CommandText = @"INSERT INTO PlaylistItems(PlaylistId,AudioFileId,Position)
                            VALUES(@pl,@af,@pos);
                            SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("@pl",  item.PlaylistId);
        cmd.Parameters.AddWithValue("@af",  item.AudioFileId);
        cmd.Parameters.AddWithValue("@pos", item.Position);
        return (long)(await cmd.ExecuteScalarAsync() ?? 0L);
    }

    public async Task DeleteItemAsync(long id)
    {
        await using var conn = _db.OpenConnection();
        await using var cmd  = conn.CreateCommand();
        // The remaining items keep their Position values and a gap is left, e.g. 0, 1, 3.
        // GetItemsAsync only sorts by Position, so their order holds.
        cmd.CommandText = "DELETE FROM PlaylistItems WHERE Id=@id";
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task ReorderItemsAsync(long playlistId, IEnumerable<long> orderedIds)
    {
        await using var conn = _db.OpenConnection();
        // Positions are rewritten as 0, 1, 2… in list order. For orderedIds [42, 17, 9], item 42
        // gets 0, item 17 gets 1 and item 9 gets 2.
        int pos = 0;
        foreach (var id in orderedIds)
        {
            await using var cmd = conn.CreateCommand();
            // An id from another playlist updates nothing but still uses up a position number.
            // Items left out of orderedIds keep their old Position, and each update commits on its
            // own.
            cmd.CommandText = "UPDATE PlaylistItems SET Position=@pos WHERE Id=@id AND PlaylistId=@pl";
            cmd.Parameters.AddWithValue("@pos", pos++);
            cmd.Parameters.AddWithValue("@id",  id);
            cmd.Parameters.AddWithValue("@pl",  playlistId);
            await cmd.ExecuteNonQueryAsync();
        }
    }
}
