/*
 * Reduces the motherboard serial and the serial of one physical disk, both read through WMI, to
 * two SHA-256 hex digests plus a flag that marks the pair as weak. Calcular reads both raw serials
 * and checks each against a list of generic OEM placeholders. It substitutes a fixed label for any
 * placeholder and hashes the result. Each WMI reader catches its own errors and returns an empty
 * string, which counts as a placeholder.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace EvreRia.Core.Licensing;

/// <summary>
/// Identidades hardware del equipo:
///   - Placa base: Win32_BaseBoard.SerialNumber
///   - Disco físico: Win32_DiskDrive con Index=0 (o el primero si no hay Index=0)
/// En tests o entornos sin hardware (Linux), el valor queda en blanco y entra
/// en "fingerprint débil".
/// </summary>
public static class HardwareFingerprint
{
    // Series centinela de OEM/WMI que indican placa no programada por el
    // fabricante. Cualquier equipo del mismo tipo enviaría la misma. Estos
    // valores NO son identidad real → debil.
    private static readonly string[] SeriesCentinela = new[]
    {
        "",
        "TO BE FILLED BY O.E.M.",
        "DEFAULT STRING",
        "NOT SPECIFIED",
        "SYSTEM SERIAL NUMBER",
        "NONE",
        "0",
        "OEM",
    };

    public record Resultado(string FingerprintPlaca, string FingerprintDisco, bool Debil);

    public static Resultado Calcular()
    {
        var rawPlaca = ObtenerPlacaSerial();
        var rawDisco = ObtenerDiscoSerial();

        var placaCentinela = EsCentinela(rawPlaca);
        var discoCentinela = EsCentinela(rawDisco);

        // One placeholder is enough. A real board serial combined with a disk that returns 'NONE'
        // still yields Debil = true.
        var debil = placaCentinela || discoCentinela;

        // Sentinela → valor fijo: el "fp" calculado es estable pero
        // no aporta identidad.
        var placaParaFp = placaCentinela ? "(sin-placa)" : rawPlaca.Trim();
        // Only real values are trimmed, so ' ABC123 ' and 'ABC123' hash the same. A placeholder
        // hashes a fixed label, so that digest is identical on every machine.
        var discoParaFp = discoCentinela ? "(sin-disco)" : rawDisco.Trim();

        return new Resultado(
            FingerprintPlaca: Sha256(placaParaFp),
            FingerprintDisco: Sha256(discoParaFp),
            Debil: debil
        );
    }

    /// <summary>
    /// True si el valor es una serie centinela de OEM (vacío, "Default string",
    /// "To be filled by O.E.M.", etc.). Comparación case-insensitive + trim.
    /// </summary>
    private static bool EsCentinela(string? valor)
    {
        if (string.IsNullOrWhiteSpace(valor)) return true;
        // The list entries are uppercase, so ' Default string ' normalizes to 'DEFAULT STRING' and
        // matches. The empty entry is already covered by the whitespace check above.
        var norm = valor.Trim().ToUpperInvariant();
        foreach (var c in SeriesCentinela)
        {
            if (norm == c) return true;
        }
        return false;
    }

    private static string ObtenerPlacaSerial()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT SerialNumber FROM Win32_BaseBoard");
            foreach (ManagementObject obj in searcher.Get())
            {
                // Only the first board that WMI returns is read. A null SerialNumber becomes an
                // empty string.
                return obj["SerialNumber"]?.ToString() ?? "";
            }
        }
        catch
        {
            // WMI no disponible (Linux/CI) — silencioso, fp=débil
        }
        return "";
    }

    private static string ObtenerDiscoSerial()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT SerialNumber, Index FROM Win32_DiskDrive");
            ManagementObject? fallback = null;
            foreach (ManagementObject obj in searcher.Get())
            {
                // A missing Index is treated as 0, so that drive is taken at once. Otherwise the
                // first drive seen is kept as the fallback for when no drive reports Index 0.
                var index = Convert.ToInt32(obj["Index"] ?? 0);
                if (index == 0)
                {
                    return obj["SerialNumber"]?.ToString()?.Trim() ?? "";
                }
                fallback ??= obj;
            }
            return fallback?["SerialNumber"]?.ToString()?.Trim() ?? "";
        }
        catch
        {
            return "";
        }
    }

    private static string Sha256(string input)
    {
        var bytes = Encoding.UTF8.GetBytes(input);
        var hash = SHA256.HashData(bytes);
        return Convert.ToHexString(hash).ToLowerInvariant(); // 64 hex minúsc.
    }
}
