// Stand-in for the BASS_FX add-on of the BASS audio library: the biquad filter effect, as a
// peaking EQ run on its channel's blocks.
using System.Runtime.InteropServices;

namespace ManagedBass.Fx;

public enum BQFType { PeakingEQ }

[Flags]
public enum FXChannelFlags { All = -1 }

public sealed class BQFEffect : IDisposable
{
    private int _channel;
    private int _dsp;
    private ChannelInfo _info;
    private double[] _x1 = [], _x2 = [], _y1 = [], _y2 = [];

    public BQFType EffectType { get; set; }
    /// <summary>Centre frequency in Hz.</summary>
    public float Center { get; set; }
    /// <summary>Gain in dB at the centre.</summary>
    public float Gain { get; set; }
    public double Q { get; set; }
    public FXChannelFlags Channels { get; set; }

    public void ApplyOn(int channel)
    {
        Dispose();
        if (!Bass.ChannelGetInfo(channel, out _info)) return;
        _channel = channel;
        _x1 = new double[_info.Channels];
        _x2 = new double[_info.Channels];
        _y1 = new double[_info.Channels];
        _y2 = new double[_info.Channels];
        _dsp = Bass.ChannelSetDSP(channel, Filter);
    }

    public void Dispose()
    {
        if (_dsp != 0) Bass.ChannelRemoveDSP(_channel, _dsp);
        _dsp = 0;
    }

    private void Filter(int handle, int channel, IntPtr buffer, int length, IntPtr user)
    {
        // Peaking EQ biquad, recomputed per block so changes to Center, Gain and Q take effect.
        var a = Math.Pow(10, Gain / 40.0);
        var w0 = 2 * Math.PI * Center / _info.Frequency;
        var alpha = Math.Sin(w0) / (2 * Q);
        var a0 = 1 + alpha / a;
        var b0 = (1 + alpha * a) / a0;
        var b1 = -2 * Math.Cos(w0) / a0;
        var b2 = (1 - alpha * a) / a0;
        var a1 = b1;
        var a2 = (1 - alpha / a) / a0;

        var isFloat = _info.Flags.HasFlag(BassFlags.Float);
        var data = new byte[length];
        Marshal.Copy(buffer, data, 0, length);
        var samples = Samples.FromBytes(data, isFloat);
        for (var i = 0; i < samples.Length; i++)
        {
            var c = i % _info.Channels;
            double x = samples[i];
            var y = b0 * x + b1 * _x1[c] + b2 * _x2[c] - a1 * _y1[c] - a2 * _y2[c];
            _x2[c] = _x1[c]; _x1[c] = x;
            _y2[c] = _y1[c]; _y1[c] = y;
            samples[i] = (float)y;
        }
        Samples.ToBytes(samples, data, isFloat);
        Marshal.Copy(data, 0, buffer, length);
    }
}
