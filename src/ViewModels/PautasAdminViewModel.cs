/*
 * Keeps three lists in step: dates, the hours of the selected date, and the audio clips of the
 * selected hour. Each list reloads from the repository when the selection above it changes, and
 * the previous choice is restored by Id afterwards. Every edit is written to the repository first,
 * and then the affected list is reloaded. After SetPlayer, each change of the player's
 * ActiveHoraId marks the matching hour as on air, and adding, deleting and reordering clips then
 * refuse that hour. OpenWizard copies the current clips into a wizard view model and hands it out
 * through OpenWizardRequested.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NAudio.Wave;
using EvreRia.Data.Models;
using EvreRia.Data.Repositories;

namespace EvreRia.ViewModels;

/// <summary>
/// ViewModel del tab de administración de Pautas.
/// Responsabilidades: editar y guardar el catálogo (fechas/horas/audios),
/// controlar el player y abrir el wizard de horarios.
/// </summary>
public partial class PautasAdminViewModel : ObservableObject
{
    private readonly PautasRepository _repo;
    /// <summary>
    /// Set only by SetPlayer. Until then UpdateEnTurnoMarker reads a null ActiveHoraId through ?.,
    /// so no hour is marked on air.
    /// </summary>
    private PautasPlayerViewModel _player = null!;

    /// <summary>Evento que solicita abrir el wizard de horarios.</summary>
    public event Action<HorariosWizardViewModel>? OpenWizardRequested;

    // ── Colecciones ─────────────────────────────────────────────────────
    public ObservableCollection<PautaFecha> Fechas { get; } = [];
    public ObservableCollection<PautaHora>  Horas  { get; } = [];
    public ObservableCollection<PautaAudio> AudiosHora { get; } = [];

    [ObservableProperty] private PautaFecha?  _selectedFecha;
    [ObservableProperty] private PautaHora?   _selectedHora;
    [ObservableProperty] private PautaAudio?  _selectedAudio;
    [ObservableProperty] private string        _statusText  = "Listo";
    [ObservableProperty] private bool          _isHabilitado = true;

    public PautasPlayerViewModel Player => _player;

    /// <summary>True si la hora seleccionada NO está en reproducción activa</summary>
    public bool CanEditSelectedHora => SelectedHora != null && !SelectedHora.IsEnTurno;

    public PautasAdminViewModel(PautasRepository repo)
    {
        _repo = repo;
        // The load starts without being awaited, so Fechas fills only after the constructor has
        // returned.
        _ = LoadFechasAsync();
    }

    public void SetPlayer(PautasPlayerViewModel player)
    {
        _player = player;
        OnPropertyChanged(nameof(Player));
        // Suscribirse a cambios de la hora activa para actualizar IsEnTurno
        player.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PautasPlayerViewModel.ActiveHoraId))
                UpdateEnTurnoMarker();
        };
    }

    /// <summary>
    /// Marca la hora en reproducción con IsEnTurno=true y el resto con false.
    /// Deshabilita eliminar/reordenar audios de la hora activa.
    /// </summary>
    private void UpdateEnTurnoMarker()
    {
        var activeId = _player?.ActiveHoraId;
        foreach (var h in Horas)
            h.IsEnTurno = h.Id == activeId;

        // Notificar comandos que dependen de CanEdit...
        OnPropertyChanged(nameof(CanEditSelectedHora));
        // The toolkit strips "Async" from AddHoraCommandAsync and appends "Command", which is why
        // the generated name repeats the word.
        AddHoraCommandCommand.NotifyCanExecuteChanged();
        DeleteAudioCommand.NotifyCanExecuteChanged();
    }

    // ── Carga ────────────────────────────────────────────────────────────

    [RelayCommand]
    public async Task LoadFechas() => await LoadFechasAsync();

    public async Task LoadFechasAsync()
    {
        // Items are replaced on reload, so the selection is found again by Id. If that date is
        // gone, FirstOrDefault yields null and the selection clears.
        var keepId = SelectedFecha?.Id;
        Fechas.Clear();
        foreach (var f in await _repo.GetFechasAsync())
            Fechas.Add(f);
        if (keepId.HasValue)
            SelectedFecha = Fechas.FirstOrDefault(f => f.Id == keepId.Value);
    }

    private async Task LoadHorasAsync(PautaFecha? fecha)
    {
        var keepId = SelectedHora?.Id;
        Horas.Clear();
        AudiosHora.Clear();
        // Both lists are cleared before the null check, so deselecting a date leaves no stale
        // hours or clips.
        if (fecha == null) return;
        foreach (var h in await _repo.GetHorasAsync(fecha.Id))
            Horas.Add(h);
        // Aplicar marcador de hora en turno
        UpdateEnTurnoMarker();
        if (keepId.HasValue)
            SelectedHora = Horas.FirstOrDefault(h => h.Id == keepId.Value);
    }

    private async Task LoadAudiosAsync(PautaHora? hora)
    {
        AudiosHora.Clear();
        if (hora == null) return;
        foreach (var a in await _repo.GetAudiosAsync(hora.Id))
            AudiosHora.Add(a);
    }

    partial void OnSelectedFechaChanged(PautaFecha? value)
    {
        AddHoraCommandCommand.NotifyCanExecuteChanged();
        _ = LoadHorasAsync(value);
    }

    partial void OnSelectedHoraChanged(PautaHora? value)
    {
        OnPropertyChanged(nameof(CanEditSelectedHora));
        AddHoraCommandCommand.NotifyCanExecuteChanged();
        DeleteAudioCommand.NotifyCanExecuteChanged();
        _ = LoadAudiosAsync(value);
    }

    partial void OnSelectedAudioChanged(PautaAudio? value)
        => DeleteAudioCommand.NotifyCanExecuteChanged();

    partial void OnIsHabilitadoChanged(bool value)
    {
        // Only the status message reacts to this property here. Setting it back to true leaves the
        // message unchanged.
        if (!value)
            StatusText = "Bloqueado — licencia vencida o restringida. Renueva tu licencia para editar pautas.";
    }

    // ── Comandos de catálogo ─────────────────────────────────────────────

    [RelayCommand]
    public async Task AddFechaAsync(string fecha)
    {
        var id = await _repo.SaveFechaAsync(fecha);
        await LoadFechasAsync();
        // Selects the new date by the Id the repository returned, which in turn triggers loading
        // of its hours.
        SelectedFecha = Fechas.FirstOrDefault(f => f.Id == id);
    }

    [RelayCommand]
    public async Task DeleteFechaAsync()
    {
        if (SelectedFecha == null) return;
        await _repo.DeleteFechaAsync(SelectedFecha.Id);
        // The deleted Id no longer matches, so SelectedFecha becomes null and the hour and clip
        // lists empty out.
        await LoadFechasAsync();
    }

    [RelayCommand]
    public async Task AddHoraAsync(string hora)
    {
        if (SelectedFecha == null) return;
        var id = await _repo.SaveHoraAsync(SelectedFecha.Id, hora);
        await LoadHorasAsync(SelectedFecha);
        SelectedHora = Horas.FirstOrDefault(h => h.Id == id);
    }

    [RelayCommand]
    public async Task DeleteHoraAsync()
    {
        if (SelectedHora == null) return;
        await _repo.DeleteHoraAsync(SelectedHora.Id);
        // As with dates, the deleted hour cannot be reselected, so SelectedHora becomes null and
        // AudiosHora clears.
        await LoadHorasAsync(SelectedFecha);
    }

    [RelayCommand]
    public void ToggleHoraActivo()
    {
        if (SelectedHora == null) return;
        // The flag flips in memory first, and the save is not awaited. This toggle is not blocked
        // for the hour on air.
        SelectedHora.Activo = !SelectedHora.Activo;
        _ = _repo.UpdateHoraActivoAsync(SelectedHora.Id, SelectedHora.Activo);
    }

    /// <summary>
    /// Agrega el comando de anunciar hora a la hora seleccionada. No permitido en la hora en turno (IsEnTurno=true).
    /// </summary>
    private bool CanAddHoraCommand() => SelectedFecha != null && CanEditSelectedHora;

    [RelayCommand(CanExecute = nameof(CanAddHoraCommand))]
    public async Task AddHoraCommandAsync()
    {
        // Repeats the CanExecute test, which covers a direct call and also checks SelectedHora
        // itself.
        if (SelectedHora == null || !CanEditSelectedHora) return;
        // The entry holds a marker path instead of a file. SortOrder -1 sits below the 0-based
        // positions that AddAudioAsync assigns.
        var cmd = new PautaAudio
        {
            HoraId   = SelectedHora.Id,
            FilePath = PautasPlayerViewModel.ComandoHora,
            Title    = "🕐 Anunciar hora",
            SortOrder = -1
        };
        await _repo.AddAudioAsync(cmd);
        await LoadAudiosAsync(SelectedHora);
    }

    [RelayCommand]
    public async Task AddAudioAsync(string filePath)
    {
        if (SelectedHora == null || !CanEditSelectedHora) return;
        // For example, "C:\ads\promo.mp3" becomes the title "promo".
        var title = System.IO.Path.GetFileNameWithoutExtension(filePath);
        int dur = 0;
        // If NAudio cannot open the file, the exception is swallowed and the clip is still saved,
        // with a duration of 0.
        try
        {
            using var r = new AudioFileReader(filePath);
            // The cast truncates to whole milliseconds. For example, a 30.5 s clip is stored as
            // 30500.
            dur = (int)r.TotalTime.TotalMilliseconds;
        }
        catch { }

        // SortOrder = AudiosHora.Count appends the clip at the end. With clips at 0, 1 and 2
        // loaded, the new one gets 3.
        var audio = new PautaAudio
        {
            HoraId    = SelectedHora.Id,
            FilePath  = filePath,
            Title     = title,
            DurationMs = dur,
            SortOrder = AudiosHora.Count
        };
        await _repo.AddAudioAsync(audio);
        await LoadAudiosAsync(SelectedHora);
    }

    /// <summary>
    /// Puede eliminar un audio solo si la hora NO está en reproducción (IsEnTurno=false).
    /// </summary>
    private bool CanDeleteAudio() => SelectedAudio != null && CanEditSelectedHora;

    [RelayCommand(CanExecute = nameof(CanDeleteAudio))]
    public async Task DeleteAudioAsync()
    {
        if (SelectedAudio == null || !CanEditSelectedHora) return;
        await _repo.DeleteAudioAsync(SelectedAudio.Id);
        await LoadAudiosAsync(SelectedHora);
    }

    /// <summary>
    /// Mueve un audio de posición. No permitido en la hora en turno (IsEnTurno=true).
    /// </summary>
    public async void ReorderAudios(int oldIndex, int newIndex)
    {
        if (!CanEditSelectedHora || SelectedHora == null) return;
        if (oldIndex < 0 || oldIndex >= AudiosHora.Count) return;
        // An out-of-range target is pulled to the nearest end. With 5 clips, newIndex 9 becomes 4
        // and -2 becomes 0, while a bad oldIndex aborts the move.
        newIndex = Math.Clamp(newIndex, 0, AudiosHora.Count - 1);
        if (oldIndex == newIndex) return;

        // The list is reordered on screen first, then the full resulting order is sent to the
        // repository.
        AudiosHora.Move(oldIndex, newIndex);
        // Entries with Id 0 are left out of the order that gets saved.
        var ids = AudiosHora.Select(a => a.Id).Where(id => id != 0).ToList();
        await _repo.ReorderAudiosAsync(SelectedHora.Id, ids);
    }

    /// <summary>
    /// Abre el wizard de horarios. Puede usarse en cualquier momento,
    /// incluso si la fecha/hora seleccionada está siendo reproducida actualmente.
    /// </summary>
    [RelayCommand]
    public void OpenWizard()
    {
        // DurationMs is converted to seconds, so 30500 becomes 30.5. With no clips loaded, the
        // wizard receives an empty list.
        var sel = AudiosHora.Any()
            ? AudiosHora.Select(a => new AudioFile
                {
                    FilePath = a.FilePath,
                    FileName = a.FileName,
                    Title    = a.Title,
                    Duration = a.DurationMs / 1000.0
                }).ToList()
            : new System.Collections.Generic.List<AudioFile>();

        var vm = new HorariosWizardViewModel(_repo, sel);
        // The date hint is only passed on when a date is selected.
        if (SelectedFecha != null)
            vm.ContextFechaHint = SelectedFecha.Fecha;

        // If no handler is attached, the view model is created and then dropped.
        OpenWizardRequested?.Invoke(vm);
    }
}
