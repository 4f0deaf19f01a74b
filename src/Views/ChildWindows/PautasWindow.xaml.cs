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

public partial class PautasWindow : UserControl
{
    private Point _dragStart;
    private bool _isDragging;
    private PautaAudio? _draggedAudio;
    private Point _cmdDragStart;
    private bool _cmdIsDragging;
    private FrameworkElement? _cmdDragSource;
    private const string ColumnKey = "Audio.Pautas";

    private PautasPlayerViewModel? Vm => base.DataContext as PautasPlayerViewModel;

    public PautasWindow()
    {
        this.InitializeComponent();
    }

    private void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        ColumnLayout.Restore(ColumnKey, this.DgEnTurno);
    }

    private void OnDgEnTurnoLoaded(object sender, RoutedEventArgs e)
    {
        ColumnLayout.Restore(ColumnKey, this.DgEnTurno);
        ColumnLayout.AttachWidthSave(ColumnKey, this.DgEnTurno);
        this.DgEnTurno.ColumnReordered += this.OnColumnReordered;
    }

    private void OnDgEnTurnoUnloaded(object sender, RoutedEventArgs e)
    {
        ColumnLayout.DetachWidthSave(this.DgEnTurno);
        this.DgEnTurno.ColumnReordered -= this.OnColumnReordered;
        ColumnLayout.Save(ColumnKey, this.DgEnTurno);
    }

    private void OnColumnReordered(object? sender, DataGridColumnEventArgs e)
    {
        ColumnLayout.Save(ColumnKey, this.DgEnTurno);
    }

    private void OnColumnHeaderRightClick(object sender, MouseButtonEventArgs e)
    {
        var menu = ColumnLayout.BuildColumnChooserMenu(ColumnKey, this.DgEnTurno);
        if (menu.Items.Count == 0)
            return;
        menu.PlacementTarget = sender as UIElement;
        menu.IsOpen = true;
        e.Handled = true;
    }

    private void OnDgPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!(sender is DataGrid dg))
            return;

        if (FindAncestor<DataGridColumnHeader>(e.OriginalSource as DependencyObject) == null)
            return;

        e.Handled = true;

        var menu = new ContextMenu();
        foreach (DataGridColumn col in dg.Columns)
        {
            var header = col.Header?.ToString();
            if (string.IsNullOrEmpty(header))
                continue;
            var captured = col;
            var item = new MenuItem
            {
                Header = header,
                IsCheckable = true,
                IsChecked = col.Visibility == Visibility.Visible
            };
            item.Click += (_, _) =>
            {
                captured.Visibility = captured.Visibility == Visibility.Visible
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            };
            menu.Items.Add(item);
        }

        if (menu.Items.Count == 0)
            return;
        menu.PlacementTarget = dg;
        menu.IsOpen = true;
    }

    private void OnDgEnTurnoDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Vm == null)
            return;

        var row = FindAncestor<DataGridRow>(e.OriginalSource as DependencyObject);
        if (!(row?.Item is PautaAudio pautaAudio))
            return;

        this.Vm.DeleteFromEnTurnoCommand.Execute(pautaAudio);
        e.Handled = true;
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        var isReorder = e.Data.GetDataPresent("RoverPautaReorder");
        e.Effects = isReorder
            ? DragDropEffects.Move
            : (e.Data.GetDataPresent(DataFormats.FileDrop)
                || e.Data.GetDataPresent("AudioFilePath")
                || e.Data.GetDataPresent("RoverAudioFiles")
                || e.Data.GetDataPresent("RoverPautaCommand")
                ? DragDropEffects.Copy
                : DragDropEffects.None);
        e.Handled = true;

        if (isReorder)
            UpdateDropIndicator(e);
    }

    private void OnEnTurnoDragLeave(object sender, DragEventArgs e)
    {
        HideDropIndicator();
    }

    private void OnEnTurnoDrop(object sender, DragEventArgs e)
    {
        if (Vm == null)
            return;

        HideDropIndicator();

        // Reordenar filas internas
        int dropIndex;
        if (e.Data.GetDataPresent("RoverPautaReorder"))
        {
            if (!(e.Data.GetData("RoverPautaReorder") is PautaAudio audio))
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

            PautaAudio? commandAudio = cmd switch
            {
                "DecirHora" => new PautaAudio
                {
                    FilePath = PautasPlayerViewModel.ComandoHora,
                    Title = "🕐 Decir Hora"
                },
                "Pausa" => new PautaAudio
                {
                    FilePath = PautasPlayerViewModel.ComandoPausa,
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
            var title = Path.GetFileNameWithoutExtension(file);
            int duration = 0;
            try
            {
                using var reader = new AudioFileReader(file);
                duration = (int)reader.TotalTime.TotalMilliseconds;
            }
            catch { }

            this.Vm.AddDroppedAudio(new PautaAudio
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

    private void OnCommandButtonMouseDown(object sender, MouseButtonEventArgs e)
    {
        _cmdDragStart = e.GetPosition(null);
        _cmdIsDragging = false;
        _cmdDragSource = sender as FrameworkElement;
    }

    private void OnCommandButtonMouseMove(object sender, MouseEventArgs e)
    {
        if (Vm == null || !Vm.CanEditQueue)
            return;
        if (e.LeftButton != MouseButtonState.Pressed || _cmdIsDragging || _cmdDragSource == null)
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

    private void OnEnTurnoMouseDown(object sender, MouseButtonEventArgs e)
    {
        _dragStart = e.GetPosition(null);
        _isDragging = false;
        var row = FindAncestor<DataGridRow>(e.OriginalSource as DependencyObject);
        _draggedAudio = row?.Item as PautaAudio;
    }

    private void OnEnTurnoMouseMove(object sender, MouseEventArgs e)
    {
        if (Vm == null || !Vm.CanEditQueue)
            return;
        if (e.LeftButton != MouseButtonState.Pressed || _isDragging || _draggedAudio == null)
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

    private void OnEnTurnoKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Delete)
            return;
        if (Vm == null)
            return;
        if (!(this.DgEnTurno.SelectedItem is PautaAudio selected))
            return;

        Vm.DeleteFromEnTurnoCommand.Execute(selected);
        e.Handled = true;
    }

    // ---- Indicador visual de posicion de drop en "En Turno" ----

    private void UpdateDropIndicator(DragEventArgs e)
    {
        var pos = e.GetPosition(this.DgEnTurno);
        var row = FindAncestor<DataGridRow>(
            this.DgEnTurno.InputHitTest(pos) as DependencyObject);

        double lineTop;
        if (row != null)
        {
            var rowPos = e.GetPosition(row);
            var rowOffsetInGrid = row.TranslatePoint(new Point(0, 0), this.DropCanvas).Y;
            lineTop = rowPos.Y < row.ActualHeight / 2
                ? rowOffsetInGrid
                : rowOffsetInGrid + row.ActualHeight;
        }
        else
        {
            lineTop = this.DgEnTurno.ActualHeight - 2;
        }

        Canvas.SetLeft(this.DropLine, 0);
        Canvas.SetTop(this.DropLine, lineTop - 1);
        this.DropLine.Width = this.DgEnTurno.ActualWidth;
        this.DropLine.Visibility = Visibility.Visible;
    }

    private void HideDropIndicator()
    {
        this.DropLine.Visibility = Visibility.Collapsed;
    }

    // ---- Calcula el indice de insercion segun la posicion del drop ----

    private int GetDropIndex(DragEventArgs e)
    {
        var pos = e.GetPosition(this.DgEnTurno);
        var target = this.DgEnTurno.InputHitTest(pos) as DependencyObject;
        if (target == null)
            return -1;

        var row = FindAncestor<DataGridRow>(target);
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

    private static IEnumerable<string> GetDroppedFiles(DragEventArgs e)
    {
        var audioExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".mp3", ".wav", ".flac", ".ogg", ".aac", ".m4a"
        };

        if (e.Data.GetDataPresent("RoverAudioFiles"))
        {
            var files = e.Data.GetData("RoverAudioFiles") as IEnumerable<AudioFile>;
            if (files != null)
                return files.Select(a => a.FilePath).Where(p => audioExts.Contains(Path.GetExtension(p)));
        }
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
            return (e.Data.GetData(DataFormats.FileDrop) as string[] ?? [])
                .Where(f => audioExts.Contains(Path.GetExtension(f)));
        if (e.Data.GetDataPresent("AudioFilePath"))
        {
            var path = e.Data.GetData("AudioFilePath") as string ?? string.Empty;
            return audioExts.Contains(Path.GetExtension(path)) ? [path] : Array.Empty<string>();
        }
        return Array.Empty<string>();
    }

    private static T? FindAncestor<T>(DependencyObject? obj) where T : DependencyObject
    {
        while (obj != null)
        {
            if (obj is T match)
                return match;
            obj = VisualTreeHelper.GetParent(obj);
        }

        return null;
    }
}
