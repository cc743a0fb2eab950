/*
 * Data shapes for cloud responses: feature flags for an account's capabilities, place suggestions
 * carrying a place id, and route results that pair display text with numeric distance and toll
 * values, plus an encoded polyline, an external route link, a map image as a data URI, and text
 * for each leg.
 */
using System.Collections.Generic;

namespace NorviLin.Core.Services.Cloud;

internal sealed record CalsavexCloudCapabilityFeatures(
    bool PublicGalleryPublish,
    bool BatchRender,
    bool PacksAccess,
    bool PriorityQueue,
    bool ApiAccess,
    bool MapsAccess);

internal sealed record CalsavexCloudTrasladoSuggestion(string Description, string PlaceId);

internal sealed record CalsavexCloudTrasladoRouteLeg(string DistanceText, string DurationText);

internal sealed record CalsavexCloudTrasladoRouteResult(
    string DistanceText,
    double DistanceKmValue,
    string DurationText,
    string TollsText,
    double TollsCostValue,
    string EncodedPolyline,
    string ExternalRouteUrl,
    string MapImageDataUri,
    IReadOnlyList<CalsavexCloudTrasladoRouteLeg> Legs);
