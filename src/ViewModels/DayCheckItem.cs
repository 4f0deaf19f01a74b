/*
 * Pairs a weekday and its label with a checked flag that notifies bindings on change, for one
 * checkbox in a day picker.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace EvreRia.ViewModels;

/// <summary>
/// ViewModel class for a day checkbox in the checkdays-control
/// </summary>
public class DayCheckItem : ObservableObject
{
    private bool _isChecked;

    public DayOfWeek Day { get; init; }
    public string Name { get; init; } = "";

    public bool IsChecked
    {
        get => _isChecked;
        set => SetProperty(ref _isChecked, value);
    }
}
