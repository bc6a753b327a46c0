/*
 * Runs a fixed effect chain in place on each block of a BASS channel's interleaved stereo floats:
 * EQ, gate, compressor, limiter, AGC, stereo width and bass boost, then a hard clip to [-1, 1],
 * then metering. Setters store parameters, and rebuild filters where needed, under one lock. The
 * callback copies the parameters at the start of each block, so a change applies from the next
 * block. Envelopes, AGC gain and filter history carry across blocks, while the peak, RMS and
 * correlation sums build up until GetMeters reads and resets them. Nothing is processed until
 * Install attaches the callback, and Detach or Dispose removes it.
 */
using System.Runtime.InteropServices;
using ManagedBass;

namespace VelraNo.Audio;

/// <summary>
/// Lufs is the RMS level in dBFS of the audio since the previous read, and PeakDb is the slowly
/// decaying peak in dBFS. PhaseCorrelation lies between -1 and 1; silence reads -120 dB and 0.
/// </summary>
public sealed record MeterSnapshot(double Lufs, double PeakDb, double PhaseCorrelation);

/// <summary>
/// Real-time DSP processor using BASS ChannelSetDSP.
/// EQ: low shelf / peaking bands. Gate/Compressor/Limiter: envelope-based.
/// AGC: slow makeup gain. Stereo width: M/S matrix. Bass boost: low shelf.
/// Loudness meter: rolling RMS in dBFS.
/// </summary>
public sealed class DspProcessor : IDisposable
{
    /// <summary>
    /// Fixed rate for every filter coefficient and envelope time constant. The channel's own rate
    /// is not read, so corner frequencies and timings assume 44100 Hz.
    /// </summary>
    private const int SampleRate = 44100;
    private int _channel;
    private int _dsp;

    // ---- EQ state (biquad coefficients) ----
    private double _eqLowGain  = 0;   // dB, low shelf @ 100 Hz
    private double _eqMidGain  = 0;   // dB, peak @ 1 kHz
    private double _eqHighGain = 0;   // dB, high shelf @ 6 kHz
    private bool _eqBypassed = false;
    private Biquad _lowShelf, _midPeak, _highShelf;

    // ---- Gate state ----
    private double _gateThreshold = -40; // dB
    private double _gateAttackMs  = 1;
    private double _gateReleaseMs = 50;
    private double _gateEnv = 0;
    private bool _gateBypassed = true;

    // ---- Compressor state ----
    private double _compThreshold = -20; // dB
    private double _compRatio     = 4;
    private double _compAttackMs  = 5;
    private double _compReleaseMs = 100;
    private double _compEnv = 0;
    private bool _compBypassed = false;

    // ---- Limiter state ----
    private double _limiterThreshold = -2; // dB
    private double _limiterReleaseMs = 50;
    private double _limiterEnv = 0;
    private bool _limiterBypassed = false;
    /// <summary>
    /// Added to the limiter threshold in dB before use, so the default -2 dB limits at -1 dB, about
    /// 0.891 linear.
    /// </summary>
    private const double LimiterMakeupDb = 1.0;

    // ---- AGC state ----
    private double _agcTarget   = -16; // dB
    private double _agcMaxGain  = 12;  // dB
    private bool _agcBypassed = true;
    /// <summary>
    /// Linear AGC gain carried across blocks; it starts at unity and only moves toward a block's
    /// clamped desired gain.
    /// </summary>
    private double _agcGain = 1.0;

    // ---- Stereo width ----
    private double _stereoWidth = 100; // 0..200 %
    private bool _stereoBypassed = true;

    // ---- Bass boost ----
    private double _bassBoostDb = 0;
    private Biquad _bassBoost;
    private bool _bassBypassed = true;

    // ---- Loudness / Peak meter ----
    private double _rmsSum = 0;
    private long _rmsSamples = 0;
    private double _peakLinear = 0;
    private double _corrSumLR = 0, _corrSumL2 = 0, _corrSumR2 = 0;
    private long _corrSamples = 0;

