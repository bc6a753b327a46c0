/*
 * Immutable smart playlist record holding an id, a name and its rules.
 */
namespace VelraNo.Core.Models;

public sealed record SmartPlaylist(
    string Id,
    string Name,
    IReadOnlyList<SmartPlaylistRule> Rules);
