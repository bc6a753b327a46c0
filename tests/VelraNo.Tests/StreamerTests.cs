/*
 * Tests IcecastStreamer on its own against a TcpListener acting as the server, feeding it
 * ready-made encoded bytes instead of a mixer. The static helpers build the test Station and read
 * or write ASCII protocol lines, and PipelineTests reuses them. The tests cover the Icecast PUT
 * handshake and metadata request, a rejected login, a restart while an old pump is still blocked,
 * the Shoutcast v1 password handshake, the DJ port login, and the options each encoder provider
 * lists.
 */
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using VelraNo.Core.Abstractions;
using VelraNo.Core.Models;
using VelraNo.Streaming;
using VelraNo.Streaming.EncoderProviders;

namespace VelraNo.Tests;

public sealed class StreamerTests : IDisposable
{
    private readonly TcpListener _server = new(IPAddress.Loopback, 0);

    public StreamerTests() => _server.Start();

    private int Port => ((IPEndPoint)_server.LocalEndpoint).Port;

    public void Dispose() => _server.Stop();

    /// <summary>
    /// The station is MP3 at 128 kbps on mount "live" with genre Jazz. A djPort of 0 means none.
    /// </summary>
    internal static Station Station(int port, StreamType type = StreamType.Icecast, int djPort = 0) =>
        new("s1", "Velra FM", type, 128, 0, StationStatus.Offline,
            new StreamConnection("127.0.0.1", port, "source", "hackme", "live", AudioCodec.Mp3, 128), "Jazz", DjPort: djPort);

    internal static async Task<string> ReadLineAsync(Stream s)
    {
        var bytes = new List<byte>();
        var one = new byte[1];
        // Reading one byte at a time consumes nothing past the line, which matters because audio
        // follows on the same stream. The \r is dropped, and reading stops at \n or at the end of
        // the stream.
        while (await s.ReadAsync(one) == 1 && one[0] != '\n')
            if (one[0] != '\r') bytes.Add(one[0]);
        return Encoding.ASCII.GetString(bytes.ToArray());
    }

    internal static async Task<List<string>> ReadHeadAsync(Stream s)
    {
        var lines = new List<string>();
        // The head ends at the first empty line. On a closed stream, ReadLineAsync returns an
        // empty string, which also ends the loop.
        for (var line = await ReadLineAsync(s); line.Length > 0; line = await ReadLineAsync(s))
            lines.Add(line);
        return lines;
    }

    internal static Task WriteAsync(Stream s, string text) => s.WriteAsync(Encoding.ASCII.GetBytes(text)).AsTask();

