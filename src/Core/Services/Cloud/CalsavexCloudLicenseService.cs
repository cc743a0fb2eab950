/*
 * Wraps a cloud API client with session handling: each public operation fetches the configuration
 * for an optional service id, loads the stored session, renews its access token when it is near
 * expiry, then calls the client and copies the results into the records nested in this class.
 * LoginAsync saves the session the server returns and Logout clears it. Every other operation
 * except GetLatestReleaseAsync needs that stored session and throws InvalidOperationException when
 * none exists. Before a refresh, the stored session is re-read under a semaphore that is named and
 * machine-wide on Windows, so a caller that waited can reuse a token another holder already saved.
 * SyncFeatureAccessAsync turns capability data into a case-insensitive map of feature flags and
 * saves it through the settings service.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace NorviLin.Core.Services.Cloud;

internal sealed class CalsavexCloudLicenseService
{
    /// <summary>
    /// Null when the caller passed nothing or only whitespace, otherwise the trimmed value; it is
    /// passed to GetConfig on every call instead of a cached config.
    /// </summary>
    private readonly string _serviceIdOverride;
    /// <summary>
    /// A single client instance per service object, used by all the operations below.
    /// </summary>
    private readonly CalsavexCloudApiClient _apiClient = new();

    public CalsavexCloudLicenseService(string serviceIdOverride = null)
    {
        // Example: "  abc " is stored as "abc", while "" or "   " is stored as null.
        _serviceIdOverride = string.IsNullOrWhiteSpace(serviceIdOverride)
            ? null
            : serviceIdOverride.Trim();
    }

    /// <summary>
    /// Confirms that the signed-in account has the configured service and returns the session,
    /// refreshed if needed, together with the matching service entry.
    /// </summary>
    public async Task<(CalsavexCloudSession Session, CalsavexCloudMyService Service)> EnsureAuthorizedServiceAsync(CancellationToken cancellationToken)
    {
        var config = CalsavexCloudSettingsService.GetConfig(_serviceIdOverride);
        // Same steps as EnsureSessionAsync, written inline; a missing stored session ends the call
        // with InvalidOperationException before any network request.
        var session = CalsavexCloudSettingsService.GetSession() ?? throw new InvalidOperationException("No hay sesion activa en Calsavex Cloud.");
        session = await EnsureFreshAccessTokenAsync(config, session, cancellationToken).ConfigureAwait(false);

        var services = await _apiClient.GetMyServicesAsync(config, session.AccessToken, cancellationToken).ConfigureAwait(false);
        // Service ids are compared ignoring case, and if several entries match, only the first one
        // is returned.
        var service = services.FirstOrDefault(x =>
            string.Equals(x.ServiceId, config.ServiceId, StringComparison.OrdinalIgnoreCase));

        // An account that is signed in but has no matching service is treated as unauthorized and
        // raises InvalidOperationException.
        if (service is null)
        {
            throw new InvalidOperationException($"Tu cuenta no tiene el servicio '{config.ServiceId}' asignado.");
        }

        return (session, service);
    }

    public async Task<CalsavexCloudAuthResponse> LoginAsync(
        string email,
        string password,
        CancellationToken cancellationToken)
    {
        var config = CalsavexCloudSettingsService.GetConfig(_serviceIdOverride);
        // If the client throws, SaveSession is never reached, so any previously stored session is
        // left as it was.
        var response = await _apiClient.LoginAsync(config, email, password, cancellationToken).ConfigureAwait(false);
        // Later operations read the session from the settings service rather than from this return
        // value, so this save is what makes them usable.
        CalsavexCloudSettingsService.SaveSession(response);
        return response;
    }

    public void Logout()
    {
        // After this, every session-dependent method throws until LoginAsync succeeds again.
        CalsavexCloudSettingsService.ClearSession();
    }

    public async Task<CalsavexCloudServiceLicense> ActivateCurrentDeviceAsync(CancellationToken cancellationToken)
    {
        // Activation and deactivation send only the config and the access token, with no device
        // data gathered here.
        var config = CalsavexCloudSettingsService.GetConfig(_serviceIdOverride);
        var session = await EnsureSessionAsync(config, cancellationToken).ConfigureAwait(false);
        return await _apiClient.ActivateLicenseAsync(config, session.AccessToken, cancellationToken).ConfigureAwait(false);
    }

    public async Task<CalsavexCloudServiceLicense> DeactivateCurrentDeviceAsync(CancellationToken cancellationToken)
    {
        var config = CalsavexCloudSettingsService.GetConfig(_serviceIdOverride);
        var session = await EnsureSessionAsync(config, cancellationToken).ConfigureAwait(false);
        return await _apiClient.DeactivateLicenseAsync(config, session.AccessToken, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Needs no session or token, so it works while signed out; the client's task is returned
    /// directly without awaiting.
    /// </summary>
    public Task<CalsavexCloudLatestRelease> GetLatestReleaseAsync(CancellationToken cancellationToken)
    {
        var config = CalsavexCloudSettingsService.GetConfig(_serviceIdOverride);
        return _apiClient.GetLatestReleaseAsync(config, cancellationToken);
    }

    public async Task<Dictionary<string, bool>> SyncFeatureAccessAsync(CancellationToken cancellationToken)
    {
        var config = CalsavexCloudSettingsService.GetConfig(_serviceIdOverride);
        var session = await EnsureSessionAsync(config, cancellationToken).ConfigureAwait(false);
        var caps = await _apiClient.GetCapabilitiesAsync(config, session.AccessToken, cancellationToken).ConfigureAwait(false);
        // The capabilities are converted before they are saved, so the stored value is the same
        // map the caller gets back.
        var featureAccess = BuildFeatureAccess(caps);
        CalsavexCloudSettingsService.SaveFeatureAccess(featureAccess);
        return featureAccess;
    }

    public async Task<IReadOnlyList<CalsavexCloudTrasladoSuggestion>> GetTrasladoSuggestionsAsync(string input, CancellationToken cancellationToken)
    {
        var config = CalsavexCloudSettingsService.GetConfig(_serviceIdOverride);
        var session = await EnsureSessionAsync(config, cancellationToken).ConfigureAwait(false);
        return await _apiClient.GetTrasladoSuggestionsAsync(config, session.AccessToken, input, cancellationToken).ConfigureAwait(false);
    }

    public async Task<CalsavexCloudTrasladoRouteResult> ComputeTrasladoRouteAsync(
        string originText,
        string destinationText,
        string originPlaceId,
        string destinationPlaceId,
        string mapStyle,
        CancellationToken cancellationToken)
    {
        var config = CalsavexCloudSettingsService.GetConfig(_serviceIdOverride);
        var session = await EnsureSessionAsync(config, cancellationToken).ConfigureAwait(false);
        return await _apiClient.ComputeTrasladoRouteAsync(
                config,
                session.AccessToken,
                originText,
                destinationText,
                originPlaceId,
                destinationPlaceId,
                mapStyle,
                cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<CalsavexCloudOrganizationInfo>> GetOrganizationsAsync(CancellationToken cancellationToken)
    {
        var config = CalsavexCloudSettingsService.GetConfig(_serviceIdOverride);
        var session = await EnsureSessionAsync(config, cancellationToken).ConfigureAwait(false);
        var organizations = await _apiClient.GetMyOrganizationsAsync(config, session.AccessToken, cancellationToken).ConfigureAwait(false);
        // Copies each client organization into this class's record, and ToArray materializes the
        // list before it is returned.
        return organizations
            .Select(x => new CalsavexCloudOrganizationInfo(x.OrganizationId, x.Name, x.IsOwner))
            .ToArray();
    }

    public async Task<IReadOnlyList<CalsavexCloudProjectInfo>> GetOrganizationProjectsAsync(string organizationId, CancellationToken cancellationToken)
    {
        var config = CalsavexCloudSettingsService.GetConfig(_serviceIdOverride);
        var session = await EnsureSessionAsync(config, cancellationToken).ConfigureAwait(false);
        var projects = await _apiClient.GetOrganizationProjectsAsync(config, session.AccessToken, organizationId, cancellationToken).ConfigureAwait(false);
        return projects
            .Select(x => new CalsavexCloudProjectInfo(
                x.ProjectUid,
                x.OrganizationId,
                x.Name,
                x.Code,
                x.Client,
                x.UpdatedAtUtc))
            .ToArray();
    }

    public async Task<CalsavexCloudProjectInfo> CreateProjectAsync(CalsavexCloudProjectCreateRequest request, CancellationToken cancellationToken)
    {
        var config = CalsavexCloudSettingsService.GetConfig(_serviceIdOverride);
        var session = await EnsureSessionAsync(config, cancellationToken).ConfigureAwait(false);
        // Request fields are copied into the client's like-named nested request type, one to one.
        var payload = new CalsavexCloudApiClient.CalsavexCloudProjectCreateRequest(
            request.OrganizationId,
            request.ProjectUid,
            request.Name,
            request.Code,
            request.Client);

        var created = await _apiClient.CreateProjectAsync(config, session.AccessToken, payload, cancellationToken).ConfigureAwait(false);
        return new CalsavexCloudProjectInfo(
            created.ProjectUid,
            created.OrganizationId,
            created.Name,
            created.Code,
            created.Client,
            created.UpdatedAtUtc);
    }

    public async Task<CalsavexCloudProjectInfo> GetProjectAsync(string projectUid, CancellationToken cancellationToken)
    {
        var config = CalsavexCloudSettingsService.GetConfig(_serviceIdOverride);
        var session = await EnsureSessionAsync(config, cancellationToken).ConfigureAwait(false);
        var project = await _apiClient.GetProjectAsync(config, session.AccessToken, projectUid, cancellationToken).ConfigureAwait(false);

        return new CalsavexCloudProjectInfo(
            project.ProjectUid,
            project.OrganizationId,
            project.Name,
            project.Code,
            project.Client,
            project.UpdatedAtUtc);
    }

    public async Task<IReadOnlyList<CalsavexCloudProjectAuditInfo>> GetProjectAuditAsync(string projectUid, CancellationToken cancellationToken)
    {
        var config = CalsavexCloudSettingsService.GetConfig(_serviceIdOverride);
        var session = await EnsureSessionAsync(config, cancellationToken).ConfigureAwait(false);
        var audit = await _apiClient.GetProjectAuditAsync(config, session.AccessToken, projectUid, cancellationToken).ConfigureAwait(false);

        // Each audit entry carries its own project snapshot, which is mapped to the same
        // CalsavexCloudProjectInfo shape that GetProjectAsync returns.
        return audit
            .Select(x => new CalsavexCloudProjectAuditInfo(
                x.ProjectUid,
                x.Revision,
                x.ChangedAtUtc,
                x.ChangedBy,
                x.Source,
                x.ChangeType,
                x.Summary,
                new CalsavexCloudProjectInfo(
                    x.AuditSnapshot.ProjectUid,
                    x.AuditSnapshot.OrganizationId,
                    x.AuditSnapshot.Name,
                    x.AuditSnapshot.Code,
                    x.AuditSnapshot.Client,
                    x.AuditSnapshot.UpdatedAtUtc)))
            .ToArray();
    }

    public async Task<CalsavexCloudProjectInfo> RestoreProjectAsync(string projectUid, int revision, CancellationToken cancellationToken)
    {
        var config = CalsavexCloudSettingsService.GetConfig(_serviceIdOverride);
        var session = await EnsureSessionAsync(config, cancellationToken).ConfigureAwait(false);
        // The revision number is wrapped in the client's restore request, and the project state
        // the server returns is mapped back.
        var restored = await _apiClient.RestoreProjectAsync(
            config,
            session.AccessToken,
            projectUid,
            new CalsavexCloudApiClient.CalsavexCloudProjectRestoreRequest(revision),
            cancellationToken).ConfigureAwait(false);

        return new CalsavexCloudProjectInfo(
            restored.ProjectUid,
            restored.OrganizationId,
            restored.Name,
            restored.Code,
            restored.Client,
            restored.UpdatedAtUtc);
    }

    public async Task<CalsavexCloudProjectExportAck> ExportProjectAsync(CalsavexCloudProjectExportRequest request, CancellationToken cancellationToken)
    {
        var config = CalsavexCloudSettingsService.GetConfig(_serviceIdOverride);
        var session = await EnsureSessionAsync(config, cancellationToken).ConfigureAwait(false);
        // The nested project and budget parts are rebuilt as the client's own types, and
        // RevisionBase is forwarded unchanged, including when it is null.
        var payload = new CalsavexCloudApiClient.CalsavexCloudProjectExportRequest(
            request.OrganizationId,
            request.ProjectUid,
            new CalsavexCloudApiClient.CalsavexCloudProjectExportProject(
                request.Project.Name,
                request.Project.Code,
                request.Project.Client,
                request.Project.Notes,
                request.Project.WorkspaceJson),
            new CalsavexCloudApiClient.CalsavexCloudProjectExportBudget(
                request.Budget.Net,
                request.Budget.Iva,
                request.Budget.Total),
            request.RevisionBase,
            request.Source);

        var ack = await _apiClient.ExportProjectAsync(config, session.AccessToken, payload, cancellationToken).ConfigureAwait(false);
        // The acknowledgement, including SavedRevision and the Conflict flag, is copied through
        // without being checked here.
        return new CalsavexCloudProjectExportAck(
            ack.Message,
            ack.ProjectUid,
            ack.OrganizationId,
            ack.SavedRevision,
            ack.Conflict,
            ack.ReceivedAtUtc);
    }

    public async Task<IReadOnlyList<CalsavexCloudProjectPresenceSession>> HeartbeatProjectPresenceAsync(
        string projectUid,
        CalsavexCloudPresenceHeartbeatRequest request,
        CancellationToken cancellationToken)
    {
        var config = CalsavexCloudSettingsService.GetConfig(_serviceIdOverride);
        var session = await EnsureSessionAsync(config, cancellationToken).ConfigureAwait(false);
        var payload = new CalsavexCloudApiClient.CalsavexCloudPresenceHeartbeatRequest(
            request.ClientId,
            request.ClientType,
            request.DisplayName,
            request.Module);

        // Sends this client's heartbeat and returns the presence rows the server sends back for
        // the project, mapped one by one.
        var rows = await _apiClient.HeartbeatProjectPresenceAsync(config, session.AccessToken, projectUid, payload, cancellationToken).ConfigureAwait(false);
        return rows
            .Select(x => new CalsavexCloudProjectPresenceSession(
                x.ProjectUid,
                x.ClientId,
                x.ClientType,
                x.UserId,
                x.DisplayName,
                x.Module,
                x.LastSeenAtUtc))
            .ToArray();
    }

    /// <summary>
    /// The records below are this class's own shapes for cloud data; the methods above fill them
    /// field by field from the client's like-named nested types.
    /// </summary>
    internal sealed record CalsavexCloudOrganizationInfo(
        string OrganizationId,
        string Name,
        bool IsOwner);

    internal sealed record CalsavexCloudProjectInfo(
        string ProjectUid,
        string OrganizationId,
        string Name,
        string Code,
        string Client,
        DateTimeOffset UpdatedAtUtc);

    internal sealed record CalsavexCloudProjectCreateRequest(
        string OrganizationId,
        string ProjectUid,
        string Name,
        string Code,
        string Client);

    internal sealed record CalsavexCloudProjectExportAck(
        string Message,
        string ProjectUid,
        string OrganizationId,
        int SavedRevision,
        bool Conflict,
        DateTimeOffset ReceivedAtUtc);

    /// <summary>
    /// Snapshot holds the project as the server recorded it at this revision, in the same shape as
    /// CalsavexCloudProjectInfo.
    /// </summary>
    internal sealed record CalsavexCloudProjectAuditInfo(
        string ProjectUid,
        int Revision,
        DateTimeOffset ChangedAtUtc,
        string ChangedBy,
        string Source,
        string ChangeType,
        string Summary,
        CalsavexCloudProjectInfo Snapshot);

    internal sealed record CalsavexCloudPresenceHeartbeatRequest(
        string ClientId,
        string ClientType,
        string DisplayName,
        string Module);

    internal sealed record CalsavexCloudProjectPresenceSession(
        string ProjectUid,
        string ClientId,
        string ClientType,
        string UserId,
        string DisplayName,
        string Module,
        DateTimeOffset LastSeenAtUtc);

    /// <summary>
    /// RevisionBase is nullable, and null is sent to the client as null.
    /// </summary>
    internal sealed record CalsavexCloudProjectExportRequest(
        string OrganizationId,
        string ProjectUid,
        CalsavexCloudProjectExportProject Project,
        CalsavexCloudProjectExportBudget Budget,
        int? RevisionBase,
        string Source);

    internal sealed record CalsavexCloudProjectExportProject(
        string Name,
        string Code,
        string Client,
        string Notes,
        string WorkspaceJson);

    internal sealed record CalsavexCloudProjectExportBudget(
        decimal Net,
        decimal Iva,
        decimal Total);

    /// <summary>
    /// Shared first step of most operations: load the stored session, failing if there is none,
    /// then make sure its access token is not near expiry.
    /// </summary>
    private async Task<CalsavexCloudSession> EnsureSessionAsync(CalsavexCloudConfig config, CancellationToken cancellationToken)
    {
        var session = CalsavexCloudSettingsService.GetSession() ?? throw new InvalidOperationException("No hay sesion activa en Calsavex Cloud.");
        session = await EnsureFreshAccessTokenAsync(config, session, cancellationToken).ConfigureAwait(false);
        return session;
    }

    /// <summary>
    /// Returns the given session while its token has more than two minutes left, otherwise
    /// refreshes it under a lock and returns the session as re-read from storage.
    /// </summary>
    private async Task<CalsavexCloudSession> EnsureFreshAccessTokenAsync(
        CalsavexCloudConfig config,
        CalsavexCloudSession session,
        CancellationToken cancellationToken)
    {
        // Example: a token that expires 90 seconds from now is not later than now plus two
        // minutes, so it is refreshed, while one with three minutes left is returned unchanged.
        if (session.AccessTokenExpiresAtUtc > DateTimeOffset.UtcNow.AddMinutes(2))
        {
            return session;
        }

        // Without a refresh token the expired session cannot be renewed, so the caller has to log
        // in again.
        if (string.IsNullOrWhiteSpace(session.RefreshToken))
        {
            throw new InvalidOperationException("La sesion cloud expiro y no existe refresh token.");
        }

        // On Windows the "Global\" name makes the semaphore machine-wide, so processes using the
        // same name take turns; on other platforms the name is null. A Semaphore, unlike a Mutex,
        // may be released from the thread that resumes after the await.
        using var refreshGate = new Semaphore(1, 1, OperatingSystem.IsWindows() ? "Global\\CalsavexCloud.Auth.Refresh" : null);
        var gateTaken = false;
        try
        {
            // Waits at most ten seconds, and a timeout becomes an InvalidOperationException
            // instead of a refresh without the lock.
            gateTaken = refreshGate.WaitOne(TimeSpan.FromSeconds(10));
            if (!gateTaken)
            {
                throw new InvalidOperationException("No se pudo obtener lock de refresco de sesion cloud.");
            }

            // Re-reads storage after getting the lock, because another holder may have saved a
            // fresh token while this caller waited; in that case no second refresh request is
            // made.
            var latest = CalsavexCloudSettingsService.GetSession();
            if (latest is not null
                && latest.AccessTokenExpiresAtUtc > DateTimeOffset.UtcNow.AddMinutes(2))
            {
                return latest;
            }

            // Refreshes with the token from the session that was passed in, not from the one just
            // re-read.
            var refreshed = await _apiClient.RefreshAsync(
                    config,
                    session.RefreshToken,
                    cancellationToken)
                .ConfigureAwait(false);

            // If the refresh response has an empty email or display name, the value is taken from
            // the old session, so the stored user details are kept.
            CalsavexCloudSettingsService.SaveSession(refreshed with
            {
                User = new CalsavexCloudAuthUser(
                    refreshed.User.Id,
                    string.IsNullOrWhiteSpace(refreshed.User.Email) ? session.Email : refreshed.User.Email,
                    string.IsNullOrWhiteSpace(refreshed.User.DisplayName) ? session.DisplayName : refreshed.User.DisplayName)
            });

            // Returns what storage holds after the save instead of the response itself, and a null
            // read-back is reported as a failure.
            return CalsavexCloudSettingsService.GetSession()
                   ?? throw new InvalidOperationException("No se pudo persistir la sesion cloud.");
        }
        finally
        {
            // Release runs only when WaitOne succeeded; releasing a semaphore that was not taken
            // would push its count past its maximum of one and throw.
            if (gateTaken)
            {
                refreshGate.Release();
            }
        }
    }

    /// <summary>
    /// Builds a feature map whose keys are compared ignoring case, so a lookup of "APU" finds
    /// "apu".
    /// </summary>
    private static Dictionary<string, bool> BuildFeatureAccess(CalsavexCloudCapabilities caps)
    {
        var access = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        // Example: a Role of " Owner " becomes "owner" and takes the early return; a null Role
        // becomes "" and falls through to the feature checks.
        var role = (caps.Role ?? string.Empty).Trim().ToLowerInvariant();
        // These roles get seven keys set to true and return early, without computing the key set
        // below.
        if (role is "admin" or "owner" or "superadmin")
        {
            access["costeo_ai"] = true;
            access["apu"] = true;
            access["advance"] = true;
            access["advance_export_3d"] = true;
            access["ins_draw_form"] = true;
            access["arm_draw_form"] = true;
            access["cloud_update"] = true;
            return access;
        }

        var isStandard = caps.Features.ApiAccess;
        var isPro = caps.Features.BatchRender;
        var isEnterprise = caps.Features.PacksAccess;
        var isPriority = caps.Features.PriorityQueue;

        access["costeo_ai"] = isStandard;
        access["apu"] = isStandard;
        access["advance"] = true;
        // Example: with only BatchRender true, costeo_ai, apu, ins_draw_form and arm_draw_form
        // come out false, while advance_export_3d, maps_access, advance and cloud_update come out
        // true.
        access["advance_export_3d"] = isPro || isPriority || isStandard;
        access["ins_draw_form"] = isEnterprise || isStandard;
        access["arm_draw_form"] = isEnterprise || isStandard;
        // maps_access is true when the MapsAccess feature itself is set or when any of the four
        // flags above is set.
        access["maps_access"] = caps.Features.MapsAccess || isStandard || isPro || isEnterprise || isPriority;
        access["cloud_update"] = true;
        return access;
    }
}
