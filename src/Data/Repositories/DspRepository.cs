/*
 * Reads and writes effect presets and plug-in chain rows in the DspPresets and VstPlugins tables
 * over SQLite connections from the shared DatabaseContext. Each method opens its own connection
 * and disposes it, along with the command and reader, when it returns, so calls share no
 * connection state. Reads map columns by name, except Id, which comes from the first column, and
 * replace some nulls with defaults.
 */
using Microsoft.Data.Sqlite;
using EvreRia.Data;
using EvreRia.Data.Models;

namespace EvreRia.Data.Repositories;

public class DspRepository
{
    private readonly DatabaseContext _db;
    public DspRepository(DatabaseContext db) { _db = db; }

    public async Task<List<DspPreset>> GetPresetsAsync(string? channel = null)
    {
        var list = new List<DspPreset>();
        await using var conn = _db.OpenConnection();
        await using var cmd = conn.CreateCommand();
        // A null channel returns active presets for every channel. Otherwise only exact Channel
        // matches are returned, with the channel bound as a parameter.
        cmd.CommandText = channel == null
            ? "SELECT * FROM DspPresets WHERE IsActive=1"
            : "SELECT * FROM DspPresets WHERE IsActive=1 AND Channel=@ch";
        if (channel != null) cmd.Parameters.AddWithValue("@ch", channel);
        await using var r = await cmd.ExecuteReaderAsync();
        // Id is read from ordinal 0, so Id must be the table's first column. A null Channel
        // becomes "Master".
        while (r.Read())
            list.Add(new DspPreset { Id = r.GetInt64(0), Name = r.GetString(r.GetOrdinal("Name")),
                Channel = r["Channel"] as string ?? "Master", PresetJson = r["PresetJson"] as string,
                IsActive = r.GetInt32(r.GetOrdinal("IsActive")), DateCreated = r["DateCreated"] as string });
        return list;
    }

    public async Task SavePresetAsync(DspPreset preset)
    {
        await using var conn = _db.OpenConnection();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT OR REPLACE INTO DspPresets(Id,Name,Channel,PresetJson,IsActive,DateCreated)
                            VALUES(@id,@n,@ch,@pj,@ia,@dc)";
        // An Id of 0 is bound as NULL, so the row is inserted without an explicit Id. A nonzero Id
        // makes INSERT OR REPLACE overwrite any row that conflicts on that key.
        cmd.Parameters.AddWithValue("@id", preset.Id == 0 ? DBNull.Value : preset.Id);
        cmd.Parameters.AddWithValue("@n", preset.Name);
        cmd.Parameters.AddWithValue("@ch", preset.Channel);
        cmd.Parameters.AddWithValue("@pj", (object?)preset.PresetJson ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@ia", preset.IsActive);
        // A missing DateCreated is stamped with local time, 24-hour clock, only in the stored row.
        // The preset object keeps its null.
        cmd.Parameters.AddWithValue("@dc", preset.DateCreated ?? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<List<VstPlugin>> GetVstPluginsAsync(string? channel = null)
    {
        var list = new List<VstPlugin>();
        await using var conn = _db.OpenConnection();
        await using var cmd = conn.CreateCommand();
        // Without a channel, rows sort by Channel and then ChainOrder, so each channel's chain
        // comes back together and in order.
        cmd.CommandText = channel == null
            ? "SELECT * FROM VstPlugins ORDER BY Channel, ChainOrder"
            : "SELECT * FROM VstPlugins WHERE Channel=@ch ORDER BY ChainOrder";
        if (channel != null) cmd.Parameters.AddWithValue("@ch", channel);
        await using var r = await cmd.ExecuteReaderAsync();
        // A null ChainOrder becomes 0 and a null IsEnabled becomes 1. Name and PresetData may stay
        // null, but a null FilePath makes GetString throw.
        while (r.Read())
            list.Add(new VstPlugin { Id = r.GetInt64(0), Name = r["Name"] as string,
                FilePath = r.GetString(r.GetOrdinal("FilePath")), Channel = r["Channel"] as string ?? "Master",
                ChainOrder = r.IsDBNull(r.GetOrdinal("ChainOrder")) ? 0 : r.GetInt32(r.GetOrdinal("ChainOrder")),
                IsEnabled = r.IsDBNull(r.GetOrdinal("IsEnabled")) ? 1 : r.GetInt32(r.GetOrdinal("IsEnabled")),
                PresetData = r["PresetData"] as byte[] });
        return list;
    }
}
