/*
 * Drives the bulk schedule wizard: the date range, checked weekdays and hour settings feed
 * GeneratePreview, which rebuilds the preview date and hour lists. Each change to those inputs
 * regenerates the preview through the partial change hooks and the day-item handlers. The user may
 * then drop dates or hours, add hours by hand and reorder the audios, and RefreshStats recomputes
 * the count and HasPreviewed after each edit. SaveAsync expands the preview lists and audios
 * through BuildEntries, in block or rotation mode, hands them to the repository and raises Saved,
 * then RequestClose.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvreRia.Data.Models;
using EvreRia.Data.Repositories;
using System.Collections.ObjectModel;

namespace EvreRia.ViewModels;

/// <summary>
/// ViewModel del asistente de creación masiva de pautas.
/// Gestiona fechas, horarios, audios y pre-visualización del slot grid.
/// </summary>
public partial class HorariosWizardViewModel : ObservableObject
{
    private readonly PautasRepository _repo;

    /// <summary>
    /// Marker stored as both FilePath and FileName of the pseudo-audio that AddHoraCommand inserts,
    /// in place of a real file path.
    /// </summary>
    public const string ComandoHora  = "COMANDO:HORA";
    public const string ComandoPausa = "COMANDO:PAUSA";

    // ── Fechas ────────────────────────────────────────────────────────────────

    [ObservableProperty] private DateTime _dateFrom = DateTime.Today;
    [ObservableProperty] private DateTime _dateTo   = DateTime.Today.AddDays(6);

    /// <summary>Fecha que el operador tenía en el primer slot al abrir el wizard.
    /// Se muestra como referencia informativa.</summary>
    public string? ContextFechaHint { get; set; }

    /// <summary>
    /// Seven weekday toggles, with Monday to Friday checked by default; only checked days let a
    /// date into the preview.
    /// </summary>
    public ObservableCollection<DayCheckItem> DayItems { get; } = new()
    {
        new() { Name = "Lunes",     Day = DayOfWeek.Monday,    IsChecked = true  },
        new() { Name = "Martes",    Day = DayOfWeek.Tuesday,   IsChecked = true  },
        new() { Name = "Miércoles", Day = DayOfWeek.Wednesday, IsChecked = true  },
        new() { Name = "Jueves",    Day = DayOfWeek.Thursday,  IsChecked = true  },
        new() { Name = "Viernes",   Day = DayOfWeek.Friday,    IsChecked = true  },
        new() { Name = "Sábado",    Day = DayOfWeek.Saturday,  IsChecked = false },
        new() { Name = "Domingo",   Day = DayOfWeek.Sunday,    IsChecked = false },
    };

    // ── Horarios ──────────────────────────────────────────────────────────────

    [ObservableProperty] private string _startHourText   = "08:00";
    [ObservableProperty] private int    _intervalMinutes = 60;
    /// <summary>
    /// Starts at 0, so BuildHourList yields no hours and the preview stays empty until a count is
    /// set.
    /// </summary>
    [ObservableProperty] private int    _slotCount;
    [ObservableProperty] private string _newManualHour   = "08:00";

    // ── Modo ──────────────────────────────────────────────────────────────────

    /// <summary>
    /// true  → Bloque: todos los audios en cada slot (fecha × hora × audio = n slots).
    /// false → Rotación: cada slot alterna un audio distinto en orden cíclico.</summary>
    [ObservableProperty] private bool _isModeBloque = true;

    /// <summary>true → Rotación = !Bloque; útil para bindings en XAML.</summary>
    public bool IsModeRotacion { get => !IsModeBloque; set => IsModeBloque = !value; }

    // ── Audios ────────────────────────────────────────────────────────────────

    public ObservableCollection<AudioFile> Audios { get; } = new();

    // ── Pre-visualización ─────────────────────────────────────────────────────

    public ObservableCollection<string> PreviewDates { get; } = new();
    public ObservableCollection<string> PreviewHours { get; } = new();

    /// <summary>Resumen de estadísticas: "X fecha(s) × Y hora(s) × Z audio(s) = N slots".</summary>
    [ObservableProperty] private string _statsText = "Seleccione los parámetros para generar la vista previa.";

    // ── Estado ────────────────────────────────────────────────────────────────

    [ObservableProperty] private bool _replaceExisting;
    [ObservableProperty] private bool _hasPreviewed;
    [ObservableProperty] private bool _isSaving;

    // ── Eventos ───────────────────────────────────────────────────────────────

    public event Action? RequestClose;
    public event Action? Saved;

    // ── Constructor ───────────────────────────────────────────────────────────

    public HorariosWizardViewModel(PautasRepository repo, List<AudioFile> audios)
    {
        _repo = repo;

        // Copies the given list into the observable collection, so later reordering and removal in
        // the wizard leave the caller's list unchanged.
        foreach (var a in audios)
            Audios.Add(a);

        // Regenerar preview al cambiar días
        foreach (var item in DayItems)
            item.PropertyChanged += (_, _) => GeneratePreview();
    }

    // ── Comandos de días ──────────────────────────────────────────────────────

    [RelayCommand]
    public void SelectAllDays()
    {
        // Each day whose change raises PropertyChanged fires the constructor's handler, so the
        // preview may be rebuilt once per changed day.
        foreach (var d in DayItems) d.IsChecked = true;
    }

    [RelayCommand]
    public void ClearAllDays()
    {
        foreach (var d in DayItems) d.IsChecked = false;
    }

    // ── Comandos de audios ────────────────────────────────────────────────────

    [RelayCommand]
    public void AddHoraCommand()
    {
        var horaItem = new AudioFile
        {
            FilePath = ComandoHora,
            Title    = "🕐 Anunciar hora",
            FileName = ComandoHora,
        };
        // Inserted at the front, so in rotation mode it is the audio of the first slot.
        Audios.Insert(0, horaItem);
        RefreshStats();
    }

    [RelayCommand]
    public void RemoveAudio(AudioFile? audio)
    {
        if (audio == null) return;
        Audios.Remove(audio);
        RefreshStats();
    }

    [RelayCommand]
    public void MoveAudioUp(AudioFile? audio)
    {
        if (audio == null) return;
        var idx = Audios.IndexOf(audio);
        // An index of 0 (already first) or -1 (not in the list) leaves the order unchanged.
        if (idx > 0) Audios.Move(idx, idx - 1);
    }

    [RelayCommand]
    public void MoveAudioDown(AudioFile? audio)
    {
        if (audio == null) return;
        var idx = Audios.IndexOf(audio);
        if (idx >= 0 && idx < Audios.Count - 1) Audios.Move(idx, idx + 1);
    }

    // ── Comandos de slots manuales ────────────────────────────────────────────

    [RelayCommand]
    public void AddHourToPreview()
    {
        var raw = NewManualHour.Trim();
        // This check catches only the exact raw text; the second check after normalising catches
        // equivalents such as "8:00" against "08:00".
        if (string.IsNullOrEmpty(raw) || PreviewHours.Contains(raw)) return;

        // Intentar parsear en cualquier formato: "H:mm", "HH:mm", "M:mm"; un número solo es la
        // hora en punto ("9" → 09:00), no una cantidad de días.
        if (!TimeSpan.TryParse(raw.Contains(':') ? raw : raw + ":00", out var ts)) return;

        // Normalizar a HH:mm con padding de 2 dígitos
        var formatted = $"{(int)ts.TotalHours:D2}:{ts.Minutes:D2}";

        if (PreviewHours.Contains(formatted)) return;

        // Because every entry is zero-padded HH:mm, ordinal order matches time order, so counting
        // smaller entries gives the sorted position; "09:30" lands between "09:00" and "10:00".
        var idx = PreviewHours.Count(x => string.Compare(x, formatted, StringComparison.Ordinal) < 0);
        PreviewHours.Insert(idx, formatted);
        RefreshStats();
    }

    // ── Generación de preview ─────────────────────────────────────────────────

    [RelayCommand]
    public void GeneratePreview()
    {
        // Clearing both lists discards any hours added by hand and any dates or hours removed
        // since the last regeneration.
        PreviewDates.Clear();
        PreviewHours.Clear();

        var checkedDays = DayItems
            .Where(d => d.IsChecked)
            .Select(d => d.Day)
            .ToHashSet();

        // The range is inclusive of both ends; if DateTo is earlier than DateFrom the loop never
        // runs and no dates are listed.
        for (var date = DateFrom.Date; date <= DateTo.Date; date = date.AddDays(1))
        {
            if (checkedDays.Contains(date.DayOfWeek))
                PreviewDates.Add(date.ToString("yyyy-MM-dd"));
        }

        foreach (var h in BuildHourList())
            PreviewHours.Add(h);

        RefreshStats();
    }

    // ── Remoción de preview ───────────────────────────────────────────────────

    [RelayCommand]
    public void RemovePreviewDate(string? date)
    {
        if (date == null) return;
        PreviewDates.Remove(date);
        RefreshStats();
    }

    [RelayCommand]
    public void RemovePreviewHour(string? hour)
    {
        if (hour == null) return;
        PreviewHours.Remove(hour);
        RefreshStats();
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private void RefreshStats()
    {
        var dCount  = PreviewDates.Count;
        var hCount  = PreviewHours.Count;
        var aCount  = Audios.Count;
        // Block mode multiplies by the audio count, while rotation uses one audio per slot; with 5
        // dates, 3 hours and 2 audios that gives 30 versus 15.
        var slots   = IsModeBloque ? dCount * hCount * aCount : dCount * hCount;

        StatsText = dCount == 0 || hCount == 0 || aCount == 0
            ? "⚠ Sin datos suficientes para generar. Verifique fechas, días, horas y audios."
            : $"📊  {dCount} fecha(s) × {hCount} horario(s) × {aCount} audio(s) = {slots} entrada(s) a crear";

        // Save relies on this flag: it is true only when dates, hours and audios are all
        // non-empty.
        HasPreviewed = dCount > 0 && hCount > 0 && aCount > 0;
    }

    // ── Guardar ───────────────────────────────────────────────────────────────

    [RelayCommand]
    public async Task SaveAsync()
    {
        // Without a valid preview the lists are rebuilt from the current settings before the
        // emptiness check below.
        if (!HasPreviewed) GeneratePreview();
        if (PreviewDates.Count == 0 || PreviewHours.Count == 0 || Audios.Count == 0)
        {
            StatsText = "⚠ Nada que guardar. Genere la vista previa primero.";
            return;
        }

        IsSaving = true;

        try
        {
            // BuildEntries is an iterator, so its tuples are produced only as the repository
            // enumerates them, reading the preview lists and audios at that time.
            var entries = BuildEntries();
            await _repo.BulkInsertAsync(entries, ReplaceExisting);

            StatsText = $"✅ Guardado: {PreviewDates.Count * PreviewHours.Count} slot(s) creados.";
            Saved?.Invoke();
            // Waits 600 ms after raising Saved and before raising RequestClose.
            await Task.Delay(600);
            RequestClose?.Invoke();
        }
        catch (Exception ex)
        {
            // On failure the wizard stays open with the message shown, and IsSaving is still reset
            // below.
            StatsText = "❌ Error: " + ex.Message;
        }
        finally
        {
            IsSaving = false;
        }
    }

    [RelayCommand]
    public void Cancel() => RequestClose?.Invoke();

    // ── Lógica de construcción ────────────────────────────────────────────────

    private List<string> BuildHourList()
    {
        var list = new List<string>();
        // An unparseable start hour yields no hours at all. A bare number is a whole hour, as in
        // AddHourToPreview.
        if (!TimeSpan.TryParse(StartHourText.Contains(':') ? StartHourText : StartHourText + ":00", out var start)) return list;

        for (int i = 0; i < SlotCount; i++)
        {
            var t = start + TimeSpan.FromMinutes(IntervalMinutes * i);
            // Hours never wrap past midnight: from 22:00 every 60 minutes with a count of 4, it
            // yields 22:00 and 23:00, then stops at 24:00.
            if (t.TotalHours >= 24) break;
            list.Add($"{t.Hours:D2}:{t.Minutes:D2}");
        }

        return list;
    }

    /// <summary>
    /// Genera (fecha, hora, [audio]) según el modo seleccionado.
    /// Bloque: misma lista de audios en cada slot.
    /// Rotación: un audio distinto por slot, alternando en orden cíclico.
    /// </summary>
    private IEnumerable<(string fecha, string hora, List<AudioFile> audios)> BuildEntries()
    {
        // The counter is not reset per date, so rotation carries on across days: with audios A, B,
        // C, two dates and two hours, the slots get A, B, C, A.
        int slotIndex = 0;

        foreach (var fecha in PreviewDates)
        {
            foreach (var hora in PreviewHours)
            {
                List<AudioFile> slotAudios;

                if (IsModeBloque)
                {
                    // Each slot gets its own list holding the same AudioFile objects, in the
                    // current display order.
                    slotAudios = Audios.ToList();
                }
                else
                {
                    // The modulo cannot divide by zero here, because SaveAsync returns early when
                    // Audios is empty.
                    var audio = Audios[slotIndex % Audios.Count];
                    slotAudios = new List<AudioFile> { audio };
                }

                yield return (fecha, hora, slotAudios);
                slotIndex++;
            }
        }
    }

    // ── Partial On... hooks ───────────────────────────────────────────────────

    partial void OnDateFromChanged(DateTime value) => GeneratePreview();
    partial void OnDateToChanged(DateTime value)   => GeneratePreview();
    partial void OnStartHourTextChanged(string value) => GeneratePreview();
    partial void OnIntervalMinutesChanged(int value)  => GeneratePreview();
    partial void OnSlotCountChanged(int value)        => GeneratePreview();
    /// <summary>
    /// IsModeRotacion is computed from IsModeBloque, so its bindings are notified here.
    /// </summary>
    partial void OnIsModeBloqueChanged(bool value)
    {
        OnPropertyChanged(nameof(IsModeRotacion));
        // The slot total depends on the mode, so the stats are recomputed.
        RefreshStats();
    }
}
