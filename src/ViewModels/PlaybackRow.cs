/*
 * Un rango reproducible del programa al aire (archivo entre dos marcadores), reconstruido por
 * ScheduleViewModel.RebuildPlaybackRows; IsCurrent marca el rango que está sonando.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace EvreRia.ViewModels;

public partial class PlaybackRow : ObservableObject
{
    public string Title { get; init; } = string.Empty;
    public string RangeText { get; init; } = string.Empty;
    public int SegmentIndex { get; init; }

    [ObservableProperty] private bool _isCurrent;
}
