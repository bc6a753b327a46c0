/*
 * A disposable encoder contract in which StartAsync turns a PCM stream into an encoded Stream for
 * a given codec, bitrate and sample rate.
 */
using VelraNo.Core.Models;

namespace VelraNo.Streaming;

public interface IEncoderSource : IDisposable
{
    Task<Stream> StartAsync(Stream pcm, AudioCodec codec, int bitrate, int sampleRate, CancellationToken cancellationToken = default);
    /// <summary>
    /// This overload also takes a channel count.
    /// </summary>
    Task<Stream> StartAsync(Stream pcm, AudioCodec codec, int bitrate, int sampleRate, int channels, CancellationToken cancellationToken = default);
    void Stop();
}
