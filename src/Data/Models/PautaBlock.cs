/*
 * Groups one hour slot and its clips for a tree display. It carries the slot's date-time text and
 * whether it was loaded Automatico or Manual.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Globalization;

namespace EvreRia.Data.Models;

/// <summary>
/// Agrupación visual de una PautaHora con sus PautaAudios (para el TreeView).
/// </summary>
public class PautaBlock : ObservableObject
{
    public int HoraId { get; set; }
    public string FechaHora { get; set; } = string.Empty;

    private string _origenCarga = "Automatico";
    public string OrigenCarga
    {
        get => _origenCarga;
        set => _origenCarga = value;
    }

    /// <summary>
    /// Created once and exposed without a setter, so callers fill this collection in place.
    /// </summary>
    private readonly ObservableCollection<PautaAudio> _audios = new();
    public ObservableCollection<PautaAudio> Audios => _audios;

    public string HeaderText
    {
        get
        {
            // Only exact yyyy-MM-dd HH:mm text is reformatted to dd/MM/yyyy HH:mm, and anything
            // else shows as stored.
            if (System.DateTime.TryParseExact(FechaHora, "yyyy-MM-dd HH:mm",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                return dt.ToString("dd/MM/yyyy HH:mm");
            return FechaHora;
        }
    }

    /// <summary>
    /// Any value other than Manual, including the default, gets the robot icon.
    /// </summary>
    public string OrigenIcon => OrigenCarga == "Manual" ? "🖐" : "🤖";
}
