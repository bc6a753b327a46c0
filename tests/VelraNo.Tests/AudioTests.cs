/*
 * Exercises the audio layer against a real BASS mixer: deck playback, the simulated deck, capture
 * of the mixed PCM with volume and cue, the DspBridge processing chain, direct sources and the WAV
 * recorder. Each test instance gets a fresh BassMixerBus and temp folder, and Dispose releases
 * both. Tone writes WAVs of known amplitude, PlayDeck puts one on deck A, and CaptureAsync samples
 * the bus output, so assertions can compare peaks in 16-bit units. DSP settings are process-wide,
 * so tests that change them restore the defaults in finally.
 */
using System.Runtime.InteropServices;
using ManagedBass;
using NAudio.Wave;
using VelraNo.Audio;
using VelraNo.Core.Abstractions;

namespace VelraNo.Tests;

/// <summary>Audio tests share BASS and DspBridge.Processor, so they never run in parallel.</summary>
[CollectionDefinition("Audio", DisableParallelization = true)]
public sealed class AudioCollection;

[Collection("Audio")]
public sealed class AudioTests : IDisposable
{
    /// <summary>
    /// The folder and everything written into it is deleted in Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("velrano-audio").FullName;
    private readonly BassMixerBus _bus = new();

    public void Dispose()
    {
        _bus.Dispose();
        Directory.Delete(_dir, true);
    }

    /// <summary>Writes a 16-bit stereo 44.1 kHz WAV of a sine tone with the given amplitude per side.</summary>
    internal static string Tone(string path, double seconds, float left, float right, int frequency = 1000)
    {
        using var writer = new WaveFileWriter(path, new WaveFormat(44100, 16, 2));
        // The loop writes (int)(seconds * 44100) frames, each with one left and one right sample.
        // For example, 1.5 s gives 66150 frames. WriteSample scales the float to 16 bits, so an
        // amplitude of 0.05 peaks near 1638.
        for (var i = 0; i < (int)(seconds * 44100); i++)
        {
            var s = MathF.Sin(2 * MathF.PI * frequency * i / 44100);
            writer.WriteSample(left * s);
            writer.WriteSample(right * s);
        }
        return path;
    }

    /// <summary>Collects the bus's CaptureSample PCM, after letting earlier changes reach it.</summary>
    internal static async Task<short[]> CaptureAsync(IMixerBus bus, int milliseconds = 300)
    {
        await Task.Delay(150);
        var samples = new List<short>();
        void OnSample(byte[] pcm)
        {
            // The handler runs on the audio thread while the final read runs on the test thread,
            // hence the lock. Samples arrive interleaved left then right, so even indices are left
            // and odd indices are right, and later assertions rely on that.
            lock (samples) samples.AddRange(MemoryMarshal.Cast<byte, short>(pcm).ToArray());
        }
        bus.CaptureSample += OnSample;
        await Task.Delay(milliseconds);
        bus.CaptureSample -= OnSample;
        lock (samples) return samples.ToArray();
    }

