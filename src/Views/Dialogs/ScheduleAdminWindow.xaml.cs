/*
 * Programas del Schedule: programas, sus archivos y sus eventos (ScheduleAdminViewModel). Aquí
 * solo queda elegir archivos, que el XAML no puede expresar.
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
    }

    private async void OnAddSegmentsClick(object sender, RoutedEventArgs e)
    {
        foreach (var path in MainWindow.PickAudioFiles(this))
            await _vm.AddSegmentAsync(path);
    }
}
