/*
 * Code-behind for the play-queue control that turns drops into queue edits and keeps the grid's
 * column layout saved. Three sources start drags: the command buttons put a new "RoverCommand"
 * entry on the drag, a dragged queue row carries "RoverReorder", and other sources supply
 * "RoverAudioFiles" or a shell FileDrop. While a drag is over the grid, the handlers set the
 * cursor effect and move a blue line between rows. On drop, GetDropIndex turns the pointer into an
 * insert index, and HandleDrop checks the formats in a fixed priority and applies the change
 * through the bound PlayerViewModel. Column widths, order and visibility go through ColumnLayout
 * under one key, restored when the control loads and saved on reorder and on unload.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using EvreRia.Data;
using EvreRia.Services.Logging;
using EvreRia.Data.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using EvreRia.ViewModels;
namespace EvreRia.Views.ChildWindows
{
public partial class PlayerWindow : System.Windows.Controls.UserControl
{
    /// <summary>
    /// State for a queue-row drag: the press point, a reentry flag held while DoDragDrop runs, and
    /// the entry captured at press time.
    /// </summary>
    private Point _dragStart;
    private bool _isDragging;
    private PlaylistEntry? _draggedEntry;
    /// <summary>
    /// The same state kept separately for the command buttons, so the two drag sources never share
    /// a start point or flag.
    /// </summary>
    private Point _cmdDragStart;
    private bool _cmdIsDragging;
    private FrameworkElement? _cmdDragSource;
    /// <summary>
    /// ColumnLayout stores and reads the grid's layout under this key; every Restore, Save, width
    /// hook and chooser menu call here uses it.
    /// </summary>
    private const string ColumnKey = "Audio.Reproductor";

    /// <summary>
    /// Convenience accessor for the bound PlayerViewModel.
    /// </summary>
    private PlayerViewModel? Vm => DataContext as PlayerViewModel;

    public PlayerWindow() => InitializeComponent();

    // ── Talk Over ─────────────────────────────────────────────────────
    private void BtnTalkOver_Click(object sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm == null) return;
        vm.ToggleTalkOverCommand.Execute(null);
    }

    // ── Drag-and-drop handlers ────────────────────────────────────────

    private static bool IsValidDrag(DragEventArgs e)
        => e.Data.GetDataPresent("RoverAudioFiles")
        || e.Data.GetDataPresent("RoverCommand")
        || e.Data.GetDataPresent("RoverReorder")
        || e.Data.GetDataPresent(DataFormats.FileDrop);

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // A reorder shows Move and every other accepted format shows Copy; any other data gets
        // None, so the cursor shows the drop as refused.
        e.Effects = IsValidDrag(e)
            ? (e.Data.GetDataPresent("RoverReorder") ? DragDropEffects.Move : DragDropEffects.Copy)
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnPlaylistDragOver(object sender, DragEventArgs e)
    {
        e.Effects = IsValidDrag(e)
            ? (e.Data.GetDataPresent("RoverReorder") ? DragDropEffects.Move : DragDropEffects.Copy)
            : DragDropEffects.None;
        e.Handled = true;

        // Runs after the effect is set, so the indicator tracks the pointer even when the data
        // would be refused.
        UpdateDropIndicator(e);
    }

    private void OnPlaylistDragLeave(object sender, DragEventArgs e) => HideDropIndicator();

    private void OnDrop(object sender, DragEventArgs e)
    {
        HideDropIndicator();
        // -1 means no row position is known; HandleDrop then appends, or moves a reordered entry
        // to the last index.
        HandleDrop(e, insertAt: -1);
    }

    private void OnPlaylistDrop(object sender, DragEventArgs e)
    {
        HideDropIndicator();

        // Computed before HandleDrop because Drop gives the last pointer position, which has the
        // same half-row rule the indicator used.
        int insertAt = GetDropIndex(e);

        HandleDrop(e, insertAt);
    }

    private void HandleDrop(DragEventArgs e, int insertAt)
    {
        // The formats are checked in this order and only the first one found is used, so a data
        // object carrying several formats is applied once.
        if (Vm == null) return;

        // ── Reorder existing playlist entry via DataGrid drag ──
        if (e.Data.GetDataPresent("RoverReorder"))
        {
            if (e.Data.GetData("RoverReorder") is not PlaylistEntry entry) return;
            int from = Vm.Playlist.IndexOf(entry);
            // An entry no longer in the queue (for example, removed during the drag) makes the
            // drop do nothing.
            if (from < 0) return;

            // ObservableCollection.Move takes the final index of the item, so a drop with no row
            // target moves the entry to the last slot. insertAt counts the entry itself, so a move
            // down lands one before it: the lower half of the last row gives Count - 1.
            int target = insertAt < 0 ? Vm.Playlist.Count - 1 : insertAt > from ? insertAt - 1 : insertAt;
            // Drop bubbles from the grid to the UserControl, and marking it handled keeps OnDrop
            // from running HandleDrop a second time, also when the entry stays where it was.
            e.Handled = true;
            if (from == target) return;

            Vm.Playlist.Move(from, target);
            return;
        }

        if (e.Data.GetDataPresent("RoverAudioFiles"))
        {
            if (e.Data.GetData("RoverAudioFiles") is not List<AudioFile> files) return;
            int idx = insertAt;
            foreach (var af in files)
            {
                // A zero or negative stored duration becomes TimeSpan.Zero; the title falls back
                // to FileName and then to the path's file name without extension.
                var duration     = af.Duration > 0 ? TimeSpan.FromSeconds(af.Duration) : TimeSpan.Zero;
                var title        = af.Title    ?? af.FileName ?? Path.GetFileNameWithoutExtension(af.FilePath);
                var artist       = af.Artist   ?? string.Empty;
                var format       = af.Format   ?? string.Empty;
                var fileName     = af.FileName ?? string.Empty;
                Vm.AddFile(af.FilePath, title, duration, idx, artist, format, fileName, af.Album ?? string.Empty, af.Genre ?? string.Empty, af.Year ?? string.Empty);
                // Raising the index keeps several dropped files in their original order; for
                // example, three files dropped at 2 go to 2, 3 and 4. An index of -1 is passed
                // unchanged for every file.
                if (idx >= 0) idx++;
            }
            e.Handled = true;
            return;
        }

        if (e.Data.GetDataPresent("RoverCommand"))
        {
            if (e.Data.GetData("RoverCommand") is not PlaylistEntry cmd) return;
            // An index past the end, which GetDropIndex returns for the lower half of the last
            // row, is appended instead of inserted.
            if (insertAt < 0 || insertAt >= Vm.Playlist.Count)
                Vm.Playlist.Add(cmd);
            else
                Vm.Playlist.Insert(insertAt, cmd);
            e.Handled = true;
            return;
        }

        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;

            // Case-insensitive, so "SONG.MP3" is accepted; paths with other extensions, folders
            // included, are skipped without notice.
            var audioExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                { ".mp3", ".wav", ".flac", ".ogg", ".aac", ".m4a" };

            int idx = insertAt;
            foreach (var path in paths.Where(p => audioExts.Contains(Path.GetExtension(p))))
            {
                var title    = Path.GetFileNameWithoutExtension(path);
                var duration = TimeSpan.Zero;
                // NAudio opens each file to read its length; if it cannot be read, the file is
                // still queued with a zero duration.
                try
                {
                    using var reader = new NAudio.Wave.AudioFileReader(path);
                    duration = reader.TotalTime;
                }
                catch { }

                // Shell drops carry no tag data, so artist, format, file name, album, genre and
                // year are passed as empty strings.
                Vm.AddFile(path, title, duration, idx, "", "", "", "", "", "");
                if (idx >= 0) idx++;
            }
            e.Handled = true;
        }
    }

    private void OnCommandButtonMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Position relative to the window, matching the coordinates the move handler compares
        // against.
        _cmdDragStart = e.GetPosition(null);
        _cmdIsDragging = false;
        _cmdDragSource = sender as FrameworkElement;
    }

    private void OnCommandButtonMouseMove(object sender, MouseEventArgs e)
    {
        // Runs only while the left button is held and a press on a command button was recorded;
        // the flag blocks reentry while DoDragDrop runs.
        if (e.LeftButton != MouseButtonState.Pressed || _cmdIsDragging || _cmdDragSource == null) return;

        var diff = e.GetPosition(null) - _cmdDragStart;
        // A move inside the system drag distance on both axes is treated as a click, not a drag.
        if (Math.Abs(diff.X) <= SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(diff.Y) <= SystemParameters.MinimumVerticalDragDistance) return;

        // The button's Tag picks the command; an unknown Tag yields null, and no drag starts.
        var cmdType = (_cmdDragSource.Tag as string) switch
        {
            "DecirHora" => PlaylistEntryType.DecirHora,
            "Pausa"     => PlaylistEntryType.Pause,
            _ => (PlaylistEntryType?)null
        };

        if (cmdType != null)
        {
            _cmdIsDragging = true;
            // A new entry is made for each drag, so repeated drops of the same button add separate
            // queue items.
            var cmd = PlaylistEntry.CreateCommand(cmdType.Value);
            var data = new DataObject("RoverCommand", cmd);
            DragDrop.DoDragDrop(_cmdDragSource, data, DragDropEffects.Copy);
        }
        // DoDragDrop returns only after the drag ends, so resetting here means the next drag needs
        // a fresh press.
        _cmdIsDragging = false;
        _cmdDragSource = null;
    }

    // ── Playlist row drag: mouse-down ─────────────────────────────────
    private void OnPlaylistMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Preview handler, so the press is recorded before the grid's own mouse handling runs.
        _dragStart = e.GetPosition(null);
        _isDragging = false;
        // The row under the press: the grid updates its selection only after this handler.
        _draggedEntry = FindAncestor<DataGridRow>(e.OriginalSource as DependencyObject)?.Item as PlaylistEntry;
    }

    private void OnPlaylistMouseMove(object sender, MouseEventArgs e)
    {
        // No drag starts when the press was not on a row.
        if (e.LeftButton != MouseButtonState.Pressed || _isDragging || _draggedEntry == null)
            return;

        var diff = e.GetPosition(null) - _dragStart;
        if (Math.Abs(diff.X) <= SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(diff.Y) <= SystemParameters.MinimumVerticalDragDistance)
            return;

        _isDragging = true;
        var data = new DataObject("RoverReorder", _draggedEntry);
        // Blocks until the drop finishes; HandleDrop reads the entry back from the "RoverReorder"
        // format.
        DragDrop.DoDragDrop(LvPlaylist, data, DragDropEffects.Move);
        _isDragging = false;
        _draggedEntry = null;
    }

    // ── Playlist row double-click: remove ────────────────────────────
    /// <summary>
    /// Double-click on a playlist row. Only acts when the click is over an
    /// actual row (not the header, not empty space).
    /// Removal is the same RemoveSelectedCommand the keyboard Delete
    /// path uses; just bound to a different gesture.
    /// </summary>
    private void OnPlaylistMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Header double-clicks must not delete (would feel hostile and is
        // easy to do by accident when sorting).
        var header = FindAncestor<DataGridColumnHeader>(e.OriginalSource as DependencyObject);
        if (header != null) return;

        // Empty space -> ignore.
        var rowAtPoint = FindAncestor<DataGridRow>(e.OriginalSource as DependencyObject);
        if (rowAtPoint == null) return;

        // The entry removed is the view model's selected item; the row test above only decides
        // whether the click counts.
        var selected = Vm?.SelectedItem;
        if (selected != null) Vm?.RemoveSelectedCommand.Execute(selected);
    }

    // ── Playlist keyboard: Delete to remove ──────────────────────
    private void OnPlaylistKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Delete)
        {
            // Delete is marked handled only when something is selected; otherwise the key goes on
            // to the grid.
            if (Vm?.SelectedItem != null)
            {
                Vm.RemoveSelectedCommand.Execute(null);
                e.Handled = true;
            }
        }
    }

    // ── Playlist column header right-click ──────────────────────────
    // Builds a column-visibility context menu with one checkable item per
    // titled column; clicking an item toggles that column.
    private void OnPlaylistPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        var origSrc = e.OriginalSource as DependencyObject;
        var header = FindAncestor<DataGridColumnHeader>(origSrc);
        if (header == null) return;
        // Handling the preview press stops the grid from acting on the right click once it is
        // known to be on a header.
        e.Handled = true;

        var menu = new ContextMenu();
        foreach (var column in LvPlaylist.Columns)
        {
            var headerText = column.Header?.ToString();
            if (string.IsNullOrEmpty(headerText)) continue;

            // Each menu item's handler toggles only the column it was built for.
            var captured = column;
            var item = new MenuItem
            {
                Header = headerText,
                IsCheckable = true,
                IsChecked = column.Visibility == Visibility.Visible
            };
            item.Click += (_, _) =>
                captured.Visibility = captured.Visibility == Visibility.Visible
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            menu.Items.Add(item);
        }

        // Columns with no header text get no item; if none have text, no menu opens, but the press
        // stays handled.
        if (menu.Items.Count == 0) return;

        menu.PlacementTarget = LvPlaylist;
        menu.IsOpen = true;
    }

    // ── Drop indicator helpers ───────────────────────────────────────

    /// <summary>
    /// Computes the insertion index for a drag-and-drop onto the playlist DataGrid.
    /// Uses the visual row ancestor of the hover point to calculate insert position.
    /// </summary>
    private int GetDropIndex(DragEventArgs e)
    {
        var pos = e.GetPosition(LvPlaylist);
        var element = LvPlaylist.InputHitTest(pos) as DependencyObject;
        if (element == null) return -1;

        var row = FindAncestor<DataGridRow>(element);
        if (row == null) return -1;

        int index = LvPlaylist.ItemContainerGenerator.IndexFromContainer(row);
        if (index < 0) return -1;

        var rowPos = e.GetPosition(row);
        // Pointer in the lower half of a row inserts after it: over row 3 with a height of 20, a Y
        // of 12 is at least 10, so 4 is returned.
        if (rowPos.Y >= row.ActualHeight / 2)
            index++;

        return index;
    }

    /// <summary>
    /// Updates the visual drop indicator line position and visibility during DragOver.
    /// </summary>
    private void UpdateDropIndicator(DragEventArgs e)
    {
        var pos = e.GetPosition(LvPlaylist);
        var hitEl = LvPlaylist.InputHitTest(pos) as DependencyObject;
        var row = FindAncestor<DataGridRow>(hitEl);

        double lineY;
        if (row != null)
        {
            var rowPos = e.GetPosition(row);
            var rowTopInCanvas = row.TranslatePoint(new Point(0, 0), DropCanvas).Y;

            // Same half-row split as GetDropIndex, so the line sits where the entry will land: the
            // row's top edge for the upper half, its bottom edge for the lower.
            if (rowPos.Y < row.ActualHeight / 2)
                lineY = rowTopInCanvas;
            else
                lineY = rowTopInCanvas + row.ActualHeight;
        }
        else
        {
            // Over the header or empty space, the line is drawn near the bottom, matching an
            // append.
            lineY = LvPlaylist.ActualHeight - 2;
        }

        Canvas.SetLeft(DropLine, 0);
        // The line is 2 pixels tall, so shifting up by 1 centres it on the computed edge.
        Canvas.SetTop(DropLine, lineY - 1);
        DropLine.Width = LvPlaylist.ActualWidth;
        DropLine.Visibility = Visibility.Visible;
    }

    private void HideDropIndicator() => DropLine.Visibility = Visibility.Collapsed;

    private static T? FindAncestor<T>(DependencyObject? obj) where T : DependencyObject
    {
        // The start element is tested first, so a hit on the T itself is returned; a null start
        // returns null.
        for (; obj != null; obj = VisualTreeHelper.GetParent(obj))
        {
            if (obj is T match)
                return match;
        }
        return null;
    }

    /// <summary>
    /// Restores saved column widths and visibility when the control is loaded.
    /// </summary>
    private void OnWindowLoaded(object sender, RoutedEventArgs e) =>
        ColumnLayout.Restore(ColumnKey, LvPlaylist);

    // ── Playlist DataGrid column layout ──
    // Restore on Loaded, attach the width-change persistence hook, and
    // wire the ColumnReordered handler. On Unloaded, detach + flush.
    private void OnPlaylistLoaded(object sender, RoutedEventArgs e)
    {
        // Hooks are attached on each Loaded and removed on each Unloaded, so repeated load cycles
        // do not stack handlers.
        ColumnLayout.Restore(ColumnKey, LvPlaylist);
        ColumnLayout.AttachWidthSave(ColumnKey, LvPlaylist);
        LvPlaylist.ColumnReordered += OnColumnReordered;
    }

    private void OnPlaylistUnloaded(object sender, RoutedEventArgs e)
    {
        ColumnLayout.DetachWidthSave(LvPlaylist);
        LvPlaylist.ColumnReordered -= OnColumnReordered;
        // A final save after detaching keeps the last widths and visibility when the grid goes
        // away.
        ColumnLayout.Save(ColumnKey, LvPlaylist);
    }

    // Persist column order on reorder events.
    private void OnColumnReordered(object? sender, DataGridColumnEventArgs e) =>
        ColumnLayout.Save(ColumnKey, LvPlaylist);

    // Scroll the selected row into view.
    private void OnPlaylistSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection can be cleared to null, and then nothing is scrolled.
        if (LvPlaylist.SelectedItem != null)
            LvPlaylist.ScrollIntoView(LvPlaylist.SelectedItem);
    }

    // Right-click release on a DataGridColumnHeader shows the column-chooser menu.
    private void OnColumnHeaderRightClick(object sender, MouseButtonEventArgs e)
    {
        var menu = ColumnLayout.BuildColumnChooserMenu(ColumnKey, LvPlaylist);
        // An empty chooser menu leaves the event unhandled and shows nothing.
        if (menu.Items.Count == 0) return;

        // The sender is the header the style's EventSetter is attached to, so the menu opens at
        // that header.
        menu.PlacementTarget = sender as UIElement;
        menu.IsOpen = true;
        e.Handled = true;
    }
}
}
