/*
 * Immutable playlist record pairing an id, name and type with items.
 */
namespace VelraNo.Core.Models;
public sealed record Playlist(
    string Id,
    string Name,
    PlaylistType Type,
    IReadOnlyList<PlaylistItem> Items);
