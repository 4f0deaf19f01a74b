/*
 * Holds one broadcast-log entry with string-typed times, status and load origin, plus read-only
 * properties that turn the status into an icon and the stored times into short day-first display
 * text.
 */
using System;

namespace EvreRia.Data.Models
{
    /// <summary>Rastro de cada evento de pauta transmitida.</summary>
    public class PautaBitacora
    {
        public int Id { get; set; }

        /// <summary>ID del PautaHora al que pertenece este registro.</summary>
        public int HoraId { get; set; }

        /// <summary>Ruta completa al archivo que iba a reproducirse.</summary>
        public string FilePath { get; set; } = "";

        /// <summary>Título del evento (ítem de pauta).</summary>
        public string Title { get; set; } = "";

        /// <summary>Hora programada en formato "yyyy-MM-dd HH:mm".</summary>
        public string FechaHoraProgramada { get; set; } = "";

        /// <summary>Momento en que la transmisión realmente inició.</summary>
        public string? FechaHoraTransmitida { get; set; }

        /// <summary>Pendiente | Reproducido | Omitido</summary>
        public string Estado { get; set; } = "Pendiente";

        /// <summary>Manual | Automatico de dónde vino la pauta.</summary>
        public string OrigenCarga { get; set; } = "Automatico";

        /// <summary>
        /// Any Estado other than "Reproducido" or "Omitido", including "Pendiente" or unexpected
        /// text, shows the hourglass icon.
        /// </summary>
        public string EstadoIcon => Estado switch
        {
            "Reproducido" => "✅",
            "Omitido"     => "⏭",
            _             => "⏳",
        };

        public string FechaProgDisplay
        {
            get
            {
                // The parse is exact and culture-invariant, so only text in the "yyyy-MM-dd HH:mm"
                // form is reformatted day-first with a two-digit year; added seconds or any other
                // layout fail.
                if (DateTime.TryParseExact(FechaHoraProgramada, "yyyy-MM-dd HH:mm",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var dt))
                    return dt.ToString("dd/MM/yy HH:mm");
                // Empty or unparseable text is shown as stored instead of throwing.
                return FechaHoraProgramada;
            }
        }

        /// <summary>
        /// A null transmit time shows a dash. Otherwise the lenient current-culture TryParse
        /// accepts many layouts, and the result is shown with seconds, or the raw text is shown if
        /// parsing fails.
        /// </summary>
        public string FechaTxDisplay =>
            FechaHoraTransmitida is { } tx
                ? (DateTime.TryParse(tx, out var dt) ? dt.ToString("dd/MM/yy HH:mm:ss") : tx)
                : "—";
    }
}
