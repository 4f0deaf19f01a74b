using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using NAudio.Wave;
using EvreRia.Data.Models;
using EvreRia.ViewModels;

namespace EvreRia.Views.ChildWindows;

public partial class PautasWindow : System.Windows.Controls.UserControl
{
    private System.Windows.Point _dragStart;
    private bool _isDragging;
    private EvreRia.Data.Models.PautaAudio? _draggedAudio;
    private System.Windows.Point _cmdDragStart;
    private bool _cmdIsDragging;
    private System.Windows.FrameworkElement? _cmdDragSource;
    private const string ColumnKey = "Audio.Pautas";

    private EvreRia.ViewModels.PautasPlayerViewModel? Vm => base.DataContext as EvreRia.ViewModels.PautasPlayerViewModel;

    public PautasWindow()
    {
        this.InitializeComponent();
    }

    private void OnWindowLoaded(object sender, System.Windows.RoutedEventArgs e)
    {
        ColumnLayout.Restore(ColumnKey, this.DgEnTurno);
    }

    private void OnDgEnTurnoLoaded(object sender, System.Windows.RoutedEventArgs e)
    {
        ColumnLayout.Restore(ColumnKey, this.DgEnTurno);
        ColumnLayout.AttachWidthSave(ColumnKey, this.DgEnTurno);
        this.DgEnTurno.ColumnReordered += this.OnColumnReordered;
    }

    private void OnDgEnTurnoUnloaded(object sender, System.Windows.RoutedEventArgs e)
    {
        ColumnLayout.DetachWidthSave(this.DgEnTurno);
        this.DgEnTurno.ColumnReordered -= this.OnColumnReordered;
        ColumnLayout.Save(ColumnKey, this.DgEnTurno);
    }

    private void OnColumnReordered(object? sender, System.Windows.Controls.DataGridColumnEventArgs e)
    {
        ColumnLayout.Save(ColumnKey, this.DgEnTurno);
    }

