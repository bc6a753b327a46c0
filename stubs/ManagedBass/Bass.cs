// Stand-in for the BASS audio library (ManagedBass), which no registry serves here and whose native
// library cannot be had. It holds only what VelraNo.Audio calls: streams decode WAV files through
// NAudio, playing streams are consumed in real time by an absent output device, mixers sum their
// playing sources, DSPs run on every block, and the absent microphone records a steady sine tone.
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace ManagedBass;

[Flags]
public enum BassFlags
{
    Default = 0,
    /// <summary>Samples are 32-bit floats instead of 16-bit integers.</summary>
    Float = 0x1,
    /// <summary>The stream is not played on the device; its data is pulled by ChannelGetData or a mixer.</summary>
    Decode = 0x2,
    /// <summary>A mixer gives silence instead of no data while none of its sources plays.</summary>
    MixerNonStop = 0x4,
}

public enum Errors { OK, Init, Already, Handle, FileOpen, FileFormat, Position, Decode }

public enum PositionFlags { Bytes }

public enum ChannelAttribute { Volume }

public enum PlaybackState { Stopped, Playing, Paused }

public enum StreamProcedureType { Push }

public struct ChannelInfo
{
    public int Frequency { get; set; }
    public int Channels { get; set; }
    public BassFlags Flags { get; set; }
}

/// <summary>Runs on a block of the channel's data, in its own sample format, before the data goes on.</summary>
public delegate void DSPProcedure(int handle, int channel, IntPtr buffer, int length, IntPtr user);

/// <summary>Receives recorded data; returning false stops the recording.</summary>
public delegate bool RecordProcedure(int handle, IntPtr buffer, int length, IntPtr user);

public static class Bass
{
    [ThreadStatic] private static Errors _lastError;
    private static readonly object Sync = new();
    private static readonly Dictionary<int, Channel> Handles = new();
    private static int _nextHandle = 0x10000000;
    private static bool _initialized;
    private static bool _recordInitialized;

    /// <summary>The error of the last call made on this thread.</summary>
    public static Errors LastError => _lastError;

    /// <summary>Succeeds once per process; a second call fails with Errors.Already.</summary>
    public static bool Init(int device = -1, int frequency = 44100)
    {
        lock (Sync)
        {
            if (_initialized) return Fail(Errors.Already);
            _initialized = true;
        }
        Device.Start();
        return Ok();
    }

    public static int CreateStream(string file, long offset, long length, BassFlags flags)
    {
        if (!_initialized) return FailHandle(Errors.Init);
        if (!File.Exists(file)) return FailHandle(Errors.FileOpen);
        try
        {
            return Register(new FileChannel(new WaveFileReader(file), flags));
        }
        catch (Exception)
        {
            return FailHandle(Errors.FileFormat);
        }
    }

    public static int CreateStream(int frequency, int channels, BassFlags flags, StreamProcedureType procedureType)
    {
        if (!_initialized) return FailHandle(Errors.Init);
        return Register(new PushChannel(frequency, channels, flags));
    }

    /// <summary>Queues data on a push stream; returns the amount queued.</summary>
    public static int StreamPutData(int handle, byte[] buffer, int length) =>
        Get(handle) is PushChannel push ? Ok(push.Put(buffer, length)) : -1;

    public static bool StreamFree(int handle)
    {
        Channel? channel;
        lock (Sync) Handles.Remove(handle, out channel);
        if (channel is null) return Fail(Errors.Handle);
        channel.Free();
        return Ok();
    }

    public static long ChannelGetLength(int handle) => Get(handle) is { } ch ? Ok(ch.Length) : -1;

    public static long ChannelGetPosition(int handle, PositionFlags mode) => Get(handle) is { } ch ? Ok(ch.Position) : -1;

    public static bool ChannelSetPosition(int handle, long position, PositionFlags mode)
    {
        if (Get(handle) is not { } ch) return false;
        return ch.SetPosition(position) ? Ok() : Fail(Errors.Position);
    }

    public static double ChannelBytes2Seconds(int handle, long position) =>
        Get(handle) is { } ch ? Ok(position / (double)(ch.Frequency * ch.BytesPerFrame)) : -1;

    public static long ChannelSeconds2Bytes(int handle, double position) =>
        Get(handle) is { } ch ? Ok((long)(position * ch.Frequency) * ch.BytesPerFrame) : -1;

    public static bool ChannelGetInfo(int handle, out ChannelInfo info)
    {
        var ch = Get(handle);
        info = ch is null ? default : new ChannelInfo { Frequency = ch.Frequency, Channels = ch.Chans, Flags = ch.Flags };
        return ch is not null && Ok();
    }

