using System.Diagnostics;
using Microsoft.Extensions.Logging;
using VelraNo.Core.Abstractions;
using VelraNo.Core.Models;
using VelraNo.Streaming.EncoderProviders;

namespace VelraNo.Streaming;

/// <summary>
/// Encodes 16-bit little-endian PCM with the ffmpeg program: the PCM goes to its input and the
/// encoded stream, returned by StartAsync, comes from its output. Stop ends ffmpeg; it can be
/// started again.
/// </summary>
public sealed class FfmpegEncoderSource(ILogger<FfmpegEncoderSource>? logger = null) : IEncoderSource
{
    /// <summary>
    /// The ffmpeg encoder and container for each codec, taken from the encoder provider where one
    /// names them; each container matches the codec's Icecast content type.
    /// </summary>
    private static readonly Dictionary<AudioCodec, (string Encoder, string Format)> Encoders = new()
    {
        [AudioCodec.Mp3]     = FromProvider(new Mp3EncoderProvider()),
        [AudioCodec.Aac]     = FromProvider(new AacEncoderProvider()),
        [AudioCodec.AacPlus] = FromProvider(new AacEncoderProvider()),
        [AudioCodec.Ogg]     = FromProvider(new OggVorbisEncoderProvider()),
        [AudioCodec.Opus]    = ("libopus", "ogg"),
        [AudioCodec.Flac]    = ("flac", "flac"),
        [AudioCodec.Wav]     = ("pcm_s16le", "wav"),
    };

    private readonly ILogger? _logger = logger;
    private Process? _process;
    private CancellationTokenSource? _cts;

    public Task<Stream> StartAsync(Stream pcm, AudioCodec codec, int bitrate, int sampleRate, CancellationToken cancellationToken = default)
        => StartAsync(pcm, codec, bitrate, sampleRate, 2, cancellationToken);

    public Task<Stream> StartAsync(Stream pcm, AudioCodec codec, int bitrate, int sampleRate, int channels, CancellationToken cancellationToken = default)
    {
        Stop();
        var (encoder, format) = Encoders[codec];
        var info = new ProcessStartInfo("ffmpeg")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var arg in new[]
        {
            "-hide_banner", "-loglevel", "error",
            "-f", "s16le", "-ar", $"{sampleRate}", "-ac", $"{channels}", "-i", "pipe:0",
            "-c:a", encoder, "-b:a", $"{bitrate}k",
            "-flush_packets", "1", "-f", format, "pipe:1",
        })
            info.ArgumentList.Add(arg);

        var process = Process.Start(info) ?? throw new InvalidOperationException("ffmpeg could not be started.");
        process.ErrorDataReceived += (_, e) =>
        {
            if (!string.IsNullOrEmpty(e.Data)) _logger?.LogWarning("ffmpeg: {Line}", e.Data);
        };
        process.BeginErrorReadLine();
        _logger?.LogInformation("ffmpeg encoding {Codec} with {Encoder} into {Format} at {Bitrate}kbps", codec, encoder, format, bitrate);

        _process = process;
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _ = FeedAsync(pcm, process, _cts.Token);
        return Task.FromResult(process.StandardOutput.BaseStream);
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts = null;
        var process = _process;
        _process = null;
        if (process is null) return;
        try
        {
            if (!process.HasExited)
            {
                process.Kill();
                process.WaitForExit(2000);
            }
        }
        catch (InvalidOperationException) { }
        process.Dispose();
    }

    public void Dispose() => Stop();

    /// <summary>Copies the PCM into ffmpeg; the end of the PCM closes ffmpeg's input so it finishes.</summary>
    private async Task FeedAsync(Stream pcm, Process process, CancellationToken ct)
    {
        try
        {
            await pcm.CopyToAsync(process.StandardInput.BaseStream, ct);
            process.StandardInput.Close();
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException or InvalidOperationException)
        {
            // Stop ended ffmpeg or the PCM while copying.
        }
    }

    private static (string Encoder, string Format) FromProvider(IEncoderProvider provider)
    {
        var format = provider.GetSupportedFormats()[0];
        return (provider.GetFfmpegEncoder(format), provider.GetFfmpegFormat(format));
    }
}