    /// <summary>
    /// Guards parameters and meter accumulators; the callback copies parameters and updates the
    /// meters under it, but updates filter and envelope state outside it.
    /// </summary>
    private readonly object _lock = new();

    // ---- Biquad coefficients ----
    private sealed class Biquad
    {
        private double _b0, _b1, _b2, _a1, _a2;
        // states, one per channel of interleaved stereo
        private readonly double[] _x1 = new double[2], _x2 = new double[2], _y1 = new double[2], _y2 = new double[2];

        public static Biquad LowShelf(int sr, double freq, double q, double gainDb)
        {
            // A = 10^(gain/40) is the square root of the linear gain, so +6 dB gives about 1.41.
            // At 0 dB A is 1, the b and a coefficients coincide and the filter passes audio
            // unchanged.
            var A = Math.Pow(10, gainDb / 40);
            var w0 = 2 * Math.PI * freq / sr;
            var alpha = Math.Sin(w0) / (2 * q);
            var cos_w0 = Math.Cos(w0);
            var sqrtA = Math.Sqrt(A);
            var b0 =       A * ((A + 1) - (A - 1) * cos_w0 + 2 * sqrtA * alpha);
            var b1 =   2 * A * ((A - 1) - (A + 1) * cos_w0);
            var b2 =       A * ((A + 1) - (A - 1) * cos_w0 - 2 * sqrtA * alpha);
            var a0 =            (A + 1) + (A - 1) * cos_w0 + 2 * sqrtA * alpha;
            var a1 =   -2 * ((A - 1) + (A + 1) * cos_w0);
            var a2 =        (A + 1) + (A - 1) * cos_w0 - 2 * sqrtA * alpha;
            return new Biquad(b0 / a0, b1 / a0, b2 / a0, a1 / a0, a2 / a0);
        }

        /// <summary>
        /// Same structure as LowShelf with the signs rearranged so the gain applies above freq
        /// instead of below; at 0 dB it too passes audio unchanged.
        /// </summary>
        public static Biquad HighShelf(int sr, double freq, double q, double gainDb)
        {
            var A = Math.Pow(10, gainDb / 40);
            var w0 = 2 * Math.PI * freq / sr;
            var alpha = Math.Sin(w0) / (2 * q);
            var cos_w0 = Math.Cos(w0);
            var sqrtA = Math.Sqrt(A);
            var b0 =      A * ((A + 1) + (A - 1) * cos_w0 + 2 * sqrtA * alpha);
            var b1 =  -2 * A * ((A - 1) + (A + 1) * cos_w0);
            var b2 =      A * ((A + 1) + (A - 1) * cos_w0 - 2 * sqrtA * alpha);
            var a0 =           (A + 1) - (A - 1) * cos_w0 + 2 * sqrtA * alpha;
            var a1 =   2 * ((A - 1) - (A + 1) * cos_w0);
            var a2 =       (A + 1) - (A - 1) * cos_w0 - 2 * sqrtA * alpha;
            return new Biquad(b0 / a0, b1 / a0, b2 / a0, a1 / a0, a2 / a0);
        }

        public static Biquad Peaking(int sr, double freq, double bw, double gainDb)
        {
            var A = Math.Pow(10, gainDb / 40);
            var w0 = 2 * Math.PI * freq / sr;
            // Bandwidth bw is in octaves; the Ln(2) term and sinh spread turn it into the filter's
            // alpha.
            var alpha = Math.Sin(w0) * Math.Sinh(Math.Log(2) / 2 * bw * w0 / Math.Sin(w0));
            var cos_w0 = Math.Cos(w0);
            var b0 = 1 + alpha * A;
            var b1 = -2 * cos_w0;
            var b2 = 1 - alpha * A;
            var a0 = 1 + alpha / A;
            var a1 = -2 * cos_w0;
            var a2 = 1 - alpha / A;
            return new Biquad(b0 / a0, b1 / a0, b2 / a0, a1 / a0, a2 / a0);
        }

        private Biquad(double b0, double b1, double b2, double a1, double a2)
        { _b0 = b0; _b1 = b1; _b2 = b2; _a1 = a1; _a2 = a2; }

