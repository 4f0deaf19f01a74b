/*
 * Borderless startup window that shows the version once at construction; SetStatus replaces the
 * status line.
 */
using System.Windows;

namespace EvreRia.Views.Dialogs;

public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
        TxtVersion.Text = $"EvreRia v{Core.AppInfo.DisplayVersion}";
    }

    public void SetStatus(string text)
        => TxtStatus.Text = text;
}
