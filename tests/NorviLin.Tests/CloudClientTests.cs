/*
 * Integration tests for the cloud client run against in-process servers, which one shared fixture
 * starts once per collection and wires in through process-wide environment variables. Each test
 * signs in with its own email, and the login stores the session in settings. Later calls, or
 * direct API client calls, read the session back from there. The tests cover licensing, token
 * refresh, project revisions, brand assets, form templates, route computation, browser-based
 * session sync and how error messages are surfaced.
 */
using Microsoft.AspNetCore.Builder;
using NorviLin.Core.Services.Cloud;
using Servers;

namespace NorviLin.Tests;

// Starts the local servers on a free loopback port and points the plug-in's settings at them (data folder: TestEnvironment).
public sealed class LocalServers : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before any test in the collection uses the
    /// fixture.
    /// </summary>
    private WebApplication _app = null!;

    /// <summary>
    /// Port 0 lets the OS pick the port, so the URL returned by StartAsync is the only place the
    /// real address is known, and it has to be published before any client is built.
    /// </summary>
    public async Task InitializeAsync()
    {
        (_app, var url) = await ServerApp.StartAsync("http://127.0.0.1:0");
        // Environment variables are process-wide, so every service created afterwards in any test
        // of the collection resolves this base URL.
        Environment.SetEnvironmentVariable(CalsavexCloudSettingsService.ApiBaseUrlEnvironmentVariable, url);
        // The same local server also serves the OpenAI-style endpoint, under the /v1/responses
        // path.
        Environment.SetEnvironmentVariable(NorviLin.Core.Services.OpenAiSettingsService.EndpointEnvironmentVariable, url + "/v1/responses");
    }

    /// <summary>
    /// Stops the local server once every test in the collection has finished.
    /// </summary>
    public async Task DisposeAsync() => await _app.DisposeAsync();
}

/// <summary>
/// Tests in one xUnit collection share a single LocalServers instance and do not run in parallel
/// with each other.
/// </summary>
[CollectionDefinition("servers")]
public sealed class ServersCollection : ICollectionFixture<LocalServers>;

[Collection("servers")]
public sealed class CloudClientTests
{
    /// <summary>
    /// Every test that uses this helper reads the session from settings afterwards, and it relies
    /// on the login having stored it there.
    /// </summary>
    private static async Task<CalsavexCloudLicenseService> SignInAsync(string email)
    {
        // The service id passed here is the one checked as ServiceId in the licence test.
        var cloud = new CalsavexCloudLicenseService("norvilin");
        await cloud.LoginAsync(email, "clave", default);
        return cloud;
    }

    [Fact]
    public async Task SignInThenLicenceCheckReportsNotLicensed()
    {
        // Seeds a licensed state so the later assertion shows that the licence check overwrote it.
        CalsavexCloudSettingsService.SaveLastLicenseState(true, "active");
        var cloud = await SignInAsync("licencia@obra.cl");
        var (session, service) = await cloud.EnsureAuthorizedServiceAsync(default);
        // Caches the validation result of an unlicensed account, which the final assertion expects
        // not to be trusted.
        CalsavexCloudSettingsService.SaveLicenseValidationCache(service.License.Licensed, service.License.LicenseStatus, session.RefreshToken, session.Email, DateTimeOffset.UtcNow);

        Assert.Equal(("norvilin", "none"), (service.ServiceId, service.License.LicenseStatus));
        Assert.Equal((false, "none"), CalsavexCloudSettingsService.GetLastLicenseState());
        Assert.False((await cloud.ActivateCurrentDeviceAsync(default)).Licensed);
        Assert.False(CalsavexCloudSettingsService.GetCachedLicenseValidationState().IsTrustedNow);
    }

    [Fact]
    public async Task ExpiringAccessTokenIsRefreshedBeforeACall()
    {
        var cloud = new CalsavexCloudLicenseService();
        var login = await cloud.LoginAsync("refresco@obra.cl", "clave", default);
        // Replaces the stored access token with one that expires in 30 seconds, so the next call
        // has to refresh it first.
        CalsavexCloudSettingsService.SaveSession(login with { AccessToken = "vencido", ExpiresInSeconds = 30 });

        Assert.Single(await cloud.GetOrganizationsAsync(default));
        var session = CalsavexCloudSettingsService.GetSession()!;
        Assert.NotEqual("vencido", session.AccessToken);
        // A new token that expires more than two minutes ahead proves a refresh happened rather
        // than reuse of the saved session.
        Assert.True(session.AccessTokenExpiresAtUtc > DateTimeOffset.UtcNow.AddMinutes(2));
    }

    [Fact]
    public async Task ProjectIsChangedAuditedAndRestoredToItsFirstRevision()
    {
        var cloud = await SignInAsync("proyectos@obra.cl");
        var org = (await cloud.GetOrganizationsAsync(default)).Single().OrganizationId;
        // Creating the project gives revision 1, and the export below records revision 2.
        var uid = (await cloud.CreateProjectAsync(new(org, "", "Edificio Norte", "EN-01", "Constructora A"), default)).ProjectUid;
        var ack = await cloud.ExportProjectAsync(new(org, uid, new("Edificio Norte B", "EN-02", "Constructora A", "", "{}"), new(100m, 19m, 119m), 1, "norvilin-rhino"), default);

        Assert.Equal(2, ack.SavedRevision);
        Assert.Equal("Edificio Norte B", (await cloud.GetOrganizationProjectsAsync(org, default)).Single().Name);
        Assert.Equal(["create", "update"], (await cloud.GetProjectAuditAsync(uid, default)).Select(a => a.ChangeType));
        // Restoring revision 1 brings back the code and name given at creation.
        Assert.Equal("EN-01", (await cloud.RestoreProjectAsync(uid, 1, default)).Code);
        Assert.Equal("Edificio Norte", (await cloud.GetProjectAsync(uid, default)).Name);
        Assert.Single(await cloud.HeartbeatProjectPresenceAsync(uid, new("rhino-1", "rhino", "Ana", "costeo"), default));
    }

