/*
 * Restores and saves the width, visibility and display order of each column of a DataGrid, kept
 * under a string key in the settings held by the service passed to Initialize. Restore reads the
 * stored list, and Save overwrites it from the grid's live columns, writes the settings and raises
 * Saved. AttachWidthSave keeps one timer per grid that is restarted on every column width change,
 * so Save runs once resizing pauses. The chooser menu toggles column visibility and saves after
 * each change. Before Initialize is called, Restore and Save do nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using EvreRia.Core;

namespace EvreRia.Views;

/// <summary>
/// Restores and saves DataGrid column widths, visibility, and order. Persisted per grid into
/// AppSettings.ColumnLayouts via the AppSettingsService passed to Initialize.
/// </summary>
public static class ColumnLayout
{
    private static AppSettingsService? _svc;
    public static void Initialize(AppSettingsService svc) => _svc = svc;

    /// <summary>
    /// When no service is set, each read returns a new empty dictionary, so lookups find nothing
    /// and writes to it are lost.
    /// </summary>
    private static Dictionary<string, List<ColumnState>> Data =>
        _svc?.Settings.ColumnLayouts ?? new Dictionary<string, List<ColumnState>>();

    /// <summary>
    /// Raised after the settings are written, with the same key and grid passed to Save.
    /// </summary>
    public static event System.Action<string, DataGrid>? Saved;

    /// <summary>
    /// Re-applies widths, visibility, and display order to the grid's columns from settings.
    /// </summary>
    public static void Restore(string key, DataGrid grid)
    {
        if (!Data.TryGetValue(key, out var saved) || saved.Count == 0)
            return;

        foreach (var state in saved)
        {
            // Columns are matched by header text, so with duplicate headers the first one wins,
            // and saved entries whose header matches no column are skipped.
            var col = grid.Columns.FirstOrDefault(c => c.Header?.ToString() == state.Header);
            if (col == null)
                continue;

            // A stored width of 0 or less keeps the column's current width, but visibility is
            // still applied.
            if (state.Width > 0)
                col.Width = new DataGridLength(state.Width);
            col.Visibility = state.IsVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        // Apply display order: reset to physical order first.
        for (int i = 0; i < grid.Columns.Count; i++)
            grid.Columns[i].DisplayIndex = i;

        // Then move each column that was saved so the visual order matches the user's layout.
        foreach (var state in saved.OrderBy(x => x.DisplayIndex))
        {
            var col = grid.Columns.FirstOrDefault(c => c.Header?.ToString() == state.Header);
            if (col == null) continue;
            // Moves run in ascending saved order, and each move shifts the others. With 3 columns,
            // a stored index of 5 is clamped to 2, and any exception from the assignment is
            // swallowed.
            try { col.DisplayIndex = Math.Clamp(state.DisplayIndex, 0, grid.Columns.Count - 1); }
            catch { }
        }
    }

    /// <summary>
    /// Captures the grid's current column layout (widths, visibility, order) and persists it.
    /// </summary>
    public static void Save(string key, DataGrid grid)
    {
        if (_svc == null)
            return;

        // Replaces the whole entry for this key, so columns that no longer exist drop out of the
        // stored layout.
        _svc.Settings.ColumnLayouts[key] = grid.Columns.Select(c => new ColumnState
        {
            Header = c.Header?.ToString() ?? "",
            Width = c.ActualWidth > 0 ? c.ActualWidth : c.Width.Value,
            IsVisible = c.Visibility == Visibility.Visible,
            DisplayIndex = c.DisplayIndex,
        }).ToList();

        _svc.SaveQuiet();
        Saved?.Invoke(key, grid);
    }

    /// <summary>
    /// Subscribes to width changes on every column so that drag-resizing is debounced and
    /// saved into AppSettings. Also queues a save when a grid has no stored layout yet.
    /// </summary>
    private static readonly Dictionary<DataGrid, System.Windows.Threading.DispatcherTimer> _widthTimers = new();
    private static readonly Dictionary<DataGrid, EventHandler> _widthHandlers = new();

    /// <summary>
    /// Calling it again for the same grid does nothing until DetachWidthSave removes the grid, and
    /// the dictionaries keep the grid until then.
    /// </summary>
    public static void AttachWidthSave(string key, DataGrid grid)
    {
        if (_widthTimers.ContainsKey(grid)) return;

        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(350)
        };
        timer.Tick += (_, _) => {
            // The timer is stopped before saving, so each burst of changes leads to exactly one
            // save.
            timer.Stop();
            Save(key, grid);
        };
        _widthTimers[grid] = timer;

        // Each change restarts the 350 ms countdown. Changes at 0, 200 and 400 ms lead to a single
        // save at about 750 ms.
        EventHandler onAnyWidthChange = (_, _) => {
            if (_widthTimers.TryGetValue(grid, out var t)) {
                t.Stop();
                t.Start();
            }
        };
        _widthHandlers[grid] = onAnyWidthChange;

        var desc = DependencyPropertyDescriptor.FromProperty(DataGridColumn.WidthProperty, typeof(DataGridColumn));
        // Only the columns present now are watched, and columns added later do not trigger saves.
        foreach (var column in grid.Columns)
            desc.AddValueChanged(column, onAnyWidthChange);

        // Persist a baseline entry so the grid has stored data even when nothing is resized.
        if (!Data.ContainsKey(key))
            grid.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Action(() => Save(key, grid)));
    }

    /// <summary>
    /// Unhooks the handler from the grid's current columns, then stops the timer so no pending save
    /// fires.
    /// </summary>
    public static void DetachWidthSave(DataGrid grid)
    {
        if (!_widthHandlers.TryGetValue(grid, out var handler)) return;

        var desc = DependencyPropertyDescriptor.FromProperty(DataGridColumn.WidthProperty, typeof(DataGridColumn));
        foreach (var column in grid.Columns)
            desc.RemoveValueChanged(column, handler);

        if (_widthTimers.TryGetValue(grid, out var timer)) {
            timer.Stop();
            _widthTimers.Remove(grid);
        }
        _widthHandlers.Remove(grid);
    }

    /// <summary>
    /// Builds a checkbox-style context menu listing each reorderable column header so the listener
    /// can toggle visibility (hide/show columns). The last visible column cannot be hidden.
    /// </summary>
    public static ContextMenu BuildColumnChooserMenu(string key, DataGrid grid)
    {
        var menu = new ContextMenu();

        foreach (var column in grid.Columns)
        {
            var header = column.Header?.ToString();
            // Columns without header text or that cannot be reordered get no menu item.
            if (string.IsNullOrWhiteSpace(header) || !column.CanUserReorder)
                continue;

            var captured = column;
            var item = new MenuItem
            {
                Header = header,
                IsCheckable = true,
                IsChecked = captured.Visibility == Visibility.Visible,
                Tag = captured,
            };
            item.Click += (_, _) =>
            {
                if (captured.Visibility == Visibility.Visible)
                {
                    // Counts only columns that have menu items, so a visible column missing from
                    // the menu cannot stand in as the last visible one.
                    var visibleCount = grid.Columns.Count(c => c.Visibility == Visibility.Visible
                        && !string.IsNullOrWhiteSpace(c.Header?.ToString()) && c.CanUserReorder);
                    // The checkable item has already unchecked itself, so its mark is put back.
                    if (visibleCount <= 1)
                    {
                        item.IsChecked = true;
                        return;
                    }
                    captured.Visibility = Visibility.Collapsed;
                }
                else
                {
                    captured.Visibility = Visibility.Visible;
                }
                // Each accepted toggle is saved at once, without the width-save debounce.
                Save(key, grid);
            };
            menu.Items.Add(item);
        }

        return menu;
    }
}
