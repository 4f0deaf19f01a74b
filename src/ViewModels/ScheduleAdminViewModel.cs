/*
 * Administración de programas del Schedule sobre ScheduledProgramRepository.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using EvreRia.Data.Repositories;

namespace EvreRia.ViewModels;

public partial class ScheduleAdminViewModel : ObservableObject
{
    private readonly ScheduledProgramRepository _repo;

    public ScheduleAdminViewModel(ScheduledProgramRepository repo)
    {
        _repo = repo;
    }
}
