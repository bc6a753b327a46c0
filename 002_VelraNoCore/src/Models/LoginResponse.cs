/*
 * Login result holding a token with its expiry, plus station and DJ lists.
 */
namespace VelraNo.Core.Models;

public sealed record LoginResponse(
    string Token,
    DateTime ExpiresAt,
    IReadOnlyList<Station> Stations,
    IReadOnlyList<DjAccount> Djs
);
