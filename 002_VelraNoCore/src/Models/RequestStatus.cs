namespace VelraNo.Core.Models;

/// <summary>
/// Lifecycle status of a song request.
/// </summary>
public enum RequestStatus
{
    /// <summary>
    /// Pending is zero, so a new request starts there; Queued follows Accepted.
    /// </summary>
    Pending = 0,
    Accepted = 1,
    Rejected = 2,
    Queued = 3,
}
