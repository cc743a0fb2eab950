/*
 * Keeps downloaded images in a per-user local cache folder, one file per asset id.
 * EnsureCachedAsync uses GetCachedPath to reuse a file already present, and otherwise downloads
 * the asset and writes it there. Both methods first pass the id through NormalizeId.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace NorviLin.Core.Services.Cloud;

internal sealed class BrandAssetCacheService
{
    private static readonly HttpClient Http = new();
    private readonly string _root;

    public BrandAssetCacheService()
    {
        _root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorviLin", "Cache", "Assets");
        Directory.CreateDirectory(_root);
    }

    public string GetCachedPath(string? assetId)
    {
        var normalized = NormalizeId(assetId);
        if (normalized is null)
            return null;

        // The id matches any extension, so an asset saved as .png is still found when a later call
        // passes a different MIME type; the first match wins.
        var cached = Directory.EnumerateFiles(_root, normalized + ".*").FirstOrDefault();
        return cached is not null && File.Exists(cached) ? cached : null;
    }

    public async Task<string?> EnsureCachedAsync(string? assetId, string? url, string? mimeType, CancellationToken cancellationToken)
    {
        var normalized = NormalizeId(assetId);
        if (normalized is null || string.IsNullOrWhiteSpace(url))
            return null;

        var existing = GetCachedPath(normalized);
        if (existing is not null)
            return existing;

        // The type is lowercased first, so "image/PNG" maps to .png; null or any other type falls
        // to .jpg.
        var extension = mimeType?.ToLowerInvariant() switch
        {
            "image/png" => ".png",
            "image/webp" => ".webp",
            "image/svg+xml" => ".svg",
            _ => ".jpg",
        };

        var path = Path.Combine(_root, normalized + extension);
        // The whole body is read into memory before writing; if the request fails the exception
        // propagates and no file is created.
        var bytes = await Http.GetByteArrayAsync(url, cancellationToken).ConfigureAwait(false);
        await File.WriteAllBytesAsync(path, bytes, cancellationToken).ConfigureAwait(false);
        return path;
    }

    private static string NormalizeId(string? assetId)
    {
        var normalized = (assetId ?? string.Empty).Trim();
        // Only letters, digits, '_' and '-' are accepted, so the id cannot add directories or
        // wildcards to the path or search pattern; anything else yields null.
        return string.IsNullOrWhiteSpace(normalized) || normalized.Any(ch => !char.IsLetterOrDigit(ch) && ch != '_' && ch != '-')
            ? null
            : normalized;
    }
}
