namespace VelraNo.Core.Models;

/// <summary>
/// Station branding returned with connector requests; no caller reads a member of it yet.
/// </summary>
public sealed record StationBranding;
