/*
 * Creates and opens the SQLite security database, security.db, in the same per-user application
 * data folder as the other databases. Initialize must run before use to create the Operators
 * table. OpenConnection gives each caller a new open connection with WAL, foreign keys and NORMAL
 * sync, which the caller must dispose.
 */
using System;
using System.IO;
using Microsoft.Data.Sqlite;

namespace EvreRia.Data;

public class SecurityDatabaseContext : IDisposable
{
    private readonly string _connectionString;

    private static readonly string DbFileName = "security.db";

    public string ConnectionString => _connectionString;

    public SecurityDatabaseContext()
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
        pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON; PRAGMA synchronous=NORMAL;";
        pragma.ExecuteNonQuery();
        return conn;
    }

    public void Initialize()
    {
        using var conn = OpenConnection();
        using var cmd  = conn.CreateCommand();
        // An operator inserted with only Username and PasswordHash gets Role 3, IsActive 1 and the
        // current UTC time from datetime('now'). A second row with the same Username fails on the
        // UNIQUE constraint.
        cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS Operators (
    Id           INTEGER PRIMARY KEY AUTOINCREMENT,
    Username     TEXT    NOT NULL UNIQUE,
    DisplayName  TEXT    NOT NULL DEFAULT '',
    PasswordHash TEXT    NOT NULL,
    Role         INTEGER NOT NULL DEFAULT 3,
    IsActive     INTEGER NOT NULL DEFAULT 1,
    CreatedAt    TEXT    NOT NULL DEFAULT (datetime('now'))
);

CREATE INDEX IF NOT EXISTS idx_operators_username ON Operators(Username);
";
        cmd.ExecuteNonQuery();
    }

    public void Dispose() { /* connections are disposed per-call */ }
}
