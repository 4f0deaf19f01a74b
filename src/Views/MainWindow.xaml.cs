/*
 * Ventana principal. El DataContext es MainViewModel; cada área toma su view model hijo por
 * binding. Aquí solo quedan los gestos que el XAML no puede expresar: seleccionar una carpeta,
 * el doble clic en un archivo, pasar archivos a la playlist y a los shots, los atajos de teclado
 * de los shots, elegir audios y moverlos en la pauta, y abrir las ventanas de preferencias,
 * reportes, operadores, programas del Schedule y el asistente de horarios.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using EvreRia.Core;
using EvreRia.Data.Repositories;
using EvreRia.ViewModels;

namespace EvreRia.Views;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly AppSettingsService _settings;

    public MainWindow(MainViewModel vm, AppSettingsService settings)
    {
        InitializeComponent();
        _vm = vm;
        _settings = settings;
        DataContext = vm;
        vm.PautasAdmin.OpenWizardRequested += ShowHorariosWizard;
        vm.FileBrowser.OpenHorariosWizardRequested += files =>
            ShowHorariosWizard(new HorariosWizardViewModel(App.Services.GetRequiredService<PautasRepository>(), files));
    }

    /// <summary>Asistente de horarios; al guardar, la administración de pautas relee sus fechas.</summary>
    private void ShowHorariosWizard(HorariosWizardViewModel wizard)
    {
        wizard.Saved += () => _ = _vm.PautasAdmin.LoadFechasAsync();
        new Dialogs.HorariosWizardWindow(wizard) { Owner = this }.ShowDialog();
    }

    private void OnScheduleFilesClick(object sender, RoutedEventArgs e)
    {
        var files = FilesGrid.SelectedItems.OfType<AudioFileItem>().Select(i => i.AudioFile).ToList();
        if (files.Count > 0) _vm.FileBrowser.RequestOpenHorariosWizard(files);
    }

    private async void OnAddToPlaylistClick(object sender, RoutedEventArgs e)
    {
        // Por ruta: solo entran los archivos ya indexados, con su Id del índice.
        foreach (var item in FilesGrid.SelectedItems.OfType<AudioFileItem>().ToList())
            await _vm.Playlist.AddTrackFromPathAsync(item.AudioFile.FilePath);
    }

    private async void OnAssignShotClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is ShotButton shot && _vm.FileBrowser.SelectedFile is { } file)
            await _vm.Shots.AssignFileAsync(shot.Index, file.AudioFile);
    }

    private async void OnClearShotClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is ShotButton shot) await _vm.Shots.ClearShotAsync(shot);
    }

    /// <summary>Atajos de los shots (ShotEntry.ShortcutLabel): F2–F12, Ctrl+1–Ctrl+0 y Ctrl+A–Ctrl+Z.</summary>
    private void OnWindowKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        int slot = Keyboard.Modifiers switch
        {
            ModifierKeys.None when key is >= Key.F2 and <= Key.F12 => key - Key.F2,
            ModifierKeys.Control when key is >= Key.D1 and <= Key.D9 => 11 + (key - Key.D1),
            ModifierKeys.Control when key == Key.D0 => 20,
            ModifierKeys.Control when key is >= Key.A and <= Key.Z => 21 + (key - Key.A),
            _ => -1
        };
        if (slot < 0) return;
        _vm.Shots.FireSlot(slot);
        e.Handled = true;
    }

    /// <summary>Elige archivos de audio; ninguno si se cancela.</summary>
    internal static string[] PickAudioFiles(Window owner)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Multiselect = true,
            Filter = "Audio|*.mp3;*.wav;*.wma;*.aac;*.m4a;*.flac;*.ogg|Todos|*.*"
        };
        return dlg.ShowDialog(owner) == true ? dlg.FileNames : [];
    }

    private async void OnAddPautaAudiosClick(object sender, RoutedEventArgs e)
    {
        foreach (var path in PickAudioFiles(this))
            await _vm.PautasAdmin.AddAudioAsync(path);
    }

    private void OnPautaAudioUpClick(object sender, RoutedEventArgs e) => MovePautaAudio(-1);
    private void OnPautaAudioDownClick(object sender, RoutedEventArgs e) => MovePautaAudio(+1);

    private void MovePautaAudio(int offset)
    {
        var admin = _vm.PautasAdmin;
        if (admin.SelectedAudio is not { } audio) return;
        int index = admin.AudiosHora.IndexOf(audio);
        admin.ReorderAudios(index, index + offset);
    }

    private void OnTrackUpClick(object sender, RoutedEventArgs e) => MoveTrack(-1);
    private void OnTrackDownClick(object sender, RoutedEventArgs e) => MoveTrack(+1);

    private void MoveTrack(int offset)
    {
        var playlist = _vm.Playlist;
        if (playlist.SelectedTrack is not { } track) return;
        int index = playlist.Tracks.IndexOf(track);
        playlist.ReorderTracks(index, index + offset);
    }

    private void OnFolderSelected(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (e.NewValue is FolderNode node) _vm.FileBrowser.SelectNode(node);
    }

    private void OnFileDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_vm.FileBrowser.SelectedFile is { } item) _vm.FileBrowser.RequestAddToPlayer(item.AudioFile);
    }

    private void OnPreferencesClick(object sender, RoutedEventArgs e)
    {
        var win = App.Services.GetRequiredService<PreferencesWindow>();
        win.Owner = this;
        win.ShowDialog();
    }

    private async void OnReportsClick(object sender, RoutedEventArgs e)
    {
        var vm = App.Services.GetRequiredService<ReportsViewModel>();
        new Dialogs.ReportsWindow(vm) { Owner = this }.Show();
        await vm.SearchAsync();
    }

    private void OnOperatorsClick(object sender, RoutedEventArgs e)
    {
        // El view model carga la lista al crearse.
        var vm = new OperatorAdminViewModel(
            App.Services.GetRequiredService<OperatorsRepository>(), _vm.Session);
        new Dialogs.OperatorAdminWindow(vm) { Owner = this }.ShowDialog();
    }

    private void OnScheduleAdminClick(object sender, RoutedEventArgs e)
    {
        var admin = App.Services.GetRequiredService<ScheduleAdminViewModel>();
        // El Schedule relee el día con cada cambio mientras la ventana está abierta.
        Action reload = () => _ = _vm.Schedule.LoadAsync();
        admin.Changed += reload;
        new Dialogs.ScheduleAdminWindow(admin) { Owner = this }.ShowDialog();
        admin.Changed -= reload;
    }

    private void OnExitClick(object sender, RoutedEventArgs e) => Close();

    private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e) => _vm.Shutdown();
}
