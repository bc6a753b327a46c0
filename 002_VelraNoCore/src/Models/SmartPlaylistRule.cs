/*
 * One smart playlist rule: a field, an operator and a string value.
 */
namespace VelraNo.Core.Models;

public sealed record SmartPlaylistRule(
    SmartPlaylistField Field,
    SmartPlaylistOperator Operator,
    string Value);