    [Fact]
    public async Task BrandAssetIsUploadedListedCachedAndDeleted()
    {
        await SignInAsync("marca@obra.cl");
        var (api, config, token) = (new CalsavexCloudApiClient(), CalsavexCloudSettingsService.GetConfig(), CalsavexCloudSettingsService.GetSession()!.AccessToken);
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];
        var asset = await api.UploadBrandAssetAsync(config, token, "logo.png", "image/png", "logo", "Logo obra", png, default);

        Assert.Equal(asset.Id, (await api.GetBrandAssetsAsync(config, token, default)).Single().Id);
        // The cache downloads the asset from its URL, and the file at the returned path must hold
        // exactly the uploaded bytes.
        var path = await new BrandAssetCacheService().EnsureCachedAsync(asset.Id, asset.Url, asset.MimeType, default);
        Assert.Equal(png, File.ReadAllBytes(path!));
        await api.DeleteBrandAssetAsync(config, token, asset.Id, default);
        Assert.Empty(await api.GetBrandAssetsAsync(config, token, default));
    }

    [Fact]
    public async Task FormTemplateIsSavedListedAndDeleted()
    {
        await SignInAsync("plantillas@obra.cl");
        var (api, config, token) = (new CalsavexCloudApiClient(), CalsavexCloudSettingsService.GetConfig(), CalsavexCloudSettingsService.GetSession()!.AccessToken);
        await api.SaveFormTemplateAsync(config, token, "Cymeria", "{\"Name\":\"Cymeria\"}", default);

        Assert.Equal("{\"Name\":\"Cymeria\"}", (await api.GetFormTemplatesAsync(config, token, default)).Single().PayloadJson);
        await api.DeleteFormTemplateAsync(config, token, "Cymeria", default);
        Assert.Empty(await api.GetFormTemplatesAsync(config, token, default));
    }

    [Fact]
    public async Task TrasladoRouteRunsFromASuggestedOriginToATypedDestination()
    {
        var cloud = await SignInAsync("traslado@obra.cl");
        var origin = (await cloud.GetTrasladoSuggestionsAsync("Santiago", default)).Single();
        // The destination is typed rather than suggested, so it is passed with an empty place id.
        var route = await cloud.ComputeTrasladoRouteAsync(origin.Description, "Puerto Montt, Chile", origin.PlaceId, string.Empty, "roadmap", default);

        Assert.True(route.DistanceKmValue > 0);
        Assert.EndsWith(" km", route.DistanceText);
        Assert.Single(route.Legs);
    }

    [Fact]
    public async Task WebSyncTakesOnlyTheTokensOfTheSignInItOpened()
    {
        // The system browser is a script that keeps the URL it is asked to open.
        var browser = Directory.CreateTempSubdirectory();
        var openedUrl = Path.Combine(browser.FullName, "url");
        // Prepending the folder to PATH below makes this script the xdg-open that runs, so it
        // records the URL instead of opening a browser.
        File.WriteAllText(Path.Combine(browser.FullName, "xdg-open"), $"#!/bin/sh\necho \"$1\" > '{openedUrl}'\n");
        File.SetUnixFileMode(Path.Combine(browser.FullName, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", browser.FullName + ":" + Environment.GetEnvironmentVariable("PATH"));
        var dashboard = Environment.GetEnvironmentVariable(CalsavexCloudSettingsService.ApiBaseUrlEnvironmentVariable)!;

        var sync = CalsavexCloudRhinoSyncService.SyncSessionFromWebAsync(dashboard, TimeSpan.FromSeconds(30));
        // Polls every 50 ms for the URL. If the sync finishes first, awaiting it rethrows any
        // failure instead of waiting until the test times out.
        while (!File.Exists(openedUrl) || File.ReadAllText(openedUrl).Trim().Length == 0)
            await (sync.IsCompleted ? sync : Task.Delay(50));
        // The callback query parameter is the local address where the sync waits for tokens.
        var callback = System.Web.HttpUtility.ParseQueryString(new Uri(File.ReadAllText(openedUrl).Trim()).Query)["callback"]!;
        using var http = new HttpClient();

        // Sends tokens straight to the callback without a matching sign-in. The callback is
        // expected to reject them.
        var other = await http.GetAsync(new Uri(new Uri(callback), "/token?access_token=ajeno&email=otro@obra.cl"));
        // Posts credentials together with the callback to the dashboard, which hands the sign-in's
        // tokens to the waiting sync.
        var signIn = await http.PostAsync(dashboard + "/auth", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["email"] = "sync@obra.cl", ["password"] = "clave", ["callback"] = callback,
        }));
        var session = await sync;

        Assert.False(other.IsSuccessStatusCode);
        Assert.True(signIn.IsSuccessStatusCode);
        Assert.Equal("sync@obra.cl", session.Email);
    }

    [Fact]
    public async Task CloudErrorBodyBecomesTheClientMessage()
    {
        await SignInAsync("error@obra.cl");
        // After a successful sign-in with one password, a different password for the same email
        // must fail with the message taken from the cloud's error body.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => new CalsavexCloudLicenseService().LoginAsync("error@obra.cl", "otra", default));
        Assert.Equal("Credenciales inválidas.", ex.Message);
    }
}
