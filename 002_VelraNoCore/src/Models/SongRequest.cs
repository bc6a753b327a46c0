/*
 * Immutable song request record with dedication, message, requester and status.
 */
namespace VelraNo.Core.Models;
public sealed record SongRequest(
    string Id,
    string SongTitle,
    string Artist,
    string Dedication,
    string Message,
    string RequestedBy,
    RequestStatus Status);
