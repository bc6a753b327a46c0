namespace VelraNo.Core.Models;

/// <summary>
/// Library field targeted by a smart playlist rule.
/// </summary>
public enum SmartPlaylistField
{
    /// <summary>
    /// Year, Duration, Bpm and Rating are numeric fields, so they pair with the ordering operators.
    /// </summary>
    Title = 0,
    Artist = 1,
    Album = 2,
    Genre = 3,
    Year = 4,
    Duration = 5,
    Bpm = 6,
    Rating = 7,
}

/// <summary>
/// Comparison operator applied against a field value.
/// </summary>
public enum SmartPlaylistOperator
{
    /// <summary>
    /// Contains through EndsWith compare text, GreaterThan through LessThanOrEqual compare order,
    /// and IsEmpty and IsNotEmpty take no operand.
    /// </summary>
    Contains = 0,
    NotContains = 1,
    Equals = 2,
    NotEquals = 3,
    StartsWith = 4,
    EndsWith = 5,
    GreaterThan = 6,
    GreaterThanOrEqual = 7,
    LessThan = 8,
    LessThanOrEqual = 9,
    IsEmpty = 10,
    IsNotEmpty = 11,
}
