/*
 * Programas del Schedule: programas, sus archivos y sus eventos, y la bitácora del día
 * (ScheduleAdminViewModel). Aquí solo quedan elegir archivos, que el XAML no puede expresar, y la
 * primera carga de la bitácora.
 */
using System.Windows;
using EvreRia.ViewModels;

namespace EvreRia.Views.Dialogs;

public partial class ScheduleAdminWindow : Window
{
    private readonly ScheduleAdminViewModel _vm;

    public ScheduleAdminWindow(ScheduleAdminViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        _ = vm.LoadBitacoraAsync();
    }

    private async void OnAddSegmentsClick(object sender, RoutedEventArgs e)
    {
        foreach (var path in MainWindow.PickAudioFiles(this))
            await _vm.AddSegmentAsync(path);
    }
}
