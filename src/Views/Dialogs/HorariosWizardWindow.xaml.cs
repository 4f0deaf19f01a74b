/*
 * Ventana del asistente de horarios de pautas. El view model lo crea quien la abre (la
 * administración de pautas o el explorador de archivos); la ventana se cierra cuando el asistente
 * pide cerrarse, al guardar o al cancelar.
 */
using System.Windows;
using EvreRia.ViewModels;

namespace EvreRia.Views.Dialogs;

public partial class HorariosWizardWindow : Window
{
    public HorariosWizardWindow(HorariosWizardViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.RequestClose += Close;
    }
}
