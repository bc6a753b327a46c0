/*
 * One track entry where only Id and Title are required and every other field may be null.
 */
namespace VelraNo.Core.Models;

public sealed record PlaylistItem(
    string Id,
    string Title,
    string? Artist = null,
    string? Album = null,
    TimeSpan? Duration = null,
    string? FilePath = null,
    string? Genre = null,
    int? Year = null,
    double? Bpm = null,
    int? Rating = null
);