    /// <summary>
    /// Starts or resumes a channel: the device consumes a normal stream in real time, and a mixer
    /// pulls a decoding source only while it plays.
    /// </summary>
    public static bool ChannelPlay(int handle) => SetState(handle, PlaybackState.Playing);

    public static bool ChannelPause(int handle) => SetState(handle, PlaybackState.Paused);

    public static bool ChannelStop(int handle) => SetState(handle, PlaybackState.Stopped);

    public static PlaybackState ChannelIsActive(int handle) => Get(handle)?.State ?? PlaybackState.Stopped;

    public static bool ChannelSetAttribute(int handle, ChannelAttribute attribute, double value)
    {
        if (Get(handle) is not { } ch) return false;
        ch.Volume = (float)value;
        return Ok();
    }

    /// <summary>Peaks of the last block while playing: left in the low word, right in the high word.</summary>
    public static int ChannelGetLevel(int handle) =>
        Get(handle) is { } ch ? Ok(ch.State == PlaybackState.Playing ? ch.Level : 0) : -1;

    /// <summary>Pulls data from a channel through its DSPs; returns the bytes given.</summary>
    public static int ChannelGetData(int handle, byte[] buffer, int length) =>
        Get(handle) is { } ch ? Ok(ch.Read(buffer, Math.Min(length, buffer.Length))) : -1;

    /// <summary>A channel's DSPs run by priority, highest first; equal ones in the order set.</summary>
    public static int ChannelSetDSP(int handle, DSPProcedure procedure, IntPtr user = default, int priority = 0) =>
        Get(handle) is { } ch ? Ok(ch.AddDsp(procedure, user, priority)) : 0;

    public static bool ChannelRemoveDSP(int handle, int dsp) =>
        Get(handle) is { } ch && (ch.RemoveDsp(dsp) ? Ok() : Fail(Errors.Handle));

    /// <summary>Succeeds once until RecordFree; a second call fails with Errors.Already.</summary>
    public static bool RecordInit(int device = -1)
    {
        lock (Sync)
        {
            if (_recordInitialized) return Fail(Errors.Already);
            _recordInitialized = true;
        }
        return Ok();
    }

    public static int RecordStart(int frequency, int channels, BassFlags flags, RecordProcedure procedure, IntPtr user)
    {
        if (!_recordInitialized) return FailHandle(Errors.Init);
        var channel = new RecordChannel(frequency, channels, flags, procedure, user);
        var handle = Register(channel);
        channel.Start();
        return handle;
    }

    public static bool RecordFree()
    {
        lock (Sync)
        {
            if (!_recordInitialized) return Fail(Errors.Init);
            _recordInitialized = false;
        }
        return Ok();
    }

    internal static int Register(Channel channel)
    {
        lock (Sync)
        {
            channel.Handle = ++_nextHandle;
            Handles[channel.Handle] = channel;
        }
        return Ok(channel.Handle);
    }

    internal static Channel? Get(int handle)
    {
        lock (Sync)
        {
            if (Handles.TryGetValue(handle, out var channel)) return channel;
        }
        _lastError = Errors.Handle;
        return null;
    }

    internal static Channel[] All()
    {
        lock (Sync) return Handles.Values.ToArray();
    }

    internal static bool Initialized => _initialized;

    private static bool SetState(int handle, PlaybackState state)
    {
        if (Get(handle) is not { } ch) return false;
        ch.SetState(state);
        return Ok();
    }

    internal static bool Ok() => Ok(true);

    internal static T Ok<T>(T value)
    {
        _lastError = Errors.OK;
        return value;
    }

    internal static bool Fail(Errors error)
    {
        _lastError = error;
        return false;
    }

    internal static int FailHandle(Errors error)
    {
        _lastError = error;
        return 0;
    }
}

/// <summary>Converts between a channel's bytes (16-bit or float) and float samples.</summary>
internal static class Samples
{
    public static float[] FromBytes(ReadOnlySpan<byte> data, bool isFloat)
    {
        if (isFloat) return MemoryMarshal.Cast<byte, float>(data).ToArray();
        var shorts = MemoryMarshal.Cast<byte, short>(data);
        var result = new float[shorts.Length];
        for (var i = 0; i < shorts.Length; i++) result[i] = shorts[i] / 32768f;
        return result;
    }

    public static void ToBytes(ReadOnlySpan<float> samples, Span<byte> data, bool isFloat)
    {
        if (isFloat)
        {
            MemoryMarshal.Cast<float, byte>(samples).CopyTo(data);
            return;
        }
        var shorts = MemoryMarshal.Cast<byte, short>(data);
        for (var i = 0; i < samples.Length; i++)
            shorts[i] = (short)Math.Clamp(samples[i] * 32768f, short.MinValue, short.MaxValue);
    }
}