    private void OnColumnHeaderRightClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var menu = ColumnLayout.BuildColumnChooserMenu(ColumnKey, this.DgEnTurno);
        if (menu.Items.Count == 0)
            return;
        menu.PlacementTarget = sender as UIElement;
        menu.IsOpen = true;
        e.Handled = true;
    }

    private void OnDgPreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!(sender is System.Windows.Controls.DataGrid dg))
            return;

        if (FindAncestor<System.Windows.Controls.Primitives.DataGridColumnHeader>(e.OriginalSource as System.Windows.DependencyObject) == null)
            return;

        e.Handled = true;

        var menu = new System.Windows.Controls.ContextMenu();
        foreach (System.Windows.Controls.DataGridColumn col in dg.Columns)
        {
            var header = col.Header?.ToString();
            if (string.IsNullOrEmpty(header))
                continue;
            var captured = col;
            var item = new System.Windows.Controls.MenuItem
            {
                Header = header,
                IsCheckable = true,
                IsChecked = col.Visibility == System.Windows.Visibility.Visible
            };
            item.Click += (_, _) =>
            {
                captured.Visibility = captured.Visibility == System.Windows.Visibility.Visible
                    ? System.Windows.Visibility.Collapsed
                    : System.Windows.Visibility.Visible;
            };
            menu.Items.Add(item);
        }

        if (menu.Items.Count == 0)
            return;
        menu.PlacementTarget = dg;
        menu.IsOpen = true;
    }

    private void OnDgEnTurnoDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (Vm == null)
            return;

        var row = FindAncestor<System.Windows.Controls.DataGridRow>(e.OriginalSource as System.Windows.DependencyObject);
        if (!(row?.Item is EvreRia.Data.Models.PautaAudio pautaAudio))
            return;

        this.Vm.DeleteFromEnTurnoCommand.Execute(pautaAudio);
        e.Handled = true;
    }

    private void OnDragOver(object sender, System.Windows.DragEventArgs e)
    {
        var isReorder = e.Data.GetDataPresent("RoverPautaReorder");
        e.Effects = isReorder
            ? DragDropEffects.Move
            : (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop)
                || e.Data.GetDataPresent("AudioFilePath")
                || e.Data.GetDataPresent("RoverAudioFiles")
                || e.Data.GetDataPresent("RoverPautaCommand")
                ? DragDropEffects.Copy
                : DragDropEffects.None);
        e.Handled = true;

        if (isReorder)
            UpdateDropIndicator(e);
    }

    private void OnEnTurnoDragLeave(object sender, System.Windows.DragEventArgs e)
    {
        HideDropIndicator();
    }

    private void OnEnTurnoDrop(object sender, System.Windows.DragEventArgs e)
    {
        if (Vm == null)
            return;

        HideDropIndicator();

        // Reordenar filas internas
        int dropIndex;
        if (e.Data.GetDataPresent("RoverPautaReorder"))
        {
            if (!(e.Data.GetData("RoverPautaReorder") is EvreRia.Data.Models.PautaAudio audio))
                return;

            var oldIndex = this.Vm.CurrentAudios.IndexOf(audio);
            if (oldIndex < 0)
                return;

            var newIndex = GetDropIndex(e);
            if (newIndex < 0)
                newIndex = this.Vm.CurrentAudios.Count - 1;

            this.Vm.ReorderQueue(oldIndex, newIndex);
            e.Handled = true;
            return;
        }

        // Drop de comandos Decir Hora / Pausa
        if (e.Data.GetDataPresent("RoverPautaCommand"))
        {
            if (!(e.Data.GetData("RoverPautaCommand") is string cmd))
                return;

            EvreRia.Data.Models.PautaAudio? commandAudio = cmd switch
            {
                "DecirHora" => new EvreRia.Data.Models.PautaAudio
                {
                    FilePath = "COMANDO:HORA",
                    Title = "🕐 Decir Hora"
                },
                "Pausa" => new EvreRia.Data.Models.PautaAudio
                {
                    FilePath = "COMANDO:PAUSA",
                    Title = "⏸ Pausa"
                },
                _ => null
            };
            if (commandAudio == null)
                return;

            Vm.AddDroppedAudio(commandAudio, GetDropIndex(e));
            e.Handled = true;
            return;
        }

        // Drop de archivos (FileDrop, AudioFilePath o RoverAudioFiles)
        dropIndex = GetDropIndex(e);
        foreach (var file in GetDroppedFiles(e))
        {
            var title = System.IO.Path.GetFileNameWithoutExtension(file);
            int duration = 0;
            try
            {
                using var reader = new NAudio.Wave.AudioFileReader(file);
                duration = (int)reader.TotalTime.TotalMilliseconds;
            }
            catch { }

            this.Vm.AddDroppedAudio(new EvreRia.Data.Models.PautaAudio
            {
                FilePath = file,
                Title = title,
                DurationMs = duration
            }, dropIndex);
            if (dropIndex >= 0) dropIndex++;
        }

        e.Handled = true;
    }

    // ---- Drag de comandos (Decir Hora / Pausa) desde la bandeja ----

    private void OnCommandButtonMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _cmdDragStart = e.GetPosition(null);
        _cmdIsDragging = false;
        _cmdDragSource = sender as FrameworkElement;
    }

    private void OnCommandButtonMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (Vm == null || !Vm.CanEditQueue)
            return;
        if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed || _cmdIsDragging || _cmdDragSource == null)
            return;

        var diff = e.GetPosition(null) - _cmdDragStart;
        if (Math.Abs(diff.X) <= SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(diff.Y) <= SystemParameters.MinimumVerticalDragDistance)
            return;

        var tag = _cmdDragSource.Tag as string;
        if (tag != "DecirHora" && tag != "Pausa")
        {
            _cmdIsDragging = false;
            _cmdDragSource = null;
            return;
        }

        _cmdIsDragging = true;
        DragDrop.DoDragDrop(_cmdDragSource, new DataObject("RoverPautaCommand", tag), DragDropEffects.Copy);
        _cmdIsDragging = false;
        _cmdDragSource = null;
    }

    // ---- Drag de filas: reordenar y eliminar con Delete ----

    private void OnEnTurnoMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _dragStart = e.GetPosition(null);
        _isDragging = false;
        var row = FindAncestor<System.Windows.Controls.DataGridRow>(e.OriginalSource as System.Windows.DependencyObject);
        _draggedAudio = row?.Item as EvreRia.Data.Models.PautaAudio;
    }

    private void OnEnTurnoMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (Vm == null || !Vm.CanEditQueue)
            return;
        if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed || _isDragging || _draggedAudio == null)
            return;

        var diff = e.GetPosition(null) - _dragStart;
        if (Math.Abs(diff.X) <= SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(diff.Y) <= SystemParameters.MinimumVerticalDragDistance)
            return;

        _isDragging = true;
        var data = new DataObject("RoverPautaReorder", _draggedAudio);
        DragDrop.DoDragDrop(this.DgEnTurno, data, DragDropEffects.Move);
        _isDragging = false;
        _draggedAudio = null;
    }

    private void OnEnTurnoKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != Key.Delete)
            return;
        if (Vm == null)
            return;
        if (!(this.DgEnTurno.SelectedItem is EvreRia.Data.Models.PautaAudio selected))
            return;

        Vm.DeleteFromEnTurnoCommand.Execute(selected);
        e.Handled = true;
    }

    // ---- Indicador visual de posicion de drop en "En Turno" ----

    private void UpdateDropIndicator(System.Windows.DragEventArgs e)
    {
        var pos = e.GetPosition(this.DgEnTurno);
        var row = FindAncestor<System.Windows.Controls.DataGridRow>(
            this.DgEnTurno.InputHitTest(pos) as System.Windows.DependencyObject);

        double lineTop;
        if (row != null)
        {
            var rowPos = e.GetPosition(row);
            var rowOffsetInGrid = row.TranslatePoint(new System.Windows.Point(0, 0), this.DropCanvas).Y;
            lineTop = rowPos.Y < row.ActualHeight / 2
                ? rowOffsetInGrid
                : rowOffsetInGrid + row.ActualHeight;
        }
        else
        {
            lineTop = this.DgEnTurno.ActualHeight - 2;
        }

        System.Windows.Controls.Canvas.SetLeft(this.DropLine, 0);
        System.Windows.Controls.Canvas.SetTop(this.DropLine, lineTop - 1);
        this.DropLine.Width = this.DgEnTurno.ActualWidth;
        this.DropLine.Visibility = System.Windows.Visibility.Visible;
    }

    private void HideDropIndicator()
    {
        this.DropLine.Visibility = System.Windows.Visibility.Collapsed;
    }

    // ---- Calcula el indice de insercion segun la posicion del drop ----

    private int GetDropIndex(System.Windows.DragEventArgs e)
    {
        var pos = e.GetPosition(this.DgEnTurno);
        var target = this.DgEnTurno.InputHitTest(pos) as System.Windows.DependencyObject;
        if (target == null)
            return -1;

        var row = FindAncestor<System.Windows.Controls.DataGridRow>(target);
        if (row == null)
            return -1;

        var index = this.DgEnTurno.ItemContainerGenerator.IndexFromContainer(row);
        if (index < 0)
            return -1;

        // Si el drop es en la mitad inferior de la fila, inserta despues
        var rowPos = e.GetPosition(row);
        if (rowPos.Y >= row.ActualHeight / 2)
            index++;

        return index;
    }

    // ---- Extrae archivos validos de un DragEventArgs (FileDrop, AudioFilePath o RoverAudioFiles) ----

    private static System.Collections.Generic.IEnumerable<string> GetDroppedFiles(System.Windows.DragEventArgs e)
    {
        var audioExts = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            ".mp3", ".wav", ".flac", ".ogg", ".aac", ".m4a"
        };

        if (e.Data.GetDataPresent("RoverAudioFiles"))
        {
            var files = e.Data.GetData("RoverAudioFiles") as System.Collections.Generic.IEnumerable<EvreRia.Data.Models.AudioFile>;
            if (files != null)
                return files.Select(a => a.FilePath).Where(p => audioExts.Contains(System.IO.Path.GetExtension(p)));
        }
        if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            return (e.Data.GetData(System.Windows.DataFormats.FileDrop) as string[] ?? [])
                .Where(f => audioExts.Contains(System.IO.Path.GetExtension(f)));
        if (e.Data.GetDataPresent("AudioFilePath"))
        {
            var path = e.Data.GetData("AudioFilePath") as string ?? string.Empty;
            return audioExts.Contains(System.IO.Path.GetExtension(path)) ? [path] : Array.Empty<string>();
        }
        return Array.Empty<string>();
    }

    private static T? FindAncestor<T>(System.Windows.DependencyObject? obj) where T : System.Windows.DependencyObject
    {
        while (obj != null)
        {
            if (obj is T match)
                return match;
            obj = System.Windows.Media.VisualTreeHelper.GetParent(obj);
        }

        return null;
    }
}
