/*
 * Reads and writes clip groups (ShotPrograms) and their clips (ShotItems) in SQLite, one
 * short-lived connection per call taken from the shared DatabaseContext. Saving a group either
 * inserts or updates it, depending on whether its Id is 0, and returns the row id. Deleting a
 * group also removes its clips. Clip order is kept in the Slot column: clips are read sorted by
 * Slot, and SaveSortOrderAsync rewrites the slots as one batch. Two private mappers turn reader
 * rows into model objects and fill defaults for NULL columns.
 */
using Microsoft.Data.Sqlite;
using EvreRia.Data.Models;

namespace EvreRia.Data.Repositories;

public class ShotRepository
{
    /// <summary>
    /// Only the context is stored; every method gets its own connection from it and disposes it
    /// when the method ends.
    /// </summary>
    private readonly DatabaseContext _db;
    public ShotRepository(DatabaseContext db) { _db = db; }

    // ─── Programs ─────────────────────────────────────────────────────────

    public async Task<List<ShotProgram>> GetProgramsAsync()
    {
        var list = new List<ShotProgram>();
        await using var con = _db.OpenConnection();
        await using var cmd = con.CreateCommand();
        // Groups with equal SortOrder fall back to alphabetical order by Name.
        cmd.CommandText = "SELECT * FROM ShotPrograms ORDER BY SortOrder, Name";
        await using var r = await cmd.ExecuteReaderAsync();
        while (r.Read()) list.Add(MapProgram(r));
        return list;
    }

    public async Task<int> SaveProgramAsync(ShotProgram p)
    {
        await using var con = _db.OpenConnection();
        await using var cmd = con.CreateCommand();
        // An Id of 0 marks a group not yet stored, so it is inserted; any other Id updates that
        // row in place.
        if (p.Id == 0)
            cmd.CommandText = @"INSERT INTO ShotPrograms(Name,Category,Color,SortOrder)
                                VALUES(@n,@c,@col,@s); SELECT last_insert_rowid();";
        else
        {
            // Selecting @id lets both branches return a value through the same ExecuteScalarAsync
            // call.
            cmd.CommandText = @"UPDATE ShotPrograms SET Name=@n,Category=@c,Color=@col,SortOrder=@s
                                WHERE Id=@id; SELECT @id;";
            cmd.Parameters.AddWithValue("@id", p.Id);
        }
        cmd.Parameters.AddWithValue("@n", p.Name);
        cmd.Parameters.AddWithValue("@c", p.Category);
        cmd.Parameters.AddWithValue("@col", p.Color);
        cmd.Parameters.AddWithValue("@s", p.SortOrder);
        var result = await cmd.ExecuteScalarAsync();
        // SQLite hands integers back as long, so a long result is cast to int; for example, a new
        // row with rowid 7 returns 7. Any other result falls back to p.Id.
        return result is long lid ? (int)lid : p.Id;
    }

