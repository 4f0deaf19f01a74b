/*
 * Runs the preferences dialog and turns its button clicks into calls on the PreferencesViewModel
 * passed in, which also serves as DataContext. Save checks whether the root folder changed. If it
 * did, one or two message boxes pick a MigrationMode before the async save; otherwise the settings
 * are saved directly. The streaming password boxes are synced by hand: filled from the view model
 * when the tab loads and written back on each change, because PasswordBox.Password cannot be
 * data-bound.
 */
using System.Windows;
using System.Windows.Controls;
using EvreRia.ViewModels;

namespace EvreRia.Views;

public partial class PreferencesWindow : Window
{
    private readonly PreferencesViewModel _vm;

    public PreferencesWindow(PreferencesViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        _vm = vm;
    }

    private async void OnSaveClick(object sender, RoutedEventArgs e)
    {
        // A blank or whitespace-only folder name stops the save silently, leaving the dialog open
        // and nothing stored.
        if (string.IsNullOrWhiteSpace(_vm.FolderName)) return;

        if (_vm.HasPathChanged)
        {
            // The prompt shows the trimmed new name beside the stored original; a null result ends
            // here without saving and keeps the dialog open.
            var migrationMode = AskMigrationMode(_vm.OriginalFolderName, _vm.FolderName.Trim());
            if (migrationMode is null) return; // el usuario canceló

            await _vm.SaveWithMigrationAsync(migrationMode.Value);
        }
        else
        {
            _vm.SaveDirect();
        }

        // Reached only once the chosen save has completed; setting DialogResult closes a window
        // shown with ShowDialog.
        DialogResult = true;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private async void OnResetDatabaseClick(object sender, RoutedEventArgs e)
    {
        var confirm = MessageBox.Show(
            "¿Estás seguro de que deseas borrar TODOS los registros de la base de datos?\n\n" +
            "Los archivos en disco NO se eliminarán.\n" +
            "El índice se regenerará la próxima vez que analices las carpetas.",
            "Reiniciar base de datos",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);

        // Any answer but Yes, including the default No, leaves the database untouched.
        if (confirm != MessageBoxResult.Yes)
            return;

        await _vm.ResetDatabaseAsync();

        MessageBox.Show(
            "Base de datos reiniciada correctamente.\n" +
            "Usa el menú contextual del árbol para volver a analizar tus carpetas.",
            "Base de datos reiniciada",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private void OnResetDefaultsClick(object sender, RoutedEventArgs e)
    {
        var confirm = MessageBox.Show(
            "¿Deseas eliminar la configuración y reiniciar la aplicación?\n\n" +
            "• settings.json se eliminará\n" +
            "• La app se reiniciará con valores por defecto\n\n" +
            "Los archivos de audio y la base de datos NO se modificarán.",
            "Reset Default",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);

        if (confirm != MessageBoxResult.Yes)
            return;

        // This handler only adds the confirmation; the reset itself runs through the view model's
        // command with no parameter.
        _vm.ResetDefaultsCommand.Execute(null);
    }

    /// <summary>
    /// Yes maps straight to MoveFiles and Cancel to null, while No (the default button) opens a
    /// second prompt, so the result is one of three modes or null.
    /// </summary>
    private MigrationMode? AskMigrationMode(string oldName, string newName)
    {
        var result = MessageBox.Show(
            $"La carpeta raíz cambió:\n\n" +
            $"  Anterior: {oldName}\n" +
            $"  Nueva:    {newName}\n\n" +
            "¿Deseas MOVER los archivos existentes a la nueva ubicación?\n\n" +
            "• [Sí]     → Mueve todos los archivos y actualiza el índice\n" +
            "• [No]     → Más opciones\n" +
            "• [Cancelar] → Volver sin guardar",
            "Cambio de ruta — migración",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Question,
            MessageBoxResult.No);

        if (result == MessageBoxResult.Cancel) return null;
        if (result == MessageBoxResult.Yes) return MigrationMode.MoveFiles;

        // No → preguntar si quiere actualizar índice o empezar de cero
        return AskFallbackMode(oldName, newName);
    }

    /// <summary>
    /// Yes is the default here and re-points the index while the files stay in the old folder; No
    /// discards the index; any other result returns null, which the save path treats as a cancel.
    /// </summary>
    private MigrationMode? AskFallbackMode(string oldName, string newName)
    {
        var result = MessageBox.Show(
            $"¿Qué deseas hacer con el índice?\n\n" +
            $"• [Sí]     → Actualizar el índice para que apunte a '{newName}'\n" +
            $"             (los archivos quedan físicamente en '{oldName}')\n\n" +
            $"• [No]     → Empezar de cero (el índice actual se descarta)\n" +
            $"• [Cancelar] → Volver sin guardar",
            "Cambio de ruta — índice",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Question,
            MessageBoxResult.Yes);

        return result switch
        {
            MessageBoxResult.Yes    => MigrationMode.UpdateIndexOnly,
            MessageBoxResult.No     => MigrationMode.StartFresh,
            _                       => null
        };
    }

    private void OnStreamingLoaded(object sender, RoutedEventArgs e)
    {
        // Inicializar los PasswordBox con los valores del ViewModel al cargar el tab
        if (DataContext is PreferencesViewModel vm && vm.Streaming is { } s)
            FillPasswordBoxes(s);
    }

    private void FillPasswordBoxes(StreamingViewModel vm)
    {
        if (FindName("IcecastPasswordBox") is PasswordBox icecastPb)
        {
            // Detaching the handler during the assignment stops this programmatic write from
            // echoing back into the view model; re-attaching restores the handler wired in XAML.
            // The other two boxes follow the same pattern, and a name FindName cannot resolve is
            // skipped.
            icecastPb.PasswordChanged -= OnIcecastPasswordChanged;
            icecastPb.Password        = vm.IcecastPassword;
            icecastPb.PasswordChanged += OnIcecastPasswordChanged;
        }
        if (FindName("ShoutcastPasswordBox") is PasswordBox shoutcastPb)
        {
            shoutcastPb.PasswordChanged -= OnShoutcastPasswordChanged;
            shoutcastPb.Password         = vm.ShoutcastPassword;
            shoutcastPb.PasswordChanged += OnShoutcastPasswordChanged;
        }
        if (FindName("ShoutcastV2PasswordBox") is PasswordBox v2Pb)
        {
            v2Pb.PasswordChanged -= OnShoutcastV2PasswordChanged;
            v2Pb.Password         = vm.ShoutcastV2Password;
            v2Pb.PasswordChanged += OnShoutcastV2PasswordChanged;
        }
    }

    /// <summary>
    /// Does nothing unless the DataContext is a PreferencesViewModel with a non-null Streaming.
    /// </summary>
    private void OnIcecastPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is PreferencesViewModel vm && vm.Streaming is { } s && sender is PasswordBox pb)
            s.IcecastPassword = pb.Password;
    }

    private void OnShoutcastPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is PreferencesViewModel vm && vm.Streaming is { } s && sender is PasswordBox pb)
            s.ShoutcastPassword = pb.Password;
    }

    private void OnShoutcastV2PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is PreferencesViewModel vm && vm.Streaming is { } s && sender is PasswordBox pb)
            s.ShoutcastV2Password = pb.Password;
    }
}
