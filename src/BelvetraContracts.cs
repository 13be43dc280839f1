/*
 * Immutable records that System.Text.Json fills from JSON payloads and writes back out. The
 * JsonPropertyName attributes map the camelCase JSON keys onto the PascalCase properties. Nested
 * records compose the larger shapes, such as status containing info and a profile response
 * wrapping a profile.
 */
using System;
using System.Text.Json.Serialization;

namespace Belvetra.Launcher;

public sealed record PublicGameInfo(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("map")] string Map,
    [property: JsonPropertyName("players")] int Players,
    [property: JsonPropertyName("maxPlayers")] int MaxPlayers);

/// <summary>
/// Info is nullable, so a status whose "info" key is absent or null still deserializes, with Info
/// left null.
/// </summary>
public sealed record PublicGameStatus(
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("address")] string Address,
    [property: JsonPropertyName("info")] PublicGameInfo? Info);

/// <summary>
/// ExpiresAt reads with the default DateTimeOffset converter, which expects an ISO 8601 string with
/// offset.
/// </summary>
public sealed record LinkCode(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset ExpiresAt);

public sealed record JoinResponse(
    [property: JsonPropertyName("launchUrl")] string LaunchUrl,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset ExpiresAt);

public sealed record ProfileInfo(
    [property: JsonPropertyName("nickname")] string Nickname,
    [property: JsonPropertyName("avatar")] string Avatar,
    [property: JsonPropertyName("public")] bool Public);

/// <summary>
/// The profile arrives nested under a "profile" key rather than at the top level.
/// </summary>
public sealed record ProfileResponse(
    [property: JsonPropertyName("profile")] ProfileInfo Profile);

public sealed record LeaderboardPlayer(
    [property: JsonPropertyName("nickname")] string Nickname,
    [property: JsonPropertyName("kills")] int Kills,
    [property: JsonPropertyName("deaths")] int Deaths,
    [property: JsonPropertyName("headshots")] int Headshots,
    [property: JsonPropertyName("seconds")] int Seconds);
