// Stand-in for the BASS audio library: the channels behind its handles and the absent output
// device that consumes playing streams in real time.
using System.Diagnostics;
using System.Runtime.InteropServices;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace ManagedBass;

internal abstract class Channel
{
    private readonly record struct Dsp(int Handle, DSPProcedure Procedure, IntPtr User, int Priority);

    private static int _nextDsp;
    private Dsp[] _dsps = [];
    private readonly object _dspSync = new();
    /// <summary>Guards the channel's data; DSPs run after it is released.</summary>
    protected readonly object Sync = new();

    protected Channel(int frequency, int chans, BassFlags flags)
    {
        Frequency = frequency;
        Chans = chans;
        Flags = flags;
    }

    public int Handle { get; set; }
    public int Frequency { get; }
    public int Chans { get; }
    public BassFlags Flags { get; }
    public PlaybackState State { get; private set; }
    public float Volume { get; set; } = 1f;
    public int Level { get; private set; }
    public MixerChannel? Mixer { get; set; }
    /// <summary>Frames the device owes this channel since its last block.</summary>
    public double DeviceFrames { get; set; }

    public bool IsFloat => Flags.HasFlag(BassFlags.Float);
    public int BytesPerFrame => Chans * (IsFloat ? sizeof(float) : sizeof(short));
    public bool PlaysOnDevice => !Flags.HasFlag(BassFlags.Decode) && State == PlaybackState.Playing;
    public virtual long Length => -1;
    public virtual long Position => 0;

    public virtual bool SetPosition(long position) => false;
    public virtual void SetState(PlaybackState state) => State = state;
    public virtual void Free() => Mixer?.Remove(this);

    public int Read(byte[] buffer, int count) => Read(buffer, count, out _);

    /// <summary>
    /// Reads whole frames in the channel's own format, then runs its DSPs and takes its level; the
    /// samples as floats come out too.
    /// </summary>
    public int Read(byte[] buffer, int count, out float[] samples)
    {
        int got;
        lock (Sync) got = ReadRaw(buffer, count - count % BytesPerFrame);
        samples = [];
        if (got <= 0) return got;

        var dsps = _dsps;
        if (dsps.Length > 0)
        {
            var pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                foreach (var dsp in dsps)
                    dsp.Procedure(dsp.Handle, Handle, pin.AddrOfPinnedObject(), got, dsp.User);
            }
            finally
            {
                pin.Free();
            }
        }

        samples = Samples.FromBytes(buffer.AsSpan(0, got), IsFloat);
        float left = 0, right = 0;
        for (var i = 0; i < samples.Length; i++)
        {
            if (i % Chans == 1) right = Math.Max(right, Math.Abs(samples[i]));
            else if (i % Chans == 0) left = Math.Max(left, Math.Abs(samples[i]));
        }
        if (Chans == 1) right = left;
        Level = (int)(Math.Min(left, 1f) * 32768) | (int)(Math.Min(right, 1f) * 32768) << 16;
        return got;
    }

    public int AddDsp(DSPProcedure procedure, IntPtr user, int priority)
    {
        var dsp = new Dsp(Interlocked.Increment(ref _nextDsp), procedure, user, priority);
        // OrderByDescending is stable, so DSPs of equal priority keep the order they were set in.
        lock (_dspSync) _dsps = [.. _dsps.Append(dsp).OrderByDescending(d => d.Priority)];
        return dsp.Handle;
    }

    public bool RemoveDsp(int handle)
    {
        lock (_dspSync)
        {
            var kept = _dsps.Where(d => d.Handle != handle).ToArray();
            var removed = kept.Length < _dsps.Length;
            _dsps = kept;
            return removed;
        }
    }

    /// <summary>Fills up to count bytes (whole frames) of raw data; 0 means none is left.</summary>
    protected abstract int ReadRaw(byte[] buffer, int count);
}

