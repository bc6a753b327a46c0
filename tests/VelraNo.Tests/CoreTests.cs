/*
 * Checks core models and settings without audio or network. It covers SettingsService
 * round-tripping typed and free-form values and its handling of unreadable, stale and missing
 * files. It also covers clock segment lookup, conversions between queue, playlist and metadata
 * records, and the derived texts and change notifications of CartItem, StreamProfile and
 * RelayConfig. Settings files go into a per-instance temp folder that Dispose removes with its
 * contents.
 */
using System.ComponentModel;
using VelraNo.Core;
using VelraNo.Core.Models;

namespace VelraNo.Tests;

public sealed class CoreTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("velrano-core").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Settings_SaveAndLoad_RoundTripTypedAndFreeFormValues()
    {
        // The sub folder does not exist yet, so Save has to create it.
        var file = Path.Combine(_dir, "sub", "settings.json");
        var saved = new SettingsService(file)
        {
            DefaultStreamServer = "127.0.0.1",
            DefaultStreamPort = 8010,
            DefaultEqLow = 3.5,
            WatchIntervalSeconds = 90,
            SelectedStationIds = ["a", "b"],
        };
        saved.SetValue("Deck.Layout", new List<int> { 1, 2 });
        saved.Save();

        var loaded = new SettingsService(file);
        loaded.Load();

        Assert.Equal("127.0.0.1", loaded.DefaultStreamServer);
        Assert.Equal(8010, loaded.DefaultStreamPort);
        Assert.Equal(3.5, loaded.DefaultEqLow);
        Assert.Equal(90, loaded.WatchIntervalSeconds);
        Assert.Equal(["a", "b"], loaded.SelectedStationIds);
        Assert.Equal([1, 2], loaded.GetValue("Deck.Layout", new List<int>()));
        // Typed properties can also be read by name through GetValue.
        Assert.Equal(8010, loaded.GetValue("DefaultStreamPort", 0));
        Assert.Equal("none", loaded.GetValue("Missing", "none"));
        // A stored string requested as an int yields the fallback instead of throwing.
        Assert.Equal(-1, loaded.GetValue("DefaultStreamServer", -1));

        // A bare file name is saved in the current folder.
        var bare = $"velrano-{Guid.NewGuid():N}.json";
        try
        {
            new SettingsService(bare) { Theme = "Light" }.Save();
            var reloaded = new SettingsService(bare);
            reloaded.Load();
            Assert.Equal("Light", reloaded.Theme);
        }
        finally
        {
            // A bare name lands in the working directory, outside the temp folder, so it is
            // deleted here.
            File.Delete(bare);
        }
    }

    [Fact]
    public void Settings_BrokenFileOrReplacedHost_KeepDefaults()
    {
        var broken = Path.Combine(_dir, "broken.json");
        File.WriteAllText(broken, "{ not json");
        var settings = new SettingsService(broken);
        settings.Load();
        // An unparseable file leaves the defaults, port 8000 and the Dark theme, and Load does not
        // throw.
        Assert.Equal(8000, settings.DefaultStreamPort);
        Assert.Equal("Dark", settings.Theme);

        var stale = Path.Combine(_dir, "stale.json");
        File.WriteAllText(stale, """{ "ApiBaseUrl": "https://API.Calmenex.example/v1", "Theme": "Light" }""");
        settings = new SettingsService(stale);
        settings.Load();
        // The stored ApiBaseUrl is replaced by the default, while other values from the same file
        // still load.
        Assert.Equal(AppConstants.DefaultApiBaseUrl, settings.ApiBaseUrl);
        Assert.Equal("Light", settings.Theme);

        // Loading a file that does not exist must not throw.
        new SettingsService(Path.Combine(_dir, "absent.json")).Load();
    }

    [Fact]
    public void ClockTemplate_ActiveAt_FindsSegment()
    {
        // The second argument is an end time, not a length: Morning spans 8:00 to 9:00, and
        // ActiveAt at 9:00 is null, so the end is exclusive.
        var news = new ClockSegment(TimeSpan.FromHours(0), TimeSpan.FromMinutes(15), "News");
        var night = new ClockSegment(TimeSpan.FromHours(23), TimeSpan.FromHours(1), "Night");
        var clock = new ClockTemplate("c", "Clock", [news, night, new ClockSegment(TimeSpan.FromHours(8), TimeSpan.FromHours(9), "Morning")]);

        Assert.Same(news, clock.ActiveAt(TimeSpan.Zero));
        // 0:15 falls outside News [0:00, 0:15) and inside Night, which runs from 23:00 across
        // midnight to 1:00.
        Assert.Same(night, clock.ActiveAt(TimeSpan.FromMinutes(15)));
        Assert.Same(night, clock.ActiveAt(new TimeSpan(23, 30, 0)));
        Assert.Equal("Morning", clock.ActiveAt(TimeSpan.FromHours(8))?.Category);
        Assert.Null(clock.ActiveAt(TimeSpan.FromHours(9)));
    }

    [Fact]
    public void QueueAndLibraryItems_Convert()
    {
        var fromFile = QueuedTrack.FromFile("/music/Intro.mp3");
        // For a bare file, the Id is the path, the Title is the file name without its extension,
        // and an unknown duration shows as --:--.
        Assert.Equal(("/music/Intro.mp3", "Intro", "--:--"), (fromFile.Id, fromFile.Title, fromFile.DurationText));

        var item = new PlaylistItem("7", "Song", "Band", "LP", TimeSpan.FromSeconds(222), "/m/Song.M4A");
        var queued = QueuedTrack.FromPlaylistItem(item);
        Assert.Equal("Band - Song", queued.Title);
        // 222 s becomes 3 min 42 s, shown without zero-padding the minutes.
        Assert.Equal("3:42", queued.DurationText);
        Assert.Equal("/m/Song.M4A", queued.ToPlaylistItem().FilePath);
        // When the item has no path, its Id stands in as the file path.
        Assert.Equal("7", QueuedTrack.FromPlaylistItem(new PlaylistItem("7", "Song")).FilePath);

        var meta = TrackMetadata.FromPlaylistItem(item);
        // The extension is matched case-insensitively, so .M4A maps to Aac.
        Assert.Equal((AudioFormat.Aac, "Song.M4A", QueueStatus.None), (meta.FileFormat, meta.Filename, meta.QueueStatus));
        Assert.Equal(item, meta.ToPlaylistItem());
        Assert.Equal(AudioFormat.Mp3, TrackMetadata.FromPlaylistItem(item with { FilePath = "/m/A.MP3" }).FileFormat);
        Assert.Equal(AudioFormat.Unknown, TrackMetadata.FromPlaylistItem(item with { FilePath = null }).FileFormat);
    }

    [Fact]
    public void CartItem_TextsAndNotifications()
    {
        var cart = new CartItem("1", "Jingle", "Ids", "", "#fff");
        var changed = new List<string?>();
        cart.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        Assert.Equal(("No fade", "Off", false), (cart.FadeText, cart.TimerText, cart.HasFile));
        cart.FadeOutMs = 1500;
        cart.TimerIntervalMinutes = 15;
        cart.TimerEnabled = true;
        cart.FilePath = "/carts/id.wav";
        cart.FilePath = "/carts/id.wav";

        Assert.Equal(("1.5s fade", "Every 15 min", true), (cart.FadeText, cart.TimerText, cart.HasFile));
        // Each change is followed by the properties derived from it. The repeated FilePath
        // assignment with an equal value raises nothing.
        Assert.Equal(["FadeOutMs", "FadeText", "TimerIntervalMinutes", "TimerText", "TimerEnabled", "TimerText", "FilePath", "HasFile"], changed);
    }

    [Fact]
    public void StreamProfileRelayAndPluginNames()
    {
        var profile = new StreamProfile { EncoderPlugin = EncoderPluginType.Wma, ChannelMode = ChannelMode.Joint };
        // Joint channel mode counts as 2 channels.
        Assert.Equal((AudioCodec.Wav, 2), (profile.Format, profile.Channels));
        profile.EncoderPlugin = EncoderPluginType.LegacyMp3Acm;
        profile.Channels = 1;
        Assert.Equal((AudioCodec.Mp3, ChannelMode.Mono), (profile.Format, profile.ChannelMode));
        Assert.Equal(AudioCodec.Ogg, new StreamProfile { EncoderPlugin = EncoderPluginType.OggVorbis }.Format);

        var relay = new RelayConfig();
        var events = 0;
        relay.PropertyChanged += (_, _) => events++;
        relay.ListenerCount = 4;
        relay.ListenerCount = 4;
        relay.ListenerCount = 0;
        // Setting 4, then 4 again, then 0 raises only two events, because an equal value is not
        // reported.
        Assert.Equal(2, events);

        Assert.Equal("OGG (Vorbis)", EncoderPluginType.OggVorbis.ToDisplayName());
        // An undefined enum value displays as its number.
        Assert.Equal("99", ((EncoderPluginType)99).ToDisplayName());
    }
}
