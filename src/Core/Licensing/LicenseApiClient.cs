/*
 * Defines the JSON shapes exchanged with the licensing server: the equipment login request and the
 * validation payload. It also defines a generic wrapper that pairs a payload with its canonical
 * text and a signature, and the error body. Property names match the JSON keys exactly, because
 * System.Text.Json uses property names unchanged unless it is configured otherwise.
 */
namespace EvreRia.Core.Licensing;

// ─── DTOs API ──────────────────────────────────────────────────────────────

public class LoginEquipoRequest
{
    public string email { get; set; } = "";
    public string password { get; set; } = "";
    public string nombre_equipo { get; set; } = "";
    public string fingerprint_placa { get; set; } = "";
    public string fingerprint_disco { get; set; } = "";
    public bool fingerprint_debil { get; set; }
    public string? installation_id { get; set; } = "";
    public string? app_version { get; set; } = "";
}

public class ValidarPayload
{
    public string estado { get; set; } = "";
    public int dias_restantes { get; set; }
    public bool machine_match { get; set; }
    public bool fingerprint_cambio_parcial { get; set; }
    public string server_time { get; set; } = "";
    public string? mensaje { get; set; }
    public string? url_compra { get; set; }
    public string? url_transferencia { get; set; }
    public string? fecha_vencimiento { get; set; }
    public string? nombre { get; set; }
    public string? nick { get; set; }
    public string? installation_token { get; set; }
}

public class SignedResponse<T>
{
    /// <summary>
    /// default! only silences the nullability warning. payload holds default(T), which is null for
    /// reference types, until deserialization assigns it.
    /// </summary>
    public T payload { get; set; } = default!;
    public string payload_canonical { get; set; } = "";
    public string signature { get; set; } = "";
}

public class ApiErrorResponse
{
    public bool ok { get; set; }
    public string? error { get; set; }
    public string? codigo { get; set; }
}
