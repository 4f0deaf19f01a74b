/*
 * Models a folder tree that reads the disk lazily. Each node's constructor adds a placeholder
 * child when its folder has subfolders, so an expand arrow shows before anything is listed. The
 * first expansion replaces that placeholder with real nodes via LoadChildren, which stamps
 * LastChildSync. SyncWithDisk later adds and removes children to match the disk, but does nothing
 * within five seconds of the last load or sync.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvreRia.Data.Models;

namespace EvreRia.ViewModels;

/// <summary>
/// Represents a folder node in the directory tree
/// </summary>
public class FolderNode : ObservableObject
{
    private bool _isExpanded;
    private bool _isSelected;

    // Seconds between on-demand disk scans
    private const int ChildSyncCooldownSeconds = 5;

    /// <summary>
    /// Display name for the folder
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Full path to the folder
    /// </summary>
    public string FullPath { get; }

    /// <summary>
    /// Whether this is the root node (Music folder)
    /// </summary>
    public bool IsRoot { get; }

    /// <summary>
    /// Whether children have been expanded/loaded
    /// </summary>
    public bool IsLoaded { get; private set; }

    /// <summary>
    /// Child folders
    /// </summary>
    public ObservableCollection<FolderNode> Children { get; } = new();

    /// <summary>
    /// Whether this node is expanded in the UI
    /// </summary>
    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (SetProperty(ref _isExpanded, value))
            {
                // Only the first expansion loads; later expansions keep the existing children, and
                // SyncWithDisk is what refreshes them.
                if (value && !IsLoaded)
                    LoadChildren();
            }
        }
    }

    /// <summary>
    /// Whether this node is selected
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    /// <summary>
    /// Constructor
    /// </summary>
    public FolderNode(string name, string fullPath, bool isRoot = false)
    {
        Name = name;
        FullPath = fullPath;
        IsRoot = isRoot;

        // Add dummy child to show expand arrow
        if (!string.IsNullOrEmpty(fullPath) && HasSubfolders())
        {
            Children.Add(new FolderNode("…", string.Empty));
        }
    }

    /// <summary>
    /// Load child folders
    /// </summary>
    public void LoadChildren()
    {
        // IsLoaded and the timestamp are set before reading, so a folder that fails to list still
        // counts as loaded and stays empty until a later sync.
        Children.Clear();
        IsLoaded = true;
        LastChildSync = DateTime.UtcNow;

        if (string.IsNullOrEmpty(FullPath))
            return;

        try
        {
            var directories = Directory.GetDirectories(FullPath)
                .OrderBy(d => d, StringComparer.OrdinalIgnoreCase);

            foreach (var dir in directories)
            {
                var name = Path.GetFileName(dir);
                // Each new child probes its own folder for subfolders, so loading reads one level
                // below the listed folders.
                Children.Add(new FolderNode(name, dir));
            }
        }
        catch
        {
            // Ignore errors reading directories
        }
    }

    /// <summary>
    /// Whether a disk validation was done.
    /// Prevents unnecessary repeated calls to LoadChildren().
    /// </summary>
    public DateTime LastChildSync { get; private set; } = DateTime.MinValue;

    /// <summary>
    /// Synchronises the Children collection with the folders that currently
    /// exist on disk. Adds folder-nodes that are missing, removes nodes whose
    /// folder has been deleted.
    /// Returns true if the list was modified.
    /// </summary>
    public bool SyncWithDisk()
    {
        if (string.IsNullOrEmpty(FullPath))
            return false;

        // LastChildSync starts at MinValue, so the first call always scans; after a load at t=0, a
        // call at t=3 returns false and one at t=7 scans.
        var elapsedTime = DateTime.UtcNow - LastChildSync;
        if (elapsedTime.TotalSeconds < ChildSyncCooldownSeconds)
            return false;


        string[] diskDirs;
        // A listing failure returns before the timestamp is updated, so the next call retries at
        // once.
        try
        {
            diskDirs = Directory.GetDirectories(FullPath)
                                .OrderBy(d => d, StringComparer.OrdinalIgnoreCase)
                                .ToArray();
        }
        catch
        {
            return false; // folder itself unreachable – skip silently
        }

        LastChildSync            = DateTime.UtcNow;
        bool changed     = false;
        var diskSet      = diskDirs.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var childMap     = Children
                               .Where(c => !string.IsNullOrEmpty(c.FullPath))
                               .ToDictionary(c => c.FullPath, StringComparer.OrdinalIgnoreCase);

        // 1. Remove children whose directory no longer appears on disk
        foreach (var child in Children
                     .Where(c => !string.IsNullOrEmpty(c.FullPath) && !diskSet.Contains(c.FullPath))
                     .ToList())
        {
            // The matches are copied with ToList first because removing from Children while
            // enumerating it would throw.
            Children.Remove(child);
            changed = true;
        }

        // 2. Add nodes for directories on disk that have no matching child yet
        foreach (var dir in diskDirs.Where(d => !childMap.ContainsKey(d)))
        {
            string name = Path.GetFileName(dir);
            // New nodes start unloaded, holding only a placeholder if their folder has subfolders.
            var newNode = new FolderNode(name, dir);
            // Insert in sorted order (OrderBy Name, OrdinalIgnoreCase)
            int insertAt = 0;
            // Linear scan to the first child whose name is not less than the new name; with
            // children Alpha and Delta, charlie stops at index 1 and lands between them.
            while (insertAt < Children.Count &&
                   string.Compare(Children[insertAt].Name, name, StringComparison.OrdinalIgnoreCase) < 0)
                insertAt++;
            Children.Insert(insertAt, newNode);
            changed = true;
        }

        return changed;
    }

    private bool HasSubfolders()
    {
        try
        {
            // Any stops after the first entry, so large folders are not fully listed; any
            // exception, such as a missing folder or denied access, yields false.
            return Directory.EnumerateDirectories(FullPath).Any();
        }
        catch
        {
            return false;
        }
    }
}
