/*
 * Immutable metadata for one audio file; Year, Bpm and Bitrate may be absent.
 */
using System;

namespace VelraNo.Core.Models;

public sealed record Track(
    string FilePath,
    string Title,
    string Artist,
    string Album,
    int? Year,
    string Genre,
    double? Bpm,
    int? Bitrate,
    string FileType,
    TimeSpan Duration
);
