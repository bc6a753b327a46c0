/*
 * Identity of one DJ account, with optional email and role.
 */
namespace VelraNo.Core.Models;

public sealed record DjAccount(
    string Id,
    string Username,
    string DisplayName,
    string? Email = null,
    string? Role = null
);
