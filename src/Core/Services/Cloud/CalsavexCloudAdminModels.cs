/*
 * Immutable positional records hold cloud account data: uploaded brand assets, per-service license
 * state, service entries, release metadata and role-and-plan capabilities. Each service entry
 * embeds its license record, so one value carries both service details and licensing.
 */
using System;
using System.Collections.Generic;

namespace NorviLin.Core.Services.Cloud;

internal sealed record CalsavexCloudBrandAsset(
    string Id,
    string OwnerUserId,
    string OwnerEmail,
    string Name,
    string Kind,
    string MimeType,
    long SizeBytes,
    string Url,
    DateTimeOffset CreatedAt);

/// <summary>
/// DeviceLimit is nullable, so code reading it must handle a record with no limit value.
/// </summary>
internal sealed record CalsavexCloudServiceLicense(
    bool Licensed,
    string LicenseStatus,
    int? DeviceLimit,
    IReadOnlyList<string> ActiveDeviceIds);

internal sealed record CalsavexCloudMyService(
    string ServiceId,
    string Name,
    string Version,
    CalsavexCloudServiceLicense License);

internal sealed record CalsavexCloudLatestRelease(
    string Version,
    string DownloadUrl,
    string Sha256,
    string Notes,
    string MinRequiredVersion);

internal sealed record CalsavexCloudCapabilities(
    string Role,
    string Plan,
    CalsavexCloudCapabilityFeatures Features);
