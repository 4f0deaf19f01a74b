/*
 * Holds one advertising-schedule date as text and offers a display form of it.
 */
using System;

namespace EvreRia.Data.Models;

/// <summary>
/// Representa un día registrado en la pauta comercial (pauta_fechas).
/// </summary>
public class PautaFecha
{
    public int Id { get; set; }
    public string Fecha { get; set; } = string.Empty;

    public string FechaDisplay
    {
        get
        {
            // Parsing uses the current culture, and text that fails to parse is returned
            // unchanged.
            if (DateTime.TryParse(Fecha, out DateTime d))
                return d.ToString("dd/MMM/yyyy");
            return Fecha;
        }
    }
}
