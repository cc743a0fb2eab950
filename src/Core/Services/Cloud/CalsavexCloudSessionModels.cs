/*
 * Immutable records holding cloud service settings, a signed-in session with token expiry and
 * optional profile and connection times, a stored form template, and an authentication response
 * with its user.
 */
using System;

namespace NorviLin.Core.Services.Cloud;

internal sealed record CalsavexCloudFormTemplate(string Name, string PayloadJson, DateTimeOffset UpdatedAtUtc);

internal sealed record CalsavexCloudConfig(
    string ApiBaseUrl,
    string DashboardBaseUrl,
    string ServiceId,
    string DeviceId);

/// <summary>
/// The last three members default to null, so a session can be built from tokens, expiry and
/// identity alone.
/// </summary>
internal sealed record CalsavexCloudSession(
    string AccessToken,
    string RefreshToken,
    DateTimeOffset AccessTokenExpiresAtUtc,
    string Email,
    string DisplayName,
    string? AvatarUrl = null,
    DateTimeOffset? LastConnectedAtUtc = null,
    DateTimeOffset? LastHeartbeatAtUtc = null);

internal sealed record CalsavexCloudAuthUser(string Id, string Email, string DisplayName);

internal sealed record CalsavexCloudAuthResponse(string AccessToken, string RefreshToken, int ExpiresInSeconds, CalsavexCloudAuthUser User);
