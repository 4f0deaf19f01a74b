/*
 * Habla con el servidor de licencias (dirección: AppSettings.LicenseServerUrl). IniciarSesionAsync
 * registra el equipo con LoginEquipoRequest, ValidarAsync lo revalida con ValidarRequest y
 * CancelarValidacionAsync borra el registro pendiente. Solo una respuesta cuya firma verifica
 * LicenseSignatureVerifier cambia el estado; el payload se lee del texto canónico firmado. Un
 * rechazo (cuerpo ApiErrorResponse) o una firma inválida devuelven Exito = false y el estado queda
 * como estaba hasta que el llamador evalúa la gracia sin conexión. La identidad de la instalación y
 * la última validación firmada se guardan en licencia.json en la carpeta de datos del programa.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace EvreRia.Core.Licensing;

/// <summary>Resultado de una llamada al servidor de licencias.</summary>
public record ResultadoLicencia(bool Exito, ValidarPayload? Payload, string? MensajeError);

public class LicenseService
{
    /// <summary>Días que se tolera sin poder validar desde la última validación exitosa.</summary>
    private const int DiasGraciaOffline = 7;

    private static readonly HttpClient Http = new();
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly AppSettingsService _settings;
    private readonly string _filePath;
    private readonly object _lock = new();
    private InstallationIdentity _identidad;
    /// <summary>Última respuesta de validación con firma válida (lo que se guarda en disco).</summary>
    private SignedResponse<ValidarPayload>? _ultimaFirmada;

    public LicenseState CurrentState { get; private set; } = LicenseState.Bloqueada;
    public string? UltimoMensaje { get; private set; }

    public event Action<LicenseState>? StateChanged;

    public LicenseService(AppSettingsService settings)
    {
        _settings = settings;
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvreRia");
        Directory.CreateDirectory(dir);
        _filePath = Path.Combine(dir, "licencia.json");
        _identidad = Cargar();
        if (string.IsNullOrEmpty(_identidad.InstallationId))
        {
            _identidad.InstallationId = Guid.NewGuid().ToString();
            Guardar();
        }
        if (_identidad.UltimaValidacion is not null)
            CurrentState = EstadoDe(_identidad.UltimaValidacion);
    }

    public string InstallationId => _identidad.InstallationId;
    public bool TieneInstalacionPendiente => _identidad.PendienteConfirmacion;
    public string? NombreTitular => _identidad.NombreTitular;
    public string? NickTitular => _identidad.NickTitular;

    /// <summary>Hora del servidor (UTC) de la última validación firmada.</summary>
    public DateTime? UltimaValidacionExitosaUtc =>
        DateTimeOffset.TryParse(_identidad.UltimaValidacion?.server_time, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var t) ? t.UtcDateTime : null;

    public DateTime? FechaVencimiento =>
        DateTime.TryParse(_identidad.UltimaValidacion?.fecha_vencimiento, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var f) ? f : null;

    /// <summary>Días que quedan: hasta la fecha de vencimiento si la hay, si no lo que dijo el servidor.</summary>
    public int? DiasRestantes
    {
        get
        {
            var v = _identidad.UltimaValidacion;
            if (v is null) return null;
            var venc = FechaVencimiento;
            if (venc.HasValue)
                return Math.Max(0, (int)Math.Ceiling((venc.Value - DateTime.UtcNow).TotalDays));
            return v.dias_restantes;
        }
    }

    /// <summary>Inicia sesión con la cuenta y registra este equipo. La instalación queda pendiente
    /// hasta que llega una respuesta firmada o un rechazo del servidor.</summary>
    public async Task<ResultadoLicencia> IniciarSesionAsync(DatosLogin datos)
    {
        var fp = HardwareFingerprint.Calcular();
        lock (_lock)
        {
            _identidad.FingerprintPlaca = fp.FingerprintPlaca;
            _identidad.FingerprintDisco = fp.FingerprintDisco;
            _identidad.FingerprintDebil = fp.Debil;
            _identidad.PendienteConfirmacion = true;
        }
        Guardar();

        var req = new LoginEquipoRequest
        {
            email = datos.Email,
            password = datos.Password,
            nombre_equipo = datos.NombreEquipo,
            fingerprint_placa = fp.FingerprintPlaca,
            fingerprint_disco = fp.FingerprintDisco,
            fingerprint_debil = fp.Debil,
            installation_id = _identidad.InstallationId,
            app_version = typeof(LicenseService).Assembly.GetName().Version?.ToString(),
        };
        // Una excepción de red deja la instalación pendiente: el servidor pudo haberla registrado.
        var r = await EnviarAsync("equipo/login", req, CancellationToken.None).ConfigureAwait(false);
        if (!r.Exito)
        {
            // El servidor contestó: no hay nada registrado que confirmar.
            _identidad.PendienteConfirmacion = false;
            Guardar();
        }
        return r;
    }

    /// <summary>Revalida la instalación con el servidor.</summary>
    public async Task<ResultadoLicencia> ValidarAsync(CancellationToken ct)
    {
        var fp = HardwareFingerprint.Calcular();
        var req = new ValidarRequest
        {
            installation_id = _identidad.InstallationId,
            installation_token = _identidad.InstallationToken ?? "",
            fingerprint_placa = fp.FingerprintPlaca,
            fingerprint_disco = fp.FingerprintDisco,
        };
        return await EnviarAsync("equipo/validar", req, ct).ConfigureAwait(false);
    }

    /// <summary>Pide al servidor borrar la cuenta y el equipo pendientes y olvida la instalación local.</summary>
    public async Task CancelarValidacionAsync()
    {
        var req = new ValidarRequest
        {
            installation_id = _identidad.InstallationId,
            installation_token = _identidad.InstallationToken ?? "",
            fingerprint_placa = _identidad.FingerprintPlaca,
            fingerprint_disco = _identidad.FingerprintDisco,
        };
        using var resp = await Http.PostAsJsonAsync(Url("equipo/cancelar"), req).ConfigureAwait(false);
        OlvidarInstalacionLocal();
    }

    /// <summary>Tras un intento fallido: dentro de la gracia se sigue con el último estado
    /// (Trial/Activa pasan a SinConexionGracia, o a Vencida si ya venció); fuera de ella, Bloqueada.</summary>
    public void EvaluarGraciaOffline()
    {
        var ultima = UltimaValidacionExitosaUtc;
        var v = _identidad.UltimaValidacion;
        LicenseState nuevo;
        if (v is null || !ultima.HasValue || DateTime.UtcNow - ultima.Value > TimeSpan.FromDays(DiasGraciaOffline))
            nuevo = LicenseState.Bloqueada;
        else
        {
            nuevo = EstadoDe(v);
            if (nuevo is LicenseState.Trial or LicenseState.Activa)
                nuevo = DiasRestantes == 0 ? LicenseState.Vencida : LicenseState.SinConexionGracia;
        }
        CambiarEstado(nuevo);
    }

    /// <summary>Borra licencia.json; la próxima vez se empieza con una instalación nueva.</summary>
    public void OlvidarInstalacionLocal()
    {
        lock (_lock)
        {
            try { File.Delete(_filePath); } catch { }
            _identidad = new InstallationIdentity { InstallationId = Guid.NewGuid().ToString() };
            _ultimaFirmada = null;
        }
        Guardar();
    }

    // ── HTTP ──────────────────────────────────────────────────────────────────

    private Uri Url(string ruta)
    {
        var baseUrl = _settings.Settings.LicenseServerUrl;
        if (string.IsNullOrWhiteSpace(baseUrl))
            throw new HttpRequestException("No hay dirección del servidor de licencias configurada.");
        return new Uri(new Uri(baseUrl.TrimEnd('/') + "/"), ruta);
    }

    private async Task<ResultadoLicencia> EnviarAsync<TReq>(string ruta, TReq req, CancellationToken ct)
    {
        using var resp = await Http.PostAsJsonAsync(Url(ruta), req, ct).ConfigureAwait(false);
        var cuerpo = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        if (!resp.IsSuccessStatusCode)
        {
            ApiErrorResponse? err = null;
            try { err = JsonSerializer.Deserialize<ApiErrorResponse>(cuerpo); } catch (JsonException) { }
            UltimoMensaje = err?.error ?? $"El servidor de licencias respondió {(int)resp.StatusCode}.";
            return new ResultadoLicencia(false, null, UltimoMensaje);
        }

        SignedResponse<ValidarPayload>? firmada = null;
        try { firmada = JsonSerializer.Deserialize<SignedResponse<ValidarPayload>>(cuerpo); } catch (JsonException) { }
        if (firmada is null || !LicenseSignatureVerifier.Verificar(firmada.payload_canonical, firmada.signature))
            return new ResultadoLicencia(false, null, "La respuesta del servidor de licencias no tiene una firma válida.");

        // Solo cuenta lo firmado: el payload se toma del texto canónico.
        var payload = JsonSerializer.Deserialize<ValidarPayload>(firmada.payload_canonical)!;
        lock (_lock)
        {
            _ultimaFirmada = firmada;
            _identidad.UltimaValidacion = payload;
            _identidad.PendienteConfirmacion = false;
            if (!string.IsNullOrEmpty(payload.installation_token)) _identidad.InstallationToken = payload.installation_token;
            if (payload.nombre is not null) _identidad.NombreTitular = payload.nombre;
            if (payload.nick is not null) _identidad.NickTitular = payload.nick;
        }
        UltimoMensaje = payload.mensaje;
        Guardar();
        CambiarEstado(EstadoDe(payload));
        return new ResultadoLicencia(true, payload, null);
    }

    private static LicenseState EstadoDe(ValidarPayload p) => p.estado switch
    {
        "desvinculada" => LicenseState.Desvinculada,
        _ when !p.machine_match => LicenseState.Bloqueada,
        "trial" => LicenseState.Trial,
        "activa" => LicenseState.Activa,
        "restringida" => LicenseState.Restringida,
        "vencida" => LicenseState.Vencida,
        _ => LicenseState.Bloqueada,
    };

    private void CambiarEstado(LicenseState nuevo)
    {
        if (nuevo == CurrentState) return;
        CurrentState = nuevo;
        StateChanged?.Invoke(nuevo);
    }

    // ── Persistencia ─────────────────────────────────────────────────────────

    /// <summary>Contenido de licencia.json: la identidad sin la validación, más la última respuesta firmada.</summary>
    private class Archivo
    {
        public InstallationIdentity Identidad { get; set; } = new();
        public SignedResponse<ValidarPayload>? UltimaValidacionFirmada { get; set; }
    }

    private InstallationIdentity Cargar()
    {
        try
        {
            if (!File.Exists(_filePath)) return new InstallationIdentity();
            var a = JsonSerializer.Deserialize<Archivo>(File.ReadAllText(_filePath), JsonOptions);
            if (a is null) return new InstallationIdentity();
            var id = a.Identidad;
            id.UltimaValidacion = null;
            // La última validación solo se acepta si su firma sigue siendo válida.
            var f = a.UltimaValidacionFirmada;
            if (f is not null && LicenseSignatureVerifier.Verificar(f.payload_canonical, f.signature))
            {
                _ultimaFirmada = f;
                id.UltimaValidacion = JsonSerializer.Deserialize<ValidarPayload>(f.payload_canonical);
            }
            return id;
        }
        catch
        {
            return new InstallationIdentity();
        }
    }

    private void Guardar()
    {
        lock (_lock)
        {
            try
            {
                var ident = JsonSerializer.Deserialize<InstallationIdentity>(JsonSerializer.Serialize(_identidad))!;
                ident.UltimaValidacion = null;
                var a = new Archivo { Identidad = ident, UltimaValidacionFirmada = _ultimaFirmada };
                File.WriteAllText(_filePath, JsonSerializer.Serialize(a, JsonOptions));
            }
            catch { }
        }
    }
}
