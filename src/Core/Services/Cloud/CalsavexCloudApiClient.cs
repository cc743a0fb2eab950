/*
 * Wraps a JSON-over-HTTPS cloud API behind typed async calls for sign-in and token refresh,
 * service licences, release lookup, brand assets, form templates, projects with audit and
 * presence, and map lookups. Nearly every public method builds an absolute URI with BuildUri, then
 * sends through GetAsync or PostAsync, which add an optional bearer token, read the whole body as
 * text, check the status with EnsureSuccess and deserialize with one shared set of web JSON
 * options. The multipart upload and the delete calls skip those helpers but repeat the same header
 * and status steps. Each HTTP failure comes back as an InvalidOperationException carrying the
 * server's message when one can be found.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorviLin.Core.Services.Cloud;

/// <summary>
/// Holds no per-instance state, so one instance or many behave the same. Callers pass the config
/// and access token on every call; nothing is cached between calls.
/// </summary>
internal sealed class CalsavexCloudApiClient
{
    /// <summary>
    /// One HttpClient is shared by every instance and call, so connections are pooled. Each request
    /// carries its own Authorization header, so no token is left on the shared client.
    /// </summary>
    private static readonly HttpClient Http = new();
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads. The explicit JsonPropertyName
    /// attributes below still decide the wire names. Nulls are written, not skipped, so an unset
    /// optional field goes out as JSON null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Sends no bearer token, since the caller is not signed in yet. Returns the tokens and the
    /// user profile together.
    /// </summary>
    public async Task<CalsavexCloudAuthResponse> LoginAsync(
        CalsavexCloudConfig config,
        string email,
        string password,
        CancellationToken cancellationToken)
    {
        // Only the email is trimmed. The password goes out exactly as typed, and a null DeviceId
        // is sent as JSON null.
        var request = new LoginRequest(email.Trim(), password, config.DeviceId);
        var dto = await PostAsync<LoginRequest, LoginResponseDto>(
            config.ApiBaseUrl,
            "/auth/login",
            request,
            null,
            cancellationToken);

        // A missing email or display name becomes an empty string, so callers never get null for
        // those two fields. The user object itself is read without a null check.
        return new CalsavexCloudAuthResponse(
            dto.AccessToken,
            dto.RefreshToken,
            dto.ExpiresIn,
            new CalsavexCloudAuthUser(dto.User.Id, dto.User.Email ?? string.Empty, dto.User.DisplayName ?? string.Empty));
    }

    /// <summary>
    /// Swaps a refresh token for a new pair of tokens. The response carries no user, so the result
    /// has an all-empty user that callers must not read as a real profile.
    /// </summary>
    public async Task<CalsavexCloudAuthResponse> RefreshAsync(
        CalsavexCloudConfig config,
        string refreshToken,
        CancellationToken cancellationToken)
    {
        // Unlike login, a blank or null DeviceId here is replaced by a fixed default device id,
        // and a non-blank one is trimmed. The refresh token is trimmed as well, so a null token
        // throws before any request is sent.
        var request = new RefreshRequest(
            refreshToken.Trim(),
            string.IsNullOrWhiteSpace(config.DeviceId) ? "rhino-win" : config.DeviceId.Trim());

        var dto = await PostAsync<RefreshRequest, RefreshResponseDto>(
            config.ApiBaseUrl,
            "/auth/refresh",
            request,
            null,
            cancellationToken);

        // The user fields are empty strings, not null. This keeps the return type the same as
        // LoginAsync.
        return new CalsavexCloudAuthResponse(
            dto.AccessToken,
            dto.RefreshToken,
            dto.ExpiresIn,
            new CalsavexCloudAuthUser(string.Empty, string.Empty, string.Empty));
    }

    public Task<IReadOnlyList<CalsavexCloudMyService>> GetMyServicesAsync(
        CalsavexCloudConfig config,
        string accessToken,
        CancellationToken cancellationToken)
        => GetMyServicesCompatAsync(config, accessToken, cancellationToken);

    /// <summary>
    /// Maps the server's service list into CalsavexCloudMyService values. It accepts two response
    /// shapes: the id may come as serviceId or as id, and the licence may be missing.
    /// </summary>
    private async Task<IReadOnlyList<CalsavexCloudMyService>> GetMyServicesCompatAsync(
        CalsavexCloudConfig config,
        string accessToken,
        CancellationToken cancellationToken)
    {
        // An empty JSON array gives an empty list. A body of literal null makes GetAsync throw.
        var services = await GetAsync<IReadOnlyList<MyServiceCompatDto>>(config.ApiBaseUrl, "/me/services", accessToken, cancellationToken);
        var list = new List<CalsavexCloudMyService>();

        foreach (var service in services)
        {
            // serviceId wins when it is not blank, otherwise id is used. For example,
            // {"id":"a","serviceId":""} yields "a".
            var serviceId = string.IsNullOrWhiteSpace(service.ServiceId) ? service.Id : service.ServiceId;
            if (string.IsNullOrWhiteSpace(serviceId))
            {
                // An entry with neither id is dropped quietly, so the result can be shorter than
                // the server's array.
                continue;
            }

            // A service with no licence object is treated as unlicensed, with status "none", a
            // device limit of 0 and no active devices.
            var license = service.License
                          ?? new MyServiceLicenseCompatDto(serviceId, false, "none", 0, Array.Empty<string>(), 0, 0);
            // deviceLimit takes priority over seatsTotal. With deviceLimit absent and seatsTotal
            // 3, seats is 3. If both are absent, seats is null.
            var seats = license.DeviceLimit ?? license.SeatsTotal;
            var activeDeviceIds = license.ActiveDeviceIds ?? Array.Empty<string>();

            list.Add(new CalsavexCloudMyService(
                serviceId,
                service.Name ?? string.Empty,
                service.Version,
                new CalsavexCloudServiceLicense(license.Licensed, license.LicenseStatus ?? string.Empty, seats, activeDeviceIds)));
        }

        return list;
    }

    /// <summary>
    /// Sends this device's id in the body, and the configured ServiceId is escaped into the path.
    /// The response is read straight into CalsavexCloudServiceLicense, with no compatibility
    /// mapping like the one GetMyServicesCompatAsync does.
    /// </summary>
    public Task<CalsavexCloudServiceLicense> ActivateLicenseAsync(
        CalsavexCloudConfig config,
        string accessToken,
        CancellationToken cancellationToken)
    {
        var request = new DeviceRequest(config.DeviceId);
        return PostAsync<DeviceRequest, CalsavexCloudServiceLicense>(
            config.ApiBaseUrl,
            $"/me/services/{Uri.EscapeDataString(config.ServiceId)}/license/activate",
            request,
            accessToken,
            cancellationToken);
    }

    /// <summary>
    /// Same request shape as ActivateLicenseAsync, but on the deactivate path, so the device id
    /// sent must match the one used when activating.
    /// </summary>
    public Task<CalsavexCloudServiceLicense> DeactivateLicenseAsync(
        CalsavexCloudConfig config,
        string accessToken,
        CancellationToken cancellationToken)
    {
        var request = new DeviceRequest(config.DeviceId);
        return PostAsync<DeviceRequest, CalsavexCloudServiceLicense>(
            config.ApiBaseUrl,
            $"/me/services/{Uri.EscapeDataString(config.ServiceId)}/license/deactivate",
            request,
            accessToken,
            cancellationToken);
    }

    /// <summary>
    /// Sends no access token, so it works before sign-in.
    /// </summary>
    public Task<CalsavexCloudLatestRelease> GetLatestReleaseAsync(
        CalsavexCloudConfig config,
        CancellationToken cancellationToken)
        => GetAsync<CalsavexCloudLatestRelease>(config.ApiBaseUrl, "/plugin/releases/latest", null, cancellationToken);

    public Task<CalsavexCloudCapabilities> GetCapabilitiesAsync(
        CalsavexCloudConfig config,
        string accessToken,
        CancellationToken cancellationToken)
        => GetAsync<CalsavexCloudCapabilities>(config.ApiBaseUrl, "/me/capabilities", accessToken, cancellationToken);

    public Task<IReadOnlyList<CalsavexCloudOrganization>> GetMyOrganizationsAsync(
        CalsavexCloudConfig config,
        string accessToken,
        CancellationToken cancellationToken)
        => GetAsync<IReadOnlyList<CalsavexCloudOrganization>>(config.ApiBaseUrl, "/oriolcloud/organizations/me", accessToken, cancellationToken);

    public Task<IReadOnlyList<CalsavexCloudBrandAsset>> GetBrandAssetsAsync(
        CalsavexCloudConfig config,
        string accessToken,
        CancellationToken cancellationToken)
        => GetAsync<IReadOnlyList<CalsavexCloudBrandAsset>>(config.ApiBaseUrl, "/me/brand-assets", accessToken, cancellationToken);

    /// <summary>
    /// Uploads a file as multipart/form-data with the fields kind, name and file, and returns the
    /// asset the server creates. It sends the request itself instead of using PostAsync, because
    /// PostAsync always serializes a JSON body.
    /// </summary>
    public async Task<CalsavexCloudBrandAsset> UploadBrandAssetAsync(
        CalsavexCloudConfig config,
        string accessToken,
        string fileName,
        string mimeType,
        string kind,
        string name,
        byte[] bytes,
        CancellationToken cancellationToken)
    {
        var uri = BuildUri(config.ApiBaseUrl, "/me/brand-assets");
        using var request = new HttpRequestMessage(HttpMethod.Post, uri);
        // accessToken is trimmed with no blank check, unlike GetAsync, so a null token throws
        // here.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken.Trim());
        using var form = new MultipartFormDataContent();
        // A null kind is sent as "logo", and a null name falls back to the file name. An empty
        // string is not replaced.
        form.Add(new StringContent(kind ?? "logo"), "kind");
        form.Add(new StringContent(name ?? fileName), "name");
        // The byte array content is owned by the form, so it is disposed when the form's using
        // scope ends.
        var fileContent = new ByteArrayContent(bytes);
        fileContent.Headers.ContentType = new MediaTypeHeaderValue(mimeType);
        form.Add(fileContent, "file", fileName);
        request.Content = form;
        // The body is read before the status check, so EnsureSuccess can pull a server error
        // message out of it.
        using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        EnsureSuccess(response, body);
        // A body of JSON null is turned into an InvalidOperationException. An empty or malformed
        // body throws a JsonException from the deserializer instead.
        return JsonSerializer.Deserialize<CalsavexCloudBrandAsset>(body, JsonOptions)
            ?? throw new InvalidOperationException("Respuesta de asset de marca vacía o inválida.");
    }

    /// <summary>
    /// The asset id is escaped into the path. Only the status is checked; any response body is read
    /// for error text and then discarded.
    /// </summary>
    public async Task DeleteBrandAssetAsync(
        CalsavexCloudConfig config,
        string accessToken,
        string assetId,
        CancellationToken cancellationToken)
    {
        var uri = BuildUri(config.ApiBaseUrl, "/me/brand-assets/" + Uri.EscapeDataString(assetId));
        using var request = new HttpRequestMessage(HttpMethod.Delete, uri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken.Trim());
        using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        EnsureSuccess(response, body);
    }

    public Task<IReadOnlyList<CalsavexCloudFormTemplate>> GetFormTemplatesAsync(
        CalsavexCloudConfig config,
        string accessToken,
        CancellationToken cancellationToken)
        => GetAsync<IReadOnlyList<CalsavexCloudFormTemplate>>(config.ApiBaseUrl, "/me/budgetn/form-templates", accessToken, cancellationToken);

    public Task<CalsavexCloudFormTemplate> SaveFormTemplateAsync(
        CalsavexCloudConfig config,
        string accessToken,
        string name,
        string payloadJson,
        CancellationToken cancellationToken)
        => PostAsync<FormTemplateRequest, CalsavexCloudFormTemplate>(
            config.ApiBaseUrl,
            "/me/budgetn/form-templates",
            new FormTemplateRequest(name, payloadJson),
            accessToken,
            cancellationToken);

    /// <summary>
    /// The template name is the path key, escaped so spaces or slashes stay inside one segment.
    /// Deleting therefore targets the name that SaveFormTemplateAsync posted.
    /// </summary>
    public async Task DeleteFormTemplateAsync(
        CalsavexCloudConfig config,
        string accessToken,
        string name,
        CancellationToken cancellationToken)
    {
        var uri = BuildUri(config.ApiBaseUrl, "/me/budgetn/form-templates/" + Uri.EscapeDataString(name));
        using var request = new HttpRequestMessage(HttpMethod.Delete, uri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken.Trim());
        using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        EnsureSuccess(response, body);
    }

    /// <summary>
    /// The organization id goes into the query string, not the path. BuildUri joins it as is, so
    /// the query survives intact.
    /// </summary>
    public Task<IReadOnlyList<CalsavexCloudProject>> GetOrganizationProjectsAsync(
        CalsavexCloudConfig config,
        string accessToken,
        string organizationId,
        CancellationToken cancellationToken)
        => GetAsync<IReadOnlyList<CalsavexCloudProject>>(config.ApiBaseUrl, $"/oriolcloud/projects/me?organizationId={Uri.EscapeDataString(organizationId)}", accessToken, cancellationToken);

    public Task<CalsavexCloudProject> CreateProjectAsync(
        CalsavexCloudConfig config,
        string accessToken,
        CalsavexCloudProjectCreateRequest request,
        CancellationToken cancellationToken)
        => PostAsync<CalsavexCloudProjectCreateRequest, CalsavexCloudProject>(
            config.ApiBaseUrl,
            "/oriolcloud/projects",
            request,
            accessToken,
            cancellationToken);

    public Task<CalsavexCloudProject> GetProjectAsync(
        CalsavexCloudConfig config,
        string accessToken,
        string projectUid,
        CancellationToken cancellationToken)
        => GetAsync<CalsavexCloudProject>(config.ApiBaseUrl, $"/oriolcloud/projects/{Uri.EscapeDataString(projectUid)}", accessToken, cancellationToken);

    public Task<IReadOnlyList<CalsavexCloudProjectAudit>> GetProjectAuditAsync(
        CalsavexCloudConfig config,
        string accessToken,
        string projectUid,
        CancellationToken cancellationToken)
        => GetAsync<IReadOnlyList<CalsavexCloudProjectAudit>>(config.ApiBaseUrl, $"/oriolcloud/projects/{Uri.EscapeDataString(projectUid)}/audit", accessToken, cancellationToken);

    public Task<CalsavexCloudProject> RestoreProjectAsync(
        CalsavexCloudConfig config,
        string accessToken,
        string projectUid,
        CalsavexCloudProjectRestoreRequest request,
        CancellationToken cancellationToken)
        => PostAsync<CalsavexCloudProjectRestoreRequest, CalsavexCloudProject>(
            config.ApiBaseUrl,
            $"/oriolcloud/projects/{Uri.EscapeDataString(projectUid)}/restore",
            request,
            accessToken,
            cancellationToken);

    /// <summary>
    /// The returned acknowledgement includes a conflict flag and the saved revision, and callers
    /// need to check them. A successful HTTP status alone does not mean the export was saved
    /// without conflict.
    /// </summary>
    public Task<CalsavexCloudProjectExportAck> ExportProjectAsync(
        CalsavexCloudConfig config,
        string accessToken,
        CalsavexCloudProjectExportRequest request,
        CancellationToken cancellationToken)
        => PostAsync<CalsavexCloudProjectExportRequest, CalsavexCloudProjectExportAck>(
            config.ApiBaseUrl,
            "/oriolcloud/projects/export",
            request,
            accessToken,
            cancellationToken);

    /// <summary>
    /// Posts this client's presence for one project, and the response lists the presence sessions
    /// the server returns for that project.
    /// </summary>
    public Task<IReadOnlyList<CalsavexCloudProjectPresenceSession>> HeartbeatProjectPresenceAsync(
        CalsavexCloudConfig config,
        string accessToken,
        string projectUid,
        CalsavexCloudPresenceHeartbeatRequest request,
        CancellationToken cancellationToken)
        => PostAsync<CalsavexCloudPresenceHeartbeatRequest, IReadOnlyList<CalsavexCloudProjectPresenceSession>>(
            config.ApiBaseUrl,
            $"/oriolcloud/projects/{Uri.EscapeDataString(projectUid)}/presence",
            request,
            accessToken,
            cancellationToken);

    /// <summary>
    /// A null input is sent as an empty string after trimming. The device id travels as a header,
    /// not in the body.
    /// </summary>
    public Task<IReadOnlyList<CalsavexCloudTrasladoSuggestion>> GetTrasladoSuggestionsAsync(
        CalsavexCloudConfig config,
        string accessToken,
        string input,
        CancellationToken cancellationToken)
        => PostAsync<MapsAutocompleteRequest, IReadOnlyList<CalsavexCloudTrasladoSuggestion>>(
            config.ApiBaseUrl,
            "/maps/autocomplete",
            new MapsAutocompleteRequest((input ?? string.Empty).Trim()),
            accessToken,
            cancellationToken,
            deviceId: config.DeviceId);

    /// <summary>
    /// Text fields are trimmed, and null becomes empty. Blank place ids are sent as JSON null, not
    /// as empty strings, so the server can tell "no place id" apart from a value.
    /// </summary>
    public Task<CalsavexCloudTrasladoRouteResult> ComputeTrasladoRouteAsync(
        CalsavexCloudConfig config,
        string accessToken,
        string originText,
        string destinationText,
        string? originPlaceId,
        string? destinationPlaceId,
        string mapStyle,
        CancellationToken cancellationToken)
        => PostAsync<MapsRouteRequest, CalsavexCloudTrasladoRouteResult>(
            config.ApiBaseUrl,
            "/maps/route",
            new MapsRouteRequest(
                (originText ?? string.Empty).Trim(),
                (destinationText ?? string.Empty).Trim(),
                string.IsNullOrWhiteSpace(originPlaceId) ? null : originPlaceId.Trim(),
                string.IsNullOrWhiteSpace(destinationPlaceId) ? null : destinationPlaceId.Trim(),
                (mapStyle ?? string.Empty).Trim()),
            accessToken,
            cancellationToken,
            deviceId: config.DeviceId);

    /// <summary>
    /// Shared GET path: build the URI, attach a bearer token if one is given, send, check the
    /// status, then deserialize. Every failure surfaces as an exception rather than a default
    /// value.
    /// </summary>
    private static async Task<TResponse> GetAsync<TResponse>(
        string baseUrl,
        string relativeUrl,
        string? accessToken,
        CancellationToken cancellationToken)
    {
        var uri = BuildUri(baseUrl, relativeUrl);
        using var req = new HttpRequestMessage(HttpMethod.Get, uri);
        // A blank or null token means the request is sent without authentication, which is how
        // public endpoints are called.
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken.Trim());
        }

        using var res = await Http.SendAsync(req, cancellationToken).ConfigureAwait(false);
        // Reads the body as text first so the same string serves both error extraction and
        // deserialization.
        var body = await res.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        EnsureSuccess(res, body);
        // Only a JSON null body gives null here. Empty or invalid JSON throws a JsonException
        // before the check below.
        var data = JsonSerializer.Deserialize<TResponse>(body, JsonOptions);
        if (data == null)
        {
            throw new InvalidOperationException("Respuesta cloud vacia o invalida.");
        }

        return data;
    }

    /// <summary>
    /// Shared POST path, with a JSON body and an optional device-id header. It follows the same
    /// send, check and deserialize steps as GetAsync.
    /// </summary>
    private static async Task<TResponse> PostAsync<TRequest, TResponse>(
        string baseUrl,
        string relativeUrl,
        TRequest payload,
        string? bearerToken,
        CancellationToken cancellationToken,
        string? deviceId = null)
    {
        var uri = BuildUri(baseUrl, relativeUrl);
        using var req = new HttpRequestMessage(HttpMethod.Post, uri);
        if (!string.IsNullOrWhiteSpace(bearerToken))
        {
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken.Trim());
        }

        // The header is added only when a device id is given. Only the map calls pass one.
        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            // TryAddWithoutValidation skips header-value format checks and returns false rather
            // than throwing. The result is not checked, so a rejected value is dropped without
            // notice.
            req.Headers.TryAddWithoutValidation("X-Calsavex-Device-Id", deviceId);
        }

        // Serialized with the shared options, so each record's JsonPropertyName wins over
        // camelCase. That is how snake_case auth fields and camelCase fields mix in one client.
        var json = JsonSerializer.Serialize(payload, JsonOptions);
        req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        using var res = await Http.SendAsync(req, cancellationToken).ConfigureAwait(false);
        var body = await res.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        EnsureSuccess(res, body);
        var data = JsonSerializer.Deserialize<TResponse>(body, JsonOptions);
        if (data == null)
        {
            throw new InvalidOperationException("Respuesta cloud vacia o invalida.");
        }

        return data;
    }

    /// <summary>
    /// Joins the base URL and a path with exactly one slash between them, and rejects a missing
    /// base.
    /// </summary>
    private static Uri BuildUri(string baseUrl, string relativeUrl)
    {
        // Outer whitespace and every trailing slash are removed. For example, a base ending
        // "/v1//" becomes one ending "/v1".
        var normalizedBase = (baseUrl ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(normalizedBase))
        {
            throw new InvalidOperationException("ApiBaseUrl no configurado.");
        }

        // A path such as "me" becomes "/me", so the joined result is ".../v1/me" whether or not
        // the caller wrote the leading slash. A query string in the path is kept as part of the
        // text.
        var normalizedPath = relativeUrl.StartsWith("/", StringComparison.Ordinal) ? relativeUrl : "/" + relativeUrl;
        // If the joined text is not a valid absolute URI, for example when the base has no scheme,
        // the Uri constructor throws a UriFormatException.
        return new Uri(normalizedBase + normalizedPath, UriKind.Absolute);
    }

    /// <summary>
    /// Any status outside 2xx throws. The server's own message is preferred, so callers can show it
    /// directly.
    /// </summary>
    private static void EnsureSuccess(HttpResponseMessage response, string body)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var message = ExtractErrorMessage(body);
        // Falls back to the numeric status and reason phrase when no message is found, for example
        // "Calsavex Cloud error 404 Not Found".
        throw new InvalidOperationException(
            string.IsNullOrWhiteSpace(message) ? $"Calsavex Cloud error {(int)response.StatusCode} {response.ReasonPhrase}" : message);
    }

    /// <summary>
    /// Looks for an error message in two JSON shapes, nested first and then top level. It returns
    /// null when neither is present.
    /// </summary>
    private static string? ExtractErrorMessage(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Checks {"error":{"message":"..."}} first. A string-valued "error" or a non-string
            // message is skipped.
            if (doc.RootElement.TryGetProperty("error", out var errorElement) &&
                errorElement.ValueKind == JsonValueKind.Object &&
                errorElement.TryGetProperty("message", out var messageElement) &&
                messageElement.ValueKind == JsonValueKind.String)
            {
                return messageElement.GetString();
            }

            // Then checks a top-level {"message":"..."}.
            if (doc.RootElement.TryGetProperty("message", out var rootMessage) &&
                rootMessage.ValueKind == JsonValueKind.String)
            {
                return rootMessage.GetString();
            }
        }
        catch
        {
            // ignored
        }

        return null;
    }

    /// <summary>
    /// Auth payloads use snake_case wire names, while the later request records use camelCase.
    /// </summary>
    private sealed record LoginRequest(
        [property: JsonPropertyName("email")] string Email,
        [property: JsonPropertyName("password")] string Password,
        [property: JsonPropertyName("device_id")] string? DeviceId);

    /// <summary>
    /// The device id is sent as "device_id", which must stay in step with LoginRequest's name for
    /// the same field.
    /// </summary>
    private sealed record RefreshRequest(
        [property: JsonPropertyName("refresh_token")] string RefreshToken,
        [property: JsonPropertyName("device_id")] string? DeviceId);

    /// <summary>
    /// This device id is sent as camelCase "deviceId", unlike the snake_case "device_id" in the
    /// auth requests.
    /// </summary>
    private sealed record DeviceRequest(
        [property: JsonPropertyName("deviceId")] string? DeviceId);

    /// <summary>
    /// PayloadJson is sent as a JSON string value, so the template body is escaped text inside the
    /// request, not a nested object.
    /// </summary>
    private sealed record FormTemplateRequest(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("payloadJson")] string PayloadJson);

    private sealed record MapsAutocompleteRequest(
        [property: JsonPropertyName("input")] string Input);

    /// <summary>
    /// Both place ids may be null, and with the shared options they are written as explicit nulls.
    /// </summary>
    private sealed record MapsRouteRequest(
        [property: JsonPropertyName("originText")] string OriginText,
        [property: JsonPropertyName("destinationText")] string DestinationText,
        [property: JsonPropertyName("originPlaceId")] string? OriginPlaceId,
        [property: JsonPropertyName("destinationPlaceId")] string? DestinationPlaceId,
        [property: JsonPropertyName("mapStyle")] string MapStyle);

    /// <summary>
    /// expires_in is read as a whole number, so a fractional value in the response fails
    /// deserialization.
    /// </summary>
    private sealed record LoginResponseDto(
        [property: JsonPropertyName("access_token")] string AccessToken,
        [property: JsonPropertyName("refresh_token")] string RefreshToken,
        [property: JsonPropertyName("expires_in")] int ExpiresIn,
        [property: JsonPropertyName("user")] LoginUserDto User);

    /// <summary>
    /// Same token fields as LoginResponseDto, minus the user.
    /// </summary>
    private sealed record RefreshResponseDto(
        [property: JsonPropertyName("access_token")] string AccessToken,
        [property: JsonPropertyName("refresh_token")] string RefreshToken,
        [property: JsonPropertyName("expires_in")] int ExpiresIn);

    private sealed record LoginUserDto(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("email")] string? Email,
        [property: JsonPropertyName("display_name")] string? DisplayName);

    /// <summary>
    /// Holds both "id" and "serviceId" so that either response shape deserializes.
    /// GetMyServicesCompatAsync picks between them.
    /// </summary>
    private sealed record MyServiceCompatDto(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("serviceId")] string ServiceId,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("version")] string? Version,
        [property: JsonPropertyName("license")] MyServiceLicenseCompatDto? License);

    /// <summary>
    /// Carries both deviceLimit and the seatsTotal/seatsUsed pair. Reading code uses deviceLimit
    /// first and falls back to seatsTotal.
    /// </summary>
    private sealed record MyServiceLicenseCompatDto(
        [property: JsonPropertyName("serviceId")] string ServiceId,
        [property: JsonPropertyName("licensed")] bool Licensed,
        [property: JsonPropertyName("licenseStatus")] string LicenseStatus,
        [property: JsonPropertyName("deviceLimit")] int? DeviceLimit,
        [property: JsonPropertyName("activeDeviceIds")] IReadOnlyList<string>? ActiveDeviceIds,
        [property: JsonPropertyName("seatsTotal")] int? SeatsTotal,
        [property: JsonPropertyName("seatsUsed")] int? SeatsUsed);

    public sealed record CalsavexCloudOrganization(
        [property: JsonPropertyName("organizationId")] string OrganizationId,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("isOwner")] bool IsOwner);

    /// <summary>
    /// UpdatedAtUtc is parsed as an ISO 8601 date-time offset. A non-ISO string fails
    /// deserialization of the whole response.
    /// </summary>
    public sealed record CalsavexCloudProject(
        [property: JsonPropertyName("projectUid")] string ProjectUid,
        [property: JsonPropertyName("organizationId")] string OrganizationId,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("code")] string Code,
        [property: JsonPropertyName("client")] string Client,
        [property: JsonPropertyName("updatedAtUtc")] DateTimeOffset UpdatedAtUtc);

    /// <summary>
    /// RevisionBase is nullable and is sent as JSON null when unset. The project and budget are
    /// nested objects inside the export request.
    /// </summary>
    internal sealed record CalsavexCloudProjectExportRequest(
        [property: JsonPropertyName("organizationId")] string OrganizationId,
        [property: JsonPropertyName("projectUid")] string ProjectUid,
        [property: JsonPropertyName("project")] CalsavexCloudProjectExportProject Project,
        [property: JsonPropertyName("budget")] CalsavexCloudProjectExportBudget Budget,
        [property: JsonPropertyName("revisionBase")] int? RevisionBase,
        [property: JsonPropertyName("source")] string Source);

    internal sealed record CalsavexCloudProjectExportProject(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("code")] string Code,
        [property: JsonPropertyName("client")] string Client,
        [property: JsonPropertyName("notes")] string Notes,
        [property: JsonPropertyName("workspaceJson")] string WorkspaceJson);

    /// <summary>
    /// Net, Iva and Total are decimals, so they go out as JSON numbers without floating-point
    /// rounding on this side. No relationship between them is checked here.
    /// </summary>
    internal sealed record CalsavexCloudProjectExportBudget(
        [property: JsonPropertyName("net")] decimal Net,
        [property: JsonPropertyName("iva")] decimal Iva,
        [property: JsonPropertyName("total")] decimal Total);

    /// <summary>
    /// The caller supplies ProjectUid, so the id is chosen on this side before creation, not
    /// assigned by the server.
    /// </summary>
    internal sealed record CalsavexCloudProjectCreateRequest(
        [property: JsonPropertyName("organizationId")] string OrganizationId,
        [property: JsonPropertyName("projectUid")] string ProjectUid,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("code")] string Code,
        [property: JsonPropertyName("client")] string Client);

    /// <summary>
    /// Only the target revision number is sent. The project uid travels in the URL.
    /// </summary>
    internal sealed record CalsavexCloudProjectRestoreRequest(
        [property: JsonPropertyName("revision")] int Revision);

    /// <summary>
    /// Identifies the calling client and module for one presence heartbeat.
    /// </summary>
    internal sealed record CalsavexCloudPresenceHeartbeatRequest(
        [property: JsonPropertyName("clientId")] string ClientId,
        [property: JsonPropertyName("clientType")] string ClientType,
        [property: JsonPropertyName("displayName")] string DisplayName,
        [property: JsonPropertyName("module")] string Module);

    public sealed record CalsavexCloudProjectPresenceSession(
        [property: JsonPropertyName("projectUid")] string ProjectUid,
        [property: JsonPropertyName("clientId")] string ClientId,
        [property: JsonPropertyName("clientType")] string ClientType,
        [property: JsonPropertyName("userId")] string UserId,
        [property: JsonPropertyName("displayName")] string DisplayName,
        [property: JsonPropertyName("module")] string Module,
        [property: JsonPropertyName("lastSeenAtUtc")] DateTimeOffset LastSeenAtUtc);

    /// <summary>
    /// The JSON field "snapshot" maps to AuditSnapshot, a full project record as it stood at that
    /// revision.
    /// </summary>
    internal sealed record CalsavexCloudProjectAudit(
        [property: JsonPropertyName("projectUid")] string ProjectUid,
        [property: JsonPropertyName("revision")] int Revision,
        [property: JsonPropertyName("changedAtUtc")] DateTimeOffset ChangedAtUtc,
        [property: JsonPropertyName("changedBy")] string ChangedBy,
        [property: JsonPropertyName("source")] string Source,
        [property: JsonPropertyName("changeType")] string ChangeType,
        [property: JsonPropertyName("summary")] string Summary,
        [property: JsonPropertyName("snapshot")] CalsavexCloudProject AuditSnapshot);

    /// <summary>
    /// Conflict and SavedRevision report the outcome of an export even when the HTTP status is a
    /// success.
    /// </summary>
    public sealed record CalsavexCloudProjectExportAck(
        [property: JsonPropertyName("message")] string Message,
        [property: JsonPropertyName("projectUid")] string ProjectUid,
        [property: JsonPropertyName("organizationId")] string OrganizationId,
        [property: JsonPropertyName("savedRevision")] int SavedRevision,
        [property: JsonPropertyName("conflict")] bool Conflict,
        [property: JsonPropertyName("receivedAtUtc")] DateTimeOffset ReceivedAtUtc);
}
