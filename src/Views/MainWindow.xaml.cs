/*
 * Ventana principal. El DataContext es MainViewModel; cada área toma su view model hijo por
 * binding. Aquí solo quedan los gestos que el XAML no puede expresar: seleccionar una carpeta,
 * el doble clic en un archivo y abrir las ventanas de preferencias, reportes y operadores.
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
        var grid = new DataGrid { ItemsSource = vm.Results, IsReadOnly = true, AutoGenerateColumns = false };
        grid.Columns.Add(new DataGridTextColumn { Header = "Fecha", Binding = new System.Windows.Data.Binding(nameof(Data.Models.AuditLog.Timestamp)) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Categoría", Binding = new System.Windows.Data.Binding(nameof(Data.Models.AuditLog.CategoryLabel)) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Evento", Binding = new System.Windows.Data.Binding(nameof(Data.Models.AuditLog.EventLabel)) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Operador", Binding = new System.Windows.Data.Binding(nameof(Data.Models.AuditLog.OperatorName)) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Detalle", Binding = new System.Windows.Data.Binding(nameof(Data.Models.AuditLog.Details)) });
        new Window { Title = "Reportes", Owner = this, Width = 900, Height = 600, Content = grid, DataContext = vm }.Show();
        await vm.SearchAsync();
    }

    private async void OnOperatorsClick(object sender, RoutedEventArgs e)
    {
        var vm = new OperatorAdminViewModel(
            App.Services.GetRequiredService<OperatorsRepository>(), _vm.Session);
        var grid = new DataGrid { ItemsSource = vm.Operators, IsReadOnly = true };
        new Window { Title = "Operadores", Owner = this, Width = 700, Height = 450, Content = grid, DataContext = vm }.Show();
        await vm.LoadAsync();
    }

    private void OnExitClick(object sender, RoutedEventArgs e) => Close();

    private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e) => _vm.Shutdown();
}