    public async Task DeleteProgramAsync(int id)
    {
        await using var con = _db.OpenConnection();
        await using var cmd = con.CreateCommand();
        // Clips are removed before their group, so no ShotItems row is left pointing at a
        // ProgramId that no longer exists. Both statements share the one @id parameter.
        cmd.CommandText = "DELETE FROM ShotItems WHERE ProgramId=@id; DELETE FROM ShotPrograms WHERE Id=@id";
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    // ─── Items ────────────────────────────────────────────────────────────

    public async Task<List<ShotItem>> GetItemsAsync(int programId)
    {
        var list = new List<ShotItem>();
        await using var con = _db.OpenConnection();
        await using var cmd = con.CreateCommand();
        // Sorting by Slot returns the clips in their saved order.
        cmd.CommandText = "SELECT * FROM ShotItems WHERE ProgramId=@pid ORDER BY Slot";
        cmd.Parameters.AddWithValue("@pid", programId);
        await using var r = await cmd.ExecuteReaderAsync();
        while (r.Read()) list.Add(MapItem(r));
        return list;
    }

    public async Task<int> AddItemAsync(ShotItem item)
    {
        await using var con = _db.OpenConnection();
        await using var cmd = con.CreateCommand();
        cmd.CommandText = @"INSERT INTO ShotItems(ProgramId,Slot,FilePath,FileName,Name,Artist,Album,Genre,Year,Format,DurationMs)
                            VALUES(@pid,@slot,@fp,@fn,@name,@artist,@album,@genre,@year,@fmt,@dur);
                            SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("@pid", item.ProgramId);
        cmd.Parameters.AddWithValue("@slot", item.Slot);
        cmd.Parameters.AddWithValue("@fp", item.FilePath);
        cmd.Parameters.AddWithValue("@fn", item.FileName);
        cmd.Parameters.AddWithValue("@name", item.Name);
        cmd.Parameters.AddWithValue("@artist", item.Artist);
        cmd.Parameters.AddWithValue("@album", item.Album);
        cmd.Parameters.AddWithValue("@genre", item.Genre);
        cmd.Parameters.AddWithValue("@year", item.Year);
        cmd.Parameters.AddWithValue("@fmt", item.Format);
        cmd.Parameters.AddWithValue("@dur", item.DurationMs);
        var result = await cmd.ExecuteScalarAsync();
        // Returns 0 if the scalar is not a long, so callers can tell that no new id was read.
        return result is long lid ? (int)lid : 0;
    }

    public async Task DeleteItemAsync(int id)
    {
        await using var con = _db.OpenConnection();
        await using var cmd = con.CreateCommand();
        cmd.CommandText = "DELETE FROM ShotItems WHERE Id=@id";
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Empties a group of clips but leaves the ShotPrograms row in place.
    /// </summary>
    public async Task ClearAllItemsAsync(int programId)
    {
        await using var con = _db.OpenConnection();
        await using var cmd = con.CreateCommand();
        cmd.CommandText = "DELETE FROM ShotItems WHERE ProgramId=@pid";
        cmd.Parameters.AddWithValue("@pid", programId);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task SaveSortOrderAsync(IEnumerable<(int id, int slot)> items)
    {
        await using var con = _db.OpenConnection();
        // The slot updates run in one transaction, so a reorder is stored whole. If any update
        // throws, CommitAsync is never reached, and disposing the uncommitted transaction rolls it
        // back.
        await using var tx = con.BeginTransaction();
        foreach (var (id, slot) in items)
        {
            await using var cmd = con.CreateCommand();
            // Microsoft.Data.Sqlite requires commands on a connection with an open transaction to
            // be enlisted in it, or execution throws.
            cmd.Transaction = tx;
            // An id with no matching row updates nothing and raises no error.
            cmd.CommandText = "UPDATE ShotItems SET Slot=@s WHERE Id=@id";
            cmd.Parameters.AddWithValue("@s", slot);
            cmd.Parameters.AddWithValue("@id", id);
            await cmd.ExecuteNonQueryAsync();
        }
        await tx.CommitAsync();
    }

    /// <summary>
    /// Id and Name are read as required values. A NULL Category becomes an empty string, a NULL
    /// Color becomes the fixed default colour string, and a NULL SortOrder becomes 0.
    /// </summary>
    private static ShotProgram MapProgram(SqliteDataReader r) => new()
    {
        Id = r.GetInt32(r.GetOrdinal("Id")),
        Name = r.GetString(r.GetOrdinal("Name")),
        Category = r["Category"] as string ?? string.Empty,
        Color = r["Color"] as string ?? "#FF6B35",
        SortOrder = r.IsDBNull(r.GetOrdinal("SortOrder")) ? 0 : r.GetInt32(r.GetOrdinal("SortOrder"))
    };

    /// <summary>
    /// Id, ProgramId and Slot must be non-NULL integers. Every text field falls back to an empty
    /// string when NULL or not a string, and a NULL DurationMs becomes 0.
    /// </summary>
    private static ShotItem MapItem(SqliteDataReader r) => new()
    {
        Id = r.GetInt32(r.GetOrdinal("Id")),
        ProgramId = r.GetInt32(r.GetOrdinal("ProgramId")),
        Slot = r.GetInt32(r.GetOrdinal("Slot")),
        FilePath = r["FilePath"] as string ?? string.Empty,
        FileName = r["FileName"] as string ?? string.Empty,
        Name = r["Name"] as string ?? string.Empty,
        Artist = r["Artist"] as string ?? string.Empty,
        Album = r["Album"] as string ?? string.Empty,
        Genre = r["Genre"] as string ?? string.Empty,
        Year = r["Year"] as string ?? string.Empty,
        Format = r["Format"] as string ?? string.Empty,
        DurationMs = r.IsDBNull(r.GetOrdinal("DurationMs")) ? 0 : r.GetInt32(r.GetOrdinal("DurationMs"))
    };
}
