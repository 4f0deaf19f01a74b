/*
 * Creates and opens the main SQLite database, EvreRia.db, in the per-user application data
 * folder, and brings older files up to the current layout. Initialize runs one script of IF NOT
 * EXISTS statements for every table and index. It then runs a fixed sequence of migrations, each
 * of which inspects the live schema and changes it only when a column or table is missing. Every
 * public method opens its own short-lived connection through OpenConnection, so the class holds no
 * state beyond the path and connection string. GetSetting and SetSetting read and write single
 * AppSettings keys.
 */
using System;
using System.IO;
using Microsoft.Data.Sqlite;

namespace EvreRia.Data;

public class DatabaseContext : IDisposable
{
    private static readonly string DbFileName = "EvreRia.db";
    private readonly string _connectionString;
    private readonly string _dbPath;

    public string ConnectionString => _connectionString;

    /// <summary>
    /// The constructor only makes sure the folder exists and fixes the path.
    /// Directory.CreateDirectory returns quietly when the folder is already there, and no database
    /// file is created until a connection opens.
    /// </summary>
    public DatabaseContext()
    {
        var dbDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "EvreRia"
        );
        Directory.CreateDirectory(dbDir);
        _dbPath = Path.Combine(dbDir, DbFileName);
        _connectionString = $"Data Source={_dbPath}";
    }

    /// <summary>Opens a crash-safe connection: WAL + synchronous=NORMAL.</summary>
    public SqliteConnection OpenConnection()
    {
        var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var pragma = conn.CreateCommand();
        // In SQLite, foreign_keys is a per-connection setting, so it must be set on every
        // connection opened here. Without it, the REFERENCES checks and ON DELETE CASCADE clauses
        // in the schema are ignored. WAL stays recorded in the file once set, while
        // synchronous=NORMAL also applies per connection.
        pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON; PRAGMA synchronous=NORMAL;";
        pragma.ExecuteNonQuery();
        return conn;
    }

    /// <summary>
    /// Runs before other data access. Every step is guarded by IF NOT EXISTS or a schema check, so
    /// calling it again on an up-to-date file changes nothing.
    /// </summary>
    public void Initialize()
    {
        using var conn = OpenConnection();
        using var cmd  = conn.CreateCommand();
        // CREATE TABLE IF NOT EXISTS leaves an existing table exactly as it is, so an older file
        // keeps its old columns here and depends on the migrations below. Cascades chain: deleting
        // a PautaFechas row removes its PautaHoras, which removes their PautaAudios and
        // PautaBitacora rows. Deleting a ScheduledPrograms row removes its segments, their
        // markers, its events and the events' log rows. PlaylistItems, Schedules and
        // CommercialSpots references have no ON DELETE action, so deleting a playlist or audio
        // file they still point at fails.
        cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS AudioFiles (
    Id                  INTEGER PRIMARY KEY AUTOINCREMENT,
    FilePath            TEXT NOT NULL UNIQUE,
    FileName            TEXT,
    Format              TEXT,
    Duration            REAL,
    SampleRate          INTEGER,
    Channels            INTEGER,
    BitRate             INTEGER,
    TrimStartMs         INT  DEFAULT 0,
    TrimEndMs           INT  DEFAULT 0,
    Title               TEXT,
    Artist              TEXT,
    Album               TEXT,
    Genre               TEXT,
    Year                TEXT,
    DateAdded           TEXT,
    LastPlayed          TEXT,
    PlayCount           INTEGER DEFAULT 0,
    IsScanned           INTEGER DEFAULT 0,
    SizeBytes           INTEGER DEFAULT 0
);

CREATE TABLE IF NOT EXISTS Playlists (
    Id          INTEGER PRIMARY KEY AUTOINCREMENT,
    Name        TEXT NOT NULL,
    Type        TEXT,
    DateCreated TEXT
);

CREATE TABLE IF NOT EXISTS PlaylistItems (
    Id          INTEGER PRIMARY KEY AUTOINCREMENT,
    PlaylistId  INTEGER,
    AudioFileId INTEGER,
    Position    INTEGER,
    FOREIGN KEY (PlaylistId) REFERENCES Playlists(Id),
    FOREIGN KEY (AudioFileId) REFERENCES AudioFiles(Id)
);

CREATE TABLE IF NOT EXISTS Schedules (
    Id          INTEGER PRIMARY KEY AUTOINCREMENT,
    Name        TEXT,
    DayOfWeek   TEXT,
    TimeHH      INTEGER,
    TimeMM      INTEGER,
    EventType   TEXT,
    PlaylistId  INTEGER,
    IsActive    INTEGER DEFAULT 1,
    FOREIGN KEY (PlaylistId) REFERENCES Playlists(Id)
);

CREATE TABLE IF NOT EXISTS CommercialSpots (
    Id          INTEGER PRIMARY KEY AUTOINCREMENT,
    AudioFileId INTEGER,
    Client      TEXT,
    StartDate   TEXT,
    EndDate     TEXT,
    TimesPerDay INTEGER DEFAULT 1,
    IsActive    INTEGER DEFAULT 1,
    FOREIGN KEY (AudioFileId) REFERENCES AudioFiles(Id)
);

CREATE TABLE IF NOT EXISTS DspPresets (
    Id          INTEGER PRIMARY KEY AUTOINCREMENT,
    Name        TEXT NOT NULL,
    Channel     TEXT,
    PresetJson  TEXT,
    IsActive    INTEGER DEFAULT 1,
    DateCreated TEXT
);

CREATE TABLE IF NOT EXISTS VstPlugins (
    Id          INTEGER PRIMARY KEY AUTOINCREMENT,
    Name        TEXT,
    FilePath    TEXT NOT NULL,
    Channel     TEXT,
    ChainOrder  INTEGER,
    IsEnabled   INTEGER DEFAULT 1,
    PresetData  BLOB
);

CREATE TABLE IF NOT EXISTS WatchedFolders (
    Id              INTEGER PRIMARY KEY AUTOINCREMENT,
    FolderPath      TEXT NOT NULL UNIQUE,
    LastScanned     TEXT,
    AutoUpdate      INTEGER DEFAULT 1,
    FileCount       INTEGER DEFAULT 0
);

CREATE TABLE IF NOT EXISTS AppSettings (
    Key     TEXT PRIMARY KEY,
    Value   TEXT
);

CREATE TABLE IF NOT EXISTS ShotPrograms (
    Id        INTEGER PRIMARY KEY AUTOINCREMENT,
    Name      TEXT NOT NULL,
    Category  TEXT DEFAULT '',
    Color     TEXT DEFAULT '#FF6B35',
    SortOrder INTEGER DEFAULT 0
);

CREATE TABLE IF NOT EXISTS ShotItems (
    Id         INTEGER PRIMARY KEY AUTOINCREMENT,
    ProgramId  INTEGER NOT NULL,
    Slot       INTEGER NOT NULL DEFAULT 0,
    FilePath   TEXT    NOT NULL DEFAULT '',
    FileName   TEXT    NOT NULL DEFAULT '',
    Name       TEXT    NOT NULL DEFAULT '',
    Artist     TEXT    NOT NULL DEFAULT '',
    Album      TEXT    NOT NULL DEFAULT '',
    Genre      TEXT    NOT NULL DEFAULT '',
    Year       TEXT    NOT NULL DEFAULT '',
    Format     TEXT    NOT NULL DEFAULT '',
    DurationMs INTEGER NOT NULL DEFAULT 0,
    FOREIGN KEY (ProgramId) REFERENCES ShotPrograms(Id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS PautaFechas (
    Id    INTEGER PRIMARY KEY AUTOINCREMENT,
    Fecha TEXT NOT NULL UNIQUE
);

CREATE TABLE IF NOT EXISTS PautaHoras (
    Id      INTEGER PRIMARY KEY AUTOINCREMENT,
    FechaId INTEGER NOT NULL,
    Hora    TEXT NOT NULL,
    UNIQUE(FechaId, Hora),
    FOREIGN KEY (FechaId) REFERENCES PautaFechas(Id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS PautaAudios (
    Id         INTEGER PRIMARY KEY AUTOINCREMENT,
    HoraId     INTEGER NOT NULL,
    FilePath   TEXT NOT NULL,
    Title      TEXT NOT NULL,
    DurationMs INTEGER DEFAULT 0,
    SortOrder  INTEGER DEFAULT 0,
    FOREIGN KEY (HoraId) REFERENCES PautaHoras(Id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS PautaBitacora (
    Id                   INTEGER PRIMARY KEY AUTOINCREMENT,
    HoraId               INTEGER NOT NULL,
    FilePath             TEXT    NOT NULL,
    Title                TEXT    NOT NULL DEFAULT '',
    FechaHoraProgramada  TEXT    NOT NULL,
    FechaHoraTransmitida TEXT,
    Estado               TEXT    NOT NULL DEFAULT 'Pendiente',
    OrigenCarga          TEXT    NOT NULL DEFAULT 'Automatico',
    UNIQUE(HoraId, FilePath),
    FOREIGN KEY (HoraId) REFERENCES PautaHoras(Id) ON DELETE CASCADE
);

-- ── Programas grabados (Schedule) ───────────────────────────────────────────

CREATE TABLE IF NOT EXISTS ScheduledPrograms (
    Id             INTEGER PRIMARY KEY AUTOINCREMENT,
    Name           TEXT    NOT NULL,
    Description    TEXT    NOT NULL DEFAULT '',
    CreatedAt      TEXT    NOT NULL DEFAULT (datetime('now'))
);

CREATE TABLE IF NOT EXISTS ScheduledProgramSegments (
    Id         INTEGER PRIMARY KEY AUTOINCREMENT,
    ProgramId  INTEGER NOT NULL,
    SortOrder  INTEGER NOT NULL DEFAULT 0,
    FilePath   TEXT    NOT NULL DEFAULT '',
    Title      TEXT    NOT NULL DEFAULT '',
    DurationMs INTEGER NOT NULL DEFAULT 0,
    FOREIGN KEY (ProgramId) REFERENCES ScheduledPrograms(Id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS ScheduledProgramMarkers (
    Id         INTEGER PRIMARY KEY AUTOINCREMENT,
    SegmentId  INTEGER NOT NULL,
    PositionMs INTEGER NOT NULL DEFAULT 0,
    Label      TEXT    NOT NULL DEFAULT '',
    FOREIGN KEY (SegmentId) REFERENCES ScheduledProgramSegments(Id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS ScheduledEvents (
    Id              INTEGER PRIMARY KEY AUTOINCREMENT,
    ProgramId       INTEGER NOT NULL,
    StartDateTime   TEXT    NOT NULL,
    IsRecurring     INTEGER NOT NULL DEFAULT 0,
    RecurrenceType  TEXT    NOT NULL DEFAULT 'None',
    RecurrenceDays  TEXT    NOT NULL DEFAULT '',
    EndDate         TEXT    NOT NULL DEFAULT '',
    IsActive        INTEGER NOT NULL DEFAULT 1,
    FOREIGN KEY (ProgramId) REFERENCES ScheduledPrograms(Id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS ScheduledEventBitacora (
    Id                   INTEGER PRIMARY KEY AUTOINCREMENT,
    EventId              INTEGER NOT NULL,
    ProgramId            INTEGER NOT NULL,
    ProgramName          TEXT    NOT NULL DEFAULT '',
    FechaHoraProgramada  TEXT    NOT NULL,
    FechaHoraTransmitida TEXT,
    Estado               TEXT    NOT NULL DEFAULT 'Pendiente',
    UNIQUE(EventId, FechaHoraProgramada),
    FOREIGN KEY (EventId) REFERENCES ScheduledEvents(Id) ON DELETE CASCADE
);

CREATE INDEX IF NOT EXISTS idx_schedevents_start    ON ScheduledEvents(StartDateTime);
CREATE INDEX IF NOT EXISTS idx_schedevents_program  ON ScheduledEvents(ProgramId);
CREATE INDEX IF NOT EXISTS idx_schedsegments_prog   ON ScheduledProgramSegments(ProgramId, SortOrder);
CREATE INDEX IF NOT EXISTS idx_schedmarkers_seg     ON ScheduledProgramMarkers(SegmentId, PositionMs);
CREATE INDEX IF NOT EXISTS idx_schedbitacora_estado ON ScheduledEventBitacora(Estado);
CREATE INDEX IF NOT EXISTS idx_schedbitacora_fecha  ON ScheduledEventBitacora(FechaHoraProgramada);

-- Indices para performance en busquedas frecuentes
CREATE INDEX IF NOT EXISTS idx_audiofiles_filepath ON AudioFiles(FilePath);
CREATE INDEX IF NOT EXISTS idx_audiofiles_artist   ON AudioFiles(Artist);
CREATE INDEX IF NOT EXISTS idx_audiofiles_title    ON AudioFiles(Title);
CREATE INDEX IF NOT EXISTS idx_playlistitems_pl    ON PlaylistItems(PlaylistId);
CREATE INDEX IF NOT EXISTS idx_schedules_time      ON Schedules(DayOfWeek, TimeHH, TimeMM);
CREATE INDEX IF NOT EXISTS idx_bitacora_horaid     ON PautaBitacora(HoraId);
CREATE INDEX IF NOT EXISTS idx_bitacora_estado     ON PautaBitacora(Estado);
CREATE INDEX IF NOT EXISTS idx_bitacora_fechaprog  ON PautaBitacora(FechaHoraProgramada);
";
        // Microsoft.Data.Sqlite runs the statements of this text one after another; if one fails,
        // an exception is thrown and the statements before it stay applied. The UNIQUE pairs allow
        // one PautaBitacora row per file per hour slot and one ScheduledEventBitacora row per
        // event and scheduled time, so inserting a duplicate pair fails.
        cmd.ExecuteNonQuery();

        Migrate_ShotItemsArtistFormat(conn);
        Migrate_AudioFilesSizeBytes(conn);
        Migrate_PautaHorasActivo(conn);      // Activo/inactivo por franja
        Migrate_PautaBitacora(conn);         // Bitácora de programaciones
        Migrate_ScheduledPrograms(conn);     // Programas con segmentos
    }

    /// <summary>Add Artist, Format, DurationMs columns to ShotItems if missing.</summary>
    private static void Migrate_ShotItemsArtistFormat(SqliteConnection conn)
    {
        // Check if column already exists by querying pragma
        bool hasArtist;
        using (var check = conn.CreateCommand())
        {
            check.CommandText = "PRAGMA table_info(ShotItems)";
            using var r = check.ExecuteReader();
            hasArtist = false;
            // The match is exact and case-sensitive. With only the columns Id, ProgramId, Slot,
            // FilePath and Name, the loop ends with hasArtist false and the rebuild runs.
            while (r.Read()) { if (r.GetString(1) == "Artist") { hasArtist = true; break; } }
        }
        // Only Artist is checked; if it is present, Format and DurationMs are taken to exist as
        // well.
        if (hasArtist) return;

        // SQLite doesn't support ADD COLUMN with NOT NULL DEFAULT in older versions,
        // so we rebuild the table
        using var migrate = conn.CreateCommand();
        // Rebuilds the table instead of adding columns. The old table is renamed, the new layout
        // is created, and Id, ProgramId, Slot, FilePath and Name are copied, so existing row Ids
        // and program links survive; then the old copy is dropped. Copied rows get '' for FileName,
        // Artist, Album, Genre, Year and Format and 0 for DurationMs from the column defaults.
        migrate.CommandText = @"
            ALTER TABLE ShotItems RENAME TO ShotItems_old;

            CREATE TABLE ShotItems (
                Id         INTEGER PRIMARY KEY AUTOINCREMENT,
                ProgramId  INTEGER NOT NULL,
                Slot       INTEGER NOT NULL DEFAULT 0,
                FilePath   TEXT    NOT NULL DEFAULT '',
                FileName   TEXT    NOT NULL DEFAULT '',
                Name       TEXT    NOT NULL DEFAULT '',
                Artist     TEXT    NOT NULL DEFAULT '',
                Album      TEXT    NOT NULL DEFAULT '',
                Genre      TEXT    NOT NULL DEFAULT '',
                Year       TEXT    NOT NULL DEFAULT '',
                Format     TEXT    NOT NULL DEFAULT '',
                DurationMs INTEGER NOT NULL DEFAULT 0,
                FOREIGN KEY (ProgramId) REFERENCES ShotPrograms(Id) ON DELETE CASCADE
            );

            INSERT INTO ShotItems(Id,ProgramId,Slot,FilePath,Name)
                SELECT Id,ProgramId,Slot,FilePath,Name FROM ShotItems_old;

            DROP TABLE ShotItems_old;
        ";
        migrate.ExecuteNonQuery();
    }

    /// <summary>Add SizeBytes column to AudioFiles if missing.</summary>
    private static void Migrate_AudioFilesSizeBytes(SqliteConnection conn)
    {
        bool hasSizeBytes;
        using (var check = conn.CreateCommand())
        {
            check.CommandText = "PRAGMA table_info(AudioFiles)";
            using var r = check.ExecuteReader();
            hasSizeBytes = false;
            while (r.Read()) { if (r.GetString(1) == "SizeBytes") { hasSizeBytes = true; break; } }
        }
        if (hasSizeBytes) return;
        using var migrate = conn.CreateCommand();
        // ADD COLUMN keeps existing rows and gives them the default, so every audio file stored
        // before this column reads SizeBytes = 0 until its row is rewritten.
        migrate.CommandText = "ALTER TABLE AudioFiles ADD COLUMN SizeBytes INTEGER DEFAULT 0";
        migrate.ExecuteNonQuery();
    }

    /// <summary>Migración: añadir columna Activo a PautaHoras si no existe.</summary>
    private static void Migrate_PautaHorasActivo(SqliteConnection conn)
    {
        bool hasActivo;
        using (var check = conn.CreateCommand())
        {
            check.CommandText = "PRAGMA table_info(PautaHoras)";
            using var r = check.ExecuteReader();
            hasActivo = false;
            while (r.Read()) { if (r.GetString(1) == "Activo") { hasActivo = true; break; } }
        }
        if (hasActivo) return;
        using var migrate = conn.CreateCommand();
        // SQLite accepts NOT NULL on ADD COLUMN only when a non-null default is given. Here every
        // existing hour slot gets Activo = 1, so older rundowns start out active.
        migrate.CommandText = "ALTER TABLE PautaHoras ADD COLUMN Activo INTEGER NOT NULL DEFAULT 1";
        migrate.ExecuteNonQuery();
    }

    /// <summary>Migración: crear tabla PautaBitacora si no existe.</summary>
    private static void Migrate_PautaBitacora(SqliteConnection conn)
    {
        bool exists;
        using (var check = conn.CreateCommand())
        {
            // Checks sqlite_master for a table with exactly this name. The count is 0 or 1, since
            // table names are unique within a schema.
            check.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='PautaBitacora'";
            // ExecuteScalar returns the count as a boxed 64-bit integer, and a direct (int) cast
            // of that boxed long would throw, so Convert.ToInt32 is used.
            exists = Convert.ToInt32(check.ExecuteScalar()) > 0;
        }
        if (exists) return;

        using var migrate = conn.CreateCommand();
        // Uses the same columns, constraints and index names as the main script, so either path
        // ends with an identical PautaBitacora. The indexes use plain CREATE INDEX, which fails if
        // the index exists, but this text runs only when the table itself was absent.
        migrate.CommandText = @"
            CREATE TABLE PautaBitacora (
                Id                   INTEGER PRIMARY KEY AUTOINCREMENT,
                HoraId               INTEGER NOT NULL,
                FilePath             TEXT    NOT NULL,
                Title                TEXT    NOT NULL DEFAULT '',
                FechaHoraProgramada  TEXT    NOT NULL,
                FechaHoraTransmitida TEXT,
                Estado               TEXT    NOT NULL DEFAULT 'Pendiente',
                OrigenCarga          TEXT    NOT NULL DEFAULT 'Automatico',
                UNIQUE(HoraId, FilePath),
                FOREIGN KEY (HoraId) REFERENCES PautaHoras(Id) ON DELETE CASCADE
            );
            CREATE INDEX idx_bitacora_horaid    ON PautaBitacora(HoraId);
            CREATE INDEX idx_bitacora_estado    ON PautaBitacora(Estado);
            CREATE INDEX idx_bitacora_fechaprog ON PautaBitacora(FechaHoraProgramada);";
        migrate.ExecuteNonQuery();
    }

    /// <summary>Migracion: crear tablas de Programas grabados si no existen.</summary>
    private static void Migrate_ScheduledPrograms(SqliteConnection conn)
    {
        bool exists;
        using (var check = conn.CreateCommand())
        {
            // Only ScheduledPrograms is checked. If it exists, the segments, markers and events
            // tables are taken to exist as well, and none of them is created here.
            check.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='ScheduledPrograms'";
            exists = Convert.ToInt32(check.ExecuteScalar()) > 0;
        }
        if (exists) return;

        using var migrate = conn.CreateCommand();
        // Creates four of the five recorded-program tables with the same layout as the main
        // script. ScheduledEventBitacora and its two indexes are not part of this text; they come
        // only from the main script.
        migrate.CommandText = @"
            CREATE TABLE ScheduledPrograms (
                Id             INTEGER PRIMARY KEY AUTOINCREMENT,
                Name           TEXT    NOT NULL,
                Description    TEXT    NOT NULL DEFAULT '',
                CreatedAt      TEXT    NOT NULL DEFAULT (datetime('now'))
            );
            CREATE TABLE ScheduledProgramSegments (
                Id         INTEGER PRIMARY KEY AUTOINCREMENT,
                ProgramId  INTEGER NOT NULL,
                SortOrder  INTEGER NOT NULL DEFAULT 0,
                FilePath   TEXT    NOT NULL DEFAULT '',
                Title      TEXT    NOT NULL DEFAULT '',
                DurationMs INTEGER NOT NULL DEFAULT 0,
                FOREIGN KEY (ProgramId) REFERENCES ScheduledPrograms(Id) ON DELETE CASCADE
            );
            CREATE TABLE ScheduledProgramMarkers (
                Id         INTEGER PRIMARY KEY AUTOINCREMENT,
                SegmentId  INTEGER NOT NULL,
                PositionMs INTEGER NOT NULL DEFAULT 0,
                Label      TEXT    NOT NULL DEFAULT '',
                FOREIGN KEY (SegmentId) REFERENCES ScheduledProgramSegments(Id) ON DELETE CASCADE
            );
            CREATE TABLE ScheduledEvents (
                Id              INTEGER PRIMARY KEY AUTOINCREMENT,
                ProgramId       INTEGER NOT NULL,
                StartDateTime   TEXT    NOT NULL,
                IsRecurring     INTEGER NOT NULL DEFAULT 0,
                RecurrenceType  TEXT    NOT NULL DEFAULT 'None',
                RecurrenceDays  TEXT    NOT NULL DEFAULT '',
                EndDate         TEXT    NOT NULL DEFAULT '',
                IsActive        INTEGER NOT NULL DEFAULT 1,
                FOREIGN KEY (ProgramId) REFERENCES ScheduledPrograms(Id) ON DELETE CASCADE
            );
            CREATE INDEX idx_schedevents_start   ON ScheduledEvents(StartDateTime);
            CREATE INDEX idx_schedevents_program ON ScheduledEvents(ProgramId);
            CREATE INDEX idx_schedsegments_prog  ON ScheduledProgramSegments(ProgramId, SortOrder);
            CREATE INDEX idx_schedmarkers_seg    ON ScheduledProgramMarkers(SegmentId, PositionMs);";
        migrate.ExecuteNonQuery();
    }

    // ——— Helpers para AppSettings ———
    public string? GetSetting(string key, string? defaultValue = null)
    {
        // Each call opens and closes its own connection and nothing is cached, so a value written
        // by SetSetting is seen on the next read.
        using var conn = OpenConnection();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "SELECT Value FROM AppSettings WHERE Key=@k";
        cmd.Parameters.AddWithValue("@k", key);
        var result = cmd.ExecuteScalar();
        // ExecuteScalar gives null when no row has the key, and then defaultValue is returned. A
        // row whose Value is SQL NULL comes back as DBNull, whose ToString is an empty string, so
        // that case returns "" and not defaultValue.
        return result == null ? defaultValue : result.ToString();
    }

    public void SetSetting(string key, string value)
    {
        using var conn = OpenConnection();
        using var cmd  = conn.CreateCommand();
        // Key is the primary key, so INSERT OR REPLACE deletes any row with the same key and
        // inserts the new one. Setting the same key twice leaves a single row holding the second
        // value.
        cmd.CommandText = "INSERT OR REPLACE INTO AppSettings(Key,Value) VALUES(@k,@v)";
        cmd.Parameters.AddWithValue("@k", key);
        cmd.Parameters.AddWithValue("@v", value);
        cmd.ExecuteNonQuery();
    }

    public void Dispose() { /* connections are disposed per-call */ }
}
