/*
 * Ventana principal. El DataContext es MainViewModel; cada área toma su view model hijo por
 * binding. Aquí solo quedan los gestos que el XAML no puede expresar: seleccionar una carpeta,
 * el doble clic en un archivo, elegir audios y moverlos en la pauta, y abrir las ventanas de
 * preferencias, reportes, operadores y el asistente de horarios.
 */
using System.Windows;
using System.Windows.Controls;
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

    private async void OnAddPautaAudiosClick(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Multiselect = true,
            Filter = "Audio|*.mp3;*.wav;*.wma;*.aac;*.m4a;*.flac;*.ogg|Todos|*.*"
        };
        if (dlg.ShowDialog(this) != true) return;
        foreach (var path in dlg.FileNames)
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

    private void OnExitClick(object sender, RoutedEventArgs e) => Close();

    private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e) => _vm.Shutdown();
}
