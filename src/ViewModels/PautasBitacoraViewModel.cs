/*
 * Loads log entries for one date, filtered by a status that is fixed at construction, and replaces
 * Items on each load. Loading runs once from the constructor and again on every change to
 * FechaFiltro. StatusText then shows the record count or the error message.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvreRia.Data.Models;
using EvreRia.Data.Repositories;

namespace EvreRia.ViewModels;

/// <summary>
/// ViewModel del tab "Bitácora de Pautas" — historial de todos los audios reproducidos.
/// </summary>
public partial class PautasBitacoraViewModel : ObservableObject
{
    private readonly PautasRepository _repo;
    private readonly string?          _estadoFilter;   // null = todos

    /// <summary>
    /// Only "Pendiente" and "Reproducido" get their own heading. Null and any other value fall back
    /// to the general log title.
    /// </summary>
    public string Title => _estadoFilter switch
    {
        "Pendiente"   => "Pautas por pasar",
        "Reproducido" => "Pautas ya transmitidas",
        _             => "Bitácora de Pautas",
    };

    [ObservableProperty]
    private bool _isLoading;

    public ObservableCollection<PautaBitacora> Items { get; } = [];

    [ObservableProperty]
    private string _fechaFiltro = DateTime.Today.ToString("yyyy-MM-dd");

    [ObservableProperty]
    private string _statusText = "Listo";

    /// <summary>Constructor con filtro de estado: "Pendiente", "Reproducido", o null (todos).</summary>
    public PautasBitacoraViewModel(PautasRepository repo, string? estadoFilter = null)
    {
        _repo         = repo;
        _estadoFilter = estadoFilter;
        _ = LoadAsync();
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsLoading  = true;
        StatusText = "Cargando…";
        // Cleared before the try block, so a failed load leaves the list empty.
        Items.Clear();
        try
        {
            // A blank filter is sent as null instead of a date. Any other value is trimmed first.
            var fecha = string.IsNullOrWhiteSpace(FechaFiltro) ? null : FechaFiltro.Trim();
            var items = await _repo.GetBitacoraAsync(_estadoFilter, fecha);
            foreach (var b in items) Items.Add(b);
            StatusText = $"{Items.Count} registro(s)";
        }
        catch (Exception ex)
        {
            StatusText = $"Error: {ex.Message}";
        }
        finally
        {
            // Runs on both success and error, so the busy flag never stays set.
            IsLoading = false;
        }
    }

    /// <summary>
    /// The reload is not awaited, so each edit starts a new load.
    /// </summary>
    partial void OnFechaFiltroChanged(string value) => _ = LoadAsync();
}
