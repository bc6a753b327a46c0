/*
 * Runs the whole streaming path end to end. A deck plays a tone into the BASS mixer,
 * MixerCaptureSource takes the PCM, FfmpegEncoderSource encodes it, and IcecastStreamer sends it
 * to a TcpListener acting as the server. The class shares the Audio collection, so it never
 * overlaps the other bus tests. Every StatusChanged is recorded under a lock so that tests can
 * check the order of states, reconnect messages and attempt counts.
 */
using System.Net;
using System.Net.Sockets;
using VelraNo.Audio;
using VelraNo.Core.Models;
using VelraNo.Streaming;
using static VelraNo.Tests.StreamerTests;

namespace VelraNo.Tests;

[Collection("Audio")]
public sealed class PipelineTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("velrano-pipeline").FullName;
    /// <summary>
    /// Port 0 lets the OS choose a free port, which Port reads back.
    /// </summary>
    private readonly TcpListener _server = new(IPAddress.Loopback, 0);
    private readonly BassMixerBus _bus = new();
    private readonly MixerCaptureSource _capture;
    private readonly StreamingService _service;
    private readonly List<StreamingStatus> _statuses = new();

    public PipelineTests()
    {
        _server.Start();
        _capture = new MixerCaptureSource(_bus);
        _service = new StreamingService(new IcecastStreamer(), new FfmpegEncoderSource(), _capture);
        _service.StatusChanged += (_, s) => { lock (_statuses) _statuses.Add(s); };
    }

    private int Port => ((IPEndPoint)_server.LocalEndpoint).Port;

    public void Dispose()
    {
        _service.Dispose();
        _bus.Dispose();
        _server.Stop();
        Directory.Delete(_dir, true);
    }

    /// <summary>Answers one source handshake and returns its headers and the first bytes of audio.</summary>
    private async Task<(List<string> Head, byte[] Audio, TcpClient Client)> AcceptSourceAsync(int bytes)
    {
        // The method answers the handshake with 200 and then waits until exactly that many encoded
        // bytes have arrived.
        var client = await _server.AcceptTcpClientAsync();
        var net = client.GetStream();
        var head = await ReadHeadAsync(net);
        await WriteAsync(net, "HTTP/1.0 200 OK\r\n\r\n");
        var audio = new byte[bytes];
        await net.ReadExactlyAsync(audio);
        return (head, audio, client);
    }

    private async Task WaitUntil(Func<bool> condition)
    {
        // Polls for up to 200 × 50 ms = 10 s. The final assert reports a condition that never
        // became true.
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    [Fact]
    public async Task MixerToServer_StreamsMp3AndNowPlaying()
    {
        using var deck = await AudioTests.PlayDeck(_bus, AudioTests.Tone(Path.Combine(_dir, "track.wav"), 30, 0.3f, 0.3f, 440));
        // Accepting starts before StartAsync, so the service's connection is answered as soon as
        // it arrives.
        var source = AcceptSourceAsync(8192);

        await _service.StartAsync(Station(Port));

        var (head, audio, client) = await source.WaitAsync(TimeSpan.FromSeconds(20));
        using (client)
        {
            Assert.Equal(StreamerState.Connected, _service.Status.State);
            Assert.Contains("Content-Type: audio/mpeg", head);
            // The received bytes must include this byte pair somewhere in the encoded stream.
            Assert.Contains(audio.Zip(audio.Skip(1)), pair => pair == (0xFF, 0xFB));

            // The now-playing update arrives as a separate connection on the same listener.
            var metadata = Task.Run(async () =>
            {
                using var http = await _server.AcceptTcpClientAsync();
                var request = await ReadHeadAsync(http.GetStream());
                await WriteAsync(http.GetStream(), "HTTP/1.1 200 OK\r\nContent-Length: 0\r\n\r\n");
                return request[0];
            });
            await _service.UpdateNowPlayingAsync("Velra - Tone");
            // The mount "live" gains a leading slash, and spaces in the title are sent as %20.
            Assert.StartsWith("GET /admin/metadata?mode=updinfo&mount=/live&song=Velra%20-%20Tone ", await metadata);

            // Ending the PCM lets ffmpeg finish, and the end of the encoded stream is a drop.
            _capture.Stop();
            // The drop makes the service reconnect, which this second accept answers.
            using var again = (await AcceptSourceAsync(4096).WaitAsync(TimeSpan.FromSeconds(20))).Client;
            lock (_statuses)
                Assert.Equal([StreamerState.Connecting, StreamerState.Connected, StreamerState.Disconnected, StreamerState.Reconnecting],
                    _statuses.Select(s => s.State).Distinct().Take(4));
            await _service.StopAsync();
            Assert.Equal(StreamerState.Disconnected, _service.Status.State);
        }
    }

    [Fact]
    public async Task DroppedConnection_ReconnectsUntilStopped()
    {
        int Reconnects()
        {
            lock (_statuses) return _statuses.Count(s => s.State == StreamerState.Reconnecting);
        }
        using var deck = await AudioTests.PlayDeck(_bus, AudioTests.Tone(Path.Combine(_dir, "track.wav"), 30, 0.3f, 0.3f, 440));
        var first = AcceptSourceAsync(4096);
        await _service.StartAsync(Station(Port));
        (await first.WaitAsync(TimeSpan.FromSeconds(20))).Client.Dispose();

        var (_, _, client) = await AcceptSourceAsync(4096).WaitAsync(TimeSpan.FromSeconds(30));
        lock (_statuses)
        {
            // A single Reconnecting status has occurred so far, and its message counts attempt 1.
            Assert.Contains("attempt 1)", _statuses.Single(s => s.State == StreamerState.Reconnecting).ErrorMessage);
            Assert.Equal(StreamerState.Connected, _statuses.Last().State);
        }
        // The attempt counter goes back to 0 after a successful reconnect.
        await WaitUntil(() => _service.ReconnectAttempts == 0);

        // A second drop starts another wait, which StopAsync ends before any attempt is made.
        client.Dispose();
        await WaitUntil(() => Reconnects() == 2);
        await _service.StopAsync();
        // The 4 s wait gives a pending attempt time to happen. None may follow, and no connection
        // may be left waiting on the listener.
        await Task.Delay(4000);
        Assert.Equal(2, Reconnects());
        Assert.False(_server.Pending());
    }

    [Fact]
    public async Task Start_WithoutConnectionDetails_Throws()
    {
        // A station without connection details is rejected before anything starts.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _service.StartAsync(Station(Port) with { Connection = null }));
    }
}
