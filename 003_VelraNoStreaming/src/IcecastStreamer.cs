/*
 * Sends an encoded audio stream to a streaming server over a raw TCP socket and reports progress
 * through a lock-guarded status snapshot and a StatusChanged event. StartAsync opens the socket
 * and runs one of three handshakes, chosen by the station's DJ port and stream type. If the
 * handshake succeeds, it starts a background pump that copies encoder bytes to the socket until
 * the stream ends or the linked cancellation source fires. StopAsync and Dispose cancel that
 * source, and the pump's finally block closes its own client. UpdateMetadataAsync sends song
 * titles in a separate HTTP request, using the station recorded when the auth line was sent.
 */
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging;
using VelraNo.Core.Models;

namespace VelraNo.Streaming;

/// <summary>
/// The logger is optional, and every log call uses ?. so that a null logger turns logging off.
/// </summary>
public sealed class IcecastStreamer(ILogger<IcecastStreamer>? logger = null) : IStreamer, IDisposable
{
    private readonly ILogger? _logger = logger;
    /// <summary>
    /// Socket of the current session. It is replaced on each StartAsync and cleared by Cleanup, or
    /// by the pump's finally block if it still holds that pump's client.
    /// </summary>
    private TcpClient? _client;
    /// <summary>
    /// Linked to the caller's token for one session. Its token is passed to the handshake and the
    /// pump, so cancelling it stops both.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Starts as Disconnected with zero bitrate, bytes and uptime and no error. SetStatus replaces
    /// it as a whole value, so readers under the lock get one consistent snapshot.
    /// </summary>
    private StreamingStatus _status = new(StreamerState.Disconnected, 0, default, TimeSpan.Zero, 0, null, null);
    /// <summary>
    /// Guards only the reads and writes of _status.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Set once the handshake succeeds. The pump measures uptime and average send rate from it.
    /// </summary>
    private DateTime _connectedAt;
    private Task? _pumpTask;
    /// <summary>
    /// Set by SendAuthLineAsync. Until then UpdateMetadataAsync returns without doing anything.
    /// </summary>
    private Station? _currentStation;

    public StreamingStatus Status
    {
        get { lock (_lock) return _status; }
    }

    /// <summary>
    /// Raised outside the lock, on whichever thread calls SetStatus, which includes the pump's
    /// thread-pool thread.
    /// </summary>
    public event EventHandler<StreamingStatus>? StatusChanged;

