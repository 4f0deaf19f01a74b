/*
 * Sizes the mixer strip from a MixerViewModel found in DataContext. The tab button only flips the
 * view model's IsExpanded. A PropertyChanged subscription, made when the DataContext is set, then
 * calls ApplyExpanded to change the height, the channel visibility and the tab arrows.
 */
using System.Windows;
using System.Windows.Controls;
using EvreRia.ViewModels;

namespace EvreRia.Views.Panels;

/// <summary>
/// Code-behind de MixerPanel.
/// Se conecta a un MixerViewModel vía DataContext y controla la expansión/colapso
/// del panel mediante el pestaña superior.
/// </summary>
public partial class MixerPanel : UserControl
{
    // Altura del panel cuando está expandido (pestaña 14px + canales 180px + margen 14px)
    private const double ExpandedHeight   = 208;
    // Solo la pestaña visible
    private const double CollapsedHeight  = 14;

    private MixerViewModel? ViewModel => DataContext as MixerViewModel;

    public MixerPanel()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The replaced view model no longer drives this panel.
        if (e.OldValue is MixerViewModel old)
            old.PropertyChanged -= OnViewModelPropertyChanged;
        if (e.NewValue is MixerViewModel vm)
        {
            vm.PropertyChanged += OnViewModelPropertyChanged;
            // Applies the current state at once, since no PropertyChanged is raised for a value
            // that is already set.
            ApplyExpanded(vm.IsExpanded);
        }
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs pe)
    {
        if (pe.PropertyName == nameof(MixerViewModel.IsExpanded))
            ApplyExpanded(((MixerViewModel)sender!).IsExpanded);
    }

    private void OnTabClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null) return;
        // Only the view model changes here; the panel resizes through the PropertyChanged handler.
        ViewModel.IsExpanded = !ViewModel.IsExpanded;
    }

    private void ApplyExpanded(bool expanded)
    {
        // CollapsedHeight equals the 14px first grid row, so only the tab button stays visible.
        Height                         = expanded ? ExpandedHeight : CollapsedHeight;
        ChannelGrid.Visibility         = expanded ? Visibility.Visible : Visibility.Collapsed;
        TabLabel.Text                  = expanded ? "▲  M I X E R  ▲" : "▼  M I X E R  ▼";
    }
}
