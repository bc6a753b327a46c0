/*
 * Holds one cart slot's label, audio file path, fade, volume, loop and timer settings, and raises
 * PropertyChanged so a bound view can refresh. Id, Category and Color are fixed at construction;
 * the rest can change. Setters raise only when the value differs. They also raise for the computed
 * text properties that depend on them, since those have no setters of their own. Hotkey changes
 * without any notification.
 */
using System.ComponentModel;

namespace VelraNo.Core.Models;

public sealed class CartItem : INotifyPropertyChanged
{
    private string _label;
    private string _filePath;

    private int _timerIntervalMinutes;
    private bool _timerEnabled;
    private bool _loop;
    private int _fadeOutMs;
    private double _volume = 100;

    public CartItem(string id, string label, string category, string filePath, string color)
    {
        Id = id;
        _label = label;
        Category = category;
        _filePath = filePath;
        Color = color;
    }

    public string Id { get; }

    public string Label
    {
        get => _label;
        set { if (_label != value) { _label = value; OnPropertyChanged(nameof(Label)); } }
    }

    public string Category { get; }

    public string FilePath
    {
        get => _filePath;
        // HasFile is derived from the path, so it is re-announced here; a null or empty path makes
        // it false.
        set { if (_filePath != value) { _filePath = value; OnPropertyChanged(nameof(FilePath)); OnPropertyChanged(nameof(HasFile)); } }
    }

    public string Color { get; }
    public string? Hotkey { get; set; }

    public bool HasFile => !string.IsNullOrEmpty(_filePath);

    public bool Loop
    {
        get => _loop;
        set { if (_loop != value) { _loop = value; OnPropertyChanged(nameof(Loop)); } }
    }

    /// <summary>Fade-out duration in milliseconds.</summary>
    public int FadeOutMs
    {
        get => _fadeOutMs;
        set
        {
            if (_fadeOutMs != value)
            {
                _fadeOutMs = value;
                OnPropertyChanged(nameof(FadeOutMs));
                // FadeText reads FadeOutMs, so it must be re-raised here: 1500 gives "1.5s fade",
                // while 0 or a negative value gives "No fade".
                OnPropertyChanged(nameof(FadeText));
            }
        }
    }

    /// <summary>Cart playback volume, 100 by default.</summary>
    public double Volume
    {
        get => _volume;
        set { if (_volume != value) { _volume = value; OnPropertyChanged(nameof(Volume)); } }
    }

    /// <summary>Human-readable fade.</summary>
    public string FadeText => FadeOutMs <= 0 ? "No fade" : $"{FadeOutMs / 1000.0:0.#}s fade";

    public int TimerIntervalMinutes
    {
        get => _timerIntervalMinutes;
        set { if (_timerIntervalMinutes != value) { _timerIntervalMinutes = value; OnPropertyChanged(nameof(TimerIntervalMinutes)); OnPropertyChanged(nameof(TimerText)); } }
    }

    public bool TimerEnabled
    {
        get => _timerEnabled;
        // Both timer setters re-raise TimerText because it combines them: enabled with 15 gives
        // "Every 15 min", and disabled gives "Off" whatever the interval.
        set { if (_timerEnabled != value) { _timerEnabled = value; OnPropertyChanged(nameof(TimerEnabled)); OnPropertyChanged(nameof(TimerText)); } }
    }

    public string TimerText => TimerEnabled ? $"Every {TimerIntervalMinutes} min" : "Off";

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// The null-conditional call makes raising with no subscribers do nothing.
    /// </summary>
    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new(name));
}
