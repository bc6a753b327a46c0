// Plays a WAV file on a deck of the mixer bus and streams the mix to the server named in the
// settings, recording a short voice track on the way.
using System.Diagnostics;
using VelraNo.Audio;
using VelraNo.Core;
using VelraNo.Core.Models;
using VelraNo.Streaming;

// Runs a command-line demo that plays one WAV on deck A of the mixer bus and streams the mix. It
// loads settings, starts the bus, loads the file named in the first argument, applies the saved EQ
// and limiter, and starts playback. It then builds an Icecast station from the stream settings and
// starts a streaming service that captures the bus mix, encodes it and sends it. While connected,
// it prints a status line every second until the track ends or the optional seconds limit passes,
// and it stops a voice recording after about three seconds.
if (args.Length == 0)
{
    Console.Error.WriteLine("usage: VelraNo.Example <file.wav> [seconds]");
    // Exit code 2 marks a usage error. A failed load or connection returns 1, and a normal run
    // returns 0.
    return 2;
}

var settings = new SettingsService();
settings.Load();

var bus = new BassMixerBus();
// The bus is started before the deck loads so that the deck joins the mixer. The tests show that a
// deck loaded before the bus starts plays as a direct source instead.
bus.EnsureStarted();
using var deck = new AudioEngineFactory(bus).Create(MixerSources.DeckA);
var track = QueuedTrack.FromFile(args[0]);
var ended = false;
// This flag is set by PlaybackEnded and ends the status loop below.
deck.PlaybackEnded += (_, _) => ended = true;
try
{
    await deck.LoadAsync(track.FilePath);
}
catch (InvalidOperationException ex)
{
    Console.Error.WriteLine(ex.Message);
    // The deck is disposed by its using declaration when the method returns, but the bus has none,
    // so it is disposed here by hand.
    bus.Dispose();
    return 1;
}

DspBridge.SetEq(0, settings.DefaultEqLow);
DspBridge.SetEq(1, settings.DefaultEqMid);
DspBridge.SetEq(2, settings.DefaultEqHigh);
DspBridge.SetLimiter(settings.DefaultLimiterCeiling, 50, false);
deck.Play();

// The format name is parsed case-insensitively, and any name that is not an AudioCodec falls back
// to Mp3.
var codec = Enum.TryParse<AudioCodec>(settings.DefaultEncoderFormat, true, out var format) ? format : AudioCodec.Mp3;
var connection = new StreamConnection(settings.DefaultStreamServer, settings.DefaultStreamPort,
    settings.GetValue("StreamUsername", "source"), settings.GetValue("StreamPassword", ""),
    settings.GetValue("StreamMountPoint", "/stream"), codec, settings.DefaultEncoderBitrate);
var station = new Station("example", AppConstants.AppName, StreamType.Icecast, connection.Bitrate, 0, StationStatus.Live, connection);
using var streaming = new StreamingService(new IcecastStreamer(), new FfmpegEncoderSource(), new MixerCaptureSource(bus));
await streaming.StartAsync(station);

var exitCode = 0;
if (streaming.Status.State != StreamerState.Connected)
{
    Console.Error.WriteLine(streaming.Status.ErrorMessage);
    exitCode = 1;
}
else
{
    await streaming.UpdateNowPlayingAsync(track.Title);
    Console.WriteLine($"Streaming {track.Title} to http://{connection.Hostname}:{connection.Port}{connection.MountPoint}");

    Directory.CreateDirectory(AppConstants.VoiceTracksFolder);
    var recorder = new WavRecorder();
    recorder.Start(Path.Combine(AppConstants.VoiceTracksFolder, $"voice-{DateTime.Now:yyyyMMdd-HHmmss}.wav"));

    // Without a second argument, the run lasts for the deck's duration. A non-numeric argument
    // makes double.Parse throw.
    var limit = args.Length > 1 ? TimeSpan.FromSeconds(double.Parse(args[1])) : deck.Duration;
    var clock = Stopwatch.StartNew();
    while (!ended && clock.Elapsed < limit)
    {
        await Task.Delay(1000);
        // The loop ticks once a second, so the recording stops at the first tick at or after three
        // seconds.
        if (recorder.IsRecording && clock.Elapsed >= TimeSpan.FromSeconds(3))
        {
            recorder.Stop();
            Console.WriteLine($"Voice track recorded: {recorder.OutputPath}");
        }
        var status = streaming.Status;
        var meters = DspBridge.GetMeters();
        Console.WriteLine($"{deck.Position:mm\\:ss}/{deck.Duration:mm\\:ss} {status.State} {status.BytesSent} bytes sent {status.ErrorMessage}" +
            $"| RMS {meters.Lufs:F1} dB, peak {meters.PeakDb:F1} dB, correlation {meters.PhaseCorrelation:F2}");
    }
    // This also ends a recording that is still running when the loop finishes before the
    // three-second mark.
    recorder.Stop();
}

// Streaming stops before the deck stops and the bus is disposed, because the capture source reads
// from that bus.
await streaming.StopAsync();
deck.Stop();
bus.Dispose();
return exitCode;
