namespace VelraNo.Core.Models;

/// <summary>
/// Category of automated playlist.
/// </summary>
public enum PlaylistType
{
    /// <summary>
    /// Stored numerically; do not renumber.
    /// </summary>
    Music = 0,
    Jingle = 1,
    Commercial = 2,
    Scheduled = 3,
}

/// <summary>
/// Playback state of a queued item.
/// </summary>
public enum QueueStatus
{
    /// <summary>
    /// None is the default for an item never queued; Played follows Playing in order.
    /// </summary>
    None = 0,
    Queued = 1,
    Playing = 2,
    Played = 3,
}