    /// <summary>
    /// Returns once the handshake finishes or fails, before any audio flows. Failures are reported
    /// through Status rather than thrown, except that a missing Connection throws immediately.
    /// </summary>
    public async Task StartAsync(Stream encodedAudio, Station station, CancellationToken cancellationToken = default)
    {
        var conn = station.Connection ?? throw new InvalidOperationException("Station has no stream connection details.");
        // The previous session's source is released, with its registration on the caller's token.
        _cts?.Dispose();
        // Because the source is linked, either the caller's token or StopAsync/Dispose can cancel
        // the handshake and the pump.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        // A positive DjPort takes priority. For example, DjPort 8005 with conn.Port 8000 connects
        // to 8005, while DjPort 0 connects to 8000.
        int connectPort = station.DjPort > 0 ? station.DjPort : conn.Port;

        _logger?.LogInformation("[{Station}] Connecting to {Host}:{Port} (type={StreamType}, codec={Codec}, bitrate={Bitrate}kbps)",
            station.Name, conn.Hostname, connectPort, station.StreamType, conn.Codec, conn.Bitrate);

        SetStatus(new StreamingStatus(StreamerState.Connecting, conn.Bitrate, conn.Codec, TimeSpan.Zero, 0, null, null));

        try
        {
            // A fresh client is created for each attempt. An earlier session's pump keeps its own
            // reference to its client and closes only that one.
            _client = new TcpClient();
            _logger?.LogInformation("[{Station}] TCP connecting to {Host}:{Port}...", station.Name, conn.Hostname, connectPort);
            await _client.ConnectAsync(conn.Hostname, connectPort, _cts.Token);
            _logger?.LogInformation("[{Station}] TCP connected to {Host}:{Port}", station.Name, conn.Hostname, connectPort);
            var net = _client.GetStream();

            if (station.DjPort > 0)
            {
                _logger?.LogInformation("[{Station}] DJ port proxy handshake: sending dj_username:dj_password...", station.Name);
                // The DJ path sends only a newline-terminated "username:password" line and then
                // expects one reply line. No headers are sent on this path.
                await SendDjAuthLineAsync(net, conn, _cts.Token);

                var (djCode, djLine) = await ReadStatusCodeWithLineAsync(net, _cts.Token);
                _logger?.LogInformation("[{Station}] DJ proxy response: code={Code}, raw=\"{RawLine}\"",
                    station.Name, djCode, djLine);

                // Any code other than 200 is a rejection, including 0 for a closed or unparseable
                // reply. The status becomes Error and the method returns normally.
                if (djCode != 200)
                {
                    var msg = $"DJ proxy rejected credentials (code {djCode}: \"{djLine}\"). Check DJ username and password.";
                    _logger?.LogError("[{Station}] {Message}", station.Name, msg);
                    SetStatus(new StreamingStatus(StreamerState.Error, conn.Bitrate, conn.Codec, TimeSpan.Zero, 0, msg, null));
                    Cleanup();
                    return;
                }
            }
            else if (station.StreamType == StreamType.Shoutcast1)
            {
                _logger?.LogInformation("[{Station}] SHOUTcast v1 two-step handshake: sending password...", station.Name);
                // Here the password line goes alone, and the headers are sent only after the
                // server accepts it.
                await SendAuthLineAsync(net, station, conn, _cts.Token);

                _logger?.LogInformation("[{Station}] Password sent, waiting for OK2 response...", station.Name);
                // A reply such as "OK2" starts with "OK", so ReadStatusCodeWithLineAsync maps it
                // to 200.
                var (authCode, authLine) = await ReadStatusCodeWithLineAsync(net, _cts.Token);
                _logger?.LogInformation("[{Station}] Password response: code={Code}, raw=\"{RawLine}\"",
                    station.Name, authCode, authLine);

                if (authCode != 200)
                {
                    var msg = $"SHOUTcast v1 server rejected password (code {authCode}: \"{authLine}\"). Check password.";
                    _logger?.LogError("[{Station}] {Message}", station.Name, msg);
                    SetStatus(new StreamingStatus(StreamerState.Error, conn.Bitrate, conn.Codec, TimeSpan.Zero, 0, msg, null));
                    Cleanup();
                    return;
                }

                _logger?.LogInformation("[{Station}] Password accepted, sending headers...", station.Name);
                await SendHeadersAsync(net, station, conn, _cts.Token);

                _logger?.LogInformation("[{Station}] Headers sent, reading response (SHOUTcast v1 may not reply)...", station.Name);

                // The two-second limit is there because some servers never answer the headers. A
                // timeout yields code 0.
                var (hdrCode, hdrLine) = await ReadStatusCodeWithTimeoutAsync(net, _cts.Token, TimeSpan.FromSeconds(2));
                // Unlike the other paths, code 0 counts as success here, whether it came from a
                // timeout, a closed socket or an unparseable line.
                if (hdrCode == 0)
                {
                    _logger?.LogInformation("[{Station}] No response after headers (normal for some SHOUTcast v1 servers), starting audio",
                        station.Name);
                }
                else if (hdrCode != 200)
                {
                    var msg = $"SHOUTcast v1 server rejected headers (code {hdrCode}: \"{hdrLine}\").";
                    _logger?.LogError("[{Station}] {Message}", station.Name, msg);
                    SetStatus(new StreamingStatus(StreamerState.Error, conn.Bitrate, conn.Codec, TimeSpan.Zero, 0, msg, null));
                    Cleanup();
                    return;
                }
                else
                {
                    _logger?.LogInformation("[{Station}] Header response: code={Code}, raw=\"{RawLine}\"",
                        station.Name, hdrCode, hdrLine);
                }
            }
            else
            {
                _logger?.LogInformation("[{Station}] Sending auth line and headers ({StreamType})...",
                    station.Name, station.StreamType);
                // The auth line and headers are written back to back, and only then is one reply
                // line read.
                await SendAuthLineAsync(net, station, conn, _cts.Token);
                await SendHeadersAsync(net, station, conn, _cts.Token);

                _logger?.LogInformation("[{Station}] Headers sent, reading server response...", station.Name);
                var (statusCode, statusLine) = await ReadStatusCodeWithLineAsync(net, _cts.Token);
                _logger?.LogInformation("[{Station}] Server response: code={Code}, raw=\"{RawLine}\"",
                    station.Name, statusCode, statusLine);

                if (statusCode != 200)
                {
                    // Code 0 means the reply was empty or its second token was not numeric. For
                    // example, "HTTP/1.0 403 Forbidden" gives 403, while a server that closes
                    // without replying gives 0 with "(no response)".
                    var msg = statusCode == 0
                        ? "Server closed connection without a valid response. Raw response: \"" + statusLine + "\". Check server type, port, password, and mount point."
                        : $"Server rejected connection (HTTP {statusCode}: \"{statusLine}\"). Check mount point, username and password.";
                    _logger?.LogError("[{Station}] {Message}", station.Name, msg);
                    SetStatus(new StreamingStatus(StreamerState.Error, conn.Bitrate, conn.Codec, TimeSpan.Zero, 0, msg, null));
                    Cleanup();
                    return;
                }
            }

            _logger?.LogInformation("[{Station}] Connection established, starting audio pump", station.Name);
            // Set before Connected is published, so the pump's first report measures from this
            // point.
            _connectedAt = DateTime.UtcNow;
            SetStatus(new StreamingStatus(StreamerState.Connected, conn.Bitrate, conn.Codec, TimeSpan.Zero, 0, null, null));

            // The token and client are captured in locals so the pump keeps working with its own
            // session after a later StartAsync replaces _cts and _client.
            var pumpToken = _cts.Token;
            var pumpClient = _client;
            // Runs on the thread pool. StartAsync returns without waiting for the pump.
            _pumpTask = Task.Run(async () =>
            {
                try
                {
                    await PumpAsync(net, encodedAudio, conn, pumpToken);
                }
                // Once the pump is stopped, whatever it throws counts as the cancellation, so an old
                // pump never reports an error over the status of a newer connection.
                catch (Exception) when (pumpToken.IsCancellationRequested)
                {
                    _logger?.LogInformation("[{Station}] Audio pump cancelled", station.Name);
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "[{Station}] Audio pump error: {Message}", station.Name, ex.Message);
                    SetStatus(new StreamingStatus(StreamerState.Error, conn.Bitrate, conn.Codec, TimeSpan.Zero, 0, ex.Message, null));
                }
                finally
                {
                    // Only the pump's own connection is closed: after a restart, _client holds a
                    // newer one.
                    try { pumpClient.Close(); } catch { }
                    // Clears _client only if it still refers to this pump's client, so a newer
                    // session's client survives.
                    Interlocked.CompareExchange(ref _client, null, pumpClient);
                }
            }, pumpToken);

            // Observes the pump task, including one cancelled before its body ran, so its outcome
            // is never left unobserved.
            _ = ObservePumpAsync(_pumpTask);
        }
        catch (OperationCanceledException)
        {
            // Cancellation during the connect or handshake sets no status here. It stays as it
            // was, for example Connecting, or Disconnected if StopAsync ran. Only the socket is
            // closed.
            _logger?.LogInformation("[{Station}] Connection cancelled", station.Name);
            Cleanup();
        }
        catch (Exception ex)
        {
            // DNS failures, refused connections and I/O errors all end in Error, with the
            // exception message as the error text.
            _logger?.LogError(ex, "[{Station}] Connection error: {Message}", station.Name, ex.Message);
            SetStatus(new StreamingStatus(StreamerState.Error, conn.Bitrate, conn.Codec, TimeSpan.Zero, 0, ex.Message, null));
            Cleanup();
        }
    }

    private async Task ObservePumpAsync(Task pumpTask)
    {
        try
        {
            await pumpTask.ConfigureAwait(false);
        }
        catch
        {
            // Exceptions are handled by the pump task itself.
        }
    }

    /// <summary>
    /// Stopping requests cancellation and reports Disconnected. The pump notices it, exits, and
    /// closes the client in its finally block, so the connection may still be open when this
    /// returns.
    /// </summary>
    public Task StopAsync()
    {
        // Works even before any start: with no source, it only publishes Disconnected. The
        // with-expression keeps the byte count, uptime and error message of the last status.
        _cts?.Cancel();
        SetStatus(Status with { State = StreamerState.Disconnected });
        return Task.CompletedTask;
    }

    public async Task UpdateMetadataAsync(string song, CancellationToken cancellationToken = default)
    {
        // The station is read once into a local, so a concurrent StartAsync cannot change it
        // partway through this call.
        var station = _currentStation;
        if (station?.Connection == null)
            return;

        var conn = station.Connection;

        try
        {
            // A new client is created and disposed on each call. It targets conn.Port, never
            // DjPort.
            using var http = new HttpClient
            {
                BaseAddress = new Uri($"http://{conn.Hostname}:{conn.Port}")
            };

            // The Basic credential is the Base64 of the ASCII bytes of "username:password".
            var auth = Convert.ToBase64String(
                Encoding.ASCII.GetBytes(conn.Username + ":" + conn.Password));
            http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Basic", auth);

            // Trimming and re-adding the slash means both "live" and "/live" become "mount=/live".
            var mount = conn.MountPoint.TrimStart('/');
            // The song is escaped, so spaces or '&' in a title stay inside the song parameter.
            var url = $"/admin/metadata?mode=updinfo&mount=/{mount}&song={Uri.EscapeDataString(song)}";

            var response = await http.GetAsync(url, cancellationToken);
            // A failed update sets only ErrorMessage. The state, for example Connected, is left
            // unchanged.
            if (!response.IsSuccessStatusCode)
            {
                SetStatus(Status with { ErrorMessage = $"Metadata update failed ({response.StatusCode})." });
            }
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, is turned into an error message, so this
            // method does not throw.
            SetStatus(Status with { ErrorMessage = $"Metadata update error: {ex.Message}" });
        }
    }

    private static async Task SendDjAuthLineAsync(NetworkStream net, StreamConnection conn, CancellationToken ct)
    {
        var auth = conn.Username + ":" + conn.Password + "\n";
        var data = Encoding.ASCII.GetBytes(auth);
        await net.WriteAsync(data, ct);
        await net.FlushAsync(ct);
    }

    private async Task SendAuthLineAsync(NetworkStream net, Station station, StreamConnection conn, CancellationToken ct)
    {
        // Records the station for later metadata updates.
        _currentStation = station;
        var mount = conn.MountPoint.TrimStart('/');

        var sb = new StringBuilder();

        if (station.StreamType == StreamType.Shoutcast2)
        {
            // Shoutcast2 carries the password in a "SOURCE password /mount" line.
            sb.AppendLine($"SOURCE {conn.Password} /{mount}");
            _logger?.LogDebug("[{Station}] Auth line: SOURCE **** /{Mount}", station.Name, mount);
        }
        else if (station.StreamType == StreamType.Shoutcast1)
        {
            // Shoutcast1 sends the bare password as the whole line.
            sb.AppendLine(conn.Password);
            _logger?.LogDebug("[{Station}] Auth line: <password> (SHOUTcast v1)", station.Name);
        }
        else
        {
            // Any other type starts an HTTP PUT request, and the following headers complete it.
            sb.AppendLine($"PUT /{mount} HTTP/1.1");
            _logger?.LogDebug("[{Station}] Auth line: PUT /{Mount} HTTP/1.1", station.Name, mount);
        }

        // AppendLine uses Environment.NewLine, so lines end in "\r\n" on Windows and "\n"
        // elsewhere.
        var data = Encoding.ASCII.GetBytes(sb.ToString());
        await net.WriteAsync(data, ct);
        await net.FlushAsync(ct);
    }

    private async Task SendHeadersAsync(NetworkStream net, Station station, StreamConnection conn, CancellationToken ct)
    {
        var sb = new StringBuilder();

        // Only the Icecast type gets Host and Authorization headers. The other types have already
        // sent their password in the auth line.
        if (station.StreamType == StreamType.Icecast)
        {
            var auth = Convert.ToBase64String(
                Encoding.ASCII.GetBytes(conn.Username + ":" + conn.Password));
            sb.AppendLine($"Host: {conn.Hostname}:{conn.Port}");
            sb.AppendLine("User-Agent: VelraNo");
            sb.AppendLine($"Authorization: Basic {auth}");
            sb.AppendLine("Accept: */*");
        }

        // The content type is derived from the codec by ToIcecastContentType.
        sb.AppendLine($"Content-Type: {conn.Codec.ToIcecastContentType()}");
        sb.AppendLine($"ice-name: {station.Name}");
        // A null genre is sent as "Various".
        sb.AppendLine($"ice-genre: {station.Genre ?? "Various"}");
        sb.AppendLine("ice-url: https://calmenex.example");
        sb.AppendLine($"ice-bitrate: {conn.Bitrate}");
        sb.AppendLine("ice-public: 0");

        // Shoutcast1 additionally gets icy-* copies of the name, genre, URL, bitrate and public
        // fields.
        if (station.StreamType == StreamType.Shoutcast1)
        {
            sb.AppendLine("icy-name: " + station.Name);
            sb.AppendLine("icy-genre: " + (station.Genre ?? "Various"));
            sb.AppendLine("icy-url: https://calmenex.example");
            sb.AppendLine($"icy-br: {conn.Bitrate}");
            sb.AppendLine("icy-pub: 0");
        }

        sb.AppendLine("Connection: close");
        // The blank line ends the header block.
        sb.AppendLine();

        // ASCII encoding turns non-ASCII characters, for example in station names, into '?'.
        var data = Encoding.ASCII.GetBytes(sb.ToString());
        await net.WriteAsync(data, ct);
        await net.FlushAsync(ct);
    }

    private static async Task<(int Code, string RawLine)> ReadStatusCodeWithLineAsync(NetworkStream net, CancellationToken ct)
    {
        // Parses one line. For example, "HTTP/1.1 200 OK" splits to "200", giving 200, and
        // "Invalid password" gives 0 because "password" is not a number.
        var line = await ReadLineAsync(net, ct);
        if (string.IsNullOrEmpty(line))
            return (0, "(no response)");

        // Any reply beginning with "OK", in any case, counts as 200.
        if (line.StartsWith("OK", StringComparison.OrdinalIgnoreCase))
            return (200, line);

        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 2 && int.TryParse(parts[1], out var code))
            return (code, line);

        return (0, line);
    }

    private static async Task<(int Code, string RawLine)> ReadStatusCodeWithTimeoutAsync(NetworkStream net, CancellationToken ct, TimeSpan timeout)
    {
        using var timeoutCts = new CancellationTokenSource(timeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
        try
        {
            return await ReadStatusCodeWithLineAsync(net, linked.Token);
        }
        catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
        {
            // Only the timeout becomes (0, "(timeout)"). If ct was cancelled, the exception
            // reaches StartAsync's catch.
            return (0, "(timeout)");
        }
    }

    private static async Task<int> ReadStatusCodeAsync(NetworkStream net, CancellationToken ct)
    {
        return (await ReadStatusCodeWithLineAsync(net, ct)).Code;
    }

    /// <summary>
    /// Reads one byte at a time, so nothing past the newline is taken from the socket. It stops at
    /// '\n' or at end of stream, drops '\r', and returns a partial line on end of stream.
    /// </summary>
    private static async Task<string> ReadLineAsync(NetworkStream net, CancellationToken ct)
    {
        var buffer = new List<byte>(128);
        var one = new byte[1];
        while (!ct.IsCancellationRequested)
        {
            var read = await net.ReadAsync(one.AsMemory(0, 1), ct);
            if (read == 0)
                break;
            var b = one[0];
            if (b == '\n')
                break;
            if (b != '\r')
                buffer.Add(b);
        }
        // ASCII decoding turns bytes above 127 into '?'.
        return Encoding.ASCII.GetString(buffer.ToArray());
    }

    private async Task PumpAsync(NetworkStream net, Stream encodedAudio, StreamConnection conn, CancellationToken ct)
    {
        // Audio is copied in chunks of up to 8 KB, and each chunk is written as soon as it is
        // read.
        var buffer = new byte[8192];
        long bytesSent = 0;
        var lastReport = DateTime.UtcNow;

        while (!ct.IsCancellationRequested)
        {
            var read = await encodedAudio.ReadAsync(buffer, 0, buffer.Length, ct);
            // A read of 0 means the encoder stream has ended, so the pump stops, reports
            // Disconnected, and the finally block closes the connection.
            if (read == 0)
                break;

            await net.WriteAsync(buffer.AsMemory(0, read), ct);
            bytesSent += read;

            // Reports at most about once a second. The logged rate is the average since
            // _connectedAt: for example, 1,280,000 bytes after 80 s gives 1250 kB / 80 = 15.6
            // kB/s.
            if ((DateTime.UtcNow - lastReport).TotalMilliseconds > 1000)
            {
                lastReport = DateTime.UtcNow;
                _logger?.LogInformation("[{Codec}] Sending {Rate:F1} kB/s ({BytesSent} bytes so far)",
                    conn.Codec,
                    bytesSent / 1024.0 / (DateTime.UtcNow - _connectedAt).TotalSeconds,
                    bytesSent);
                SetStatus(Status with { BytesSent = bytesSent, Uptime = DateTime.UtcNow - _connectedAt });
            }
        }

        _logger?.LogInformation("Audio pump ended after {BytesSent} bytes", bytesSent);
        // A stopped pump reports nothing more. Otherwise the encoded stream has ended, and the
        // final byte count, including data sent since the last once-a-second report, is published
        // with Disconnected.
        if (ct.IsCancellationRequested)
            return;
        SetStatus(Status with { State = StreamerState.Disconnected, BytesSent = bytesSent, Uptime = DateTime.UtcNow - _connectedAt });
    }

    private void SetStatus(StreamingStatus status)
    {
        // The lock covers only the assignment, and the event is raised after it is released, so
        // slow handlers do not block readers of Status.
        lock (_lock)
            _status = status;
        StatusChanged?.Invoke(this, status);
    }

    private void Cleanup()
    {
        // Close can run more than once, from a failed handshake, the pump's finally block and
        // Dispose, and exceptions from it are ignored.
        try { _client?.Close(); } catch { }
        _client = null;
    }

    /// <summary>
    /// Cancels the pump and closes the current client without waiting for the pump to finish. The
    /// source is then disposed and cleared, so a later StopAsync does nothing to it.
    /// </summary>
    public void Dispose()
    {
        _cts?.Cancel();
        Cleanup();
        _cts?.Dispose();
        _cts = null;
    }
}
