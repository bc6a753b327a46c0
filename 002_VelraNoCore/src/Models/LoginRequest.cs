/*
 * Bundles a username, password and API key for one login attempt.
 */
namespace VelraNo.Core.Models;

public sealed record LoginRequest(string Username, string Password, string ApiKey);
