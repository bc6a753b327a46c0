/*
 * Immutable statistics for one station; optional country and device breakdowns map string keys to
 * integer counts.
 */
namespace VelraNo.Core.Models;

public sealed record StationStatistics(
    int CurrentListeners,
    int PeakListeners,
    int UniqueListeners,
    string? CurrentSong,
    string? CurrentDj,
    int Bitrate,
    TimeSpan Uptime,
    IReadOnlyDictionary<string, int>? Countries = null,
    IReadOnlyDictionary<string, int>? Devices = null);
