/*
 * Keeps cloud settings, session, feature flags and the license cache in one JSON file under local
 * application data, and rereads the file on every read. Writes go through Update, which loads,
 * applies a change and saves inside the Sync lock. Monitor locks are reentrant, so Load's own lock
 * inside Update or GetConfig does not deadlock. A missing or unreadable file gives default state.
 */
using System.Text.Json;

namespace NorviLin.Core.Services.Cloud;

internal static class CalsavexCloudSettingsService
{
    /// <summary>
    /// Returned by GetCachedLicenseValidationState: IsTrustedNow is computed when read, while
    /// IsActive and Status repeat the stored validation.
    /// </summary>
    internal sealed record CachedLicenseValidationState(
        bool IsTrustedNow,
        DateTimeOffset? TrustedUntilUtc,
        string SessionFingerprint,
        bool IsActive,
        string Status);

    public const string DefaultServiceId = "norvilin";
    public const string ApiBaseUrlEnvironmentVariable = "CALSAVEX_CLOUD_API_BASE_URL";
    public const string DashboardBaseUrlEnvironmentVariable = "CALSAVEX_CLOUD_DASHBOARD_URL";

    /// <summary>
    /// A positive validation stays trusted for 72 hours, e.g. validated at 10:00 UTC on one day,
    /// trusted until 10:00 UTC three days later.
    /// </summary>
    private static readonly TimeSpan LicenseTrustWindow = TimeSpan.FromHours(72);
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// Serializes load-modify-save cycles within this process only; it does not coordinate with
    /// other processes writing the same file.
    /// </summary>
    private static readonly object Sync = new();

    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorviLin", "cloud", "calsavex_cloud_v1.json");

    /// <summary>
    /// Non-blank environment variables override the stored base URLs and a non-blank argument
    /// overrides the stored service id; every override is trimmed.
    /// </summary>
    public static CalsavexCloudConfig GetConfig(string? serviceId = null)
    {
        lock (Sync)
        {
            var state = Load();
            // The first call with no stored device id creates one (32 hex digits, no hyphens) and
            // saves it, so later calls reuse the same id.
            if (string.IsNullOrWhiteSpace(state.DeviceId))
            {
                state.DeviceId = Guid.NewGuid().ToString("N");
                Save(state);
            }

            var apiBaseUrl = Environment.GetEnvironmentVariable(ApiBaseUrlEnvironmentVariable);
            var dashboardBaseUrl = Environment.GetEnvironmentVariable(DashboardBaseUrlEnvironmentVariable);
            return new CalsavexCloudConfig(
                string.IsNullOrWhiteSpace(apiBaseUrl) ? state.ApiBaseUrl : apiBaseUrl.Trim(),
                string.IsNullOrWhiteSpace(dashboardBaseUrl) ? state.DashboardBaseUrl : dashboardBaseUrl.Trim(),
                string.IsNullOrWhiteSpace(serviceId) ? state.ServiceId : serviceId.Trim(),
                state.DeviceId);
        }
    }

    /// <summary>
    /// A stored session whose access token is blank counts as no session.
    /// </summary>
    public static CalsavexCloudSession? GetSession()
    {
        var session = Load().Session;
        return string.IsNullOrWhiteSpace(session?.AccessToken) ? null : session;
    }

    public static void SaveSession(CalsavexCloudAuthResponse response)
    {
        var now = DateTimeOffset.UtcNow;
        // Expiry is now plus ExpiresInSeconds; the avatar and last heartbeat carry over from the
        // previous session and are null when there was none.
        Update(state => state.Session = new CalsavexCloudSession(
            response.AccessToken,
            response.RefreshToken,
            now.AddSeconds(response.ExpiresInSeconds),
            response.User?.Email ?? string.Empty,
            response.User?.DisplayName ?? string.Empty,
            state.Session?.AvatarUrl,
            now,
            state.Session?.LastHeartbeatAtUtc));
    }

    public static void ClearSession() => Update(state => state.Session = null);

    /// <summary>
    /// Returns a copy with a case-insensitive comparer, because the deserialized dictionary matches
    /// keys by exact case; changes to the copy are not saved.
    /// </summary>
    public static Dictionary<string, bool> GetFeatureAccess()
        => new(Load().FeatureAccess ?? new Dictionary<string, bool>(), StringComparer.OrdinalIgnoreCase);

    public static void SaveFeatureAccess(Dictionary<string, bool> featureAccess)
        => Update(state => state.FeatureAccess = new Dictionary<string, bool>(featureAccess));

    public static void ClearFeatureAccess() => Update(state => state.FeatureAccess = new Dictionary<string, bool>());