/// <summary>A WAV file decoded through NAudio, in 16-bit or, with BassFlags.Float, float samples.</summary>
internal sealed class FileChannel(WaveFileReader reader, BassFlags flags)
    : Channel(reader.WaveFormat.SampleRate, reader.WaveFormat.Channels, flags)
{
    private readonly ISampleProvider _samples = reader.ToSampleProvider();
    private readonly long _frames = reader.Length / reader.WaveFormat.BlockAlign;
    private long _frame;
    private bool _freed;

    public override long Length => _frames * BytesPerFrame;

    public override long Position
    {
        get { lock (Sync) return _frame * BytesPerFrame; }
    }

    public override bool SetPosition(long position)
    {
        if (position < 0 || position > Length) return false;
        lock (Sync)
        {
            _frame = position / BytesPerFrame;
            reader.Position = _frame * reader.WaveFormat.BlockAlign;
        }
        return true;
    }

    public override void Free()
    {
        base.Free();
        lock (Sync)
        {
            // The device may still hold the channel from before it was freed; it then reads nothing.
            _freed = true;
            reader.Dispose();
        }
    }

    protected override int ReadRaw(byte[] buffer, int count)
    {
        var floats = new float[count / BytesPerFrame * Chans];
        var got = _freed ? 0 : _samples.Read(floats);
        got -= got % Chans;
        _frame += got / Chans;
        // The end of the file stops the channel, as BASS does.
        if (got == 0 && State == PlaybackState.Playing) SetState(PlaybackState.Stopped);
        Samples.ToBytes(floats.AsSpan(0, got), buffer, IsFloat);
        return got / Chans * BytesPerFrame;
    }
}

/// <summary>A stream fed by StreamPutData.</summary>
internal sealed class PushChannel(int frequency, int chans, BassFlags flags) : Channel(frequency, chans, flags)
{
    private readonly List<byte> _queue = new();

    public int Put(byte[] buffer, int length)
    {
        lock (Sync)
        {
            _queue.AddRange(buffer.AsSpan(0, length));
            return _queue.Count;
        }
    }

    protected override int ReadRaw(byte[] buffer, int count)
    {
        var got = Math.Min(count, _queue.Count - _queue.Count % BytesPerFrame);
        _queue.CopyTo(0, buffer, 0, got);
        _queue.RemoveRange(0, got);
        return got;
    }
}

/// <summary>
/// Sums its playing sources, each through its own DSPs, at its volume, and brought to the mixer's
/// rate and channel count.
/// </summary>
internal sealed class MixerChannel(int frequency, int chans, BassFlags flags) : Channel(frequency, chans, flags)
{
    private readonly List<(Channel Source, ISampleProvider Samples)> _sources = new();

    public void Add(Channel source)
    {
        ISampleProvider samples = new SourceSamples(source, Chans);
        if (source.Frequency != Frequency)
            samples = new WdlResamplingSampleProvider(samples, Frequency);
        lock (Sync) _sources.Add((source, samples));
        source.Mixer = this;
    }

    public void Remove(Channel source)
    {
        lock (Sync) _sources.RemoveAll(s => s.Source == source);
        source.Mixer = null;
    }

    public override void Free()
    {
        base.Free();
        lock (Sync)
        {
            foreach (var (source, _) in _sources) source.Mixer = null;
            _sources.Clear();
        }
    }

    protected override int ReadRaw(byte[] buffer, int count)
    {
        var mix = new float[count / BytesPerFrame * Chans];
        var block = new float[mix.Length];
        var any = false;
        foreach (var (source, samples) in _sources)
        {
            if (source.State != PlaybackState.Playing) continue;
            var got = samples.Read(block);
            // Each source at its volume, and the sum at the mixer's own volume.
            for (var i = 0; i < got; i++) mix[i] += block[i] * source.Volume * Volume;
            any |= got > 0;
        }
        if (!any && !Flags.HasFlag(BassFlags.MixerNonStop)) return 0;
        Samples.ToBytes(mix, buffer, IsFloat);
        return count;
    }

