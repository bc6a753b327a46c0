/*
 * Captures stereo 16-bit audio at 44100 Hz from a BASS recording device into memory, then writes
 * it out as a WAV file. Start initializes the device, registers a callback that appends each
 * delivered chunk to a MemoryStream, and starts the record stream. Stop halts and frees the stream
 * and the device, writes a 44-byte PCM header followed by the buffered bytes, and raises
 * RecordingStopped. The whole recording stays in memory until Stop.
 */
using ManagedBass;
using System.Runtime.InteropServices;

namespace VelraNo.Audio;

/// <summary>
/// Records from the BASS recording device to WAV.
/// Stereo 16-bit @ 44100.
/// </summary>
public sealed class WavRecorder : IVoiceRecorder
{
    private const int SampleRate = 44100;
    private const int Channels = 2;
    private int _recordStream;
    private RecordProcedure? _proc;
    private MemoryStream? _buffer;
    private string? _outputPath;

    public bool IsRecording { get; private set; }

    public string? OutputPath => _outputPath;

    public event EventHandler? RecordingStopped;

    public void Start(string filePath)
    {
        // A second Start while recording returns without changing the output path or the buffer.
        if (IsRecording) return;
        _outputPath = filePath;
        _buffer = new MemoryStream();

        // Use the default recording device.
        try
        {
            // The exception thrown here is caught just below, so a failed default device (-1)
            // falls through to device 0. If that also fails, throw rethrows this exception.
            if (!Bass.RecordInit(-1))
                throw new InvalidOperationException(
                    $"BASS recording init failed: {Bass.LastError}");
        }
        catch (Exception)
        {
            // fall back to the first device
            if (!Bass.RecordInit(0)) throw;
        }

        // Kept in a field so the delegate stays referenced for as long as BASS may call it.
        _proc = (handle, buffer, length, user) =>
        {
            if (length > 0 && buffer != IntPtr.Zero && _buffer is not null)
            {
                var chunk = new byte[length];
                Marshal.Copy(buffer, chunk, 0, length);
                _buffer.Write(chunk, 0, length);
            }
            // Returning true tells BASS to keep recording.
            return true;
        };

        _recordStream = Bass.RecordStart(
            SampleRate,
            Channels,
            BassFlags.Default,
            _proc, IntPtr.Zero);

        if (_recordStream == 0)
        {
            // The record device is freed too, so a later Start can initialize it again.
            var error = Bass.LastError;
            Bass.RecordFree();
            _buffer.Dispose();
            _buffer = null;
            throw new InvalidOperationException(
                $"BASS could not start recording: {error}");
        }

        IsRecording = true;
    }

    public void Stop()
    {
        if (!IsRecording) return;
        // The finally block clears IsRecording, writes the file and raises the event even if a
        // BASS call throws.
        try
        {
            Bass.ChannelStop(_recordStream);
            Bass.StreamFree(_recordStream);
            Bass.RecordFree();
        }
        finally
        {
            IsRecording = false;
            if (_buffer is not null)
            {
                WriteWav(_outputPath!, _buffer);
                _buffer.Dispose();
                _buffer = null;
            }
            RecordingStopped?.Invoke(this, EventArgs.Empty);
        }
    }

    private static void WriteWav(string path, MemoryStream pcm)
    {
        var data = pcm.ToArray();
        var bytesPerSample = 2;
        var blockAlign = (short)(Channels * bytesPerSample);
        var avgBytesPerSec = SampleRate * blockAlign;

        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write);
        using var bw = new BinaryWriter(fs);

        bw.Write(new byte[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F' });
        // RIFF chunk size is the 36 header bytes after this field plus the data. For example,
        // 176400 bytes of data, one second at 4 bytes per frame, gives 176436.
        bw.Write(36 + data.Length);
        bw.Write(new byte[] { (byte)'W', (byte)'A', (byte)'V', (byte)'E' });
        bw.Write(new byte[] { (byte)'f', (byte)'m', (byte)'t', (byte)' ' });
        bw.Write(16);
        bw.Write((short)1);                     // PCM
        bw.Write((short)Channels);
        bw.Write(SampleRate);
        bw.Write(avgBytesPerSec);
        bw.Write(blockAlign);
        bw.Write((short)(bytesPerSample * 8));
        bw.Write(new byte[] { (byte)'d', (byte)'a', (byte)'t', (byte)'a' });
        bw.Write(data.Length);
        bw.Write(data);
    }
}