        /// <summary>
        /// Direct form I; the two input and two output samples of history are kept per channel c (0
        /// left, 1 right), so interleaved stereo is filtered as two continuous signals.
        /// </summary>
        public double Process(double x, int c)
        {
            var y = _b0 * x + _b1 * _x1[c] + _b2 * _x2[c] - _a1 * _y1[c] - _a2 * _y2[c];
            _x2[c] = _x1[c]; _x1[c] = x; _y2[c] = _y1[c]; _y1[c] = y;
            return y;
        }
    }

    /// <summary>
    /// Builds the three EQ bands and the bass shelf at their 0 dB defaults, so each filter is a
    /// pass-through until a setter changes its gain.
    /// </summary>
    public DspProcessor()
    {
        _lowShelf  = Biquad.LowShelf(SampleRate, 100, 0.7, _eqLowGain);
        _midPeak   = Biquad.Peaking(SampleRate, 1000, 1.0, _eqMidGain);
        _highShelf = Biquad.HighShelf(SampleRate, 6000, 0.7, _eqHighGain);
        _bassBoost = Biquad.LowShelf(SampleRate, 120, 0.7, _bassBoostDb);
    }

    public void Install(int channel)
    {
        if (channel == 0) return;
        lock (_lock)
        {
            _channel = channel;
            // The returned DSP handle is stored so Detach can remove this callback from the same
            // channel. A zero channel returns early and leaves the earlier handles in place.
            _dsp = Bass.ChannelSetDSP(channel, DspCallback, IntPtr.Zero);
        }
    }

    public void Detach()
    {
        // Clears the stored handle and takes the DSP off that BASS channel, outside the lock that
        // the callback also takes.
        int channel;
        lock (_lock) { channel = _channel; _channel = 0; }
        if (channel != 0) Bass.ChannelRemoveDSP(channel, _dsp);
    }

    public void SetEq(int band, double gainDb)
    {
        lock (_lock)
        {
            // Bands 0, 1 and 2 are the 100 Hz low shelf, the 1 kHz peak and the 6 kHz high shelf;
            // any other band number is ignored. A rebuilt filter starts with empty history.
            switch (band)
            {
                case 0: _eqLowGain = gainDb;  _lowShelf  = Biquad.LowShelf(SampleRate, 100, 0.7, gainDb); break;
                case 1: _eqMidGain = gainDb;   _midPeak   = Biquad.Peaking(SampleRate, 1000, 1.0, gainDb); break;
                case 2: _eqHighGain = gainDb;  _highShelf = Biquad.HighShelf(SampleRate, 6000, 0.7, gainDb); break;
            }
        }
    }

    public void SetEqBypass(bool bypass) { lock (_lock) _eqBypassed = bypass; }

    public void SetGate(double thresholdDb, double attackMs, double releaseMs, bool bypass)
    {
        lock (_lock)
        {
            _gateThreshold = thresholdDb;
            // Floors of 0.1 ms attack and 1 ms release apply here. EnvelopeCoeff then raises the
            // time constants further, to at least 0.5 ms and 1 ms.
            _gateAttackMs = Math.Max(0.1, attackMs);
            _gateReleaseMs = Math.Max(1, releaseMs);
            _gateBypassed = bypass;
        }
    }

    public void SetCompressor(double thresholdDb, double ratio, double attackMs, double releaseMs, bool bypass)
    {
        lock (_lock)
        {
            _compThreshold = thresholdDb;
            // A ratio below 1 becomes 1, which makes the reduction factor 1 - 1/ratio zero, so the
            // compressor leaves audio unchanged.
            _compRatio = Math.Max(1, ratio);
            _compAttackMs = Math.Max(0.1, attackMs);
            _compReleaseMs = Math.Max(1, releaseMs);
            _compBypassed = bypass;
        }
    }

    public void SetLimiter(double thresholdDb, double releaseMs, bool bypass)
    {
        lock (_lock)
        {
            _limiterThreshold = thresholdDb;
            _limiterReleaseMs = Math.Max(1, releaseMs);
            _limiterBypassed = bypass;
        }
    }

