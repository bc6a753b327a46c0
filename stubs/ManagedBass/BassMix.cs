// Stand-in for the BASSmix add-on of the BASS audio library: mixers that sum their playing sources.
namespace ManagedBass.Mix;

public static class BassMix
{
    public static int CreateMixerStream(int frequency, int channels, BassFlags flags)
    {
        if (!Bass.Initialized) return Bass.FailHandle(Errors.Init);
        return Bass.Register(new MixerChannel(frequency, channels, flags));
    }

    /// <summary>Adds a decoding source; its rate and channel count are brought to the mixer's whatever the flags.</summary>
    public static bool MixerAddChannel(int handle, int channel, BassFlags flags)
    {
        if (Bass.Get(handle) is not MixerChannel mixer || Bass.Get(channel) is not { } source)
            return Bass.Fail(Errors.Handle);
        if (!source.Flags.HasFlag(BassFlags.Decode)) return Bass.Fail(Errors.Decode);
        if (source.Mixer is not null) return Bass.Fail(Errors.Already);
        mixer.Add(source);
        return Bass.Ok();
    }

    public static bool MixerRemoveChannel(int handle)
    {
        if (Bass.Get(handle)?.Mixer is not { } mixer) return Bass.Fail(Errors.Handle);
        mixer.Remove(Bass.Get(handle)!);
        return Bass.Ok();
    }
}
