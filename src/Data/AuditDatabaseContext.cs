/*
 * Creates and opens the SQLite audit database, audit.db, in a EvreRia folder under the
 * per-user application data folder. The constructor only builds the path and connection string.
 * Initialize must run before use to create the AuditLog table and its four indexes. OpenConnection
 * gives each caller a new open connection, which the caller must dispose.
 */
using System;
using System.IO;
using Microsoft.Data.Sqlite;

namespace EvreRia.Data;

public class AuditDatabaseContext : IDisposable
{
    private readonly string _connectionString;

    private static readonly string DbFileName = "audit.db";

    public string ConnectionString => _connectionString;

    public AuditDatabaseContext()
    {
        var dbDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "EvreRia");
        Directory.CreateDirectory(dbDir);
        var dbPath = Path.Combine(dbDir, DbFileName);
        _connectionString = $"Data Source={dbPath}";
    }

    public SqliteConnection OpenConnection()
    {
        var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var pragma = conn.CreateCommand();
        // Unlike the other contexts, this one does not switch on foreign_keys. AuditLog declares
        // no foreign keys, so only the journal mode and sync level are set.
        pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;";
        pragma.ExecuteNonQuery();
        return conn;
    }

    public void Initialize()
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS AuditLog (
    Id           INTEGER PRIMARY KEY AUTOINCREMENT,
    Timestamp    TEXT    NOT NULL,
    Category     INTEGER NOT NULL,
    Event        INTEGER NOT NULL,
    OperatorId   INTEGER NOT NULL DEFAULT 0,
    OperatorName TEXT    NOT NULL DEFAULT '',
    Details      TEXT    NOT NULL DEFAULT '',
    Extra        TEXT    NOT NULL DEFAULT ''
);

CREATE INDEX IF NOT EXISTS idx_audit_ts       ON AuditLog(Timestamp);
CREATE INDEX IF NOT EXISTS idx_audit_category ON AuditLog(Category);
CREATE INDEX IF NOT EXISTS idx_audit_event    ON AuditLog(Event);
CREATE INDEX IF NOT EXISTS idx_audit_op       ON AuditLog(OperatorId);
";
        cmd.ExecuteNonQuery();
    }

    public void Dispose() { }
}
