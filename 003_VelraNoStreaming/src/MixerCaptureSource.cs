using System.Buffers;
using System.IO.Pipelines;
using VelraNo.Audio;

namespace VelraNo.Streaming;

/// <summary>
/// Captures the mixer bus's master mix, the 16-bit stereo PCM of its CaptureSample event, as a
/// stream. Stopping ends that stream and stops listening; the mixer itself keeps running.
/// </summary>
public sealed class MixerCaptureSource(IMixerBus bus) : IAudioCaptureSource
{
    private readonly object _lock = new();
    private Pipe? _pipe;
    private CancellationTokenRegistration _registration;

    public Stream StartPcm(CancellationToken cancellationToken = default)
    {
        Stop();
        bus.EnsureStarted();
        // The writer never pauses, so a slow reader cannot hold up the mixer's capture thread.
        var pipe = new Pipe(new PipeOptions(pauseWriterThreshold: 0));
        lock (_lock) _pipe = pipe;
        bus.CaptureSample += OnCaptureSample;
        _registration = cancellationToken.Register(Stop);
        return pipe.Reader.AsStream();
    }

    public void Stop()
    {
        bus.CaptureSample -= OnCaptureSample;
        lock (_lock)
        {
            // Completing the writer gives the reader the end of the stream.
            _pipe?.Writer.Complete();
            _pipe = null;
        }
        _registration.Dispose();
    }

    public void Dispose() => Stop();

    private void OnCaptureSample(byte[] pcm)
    {
        lock (_lock)
        {
            if (_pipe is null) return;
            _pipe.Writer.Write(pcm);
            _pipe.Writer.FlushAsync().GetAwaiter().GetResult();
        }
    }
}
