/*
 * Immutable snapshot of one station; connection, genre, description and DJ port default to null or
 * zero when omitted.
 */
namespace VelraNo.Core.Models;

public sealed record Station(
    string Id,
    string Name,
    StreamType StreamType,
    int Bitrate,
    int Listeners,
    StationStatus Status,
    StreamConnection? Connection = null,
    string? Genre = null,
    string? Description = null,
    int DjPort = 0);
