/*
 * Fetches filtered pages of audit log entries and prints a chosen set of them as a table. The
 * constructor seeds the date range, search text and category from saved report settings.
 * SearchAsync resets to the first page, loads it and then writes the filters back to those
 * settings. The paging commands move CurrentPage and reload. Each load re-raises change
 * notifications for the computed paging properties and for both commands' CanExecute, so the
 * buttons and label only update after a load.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvreRia.Core;
using EvreRia.Data.Models;
using EvreRia.Data.Repositories;

namespace EvreRia.ViewModels;

/// <summary>
/// ViewModel de la vista de Reportes / Auditoría.
/// Permite filtrar el audit log por rango de fechas, categoría y texto libre,
/// paginar los resultados e imprimir los registros visibles.
/// </summary>
public partial class ReportsViewModel : ObservableObject
{
    private readonly AuditLogRepository _repo;
    private readonly AppSettingsService _settings;

    // ── Filter fields ──────────────────────────────────────────────────────

    [ObservableProperty] private DateTime _fromDate;
    [ObservableProperty] private DateTime _toDate;
    [ObservableProperty] private string _searchText = string.Empty;

    // Categoría: index 0 = "Todas" (null), 1-5 = enum values.
    [ObservableProperty] private int _selectedCategoryIndex;

    // ── Paging ─────────────────────────────────────────────────────────────

    [ObservableProperty] private int _currentPage;
    [ObservableProperty] private int _totalCount;

    public int PageSize => _settings.Settings.Reports.PageSize;

    /// <summary>
    /// Rounds up and never drops below 1. For example, 45 entries with a page size of 20 gives
    /// 2.25, which becomes 3 pages. Zero entries still shows "Página 1 / 1".
    /// </summary>
    public int TotalPages => Math.Max(1, (int)Math.Ceiling((double)TotalCount / PageSize));

    public bool CanPrevPage => CurrentPage > 0;

    /// <summary>
    /// Pages are zero-based. With 3 pages, moving forward is allowed only from pages 0 and 1.
    /// </summary>
    public bool CanNextPage => CurrentPage < TotalPages - 1;

    public string PageLabel => $"Página {CurrentPage + 1} / {TotalPages}  ({TotalCount} registros)";

    // ── Results ────────────────────────────────────────────────────────────

    public ObservableCollection<AuditLog> Results { get; } = new();

    /// <summary>Items disponibles en el ComboBox de categoría.</summary>
    public static IReadOnlyList<(string Label, AuditCategory? Value)> Categories { get; } = new[]
    {
        ("Todas", (AuditCategory?)null),
        ("Operadores", AuditCategory.Operator),
        ("Reproducción", AuditCategory.Playback),
        ("Streaming", AuditCategory.Streaming),
        ("Schedule", AuditCategory.Schedule),
        ("Sistema", AuditCategory.System),
    };

    // ── State flags ────────────────────────────────────────────────────────

    [ObservableProperty] private bool _isBusy;

    // ── Ctor ───────────────────────────────────────────────────────────────

    public ReportsViewModel(AuditLogRepository repo, AppSettingsService settings)
    {
        _repo = repo;
        _settings = settings;

        var r = settings.Settings.Reports;
        _toDate = DateTime.Today;
        // A saved range of 7 days puts FromDate a week before today, so the range always ends
        // today at startup.
        _fromDate = DateTime.Today.AddDays(-r.DefaultRangeDays);
        _searchText = r.LastSearch;
        // This is an index into Categories, where 0 means no category filter.
        _selectedCategoryIndex = r.LastCategory;
    }

    // ── Commands ───────────────────────────────────────────────────────────

    [RelayCommand]
    public async Task SearchAsync()
    {
        // A changed filter can change the page count, so the search restarts at the first page.
        CurrentPage = 0;
        await LoadPageAsync();
        // Runs only after the load completes, so filters from a search that throws are not saved.
        PersistFilters();
    }

    [RelayCommand(CanExecute = nameof(CanPrevPage))]
    public async Task PrevPageAsync()
    {
        // The CanExecute guard keeps the page from going below 0. That guard is re-evaluated only
        // at the end of LoadPageAsync.
        CurrentPage--;
        await LoadPageAsync();
    }

    [RelayCommand(CanExecute = nameof(CanNextPage))]
    public async Task NextPageAsync()
    {
        CurrentPage++;
        await LoadPageAsync();
    }

    [RelayCommand]
    public void ResetFilters()
    {
        // Uses a fixed 7-day range rather than the saved default range. It neither reloads nor
        // persists the filters.
        FromDate = DateTime.Today.AddDays(-7);
        ToDate = DateTime.Today;
        SearchText = string.Empty;
        SelectedCategoryIndex = 0;
    }

    /// <summary>Imprime los registros actualmente visibles en la grilla.</summary>
    [RelayCommand]
    public void Print(IEnumerable<AuditLog>? rows)
    {
        // A null argument falls back to the current page in Results. ToList takes a snapshot so
        // the printed set cannot change during printing.
        var items = rows?.ToList() ?? Results.ToList();
        if (items.Count == 0)
        {
            MessageBox.Show("No hay registros para imprimir.", "Reportes");
            return;
        }

        var dlg = new PrintDialog();
        // ShowDialog returns a nullable bool, so both cancel and null abort printing.
        if (dlg.ShowDialog() != true) return;

        var doc = BuildPrintDocument(items);
        // One column as wide as the page; the automatic width would split each page into narrow
        // columns and squeeze the table.
        doc.ColumnWidth = dlg.PrintableAreaWidth;
        var paginator = ((IDocumentPaginatorSource)doc).DocumentPaginator;
        // Setting the page size to the printer's printable area makes the FlowDocument reflow into
        // pages of that size.
        paginator.PageSize = new Size(dlg.PrintableAreaWidth, dlg.PrintableAreaHeight);
        dlg.PrintDocument(paginator, $"EvreRia — Reportes {FromDate:dd/MM/yyyy}–{ToDate:dd/MM/yyyy}");
    }

    // ── Private helpers ────────────────────────────────────────────────────

    private async Task LoadPageAsync()
    {
        IsBusy = true;
        // The finally block clears IsBusy even when a query throws.
        try
        {
            var filter = BuildFilter();
            // Both queries use the same filter and run concurrently. Awaiting WhenAll first means
            // the awaits below return completed results.
            var countTask = _repo.CountAsync(filter);
            var listTask = _repo.QueryAsync(filter);
            await Task.WhenAll(countTask, listTask);

            TotalCount = await countTask;
            var rows = await listTask;

            // Results is a get-only bound collection, so it is refilled in place rather than
            // replaced.
            Results.Clear();
            foreach (var r in rows) Results.Add(r);

            // These computed properties read TotalCount and CurrentPage, but the generated setters
            // notify only those two fields, so their dependents are raised here by hand.
            OnPropertyChanged(nameof(TotalPages));
            OnPropertyChanged(nameof(CanPrevPage));
            OnPropertyChanged(nameof(CanNextPage));
            OnPropertyChanged(nameof(PageLabel));
            PrevPageCommand.NotifyCanExecuteChanged();
            NextPageCommand.NotifyCanExecuteChanged();
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Dates are truncated to midnight. Whitespace-only search text becomes null, and category
    /// index 0 becomes null. For example, index 2 selects Playback.
    /// </summary>
    private AuditFilter BuildFilter() => new()
    {
        From = FromDate.Date,
        To = ToDate.Date,
        SearchText = string.IsNullOrWhiteSpace(SearchText) ? null : SearchText,
        Category = SelectedCategoryIndex > 0 ? Categories[SelectedCategoryIndex].Value : null,
        Page = CurrentPage,
        PageSize = PageSize,
    };

    private void PersistFilters()
    {
        var r = _settings.Settings.Reports;
        r.LastSearch = SearchText;
        r.LastCategory = SelectedCategoryIndex;
        // The cast drops fractional days. From today minus 7 to today stores 7, which the
        // constructor later re-applies relative to the new day.
        r.DefaultRangeDays = (int)(ToDate - FromDate).TotalDays;
        _settings.SaveQuiet();
    }

    /// <summary>
    /// Construye un <see cref="FlowDocument"/> para impresión a partir de los
    /// registros indicados.
    /// </summary>
    private FlowDocument BuildPrintDocument(List<AuditLog> items)
    {
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 10,
            PagePadding = new Thickness(40),
        };

        // Header
        doc.Blocks.Add(new Paragraph(new Run(
            $"EvreRia — Reporte de Auditoría\n" +
            $"Período: {FromDate:dd/MM/yyyy} – {ToDate:dd/MM/yyyy}   " +
            $"Registros: {items.Count}"))
        {
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 8),
        });

        // Table
        var table = new Table();
        // Fixed widths are in device-independent units. The star column at the end takes the
        // remaining width.
        table.Columns.Add(new TableColumn { Width = new GridLength(110) }); // Timestamp
        table.Columns.Add(new TableColumn { Width = new GridLength(70) });  // Categoría
        table.Columns.Add(new TableColumn { Width = new GridLength(100) }); // Evento
        table.Columns.Add(new TableColumn { Width = new GridLength(110) }); // Operador
        table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) }); // Detalle

        var headerGroup = new TableRowGroup();
        var headerRow = new TableRow { Background = Brushes.LightGray };
        // The header order must match the order of the row cells built below.
        foreach (var hdr in new[] { "Fecha/Hora", "Categoría", "Evento", "Operador", "Detalle" })
        {
            headerRow.Cells.Add(new TableCell(new Paragraph(new Run(hdr)) { FontWeight = FontWeights.Bold }));
        }
        headerGroup.Rows.Add(headerRow);
        table.RowGroups.Add(headerGroup);

        var bodyGroup = new TableRowGroup();
        // Rows alternate shading, starting with White for the first row and WhiteSmoke for the
        // second.
        bool alt = false;
        foreach (var a in items)
        {
            var row = new TableRow { Background = alt ? Brushes.WhiteSmoke : Brushes.White };
            // The Detalle cell adds Extra in brackets only when Extra is non-empty, for example
            // "Details  [Extra]".
            foreach (var cell in new[]
            {
                a.Timestamp.ToString("dd/MM/yy HH:mm:ss"),
                a.CategoryLabel,
                a.EventLabel,
                a.OperatorName,
                a.Details + (string.IsNullOrEmpty(a.Extra) ? "" : "  [" + a.Extra + "]"),
            })
            {
                row.Cells.Add(new TableCell(new Paragraph(new Run(cell))));
            }
            bodyGroup.Rows.Add(row);
            alt = !alt;
        }
        table.RowGroups.Add(bodyGroup);
        doc.Blocks.Add(table);

        return doc;
    }
}
