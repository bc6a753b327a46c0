/*
 * Defines connection states and a disposable streamer contract. StartAsync sends encoded audio for
 * a Station, Status and StatusChanged report progress, and UpdateMetadataAsync pushes song text.
 */
using VelraNo.Core.Models;

namespace VelraNo.Streaming;

public enum StreamerState { Disconnected, Connecting, Connected, Reconnecting, Error }

public interface IStreamer : IDisposable
{
    StreamingStatus Status { get; }
    event EventHandler<StreamingStatus>? StatusChanged;
    Task StartAsync(Stream encodedAudio, Station station, CancellationToken cancellationToken = default);
    Task StopAsync();
    Task UpdateMetadataAsync(string song, CancellationToken cancellationToken = default);
}
