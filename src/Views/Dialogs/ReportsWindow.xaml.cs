/*
 * Reportes de auditoría: filtros, páginas e impresión del ReportsViewModel.
 */
using System.Windows;
using EvreRia.ViewModels;

namespace EvreRia.Views.Dialogs;

public partial class ReportsWindow : Window
{
    public ReportsWindow(ReportsViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }
}
