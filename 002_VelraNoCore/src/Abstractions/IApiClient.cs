/*
 * Declares the asynchronous contract for a remote station service: login, reading stations, DJs,
 * statistics, playlists and song requests, and pushing uploads, now-playing data, playlist and
 * AutoDJ sync and DJ account changes. Every call takes an optional cancellation token.
 * Station-scoped calls take a string station id, while the connector calls take a station id or
 * slug plus an API key on each call and use integer request ids.
 */
using System.IO;
using VelraNo.Core.Models;

namespace VelraNo.Core.Abstractions;

public interface IApiClient
{
    /// <summary>
    /// Settable, so callers can point the client at a different server after it is created; this
    /// contract sets no rule on the URL's form.
    /// </summary>
    string BaseUrl { get; set; }
    Task<LoginResponse> LoginAsync(LoginRequest request, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Station>> GetStationsAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<DjAccount>> GetDjsAsync(CancellationToken cancellationToken = default);
    Task<StationStatistics> GetStatisticsAsync(string stationId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Playlist>> GetPlaylistsAsync(string stationId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SongRequest>> GetRequestsAsync(string stationId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Accept and reject take a string request id, while the connector approve and deny calls below
    /// take an int, so ids from the two request sources are not interchangeable by type.
    /// </summary>
    Task AcceptRequestAsync(string stationId, string requestId, CancellationToken cancellationToken = default);
    Task RejectRequestAsync(string stationId, string requestId, CancellationToken cancellationToken = default);
    Task<System.IO.Stream> DownloadTrackAsync(string stationId, string trackId, CancellationToken cancellationToken = default);
    Task UploadTrackAsync(string stationId, string playlistId, string filePath, string? title = null, string? artist = null, CancellationToken cancellationToken = default);
    Task UpdateNowPlayingAsync(string stationId, string title, string artist, string album, CancellationToken cancellationToken = default);
    Task SyncPlaylistAsync(string stationId, string playlistId, IReadOnlyList<string> trackIds, CancellationToken cancellationToken = default);
    /// <summary>
    /// Settings go as an untyped string-to-object map, so the keys and value types must match what
    /// the server expects and are not checked by the compiler.
    /// </summary>
    Task SyncAutoDjSettingsAsync(string stationId, IReadOnlyDictionary<string, object> settings, CancellationToken cancellationToken = default);
    Task CreateDjAsync(string stationId, DjAccount dj, CancellationToken cancellationToken = default);
    Task UpdateDjAsync(string stationId, DjAccount dj, CancellationToken cancellationToken = default);
    Task DeleteDjAsync(string stationId, string djId, CancellationToken cancellationToken = default);
    Task<string> GetStationStatusAsync(string stationId, CancellationToken cancellationToken = default);
    Task<string> SubmitLogAsync(string message, string appVersion, string os, string logText, string systemInfo, CancellationToken cancellationToken = default);
    Task<DjApiConfig> GetDjApiConfigAsync(string stationId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the requests and the station branding together in one tuple, authorised by the
    /// apiKey passed on the call.
    /// </summary>
    Task<(IReadOnlyList<SongRequest> Requests, StationBranding Branding)> GetConnectorRequestsAsync(string stationIdOrSlug, string apiKey, CancellationToken cancellationToken = default);
    Task ApproveConnectorRequestAsync(string stationIdOrSlug, string apiKey, int requestId, CancellationToken cancellationToken = default);
    Task DenyConnectorRequestAsync(string stationIdOrSlug, string apiKey, int requestId, CancellationToken cancellationToken = default);
}