    public static (bool IsActive, string Status) GetLastLicenseState()
    {
        var state = Load();
        return (state.LastLicenseActive, state.LastLicenseStatus ?? string.Empty);
    }

    public static void SaveLastLicenseState(bool isActive, string status) => Update(state =>
    {
        state.LastLicenseActive = isActive;
        state.LastLicenseStatus = status ?? string.Empty;
    });

    /// <summary>
    /// Also overwrites the last known license state, so GetLastLicenseState reflects this
    /// validation. An unlicensed result gets no trust window.
    /// </summary>
    public static void SaveLicenseValidationCache(bool licensed, string status, string sessionFingerprint, string email, DateTimeOffset validatedAtUtc)
        => Update(state =>
        {
            state.LicenseCache = new LicenseCacheState
            {
                Licensed = licensed,
                Status = status ?? string.Empty,
                SessionFingerprint = sessionFingerprint ?? string.Empty,
                Email = email ?? string.Empty,
                ValidatedAtUtc = validatedAtUtc,
                TrustedUntilUtc = licensed ? validatedAtUtc + LicenseTrustWindow : null
            };
            state.LastLicenseActive = licensed;
            state.LastLicenseStatus = status ?? string.Empty;
        });

    /// <summary>
    /// With preserveLastKnown set, LastLicenseActive and LastLicenseStatus survive and only the
    /// timed cache is dropped.
    /// </summary>
    public static void ClearLicenseValidationCache(bool preserveLastKnown = false) => Update(state =>
    {
        state.LicenseCache = null;
        if (!preserveLastKnown)
        {
            state.LastLicenseActive = false;
            state.LastLicenseStatus = string.Empty;
        }
    });

    public static CachedLicenseValidationState GetCachedLicenseValidationState()
    {
        var cache = Load().LicenseCache;
        if (cache is null)
        {
            return new CachedLicenseValidationState(false, null, string.Empty, false, string.Empty);
        }

        // Trusted only while licensed and before the window ends; after expiry IsActive can still
        // be true while IsTrustedNow is false.
        var trusted = cache.Licensed && cache.TrustedUntilUtc is { } until && until > DateTimeOffset.UtcNow;
        return new CachedLicenseValidationState(trusted, cache.TrustedUntilUtc, cache.SessionFingerprint ?? string.Empty, cache.Licensed, cache.Status ?? string.Empty);
    }

    public static string GetLastOrganizationId() => Load().LastOrganizationId ?? string.Empty;

    public static void SaveLastOrganizationId(string organizationId)
        => Update(state => state.LastOrganizationId = organizationId ?? string.Empty);

    /// <summary>
    /// If Load falls back to defaults, the saved file becomes those defaults plus the change,
    /// replacing the unreadable content.
    /// </summary>
    private static void Update(Action<SettingsState> change)
    {
        lock (Sync)
        {
            var state = Load();
            change(state);
            Save(state);
        }
    }

    private static SettingsState Load()
    {
        lock (Sync)
        {
            try
            {
                // Any exception, such as malformed JSON or a locked file, gives fresh defaults,
                // and so does a JSON null literal.
                return File.Exists(SettingsPath)
                    ? JsonSerializer.Deserialize<SettingsState>(File.ReadAllText(SettingsPath)) ?? new SettingsState()
                    : new SettingsState();
            }
            catch
            {
                return new SettingsState();
            }
        }
    }

    /// <summary>
    /// Creates the folder on first save; every caller holds the Sync lock.
    /// </summary>
    private static void Save(SettingsState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(state, JsonOptions));
    }

    private sealed class SettingsState
    {
        public string ApiBaseUrl { get; set; } = string.Empty;
        public string DashboardBaseUrl { get; set; } = string.Empty;
        public string ServiceId { get; set; } = DefaultServiceId;
        /// <summary>
        /// Stays empty until GetConfig assigns an id.
        /// </summary>
        public string DeviceId { get; set; } = string.Empty;
        public CalsavexCloudSession? Session { get; set; }
        public Dictionary<string, bool>? FeatureAccess { get; set; }
        public bool LastLicenseActive { get; set; }
        public string? LastLicenseStatus { get; set; }
        public LicenseCacheState? LicenseCache { get; set; }
        public string? LastOrganizationId { get; set; }
    }

    private sealed class LicenseCacheState
    {
        public bool Licensed { get; set; }
        public string? Status { get; set; }
        public string? SessionFingerprint { get; set; }
        public string? Email { get; set; }
        public DateTimeOffset ValidatedAtUtc { get; set; }
        /// <summary>
        /// Null when the stored validation was negative.
        /// </summary>
        public DateTimeOffset? TrustedUntilUtc { get; set; }
    }
}