    public void SetAgc(double targetDb, double maxGainDb, bool bypass)
    {
        lock (_lock)
        {
            _agcTarget = targetDb;
            // A negative ceiling becomes 0 dB, which clamps every desired gain to exactly 1, so
            // the AGC gain settles toward unity.
            _agcMaxGain = Math.Max(0, maxGainDb);
            _agcBypassed = bypass;
        }
    }

    public void SetStereoWidth(double percent, bool bypass)
    {
        lock (_lock)
        {
            _stereoWidth = Math.Clamp(percent, 0, 200);
            _stereoBypassed = bypass;
        }
    }

    public void SetBassBoost(double gainDb, bool bypass)
    {
        lock (_lock)
        {
            _bassBoostDb = Math.Clamp(gainDb, -12, 12);
            _bassBypassed = bypass;
            // Rebuilt even when only the bypass flag changes, which clears the shelf's filter
            // history.
            _bassBoost = Biquad.LowShelf(SampleRate, 120, 0.7, _bassBoostDb);
        }
    }

    private void DspCallback(int handle, int channel, IntPtr buffer, int length, IntPtr user)
    {
        if (length <= 0 || buffer == IntPtr.Zero) return;
        // length is in bytes and each float is 4 bytes, so samples counts floats across both
        // channels. For example, 4096 bytes give 1024 floats, or 512 frames.
        var samples = length / 4; // stereo float = 8 bytes per sample-pair
        if (samples == 0) return;
        var data = new float[samples];
        Marshal.Copy(buffer, data, 0, samples);

        // snapshot parameters under lock
        bool eqOn, gateOn, compOn, limOn, agcOn, stereoOn, bassOn;
        double gThresh, gAtkMs, gRelMs;
        double cThresh, cRatio, cAtkMs, cRelMs;
        double lThresh, lRelMs;
        double agcTgt, agcMax;
        double stereoWidth;

        lock (_lock)
        {
            eqOn = !_eqBypassed;
            gateOn = !_gateBypassed;
            compOn = !_compBypassed;
            limOn = !_limiterBypassed;
            agcOn = !_agcBypassed;
            stereoOn = !_stereoBypassed;
            bassOn = !_bassBypassed;

            gThresh = _gateThreshold;
            gAtkMs = _gateAttackMs;
            gRelMs = _gateReleaseMs;

            cThresh = _compThreshold;
            cRatio = _compRatio;
            cAtkMs = _compAttackMs;
            cRelMs = _compReleaseMs;

            lThresh = _limiterThreshold;
            lRelMs = _limiterReleaseMs;

            agcTgt = _agcTarget;
            agcMax = _agcMaxGain;

            stereoWidth = _stereoWidth;
        }

        // 1) EQ (filters mutate internal state — process in forward order)
        if (eqOn)
        {
            // The filter references are read once per block, so a filter replaced during this loop
            // takes effect from the next block. i % 2 sends even indices to the left history and
            // odd ones to the right.
            var lf = _lowShelf;
            var pf = _midPeak;
            var hf = _highShelf;
            for (var i = 0; i < samples; i++)
            {
                var s = data[i];
                s = (float)lf.Process(s, i % 2);
                s = (float)pf.Process(s, i % 2);
                s = (float)hf.Process(s, i % 2);
                data[i] = s;
            }
        }

        // 2) GATE
        if (gateOn)
        {
            // The threshold is converted to linear amplitude, so -40 dB gives 0.01. A sample is
            // zeroed while the envelope is below it.
            var gateLin = DbToLinear(gThresh);
            var atk = EnvelopeCoeff(gAtkMs, "attack");
            var rel = EnvelopeCoeff(gRelMs, "release");
            for (var i = 0; i < samples; i++)
            {
                var absV = Math.Abs(data[i]);
                _gateEnv = absV > _gateEnv ? _gateEnv + (absV - _gateEnv) * atk
                                            : _gateEnv + (absV - _gateEnv) * rel;
                if (_gateEnv < gateLin) data[i] = 0f;
            }
        }

        // 3) COMPRESSOR
        if (compOn)
        {
            var thrLo = DbToLinear(cThresh);
            var atk = EnvelopeCoeff(cAtkMs, "attack");
            var rel = EnvelopeCoeff(cRelMs, "release");
            // The fraction of the overshoot in dB that gets removed: 1 - 1/4 = 0.75 for the
            // default ratio of 4.
            var ratio = (1.0 - 1.0 / cRatio);
            for (var i = 0; i < samples; i++)
            {
                var absV = Math.Abs(data[i]);
                _compEnv = absV > _compEnv ? _compEnv + (absV - _compEnv) * atk
                                            : _compEnv + (absV - _compEnv) * rel;
                if (_compEnv > thrLo)
                {
                    // With a -20 dB threshold, ratio 4 and an envelope at -8 dB, the overshoot is
                    // 12 dB, so the gain is -12 * 0.75 = -9 dB, applied to the current sample
                    // only.
                    var gain = -(Db(_compEnv) - Db(thrLo)) * ratio;
                    data[i] *= (float)DbToLinear(gain);
                }
            }
        }

        // 4) LIMITER
        if (limOn)
        {
            var limLin = DbToLinear(lThresh + LimiterMakeupDb);
            var rel = EnvelopeCoeff(lRelMs, "release");
            for (var i = 0; i < samples; i++)
            {
                var absV = Math.Abs(data[i]);
                // Attack is instant: a louder sample sets the envelope to its own level, and only
                // the fall is smoothed by the release coefficient.
                _limiterEnv = absV > _limiterEnv ? absV : _limiterEnv + (absV - _limiterEnv) * rel;
                if (_limiterEnv > limLin)
                {
                    var overDb = Db(_limiterEnv) - Db(limLin);
                    // The reduction equals the overshoot in dB, capped at 20 dB. For example, a 0
                    // dB peak against the default -1 dB ceiling is cut by 1 dB, to about 0.891.
                    var gain = DbToLinear(-Math.Min(20.0, overDb));
                    data[i] *= (float)gain;
                }
            }
        }

        // 5) AGC — simple feed-forward: level above target -> reduce gain
        if (agcOn)
        {
            var target = DbToLinear(agcTgt);
            var maxGain = DbToLinear(agcMax);
            // compute block RMS
            double sumSquares = 0;
            // Sums L² + R² per frame and divides by the frame count, giving the RMS of the two
            // channels' combined power. Identical channels at full scale read about 1.41.
            for (var i = 0; i < samples; i += 2) { sumSquares += data[i] * data[i] + data[i + 1] * data[i + 1]; }
            var blockRms = samples > 0 ? Math.Sqrt(sumSquares / (samples / 2)) : 0;
            if (blockRms > 1e-6)
            {
                var desired = target / blockRms;
                // With the defaults, the -16 dB target is about 0.158 and the 12 dB ceiling about
                // 3.98, so a block RMS of 0.05 asks for 3.17. The stored gain then moves 2 % of
                // the gap per block. A block at or below 1e-6 leaves the gain unchanged but still
                // has it applied.
                desired = Math.Clamp(desired, 1.0 / maxGain, maxGain);
                // smooth the gain
                _agcGain += (desired - _agcGain) * 0.02;
            }
            for (var i = 0; i < samples; i++)
                data[i] *= (float)_agcGain;
        }

        // 6) STEREO WIDTH — M/S matrix
        if (stereoOn)
        {
            var frames = samples / 2;
            // Mid is the channel average and side is half the difference. widthAmt 1 returns the
            // original L and R, 0 sets both channels to the mid (mono), and 2 doubles the side.
            var widthAmt = Math.Clamp(stereoWidth, 0.0, 200.0) / 100.0;
            for (var f = 0; f < frames; f++)
            {
                var li = f * 2;
                var ri = f * 2 + 1;
                var m = (data[li] + data[ri]) * 0.5f;
                var sd = (data[li] - data[ri]) * 0.5f;
                data[li] = m + sd * (float)widthAmt;
                data[ri] = m - sd * (float)widthAmt;
            }
        }

        // 7) BASS BOOST
        if (bassOn)
        {
            var bf = _bassBoost;
            for (var i = 0; i < samples; i++)
            {
                data[i] = (float)bf.Process(data[i], i % 2);
            }
        }

        // clamp to [-1, 1]
        for (var i = 0; i < samples; i++)
        {
            // Hard clip after all stages, so neither the meters nor BASS see a sample beyond full
            // scale.
            if (data[i] > 1f) data[i] = 1f;
            else if (data[i] < -1f) data[i] = -1f;
        }

        // metering (track peak + rms + correlation)
        // Under the lock, as GetMeters reads and resets these accumulators there.
        lock (_lock)
        {
            var peakFrames = samples / 2;
            for (var f = 0; f < peakFrames; f++)
            {
                var li = f * 2;
                var ri = f * 2 + 1;
                float l = data[li], r = data[ri];
                var aL = Math.Abs(l);
                var aR = Math.Abs(r);
                if (aL > _peakLinear) _peakLinear = aL;
                if (aR > _peakLinear) _peakLinear = aR;

                _rmsSum += l * l + r * r;
                _rmsSamples += 2;

                _corrSumLR += l * r;
                _corrSumL2 += l * l;
                _corrSumR2 += r * r;
                _corrSamples += 1;
            }
        }

        Marshal.Copy(data, 0, buffer, samples);
    }

