/*
 * Each slot is labelled F1, F2 and so on from its zero-based index; Clear blanks the path and
 * name, then calls StopVisual.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace EvreRia.ViewModels;

public class ShotButton : ShotEntry
{
    public string FLabel => $"F{Index + 1}";

    public ShotButton(int slot) => Index = slot;

    public void Clear()
    {
        FilePath = string.Empty;
        Name     = string.Empty;
        StopVisual();
    }
}
