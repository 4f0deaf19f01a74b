/*
 * Holds one clip slot's file, tags, length and volume as bindable properties. It derives display
 * text, such as the shortcut label, duration, file name and empty flag, from those fields. The
 * setters for Index, FilePath and DurationMs also raise change events for the computed properties
 * that read them, so bound views refresh. DbId and ProgramId raise no notifications.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Win32;
using EvreRia;
using TagLib;

namespace EvreRia.ViewModels
{
    public class ShotEntry : ObservableObject
    {
        private string _name = string.Empty;
        private string _filePath = string.Empty;
        private string _artist = string.Empty;
        private string _format = string.Empty;
        private string _remaining = string.Empty;
        private string _album = string.Empty;
        private string _genre = string.Empty;
        private string _year = string.Empty;
        private int _index;
        private int _durationMs;
        private int _volume = 100;
        private bool _isPlaying;
        private double _progress;

        public int DbId { get; set; }
        public int ProgramId { get; set; }
        public int Index
        {
            get => _index;
            // ShortcutLabel has no setter of its own, so without this extra notification a bound
            // label would keep showing the old shortcut after a reorder.
            set { SetProperty(ref _index, value); OnPropertyChanged(nameof(ShortcutLabel)); }
        }

        /// <summary>
        /// Slots 0–10 map to F2–F12, slots 11–19 to Ctrl+1–Ctrl+9, and slot 20 wraps to Ctrl+0
        /// because (20 - 10) % 10 is 0. Slots 21–46 map to Ctrl+A–Ctrl+Z, for example 21 gives A.
        /// Slot 47 and above get no label.
        /// </summary>
        public string ShortcutLabel => _index switch
        {
            < 11 => $"F{_index + 2}",
            < 21 => $"Ctrl+{(_index - 10) % 10}",
            < 47 => $"Ctrl+{(char)('A' + _index - 21)}",
            _ => string.Empty
        };
        public string Name { get => _name; set => SetProperty(ref _name, value); }
        public string FilePath { get => _filePath; set { SetProperty(ref _filePath, value); OnPropertyChanged(nameof(IsEmpty)); OnPropertyChanged(nameof(FileName)); } }
        public string Artist { get => _artist; set => SetProperty(ref _artist, value); }
        public string Format { get => _format; set => SetProperty(ref _format, value); }
        public string Album { get => _album; set => SetProperty(ref _album, value); }
        public string Genre { get => _genre; set => SetProperty(ref _genre, value); }
        public string Year { get => _year; set => SetProperty(ref _year, value); }
        public int DurationMs { get => _durationMs; set { SetProperty(ref _durationMs, value); OnPropertyChanged(nameof(DurationText)); } }
        /// <summary>
        /// A value of zero or less shows nothing; for example, 75000 ms gives "1:15".
        /// </summary>
        public string DurationText => DurationMs > 0 ? TimeSpan.FromMilliseconds(DurationMs).ToString(@"m\:ss") : string.Empty;
        public string FileName => Path.GetFileName(FilePath);
        public bool IsEmpty => string.IsNullOrEmpty(FilePath);
        public bool IsPlaying { get => _isPlaying; set => SetProperty(ref _isPlaying, value); }
        public double Progress { get => _progress; set => SetProperty(ref _progress, value); }
        public string Remaining { get => _remaining; set => SetProperty(ref _remaining, value); }
        public int Volume { get => _volume; set => SetProperty(ref _volume, value); }
        /// <summary>
        /// Clears only the playback display fields, leaving the clip data and volume untouched.
        /// </summary>
        public void StopVisual() { IsPlaying = false; Progress = 0; Remaining = string.Empty; }
    }
}
