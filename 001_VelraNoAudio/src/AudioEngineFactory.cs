using Microsoft.Extensions.Logging;
using VelraNo.Core.Abstractions;

namespace VelraNo.Audio;

/// <summary>
/// Creates a BassAudioEngine when ManagedBass is available, otherwise falls back
/// to SimulatedAudioEngine. Call Create() to get an engine instance.
/// </summary>
public sealed class AudioEngineFactory : IAudioEngineFactory
{
    private readonly ILogger<AudioEngineFactory>? _logger;
    private readonly IMixerBus? _bus;

    public AudioEngineFactory(IMixerBus? bus = null, ILogger<AudioEngineFactory>? logger = null)
    {
        _bus = bus;
        _logger = logger;
    }

    /// <summary>
    /// Any exception from the BASS engine constructor, including BASS failing to initialise, yields
    /// a simulated engine instead, so this method never throws for lack of an audio device.
    /// </summary>
    public IAudioEngine Create(string? sourceName = null)
    {
        try
        {
            var engine = new BassAudioEngine(_bus, sourceName);
            _logger?.LogInformation("Using BASS audio engine (source: {Source}).", sourceName ?? "<none>");
            return engine;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "BASS unavailable; falling back to simulated audio engine.");
            return new SimulatedAudioEngine();
        }
    }
}