    /// <summary>Encoded audio whose pending read ends only when the test lets it, whatever the token.</summary>
    private sealed class HeldAudio(Task end) : MemoryStream
    {
        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            // The token is ignored, so StopAsync cannot end this read through cancellation, only
            // completion of the task can.
            await end;
            return 0;
        }
    }

    private static Task<StreamingStatus> WaitFor(IcecastStreamer streamer, Func<StreamingStatus, bool> match)
    {
        var tcs = new TaskCompletionSource<StreamingStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler stays subscribed after a match. TrySetResult keeps only the first matching
        // status.
        streamer.StatusChanged += (_, s) => { if (match(s)) tcs.TrySetResult(s); };
        return tcs.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task Icecast_PutHandshake_PumpsAudioAndPushesMetadata()
    {
        // The bytes repeat 0 to 255, so a dropped or shifted byte shows up in the body comparison.
        var audio = Enumerable.Range(0, 20000).Select(i => (byte)i).ToArray();
        var server = Task.Run(async () =>
        {
            using var client = await _server.AcceptTcpClientAsync();
            var net = client.GetStream();
            var head = await ReadHeadAsync(net);
            await WriteAsync(net, "HTTP/1.0 200 OK\r\n\r\n");
            var body = new MemoryStream();
            // The server reads until the streamer closes the connection.
            await net.CopyToAsync(body);
            return (head, body.ToArray());
        });
        using var streamer = new IcecastStreamer();
        var states = new List<StreamerState>();
        streamer.StatusChanged += (_, s) => states.Add(s.State);
        // Subscribing before StartAsync ensures no status is missed.
        var done = WaitFor(streamer, s => s.BytesSent == audio.Length);

        await streamer.StartAsync(new MemoryStream(audio), Station(Port));

        var status = await done;
        // Once the source stream is used up, the streamer ends Disconnected, after exactly
        // Connecting and Connected.
        Assert.Equal(StreamerState.Disconnected, status.State);
        Assert.Equal([StreamerState.Connecting, StreamerState.Connected, StreamerState.Disconnected], states);
        var (head, body) = await server;
        // Basic authentication is the Base64 of the username and password joined by a colon.
        var auth = Convert.ToBase64String(Encoding.ASCII.GetBytes("source:hackme"));
        Assert.Equal("PUT /live HTTP/1.1", head[0]);
        Assert.Contains($"Authorization: Basic {auth}", head);
        Assert.Contains("Content-Type: audio/mpeg", head);
        Assert.Contains("ice-name: Velra FM", head);
        Assert.Contains("ice-genre: Jazz", head);
        Assert.Contains("ice-bitrate: 128", head);
        Assert.Equal(audio, body);

        var metadata = Task.Run(async () =>
        {
            using var client = await _server.AcceptTcpClientAsync();
            var net = client.GetStream();
            var request = await ReadHeadAsync(net);
            await WriteAsync(net, "HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
            return request;
        });
        await streamer.UpdateMetadataAsync("Band - Song & More");
        var request = await metadata;
        // The space is sent as %20 and the ampersand as %26, so the title cannot split the query.
        Assert.Equal("GET /admin/metadata?mode=updinfo&mount=/live&song=Band%20-%20Song%20%26%20More HTTP/1.1", request[0]);
        Assert.Contains($"Authorization: Basic {auth}", request);
        Assert.Null(streamer.Status.ErrorMessage);
    }

    [Fact]
    public async Task Icecast_Rejected_ReportsErrorWithServerLine()
    {
        var server = Task.Run(async () =>
        {
            using var client = await _server.AcceptTcpClientAsync();
            var net = client.GetStream();
            await ReadHeadAsync(net);
            await WriteAsync(net, "HTTP/1.0 401 Unauthorized\r\n\r\n");
        });
        using var streamer = new IcecastStreamer();

        await streamer.StartAsync(new MemoryStream(new byte[100]), Station(Port));
        await server;

        Assert.Equal(StreamerState.Error, streamer.Status.State);
        // The error message carries the status code and the server's status line in quotes.
        Assert.Contains("HTTP 401: \"HTTP/1.0 401 Unauthorized\"", streamer.Status.ErrorMessage);
    }

    [Fact]
    public async Task Icecast_StopThenRestart_TheOldPumpLeavesTheNewConnection()
    {
        var server = Task.Run(async () =>
        {
            using var first = await _server.AcceptTcpClientAsync();
            await ReadHeadAsync(first.GetStream());
            await WriteAsync(first.GetStream(), "HTTP/1.0 200 OK\r\n\r\n");
            using var second = await _server.AcceptTcpClientAsync();
            var net = second.GetStream();
            await ReadHeadAsync(net);
            await WriteAsync(net, "HTTP/1.0 200 OK\r\n\r\n");
            var body = new MemoryStream();
            await net.CopyToAsync(body);
            return body.Length;
        });
        using var streamer = new IcecastStreamer();
        var oldEnd = new TaskCompletionSource();
        using var newEncoder = new AnonymousPipeServerStream(PipeDirection.Out);
        using var newAudio = new AnonymousPipeClientStream(PipeDirection.In, newEncoder.ClientSafePipeHandle);

        await streamer.StartAsync(new HeldAudio(oldEnd.Task), Station(Port));
        // The delay lets the old pump start its held read before the stop.
        await Task.Delay(200);
        await streamer.StopAsync();
        await streamer.StartAsync(newAudio, Station(Port));
        // The restart connects even though the old pump's read is still pending.
        Assert.Equal(StreamerState.Connected, streamer.Status.State);
        // The old pump ends after the restart.
        oldEnd.SetResult();
        // The old pump then finishes. It must not change the status, count bytes or close the new
        // connection.
        await Task.Delay(200);
        var done = WaitFor(streamer, s => s.State != StreamerState.Connected);
        newEncoder.Write(new byte[1000]);
        newEncoder.Dispose();

        var status = await done;
        // Only the new pipe's 1000 bytes are counted and reach the server.
        Assert.Equal((StreamerState.Disconnected, 1000L), (status.State, status.BytesSent));
        Assert.Equal(1000, await server);
    }

    [Fact]
    public async Task ShoutcastV1_SendsPasswordThenHeaders()
    {
        var server = Task.Run(async () =>
        {
            using var client = await _server.AcceptTcpClientAsync();
            var net = client.GetStream();
            var password = await ReadLineAsync(net);
            // The server answers the password line with OK2 and a capabilities line, and only then
            // do the headers follow.
            await WriteAsync(net, "OK2\r\nicy-caps:11\r\n\r\n");
            var head = await ReadHeadAsync(net);
            var body = new MemoryStream();
            await net.CopyToAsync(body);
            return (password, head, body.Length);
        });
        using var streamer = new IcecastStreamer();

        await streamer.StartAsync(new MemoryStream(new byte[5000]), Station(Port, StreamType.Shoutcast1));

        var (password, head, length) = await server;
        Assert.Equal(StreamerState.Disconnected, streamer.Status.State);
        Assert.Equal("hackme", password);
        Assert.Contains("icy-name: Velra FM", head);
        // In this mode, the password line is the only authentication, with no Authorization
        // header.
        Assert.DoesNotContain(head, h => h.StartsWith("Authorization"));
        Assert.Equal(5000, length);
    }

    [Fact]
    public async Task DjPort_SendsUserAndPasswordLine()
    {
        var server = Task.Run(async () =>
        {
            using var client = await _server.AcceptTcpClientAsync();
            var net = client.GetStream();
            var line = await ReadLineAsync(net);
            await WriteAsync(net, "OK\r\n");
            await net.CopyToAsync(Stream.Null);
            return line;
        });
        using var streamer = new IcecastStreamer();

        // Port 1 is never used: with a DJ port set, the streamer connects there and sends the
        // username and password joined by a colon as its first line.
        await streamer.StartAsync(new MemoryStream(new byte[10]), Station(1, djPort: Port));

        Assert.Equal("source:hackme", await server);
        Assert.Equal(StreamerState.Disconnected, streamer.Status.State);
    }

    [Fact]
    public void EncoderProviders_ListTheirOwnOptions()
    {
        IEncoderProvider[] providers =
            [new Mp3EncoderProvider(), new AacEncoderProvider(), new OggVorbisEncoderProvider(), new WmaEncoderProvider(), new AcmMp3EncoderProvider()];
        foreach (var p in providers)
        {
            // Name equals the enum name, DisplayName equals ToDisplayName, and IsAvailable holds
            // exactly when UnavailableReason is null.
            Assert.Equal(p.Name, p.PluginType.ToString());
            Assert.Equal(p.DisplayName, p.PluginType.ToDisplayName());
            Assert.Equal(p.IsAvailable, p.UnavailableReason is null);
        }

        var (mp3, aac, ogg, wma, acm) = (providers[0], providers[1], providers[2], providers[3], providers[4]);
        Assert.Contains(56, mp3.GetSupportedBitrates("MP3", 44100, ChannelMode.Mono, BitrateMode.Cbr));
        Assert.Equal(320, mp3.GetSupportedBitrates("MP3", 44100, ChannelMode.Stereo, BitrateMode.Cbr).Max());
        Assert.Equal(160, aac.GetSupportedBitrates("AAC", 44100, ChannelMode.Mono, BitrateMode.Cbr).Max());
        Assert.Equal(320, ogg.GetSupportedBitrates("OGG Vorbis", 44100, ChannelMode.Mono, BitrateMode.Vbr).Max());
        Assert.Equal([22050, 44100, 48000], aac.GetSupportedSampleRates("AAC", ChannelMode.Stereo));
        Assert.Equal([ChannelMode.Joint, ChannelMode.Stereo], wma.GetSupportedChannelModes("WMA"));
        Assert.Equal([BitrateMode.Cbr], wma.GetSupportedBitrateModes("WMA"));
        Assert.Equal([BitrateMode.Cbr, BitrateMode.Vbr], aac.GetSupportedBitrateModes("AAC"));
        // The two providers' quality scales run in opposite directions: MP3's highest quality is
        // 0, while OGG's highest is 10.
        Assert.Equal(("-q:a 0", "-q:a 5"), (mp3.GetQualityFfmpegArg("MP3", "Highest Quality"), mp3.GetQualityFfmpegArg("MP3", "Normal")));
        Assert.Equal(("-q:a 10", "-q:a 2"), (ogg.GetQualityFfmpegArg("OGG Vorbis", "Highest Quality"), ogg.GetQualityFfmpegArg("OGG Vorbis", "Fast")));
        // WMA adds no quality argument at all.
        Assert.Equal("", wma.GetQualityFfmpegArg("WMA", "Highest Quality"));
        Assert.False(acm.IsAvailable);
        // The ACM provider is unavailable yet still lists 44100 Hz as a supported rate.
        Assert.Equal([44100], acm.GetSupportedSampleRates("MP3", ChannelMode.Stereo));
        Assert.Equal(AudioCodec.Mp3.ToIcecastContentType(), mp3.GetIcecastContentType("MP3"));
        Assert.Equal(AudioCodec.Aac.ToIcecastContentType(), aac.GetIcecastContentType("AAC"));
        Assert.Equal(AudioCodec.Ogg.ToIcecastContentType(), ogg.GetIcecastContentType("OGG Vorbis"));
    }
}
