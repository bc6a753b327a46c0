/*
 * Holds the settings for one stream relay endpoint, each with a default value. Only ListenerCount
 * raises PropertyChanged, so subscribers see count changes but not edits to the other settings.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace VelraNo.Core.Models;

/// <summary>Configuration for a stream relay endpoint</summary>
public sealed class RelayConfig : INotifyPropertyChanged
{
    /// <summary>
    /// Each new instance gets a fresh GUID string as its Id unless one is assigned.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "New Relay";
    public string Hostname { get; set; } = string.Empty;
    public int Port { get; set; } = 8000;
    public string MountPoint { get; set; } = "/stream";
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public int Bitrate { get; set; } = 128;
    public bool Enabled { get; set; } = true;

    public StreamType Type { get; set; }
    public AudioCodec Codec { get; set; }
    public bool IsStatic { get; set; }

    private int _listenerCount;
    public int ListenerCount
    {
        get => _listenerCount;
        set
        {
            // Assigning the current count again returns here and fires no event; setting 5 twice
            // raises one notification.
            if (_listenerCount == value) return;
            _listenerCount = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ListenerCount)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