    private static Task<T> Wait<T>(Action<Action<T>> subscribe)
    {
        // RunContinuationsAsynchronously keeps the awaiting test from resuming on the thread that
        // raised the event. TrySetResult ignores later raisings, and WaitAsync throws a
        // TimeoutException after 10 s.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe(value => tcs.TrySetResult(value));
        return tcs.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>Whether a read on another thread, as a listener marshalling to a UI makes, ends within a second.</summary>
    private static bool ReadsFromAnotherThread(Action read)
    {
        var reader = new Thread(() => read());
        reader.Start();
        // Join returns false when the read is still blocked after 1000 ms, which catches a
        // property read that waits on the thread raising the event.
        return reader.Join(1000);
    }

    /// <summary>Plays a file on deck A of a started bus, as the example does.</summary>
    internal static async Task<IAudioEngine> PlayDeck(BassMixerBus bus, string file)
    {
        bus.EnsureStarted();
        var deck = new AudioEngineFactory(bus).Create(MixerSources.DeckA);
        await deck.LoadAsync(file);
        deck.Play();
        return deck;
    }

    [Fact]
    public async Task Deck_OnStartedBus_PlaysPausesSeeksAndEnds()
    {
        _bus.EnsureStarted();
        using var deck = new AudioEngineFactory(_bus).Create(MixerSources.DeckA);
        Assert.IsType<BassAudioEngine>(deck);
        // A missing file must throw before anything is loaded.
        await Assert.ThrowsAsync<InvalidOperationException>(() => deck.LoadAsync(Path.Combine(_dir, "missing.wav")));

        await deck.LoadAsync(Tone(Path.Combine(_dir, "deck.wav"), 1.5, 0.5f, 0.5f));
        // 66150 frames at 44100 Hz give exactly 1.5 s.
        Assert.Equal(1.5, deck.Duration.TotalSeconds, 3);
        // A listener that reads the deck from another thread, as one marshalling to a UI does.
        var moving = Wait<PositionChangedEventArgs>(set => deck.PositionChanged += (_, e) =>
        {
            // The handler completes only once the position has moved, the level exceeds 0.4 on the
            // 0.5-amplitude tone, and a read from another thread returns.
            if (e.Position > TimeSpan.Zero && e.Level > 0.4 && ReadsFromAnotherThread(() => _ = deck.Position)) set(e);
        });
        deck.Play();
        await moving;

        deck.SetEq(0, -12, 0);
        await Task.Delay(300);
        // The cut on band 0 must bring Level down from above 0.4 into the range 0.01 to 0.25.
        Assert.InRange(deck.Level, 0.01, 0.25);
        deck.IsMuted = true;
        // Muting shows up as a bus source volume of 0, and after unmuting, the Volume setter
        // writes 0.5 straight to the bus.
        Assert.Equal(0f, _bus.GetSourceVolume(MixerSources.DeckA));
        deck.IsMuted = false;
        deck.Volume = 0.5;
        Assert.Equal(0.5f, _bus.GetSourceVolume(MixerSources.DeckA));

        deck.Pause();
        await Task.Delay(100);
        var held = deck.Position;
        await Task.Delay(300);
        // A paused deck keeps the same position across 300 ms.
        Assert.Equal(held, deck.Position);
        Assert.False(deck.IsPlaying);

        deck.Seek(TimeSpan.FromMinutes(10));
        // A seek beyond the end is clamped to Duration.
        Assert.Equal(deck.Duration, deck.Position);
        var ended = Wait<bool>(set => deck.PlaybackEnded += (_, _) => set(true));
        // Seeking 0.3 s before the end makes PlaybackEnded fire soon after Play.
        deck.Seek(deck.Duration - TimeSpan.FromSeconds(0.3));
        deck.Play();
        await ended;
        Assert.False(deck.IsPlaying);
    }

    [Fact]
    public async Task SimulatedDeck_TicksAndEndsAtDuration()
    {
        using var sim = new SimulatedAudioEngine();
        sim.Play();
        // Play does nothing before a file is loaded.
        Assert.False(sim.IsPlaying);

        // The simulated deck loads a path that does not exist without throwing.
        await sim.LoadAsync(Path.Combine(_dir, "absent.wav"));
        sim.Seek(TimeSpan.FromSeconds(29.6));
        var positions = new List<TimeSpan>();
        sim.PositionChanged += (_, e) => { if (ReadsFromAnotherThread(() => _ = sim.Level)) positions.Add(e.Position); };
        var ended = Wait<bool>(set => sim.PlaybackEnded += (_, _) => set(true));
        sim.Play();
        await ended;

        // From 29.6 s, the expected ticks step by 0.25 s: 29.85, then 30.1 clamped to the 30 s
        // duration. Playback then ends.
        Assert.Equal([TimeSpan.FromSeconds(29.85), TimeSpan.FromSeconds(30)], positions);
        Assert.Equal(sim.Duration, sim.Position);
        Assert.False(sim.IsPlaying);
    }

    [Fact]
    public async Task MixerBus_CapturesTheMix_WithSourceVolumeAndCue()
    {
        _bus.EnsureStarted();
        // A started bus with no source outputs only zeros.
        Assert.All(await CaptureAsync(_bus), s => Assert.Equal(0, s));

        using var deck = await PlayDeck(_bus, Tone(Path.Combine(_dir, "mix.wav"), 5, 0.05f, 0.05f));
        var mix = await CaptureAsync(_bus);
        // An even count means only whole stereo frames were captured.
        Assert.Equal(0, mix.Length % 2);
        // 0.05 × 32767 ≈ 1638 is the expected peak.
        Assert.InRange(mix.Max(), 1500, 1700);

        _bus.SetSourceCue(MixerSources.DeckA, true);
        Assert.True(_bus.IsSourceCue(MixerSources.DeckA));
        // A cued source is taken out of the captured mix entirely.
        Assert.All(await CaptureAsync(_bus), s => Assert.Equal(0, s));
        _bus.SetSourceCue(MixerSources.DeckA, false);
        Assert.False(_bus.IsSourceCue(MixerSources.DeckA));
        Assert.InRange((await CaptureAsync(_bus)).Max(), 1500, 1700);
        Assert.False(_bus.IsSourceCue(MixerSources.DeckB));

        // The monitor volume, set after it, leaves the master volume in force.
        _bus.SetMasterVolume(0.5f);
        _bus.SetMonitorVolume(1f);
        // Master volume 0.5 halves the peak to about 819, even though the monitor volume was set
        // to 1 afterwards.
        Assert.InRange((await CaptureAsync(_bus)).Max(), 750, 850);

        _bus.SetSourceVolume(MixerSources.DeckA, 0f);
        // A source volume of 0 silences the deck in the mix.
        Assert.All(await CaptureAsync(_bus), s => Assert.Equal(0, s));
    }

    [Fact]
    public async Task Dsp_OnTheMixer_MetersWidthGateAndLimiter()
    {
        _bus.EnsureStarted();
        // Reading the meters lets the peak held from earlier audio fall away.
        for (var i = 0; i < 30000; i++) DspBridge.GetMeters();
        using var deck = await PlayDeck(_bus, Tone(Path.Combine(_dir, "quiet.wav"), 10, 0.05f, 0.02f));
        try
        {
            await Task.Delay(200);
            // The meters are read here and read again 300 ms later, and only that second read is
            // checked.
            DspBridge.GetMeters();
            await Task.Delay(300);
            var meters = DspBridge.GetMeters();
            // A sine's RMS is amplitude/√2. Averaging the power of both sides gives (0.05² +
            // 0.02²)/4 = 0.000725, whose root 0.0269 is about −31.4 dB.
            var rmsDb = 20 * Math.Log10(Math.Sqrt((0.05 * 0.05 + 0.02 * 0.02) / 4));
            // The peak follows the louder left side: 20·log10(0.05) ≈ −26.0 dB.
            Assert.InRange(meters.PeakDb, -26.5, -25.5);
            Assert.InRange(meters.Lufs, rmsDb - 0.5, rmsDb + 0.5);
            // Both sides carry the same sine in phase, so correlation stays near 1 despite their
            // different amplitudes.
            Assert.InRange(meters.PhaseCorrelation, 0.99, 1);

            DspBridge.SetStereoWidth(0, false);
            var narrow = await CaptureAsync(_bus);
            Assert.Contains(narrow, s => s != 0);
            // Width 0 must make the left and right samples equal in every frame.
            for (var i = 0; i < narrow.Length; i += 2) Assert.Equal(narrow[i], narrow[i + 1]);
            DspBridge.SetStereoWidth(100, true);

            DspBridge.SetGate(-20, 1, 50, false);
            // The gate threshold of −20 dB lies above the tone's −26 dB peak, so every captured
            // sample is zero.
            Assert.All(await CaptureAsync(_bus), s => Assert.Equal(0, s));
            DspBridge.SetGate(-40, 1, 50, true);

            // Each stereo side is filtered on its own: the silent right stays silent, and the left
            // at the mid band's upper octave edge gets half the band's 12 dB.
            await deck.LoadAsync(Tone(Path.Combine(_dir, "left.wav"), 10, 0.02f, 0f, 1414));
            deck.Play();
            DspBridge.SetEq(1, 12);
            DspBridge.SetBassBoost(12, false);
            var boosted = await CaptureAsync(_bus);
            // The left tone of 0.02 × 32767 ≈ 655 plus about 6 dB (×2) gives roughly 1310 on the
            // even indices.
            Assert.InRange(boosted.Where((_, i) => i % 2 == 0).Max(), 1200, 1400);
            Assert.All(boosted.Where((_, i) => i % 2 == 1), s => Assert.Equal(0, s));
            DspBridge.SetEq(1, 0);
            DspBridge.SetBassBoost(0, true);

            DspBridge.SetCompressor(-20, 4, 5, 100, true);
            DspBridge.SetLimiter(-12, 50, false);
            await deck.LoadAsync(Tone(Path.Combine(_dir, "loud.wav"), 10, 0.95f, 0.95f));
            deck.Play();
            var limited = await CaptureAsync(_bus);
            // The upper bound allows the −12 dB ceiling 1 dB of slack: 32768·10^(−11/20) ≈ 9234,
            // plus 2. The 0.95 tone would otherwise peak near 31100.
            Assert.InRange(limited.Max(s => Math.Abs((int)s)), 8000, 32768 * Math.Pow(10, -11 / 20.0) + 2);

            // Detached, the chain no longer runs on the mixer: nothing reaches the meters.
            DspBridge.Processor.Detach();
            DspBridge.GetMeters();
            await Task.Delay(300);
            // −120 is the Lufs reading when no audio has passed through the chain.
            Assert.Equal(-120, DspBridge.GetMeters().Lufs);
        }
        finally
        {
            // DspBridge state outlives the test, so every stage is set back even when an assertion
            // fails.
            DspBridge.SetEq(1, 0);
            DspBridge.SetBassBoost(0, true);
            DspBridge.SetStereoWidth(100, true);
            DspBridge.SetGate(-40, 1, 50, true);
            DspBridge.SetCompressor(-20, 4, 5, 100, false);
            DspBridge.SetLimiter(-2, 50, false);
        }
    }

    [Fact]
    public async Task Decks_RefusedByTheMixer_PlayAsDirectSources_MixedAndResumedWherePaused()
    {
        // Loaded before the bus starts, the deck opens a stream that plays on its own, which the
        // mixer refuses, so it plays as a direct source, beside a second one added by hand.
        using var deck = new AudioEngineFactory(_bus).Create(MixerSources.DeckA);
        await deck.LoadAsync(Tone(Path.Combine(_dir, "left.wav"), 10, 0.05f, 0f));
        deck.Play();
        await Task.Delay(300);
        deck.Pause();
        deck.Seek(TimeSpan.FromSeconds(5));
        deck.Play();
        // Play after a seek made while paused resumes at 5 s, with 0.2 s of slack.
        Assert.InRange(deck.Position.TotalSeconds, 5, 5.2);

        // This stream is created and started outside the deck, then handed to the bus as a direct
        // source.
        var line = Bass.CreateStream(Tone(Path.Combine(_dir, "right.wav"), 10, 0f, 0.05f), 0, 0, BassFlags.Default);
        Bass.ChannelPlay(line);
        _bus.AddDirectSource("Line", line);
        try
        {
            var mix = await CaptureAsync(_bus);
            var frames = mix.Length / 2;
            // The deck is left-only and the line is right-only, so both sides being non-zero in at
            // least 90% of frames shows that the two are mixed.
            Assert.InRange(Enumerable.Range(0, frames).Count(f => mix[2 * f] != 0 && mix[2 * f + 1] != 0), frames * 0.9, frames);

            // On cue, the line is heard only in the cue output; uncued, it is back in the mix.
            _bus.SetSourceCue("Line", true);
            // The odd indices are the right side, which only the line feeds.
            Assert.All((await CaptureAsync(_bus)).Where((_, i) => i % 2 == 1), s => Assert.Equal(0, s));
            _bus.SetSourceCue("Line", false);
            Assert.Contains((await CaptureAsync(_bus)).Where((_, i) => i % 2 == 1), s => s != 0);

            _bus.RemoveDirectSource("Line");
            var alone = await CaptureAsync(_bus);
            Assert.Contains(alone, s => s != 0);
            // After removal, only deck A's left-only tone remains, so the right side is silent.
            Assert.All(alone.Where((_, i) => i % 2 == 1), s => Assert.Equal(0, s));
        }
        finally
        {
            // The test created the stream, so the test frees it, whether or not the bus released
            // it.
            Bass.StreamFree(line);
        }
    }

    [Fact]
    public async Task WavRecorder_WritesWavAndRaisesStopped()
    {
        var path = Path.Combine(_dir, "voice.wav");
        var recorder = new WavRecorder();
        var stopped = false;
        recorder.RecordingStopped += (_, _) => stopped = true;

        recorder.Start(path);
        Assert.True(recorder.IsRecording);
        await Task.Delay(300);
        recorder.Stop();

        var wav = File.ReadAllBytes(path);
        Assert.True(stopped);
        Assert.False(recorder.IsRecording);
        // The canonical 44-byte WAV header holds channels at offset 22, sample rate at 24, bits
        // per sample at 34 and the data size at 40.
        Assert.Equal((44100, 2, 16), (BitConverter.ToInt32(wav, 24), BitConverter.ToInt16(wav, 22), BitConverter.ToInt16(wav, 34)));
        Assert.Equal(wav.Length - 44, BitConverter.ToInt32(wav, 40));
        // 176400 bytes per second is 44100 × 2 channels × 2 bytes. About 300 ms gives roughly
        // 52920 bytes, checked within 0.1 s to 1 s.
        Assert.InRange(wav.Length - 44, 176400 / 10, 176400);
    }
}
