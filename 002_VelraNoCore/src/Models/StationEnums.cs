namespace VelraNo.Core.Models;

/// <summary>
/// Live status of a station encoder.
/// </summary>
public enum StationStatus
{
    /// <summary>
    /// Offline is zero, so an uninitialised station reads as offline; AutoDj is a separate state
    /// from Live.
    /// </summary>
    Offline = 0,
    Connecting = 1,
    Live = 2,
    AutoDj = 3,
    Error = 4,
}

/// <summary>
/// Internal encoder plugin type.
/// </summary>
public enum EncoderPluginType
{
    /// <summary>
    /// Values are stored numerically; append new plugins after LegacyMp3Acm.
    /// </summary>
    Mp3Normal = 0,
    Aac = 1,
    OggVorbis = 2,
    Wma = 3,
    /// <summary>Legacy ACM-based MP3 encoder.</summary>
    LegacyMp3Acm = 4,
}
