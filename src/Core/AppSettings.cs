/*
 * Objeto de configuración que AppSettingsService guarda como settings.json en la carpeta de datos
 * del programa. Cada sección tiene sus valores por defecto, que se usan cuando falta en el archivo.
 */
using System.Collections.Generic;
using EvreRia.Core.DSP;

namespace EvreRia.Core;

/// <summary>
/// AppSettingsService fills this from settings.json with System.Text.Json. That creates the object
/// with these initializers and then sets only the properties present in the file, so a key missing
/// from an older file keeps its default. An unreadable or invalid file gives a fresh instance.
/// </summary>
public class AppSettings
{
    /// <summary>
    /// This is separate from Streaming.StationName, which has the same default; changing one does
    /// not change the other.
    /// </summary>
    public string StationName { get; set; } = "EvreRia";
    /// <summary>
    /// AppSettingsService.EnsureAudioFoldersExist creates a folder with this name at the root of
    /// every drive that DriveHelper.IsUsable accepts.
    /// </summary>
    public string FolderName { get; set; } = "EvreRia";
    public float MasterVolume { get; set; } = 1.0f;
    /// <summary>
    /// Empty by default; AppSettingsService.GetLocutors returns the sorted subfolder names of
    /// DecirHoraDir.
    /// </summary>
    public string SelectedLocutor { get; set; } = string.Empty;
    public bool AutoPlayOnStartup { get; set; }
    public string? LastFileBrowserPath { get; set; }
    public bool ScheduleAutomatico { get; set; }
    public bool OutputDspEnabled { get; set; }
    /// <summary>Dirección del servidor de licencias.</summary>
    public string LicenseServerUrl { get; set; } = string.Empty;

    public AudioOutputConfig MasterBus { get; set; } = new();
    public AudioOutputConfig CueBus { get; set; } = new();

    /// <summary>Preset DSP asignado a cada bus ("OutputBus", "PlayerBus"...), "None" si no hay.</summary>
    public Dictionary<string, string> BusPresets { get; set; } = new();
    /// <summary>
    /// AddOrUpdatePreset replaces the entry with the same Name, DeletePreset removes every entry
    /// with that Name, and the mixers look presets up by Name, so names act as keys.
    /// </summary>
    public List<DspPreset> DspPresets { get; set; } = new();

    public StreamingSettings Streaming { get; set; } = new();
    public ReportsSettings Reports { get; set; } = new();
    public OnAireSettings OnAire { get; set; } = new();
    public Dictionary<string, List<ColumnState>> ColumnLayouts { get; set; } = new();
}

/// <summary>Dispositivo y canales físicos de un bus de salida.</summary>
public class AudioOutputConfig
{
    public string DeviceId { get; set; } = string.Empty;
    /// <summary>
    /// The defaults take the first two device channels: 0 for left and 1 for right.
    /// </summary>
    public int ChannelL { get; set; } = 0;
    public int ChannelR { get; set; } = 1;
    public bool IsMono { get; set; }
}

/// <summary>
/// Icecast, Shoutcast and Shoutcast v2 each have their own Enabled flag, host, port and password.
/// Bit rate, sample rate, channels, station name and genre are single values, not set per server.
/// </summary>
public class StreamingSettings
{
    public bool IcecastEnabled { get; set; }
    public string IcecastHost { get; set; } = "localhost";
    public int IcecastPort { get; set; } = 8000;
    public string IcecastUsername { get; set; } = "source";
    public string IcecastPassword { get; set; } = string.Empty;
    public string IcecastMount { get; set; } = "/stream";

    public bool ShoutcastEnabled { get; set; }
    public string ShoutcastHost { get; set; } = "localhost";
    public int ShoutcastPort { get; set; } = 8001;
    public string ShoutcastPassword { get; set; } = string.Empty;

    public bool ShoutcastV2Enabled { get; set; }
    public string ShoutcastV2Host { get; set; } = "localhost";
    public int ShoutcastV2Port { get; set; } = 8000;
    public string ShoutcastV2Username { get; set; } = "admin";
    public string ShoutcastV2Password { get; set; } = string.Empty;
    public int ShoutcastV2StreamId { get; set; } = 1;

    public int BitRate { get; set; } = 128;
    public int SampleRate { get; set; } = 44100;
    /// <summary>
    /// This is a text value that defaults to "Stereo", not a channel count.
    /// </summary>
    public string Channels { get; set; } = "Stereo";
    public string StationName { get; set; } = "EvreRia";
    public string Genre { get; set; } = "Music";
}

public class ReportsSettings
{
    public int PageSize { get; set; } = 100;
    public int DefaultRangeDays { get; set; } = 7;
    public string LastSearch { get; set; } = string.Empty;
    public int LastCategory { get; set; }
}

/// <summary>
/// Every flag defaults to true except TextoEnabled, and its Texto starts empty.
/// </summary>
public class OnAireSettings
{
    public bool NombreEstacion { get; set; } = true;
    public bool NombrePrograma { get; set; } = true;
    public bool NombreCancion { get; set; } = true;
    public bool TextoEnabled { get; set; }
    public string Texto { get; set; } = string.Empty;
}

/// <summary>Ancho, visibilidad y orden guardados de una columna de DataGrid.</summary>
public class ColumnState
{
    public string Header { get; set; } = string.Empty;
    /// <summary>
    /// A column with nothing saved has Width 0, DisplayIndex 0 and IsVisible true.
    /// </summary>
    public double Width { get; set; }
    public bool IsVisible { get; set; } = true;
    public int DisplayIndex { get; set; }
}
