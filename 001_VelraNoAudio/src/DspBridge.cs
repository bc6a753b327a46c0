/*
 * Exposes one process-wide DspProcessor through static methods, and each of them passes its
 * arguments unchanged to that instance. Every caller therefore adjusts and meters the same DSP
 * chain.
 */
namespace VelraNo.Audio;

/// <summary>Convenient static façade for DSP from Runtime/UI.</summary>
public static class DspBridge
{
    /// <summary>
    /// Created once, on first use of the class, and never replaced. Install and Detach have no
    /// wrappers here, so they are reached only through this property.
    /// </summary>
    public static DspProcessor Processor { get; } = new();

    public static void SetEq(int band, double gain) => Processor.SetEq(band, gain);
    public static void SetEqBypass(bool bypass)      => Processor.SetEqBypass(bypass);
    public static void SetGate(double thresholdDb, double attackMs, double releaseMs, bool bypass) =>
        Processor.SetGate(thresholdDb, attackMs, releaseMs, bypass);
    public static void SetCompressor(double thresholdDb, double ratio, double attackMs, double releaseMs, bool bypass) =>
        Processor.SetCompressor(thresholdDb, ratio, attackMs, releaseMs, bypass);
    public static void SetLimiter(double thresholdDb, double releaseMs, bool bypass) =>
        Processor.SetLimiter(thresholdDb, releaseMs, bypass);
    public static void SetAgc(double targetDb, double maxGainDb, bool bypass) =>
        Processor.SetAgc(targetDb, maxGainDb, bypass);
    public static void SetStereoWidth(double percent, bool bypass) =>
        Processor.SetStereoWidth(percent, bypass);
    public static void SetBassBoost(double gainDb, bool bypass) =>
        Processor.SetBassBoost(gainDb, bypass);
    public static MeterSnapshot GetMeters() => Processor.GetMeters();
}
