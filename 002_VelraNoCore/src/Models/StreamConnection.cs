/*
 * Immutable server credentials, mount point, codec and bitrate for one stream.
 */
namespace VelraNo.Core.Models;

public sealed record StreamConnection(
    string Hostname,
    int Port,
    string Username,
    string Password,
    string MountPoint,
    AudioCodec Codec,
    int Bitrate);
