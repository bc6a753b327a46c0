/*
 * A disposable source whose StartPcm returns PCM audio as a Stream, with a separate Stop.
 */
namespace VelraNo.Streaming;

public interface IAudioCaptureSource : IDisposable
{
    Stream StartPcm(CancellationToken cancellationToken = default);
    void Stop();
}