    /// <summary>A source's data as float samples with the mixer's channel count.</summary>
    private sealed class SourceSamples(Channel source, int chans) : ISampleProvider
    {
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(source.Frequency, chans);

        public int Read(Span<float> buffer)
        {
            var frames = buffer.Length / chans;
            var bytes = new byte[frames * source.BytesPerFrame];
            source.Read(bytes, bytes.Length, out var input);
            var inChans = source.Chans;
            var gotFrames = input.Length / inChans;
            for (var f = 0; f < gotFrames; f++)
            {
                for (var c = 0; c < chans; c++)
                {
                    // Same layout: copied; mono: spread to every channel; to mono: averaged.
                    buffer[f * chans + c] = inChans == 1 ? input[f]
                        : chans == 1 ? Average(input, f * inChans, inChans)
                        : c < inChans ? input[f * inChans + c] : 0f;
                }
            }
            return gotFrames * chans;
        }

        private static float Average(float[] input, int start, int count)
        {
            var sum = 0f;
            for (var i = 0; i < count; i++) sum += input[start + i];
            return sum / count;
        }
    }
}

/// <summary>The absent microphone: a steady 440 Hz tone handed to the procedure in real time.</summary>
internal sealed class RecordChannel(int frequency, int chans, BassFlags flags, RecordProcedure procedure, IntPtr user)
    : Channel(frequency, chans, flags)
{
    private Thread? _thread;
    private volatile bool _running;

    public void Start()
    {
        _running = true;
        base.SetState(PlaybackState.Playing);
        _thread = new Thread(Run) { IsBackground = true, Name = "BassRecord" };
        _thread.Start();
    }

    public override void SetState(PlaybackState state)
    {
        base.SetState(state);
        if (state == PlaybackState.Stopped) End();
    }

    public override void Free() => End();

    protected override int ReadRaw(byte[] buffer, int count) => 0;

    private void End()
    {
        _running = false;
        if (_thread is not null && _thread != Thread.CurrentThread) _thread.Join();
    }

    private void Run()
    {
        var clock = Stopwatch.StartNew();
        long frame = 0;
        while (_running)
        {
            Thread.Sleep(10);
            var due = (long)(clock.Elapsed.TotalSeconds * Frequency) - frame;
            if (due <= 0 || State != PlaybackState.Playing) continue;
            var samples = new float[due * Chans];
            for (var f = 0; f < due; f++, frame++)
                samples.AsSpan((int)f * Chans, Chans).Fill(0.25f * MathF.Sin(2 * MathF.PI * 440 * frame / Frequency));
            var data = new byte[samples.Length * (IsFloat ? sizeof(float) : sizeof(short))];
            Samples.ToBytes(samples, data, IsFloat);
            var pin = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                if (!procedure(Handle, pin.AddrOfPinnedObject(), data.Length, user)) _running = false;
            }
            finally
            {
                pin.Free();
            }
        }
    }
}

/// <summary>The absent output device: takes each playing stream's data at its own rate, in real time.</summary>
internal static class Device
{
    public static void Start() => new Thread(Run) { IsBackground = true, Name = "BassDevice" }.Start();

    private static void Run()
    {
        var clock = Stopwatch.StartNew();
        var last = clock.Elapsed;
        while (true)
        {
            Thread.Sleep(10);
            var now = clock.Elapsed;
            var seconds = (now - last).TotalSeconds;
            last = now;
            foreach (var channel in Bass.All())
            {
                if (!channel.PlaysOnDevice || channel is RecordChannel) continue;
                channel.DeviceFrames += seconds * channel.Frequency;
                var frames = (int)channel.DeviceFrames;
                channel.DeviceFrames -= frames;
                var block = new byte[frames * channel.BytesPerFrame];
                channel.Read(block, block.Length);
            }
        }
    }
}