    public MeterSnapshot GetMeters()
    {
        double lufs, maxDb, corr;
        lock (_lock)
        {
            if (_rmsSamples > 0)
            {
                // RMS over every metered float since the last call, converted with 20·log10; for
                // example, an RMS of 0.1 reads -20. No samples reads -120.
                var mean = Math.Sqrt(_rmsSum / _rmsSamples);
                lufs = mean > 1e-9 ? 20 * Math.Log10(mean) : -120;
            }
            else
            {
                lufs = -120;
            }
            // The peak is never reset, only decayed below, so it holds the highest sample seen
            // while falling by 0.05 % per read.
            maxDb = _peakLinear > 1e-9 ? 20 * Math.Log10(_peakLinear) : -120;

            if (_corrSamples > 0 && _corrSumL2 > 0 && _corrSumR2 > 0)
            {
                // Normalized cross-correlation: identical channels give 1 and one inverted channel
                // gives -1. A silent channel gives 0 through the else branch.
                corr = _corrSumLR / Math.Sqrt(_corrSumL2 * _corrSumR2);
                corr = Math.Clamp(corr, -1, 1);
            }
            else
            {
                corr = 0;
            }

            // decay peak meter slightly each readout (so UI sees motion)
            _peakLinear *= 0.9995;
            _rmsSum = 0; _rmsSamples = 0;
            _corrSumLR = 0; _corrSumL2 = 0; _corrSumR2 = 0; _corrSamples = 0;
        }
        return new MeterSnapshot(lufs, maxDb, corr);
    }

    /// <summary>
    /// Values at or below 1e-9 map to a -120 dB floor instead of negative infinity.
    /// </summary>
    private static double Db(double linear) => linear > 1e-9 ? 20 * Math.Log10(linear) : -120;
    private static double DbToLinear(double db) => Math.Pow(10, db / 20.0);
    private static double EnvelopeCoeff(double ms, string kind)
    {
        var τ = ms / 1000.0;
        // One-pole coefficient from a time constant of a third of the given time, floored at 0.5
        // ms for attack and 1 ms for any other kind. For example, a 5 ms attack gives k ≈ 1.67 ms
        // and about 0.0135 per sample, and a 100 ms release gives about 0.00068.
        var k = kind == "attack" ? Math.Max(0.0005, τ / 3.0) : Math.Max(0.001, τ / 3.0);
        return 1.0 - Math.Exp(-1.0 / (k * SampleRate));
    }

    public void Dispose()
    {
        Detach();
    }
}
