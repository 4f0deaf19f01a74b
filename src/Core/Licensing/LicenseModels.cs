/*
 * Plain data holders for the licensing flow: the login input, the installation identity, and the
 * validation request. The installation identity carries the two fingerprint digests, the weak
 * flag, the token and the last validation result. The validation request uses snake_case property
 * names, which default System.Text.Json settings write unchanged as JSON keys.
 */
namespace EvreRia.Core.Licensing;

public class DatosLogin
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string NombreEquipo { get; set; } = "";
}

public class InstallationIdentity
{
    public string InstallationId { get; set; } = "";
    public string? InstallationToken { get; set; }
    public string FingerprintPlaca { get; set; } = "";
    public string FingerprintDisco { get; set; } = "";
    public bool FingerprintDebil { get; set; }
    public bool PendienteConfirmacion { get; set; }
    public ValidarPayload? UltimaValidacion { get; set; }
    public string? NombreTitular { get; set; }
    public string? NickTitular { get; set; }
}

public class ValidarRequest
{
    public string installation_id { get; set; } = "";
    public string installation_token { get; set; } = "";
    public string fingerprint_placa { get; set; } = "";
    public string fingerprint_disco { get; set; } = "";
}
