// Stand-in for the Calsavex Cloud REST API: sign-in (API and the dashboard's /auth page), licence (always not licensed), organisations, projects, audit, presence, brand assets, form templates, maps, releases.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using static Servers.ServerApp;

namespace Servers;

public static class CloudApi
{
    const int AccessTokenSeconds = 3600;
    static readonly TimeSpan PresenceTimeout = TimeSpan.FromMinutes(2);

    sealed record User(string Id, string Email, string Password, string OrganizationId);
    sealed record Organization(string OrganizationId, string Name, string OwnerUserId);
    sealed record Project(string ProjectUid, string OrganizationId, string Name, string Code, string Client, DateTimeOffset UpdatedAtUtc,
        string Notes = "", string WorkspaceJson = "", JsonElement? Budget = null);
    sealed record Audit(string ProjectUid, int Revision, DateTimeOffset ChangedAtUtc, string ChangedBy, string Source, string ChangeType, string Summary, Project Snapshot);
    sealed record Presence(string ProjectUid, string ClientId, string ClientType, string UserId, string DisplayName, string Module, DateTimeOffset LastSeenAtUtc);
    sealed record BrandAsset(string Id, string OwnerUserId, string OwnerEmail, string Name, string Kind, string MimeType, long SizeBytes, string Url, DateTimeOffset CreatedAt);
    sealed record FormTemplate(string Name, string PayloadJson, DateTimeOffset UpdatedAtUtc);

    sealed record LoginBody(string? Email, string? Password, [property: JsonPropertyName("device_id")] string? DeviceId);
    sealed record RefreshBody([property: JsonPropertyName("refresh_token")] string? RefreshToken, [property: JsonPropertyName("device_id")] string? DeviceId);
    sealed record ProjectBody(string? OrganizationId, string? ProjectUid, string? Name, string? Code, string? Client);
    sealed record ExportProjectBody(string? Name, string? Code, string? Client, string? Notes, string? WorkspaceJson);
    sealed record ExportBody(string? OrganizationId, string? ProjectUid, ExportProjectBody? Project, JsonElement? Budget, int? RevisionBase, string? Source);
    sealed record RestoreBody(int Revision);
    sealed record PresenceBody(string? ClientId, string? ClientType, string? DisplayName, string? Module);
    sealed record TemplateBody(string? Name, string? PayloadJson);
    sealed record AutocompleteBody(string? Input);
    sealed record RouteBody(string? OriginText, string? DestinationText, string? OriginPlaceId, string? DestinationPlaceId, string? MapStyle, string[]? Waypoints);

    public static void Map(WebApplication app)
    {
        var gate = new object();
        var users = new Dictionary<string, User>(StringComparer.OrdinalIgnoreCase);
        var accessTokens = new Dictionary<string, (string UserId, DateTimeOffset ExpiresAtUtc)>();
        var refreshTokens = new Dictionary<string, string>();
        var organizations = new Dictionary<string, Organization>();
        var projects = new Dictionary<string, Project>();
        var audits = new Dictionary<string, List<Audit>>();
        var presence = new List<Presence>();
        var assets = new Dictionary<string, (BrandAsset Asset, byte[] Bytes)>();
        var templates = new Dictionary<(string UserId, string Name), FormTemplate>();
        var release = BuildReleasePackage();

        (string Access, string Refresh) NewTokens(User user)
        {
            var access = NewToken();
            var refresh = NewToken();
            accessTokens[access] = (user.Id, DateTimeOffset.UtcNow.AddSeconds(AccessTokenSeconds));
            refreshTokens[refresh] = user.Id;
            return (access, refresh);
        }

        object IssueTokens(User user)
        {
            var (access, refresh) = NewTokens(user);
            return new { access_token = access, refresh_token = refresh, expires_in = AccessTokenSeconds, user = new { id = user.Id, email = user.Email, display_name = user.Email.Split('@')[0] } };
        }

        User? Authorize(HttpContext ctx)
        {
            var header = ctx.Request.Headers.Authorization.ToString();
            var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : string.Empty;
            return accessTokens.TryGetValue(token, out var entry) && entry.ExpiresAtUtc > DateTimeOffset.UtcNow
                ? users.Values.First(u => u.Id == entry.UserId)
                : null;
        }

        IResult Authed(HttpContext ctx, Func<User, IResult> handler)
        {
            lock (gate)
            {
                var user = Authorize(ctx);
                return user is null ? Error(401, "Sesión inválida o expirada.") : handler(user);
            }
        }

        bool CanSee(User user, string organizationId) => organizations.TryGetValue(organizationId, out var org) && org.OwnerUserId == user.Id;

        Project? FindProject(User user, string projectUid) =>
            projects.TryGetValue(projectUid, out var project) && CanSee(user, project.OrganizationId) ? project : null;

        Project AddRevision(User user, Project project, string source, string changeType, string summary)
        {
            project = project with { UpdatedAtUtc = DateTimeOffset.UtcNow };
            projects[project.ProjectUid] = project;
            var list = audits.TryGetValue(project.ProjectUid, out var existing) ? existing : audits[project.ProjectUid] = new List<Audit>();
            list.Add(new Audit(project.ProjectUid, list.Count + 1, project.UpdatedAtUtc, user.Email, source, changeType, summary, project));
            return project;
        }

        // Signs in a known user, or registers a new one; null for a wrong password.
        User? SignIn(string email, string password)
        {
            if (!users.TryGetValue(email.Trim(), out var user))
            {
                user = new User(NewId(), email.Trim(), password, NewId());
                users[user.Email] = user;
                organizations[user.OrganizationId] = new Organization(user.OrganizationId, "Organización de " + user.Email, user.Id);
            }

            return user.Password == password ? user : null;
        }

        app.MapPost("/auth/login", (LoginBody body) =>
        {
            if (string.IsNullOrWhiteSpace(body.Email) || string.IsNullOrEmpty(body.Password))
                return Error(400, "Email y contraseña son obligatorios.");
            lock (gate)
            {
                var user = SignIn(body.Email, body.Password);
                return user is null ? Error(401, "Credenciales inválidas.") : Results.Json(IssueTokens(user));
            }
        });

        // The dashboard's sign-in page (Dashboard.cs): the form posts back here, and a good sign-in goes to the callback with the tokens.
        app.MapGet("/auth", (string? callback, string? status) => Dashboard.SignInPage(callback, status == "done" ? "Sesión sincronizada. Puedes volver a Rhino." : null));
        app.MapGet("/auth/reset-password", () => Dashboard.ResetPasswordPage());
        app.MapGet("/", () => Results.Redirect("/auth"));
        app.MapPost("/auth", async (HttpContext ctx) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            string email = form["email"].ToString(), password = form["password"].ToString(), callback = form["callback"].ToString();
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
                return Dashboard.SignInPage(callback, "Email y contraseña son obligatorios.");
            lock (gate)
            {
                var user = SignIn(email, password);
                if (user is null) return Dashboard.SignInPage(callback, "Credenciales inválidas.");
                if (string.IsNullOrWhiteSpace(callback)) return Dashboard.SignInPage(null, "Sesión iniciada: " + user.Email);
                var (access, refresh) = NewTokens(user);
                return Results.Redirect($"{callback}{(callback.Contains('?') ? "&" : "?")}access_token={access}&refresh_token={refresh}&email={Uri.EscapeDataString(user.Email)}");
            }
        });

        app.MapPost("/auth/refresh", (RefreshBody body) =>
        {
            lock (gate)
            {
                if (string.IsNullOrWhiteSpace(body.RefreshToken) || !refreshTokens.Remove(body.RefreshToken, out var userId))
                    return Error(401, "Refresh token inválido.");
                return Results.Json(IssueTokens(users.Values.First(u => u.Id == userId)));
            }
        });

        // Licence: no account holds a licence here, so every answer says "not licensed".
        object NotLicensed(string serviceId) => new { serviceId, licensed = false, licenseStatus = "none", deviceLimit = 0, activeDeviceIds = Array.Empty<string>(), seatsTotal = 0, seatsUsed = 0 };
        app.MapGet("/me/services", (HttpContext ctx) => Authed(ctx, _ => Results.Json(new[] { "norvilin", "calsavex_layout" }
            .Select(id => new { id, serviceId = id, name = id == "norvilin" ? "NorviLin" : "Calsavex Layout", version = "1.0.0", license = NotLicensed(id) }))));
        foreach (var action in new[] { "activate", "deactivate" })
            app.MapPost("/me/services/{serviceId}/license/" + action, (HttpContext ctx, string serviceId) => Authed(ctx, _ => Results.Json(NotLicensed(serviceId))));

        app.MapGet("/me/capabilities", (HttpContext ctx) => Authed(ctx, _ => Results.Json(new
        {
            role = "user", plan = "free",
            features = new { publicGalleryPublish = false, batchRender = false, packsAccess = false, priorityQueue = false, apiAccess = false, mapsAccess = false }
        })));

        app.MapGet("/plugin/releases/latest", (HttpContext ctx) => Results.Json(new
        {
            version = "1.0.0", downloadUrl = BaseUrl(ctx) + "/plugin/releases/1.0.0/NorviLin.zip", sha256 = Convert.ToHexString(SHA256.HashData(release)).ToLowerInvariant(),
            notes = "Paquete del servidor local.", minRequiredVersion = "1.0.0"
        }));
        app.MapGet("/plugin/releases/1.0.0/NorviLin.zip", () => Results.File(release, "application/zip", "NorviLin.zip"));

        app.MapGet("/oriolcloud/organizations/me", (HttpContext ctx) => Authed(ctx, user => Results.Json(organizations.Values
            .Where(o => o.OwnerUserId == user.Id).Select(o => new { o.OrganizationId, o.Name, isOwner = true }))));

        app.MapGet("/oriolcloud/projects/me", (HttpContext ctx, string organizationId) => Authed(ctx, user => CanSee(user, organizationId)
            ? Results.Json(projects.Values.Where(p => p.OrganizationId == organizationId).OrderBy(p => p.Name))
            : Error(403, "Sin acceso a la organización.")));

        app.MapPost("/oriolcloud/projects", (HttpContext ctx, ProjectBody body) => Authed(ctx, user =>
        {
            var organizationId = body.OrganizationId ?? string.Empty;
            if (!CanSee(user, organizationId)) return Error(403, "Sin acceso a la organización.");
            if (string.IsNullOrWhiteSpace(body.Name)) return Error(400, "El nombre del proyecto es obligatorio.");
            var uid = string.IsNullOrWhiteSpace(body.ProjectUid) ? NewId() : body.ProjectUid.Trim();
            if (projects.ContainsKey(uid)) return Error(409, "El proyecto ya existe.");
            var project = new Project(uid, organizationId, body.Name.Trim(), body.Code ?? string.Empty, body.Client ?? string.Empty, default);
            return Results.Json(AddRevision(user, project, "api", "create", "Proyecto creado."));
        }));

        app.MapPost("/oriolcloud/projects/export", (HttpContext ctx, ExportBody body) => Authed(ctx, user =>
        {
            var organizationId = body.OrganizationId ?? string.Empty;
            if (!CanSee(user, organizationId)) return Error(403, "Sin acceso a la organización.");
            var uid = string.IsNullOrWhiteSpace(body.ProjectUid) ? NewId() : body.ProjectUid.Trim();
            var current = projects.GetValueOrDefault(uid);
            if (current is not null && current.OrganizationId != organizationId) return Error(409, "El proyecto pertenece a otra organización.");
            var revision = audits.TryGetValue(uid, out var list) ? list.Count : 0;
            if (current is not null && body.RevisionBase is { } revisionBase && revisionBase != revision)
                return Results.Json(new { message = $"Conflicto: la revisión actual es {revision}.", projectUid = uid, organizationId, savedRevision = revision, conflict = true, receivedAtUtc = DateTimeOffset.UtcNow });
            var p = body.Project ?? new ExportProjectBody(null, null, null, null, null);
            var project = new Project(uid, organizationId, p.Name ?? current?.Name ?? string.Empty, p.Code ?? current?.Code ?? string.Empty,
                p.Client ?? current?.Client ?? string.Empty, default, p.Notes ?? string.Empty, p.WorkspaceJson ?? string.Empty, body.Budget);
            AddRevision(user, project, body.Source ?? "api", current is null ? "create" : "update", current is null ? "Proyecto creado por exportación." : "Proyecto actualizado por exportación.");
            return Results.Json(new { message = "Proyecto guardado.", projectUid = uid, organizationId, savedRevision = revision + 1, conflict = false, receivedAtUtc = DateTimeOffset.UtcNow });
        }));

        app.MapGet("/oriolcloud/projects/{projectUid}", (HttpContext ctx, string projectUid) => Authed(ctx, user =>
            FindProject(user, projectUid) is { } project ? Results.Json(project) : Error(404, "Proyecto no encontrado.")));

        app.MapGet("/oriolcloud/projects/{projectUid}/audit", (HttpContext ctx, string projectUid) => Authed(ctx, user =>
            FindProject(user, projectUid) is null ? Error(404, "Proyecto no encontrado.") : Results.Json(audits[projectUid])));

        app.MapPost("/oriolcloud/projects/{projectUid}/restore", (HttpContext ctx, string projectUid, RestoreBody body) => Authed(ctx, user =>
        {
            if (FindProject(user, projectUid) is null) return Error(404, "Proyecto no encontrado.");
            var entry = audits[projectUid].FirstOrDefault(a => a.Revision == body.Revision);
            return entry is null
                ? Error(404, $"La revisión {body.Revision} no existe.")
                : Results.Json(AddRevision(user, entry.Snapshot, "api", "restore", $"Restaurado a la revisión {body.Revision}."));
        }));

        app.MapPost("/oriolcloud/projects/{projectUid}/presence", (HttpContext ctx, string projectUid, PresenceBody body) => Authed(ctx, user =>
        {
            if (FindProject(user, projectUid) is null) return Error(404, "Proyecto no encontrado.");
            if (string.IsNullOrWhiteSpace(body.ClientId)) return Error(400, "clientId es obligatorio.");
            var now = DateTimeOffset.UtcNow;
            presence.RemoveAll(s => now - s.LastSeenAtUtc > PresenceTimeout || (s.ProjectUid == projectUid && s.ClientId == body.ClientId));
            presence.Add(new Presence(projectUid, body.ClientId, body.ClientType ?? string.Empty, user.Id, body.DisplayName ?? user.Email, body.Module ?? string.Empty, now));
            return Results.Json(presence.Where(s => s.ProjectUid == projectUid));
        }));

        app.MapGet("/me/brand-assets", (HttpContext ctx) => Authed(ctx, user =>
            Results.Json(assets.Values.Select(a => a.Asset).Where(a => a.OwnerUserId == user.Id).OrderBy(a => a.CreatedAt))));

        app.MapPost("/me/brand-assets", async (HttpContext ctx) =>
        {
            var form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : null;
            var file = form?.Files.GetFile("file");
            if (file is null || file.Length == 0) return Error(400, "Falta el archivo.");
            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer);
            return Authed(ctx, user =>
            {
                var id = NewId();
                var kind = string.IsNullOrWhiteSpace(form!["kind"]) ? "logo" : form["kind"].ToString();
                var name = string.IsNullOrWhiteSpace(form["name"]) ? file.FileName : form["name"].ToString();
                var asset = new BrandAsset(id, user.Id, user.Email, name, kind, file.ContentType ?? "application/octet-stream", buffer.Length,
                    BaseUrl(ctx) + "/files/brand-assets/" + id, DateTimeOffset.UtcNow);
                assets[id] = (asset, buffer.ToArray());
                return Results.Json(asset);
            });
        });

        // The asset url is fetched without a token (BrandAssetCacheService).
        app.MapGet("/files/brand-assets/{assetId}", (string assetId) =>
        {
            lock (gate)
                return assets.TryGetValue(assetId, out var a) ? Results.File(a.Bytes, a.Asset.MimeType) : Results.NotFound();
        });

        app.MapDelete("/me/brand-assets/{assetId}", (HttpContext ctx, string assetId) => Authed(ctx, user =>
            assets.TryGetValue(assetId, out var a) && a.Asset.OwnerUserId == user.Id && assets.Remove(assetId)
                ? Results.NoContent()
                : Error(404, "Asset de marca no encontrado.")));

        app.MapGet("/me/budgetn/form-templates", (HttpContext ctx) => Authed(ctx, user =>
            Results.Json(templates.Where(t => t.Key.UserId == user.Id).Select(t => t.Value).OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase))));

        app.MapPost("/me/budgetn/form-templates", (HttpContext ctx, TemplateBody body) => Authed(ctx, user =>
        {
            if (string.IsNullOrWhiteSpace(body.Name)) return Error(400, "El nombre de la plantilla es obligatorio.");
            var template = new FormTemplate(body.Name.Trim(), body.PayloadJson ?? string.Empty, DateTimeOffset.UtcNow);
            templates[(user.Id, template.Name)] = template;
            return Results.Json(template);
        }));

        app.MapDelete("/me/budgetn/form-templates/{name}", (HttpContext ctx, string name) => Authed(ctx, user =>
            templates.Remove((user.Id, name)) ? Results.NoContent() : Error(404, "Plantilla no encontrada.")));

        // Maps: the local routing stand-in (Maps.cs) answers from places.json.
        app.MapPost("/maps/autocomplete", (HttpContext ctx, AutocompleteBody body) => Authed(ctx, _ => Results.Json(Maps.Suggest(body.Input))));

        app.MapPost("/maps/route", (HttpContext ctx, RouteBody body) => Authed(ctx, _ =>
            Maps.Route(body.OriginText, body.OriginPlaceId, body.DestinationText, body.DestinationPlaceId, body.Waypoints)));
    }

    static string NewId() => Guid.NewGuid().ToString("N");

    static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    static string BaseUrl(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}";

    static byte[] BuildReleasePackage()
    {
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
        using (var writer = new StreamWriter(zip.CreateEntry("LEEME.txt").Open()))
            writer.Write("NorviLin 1.0.0 (servidor local).");
        return stream.ToArray();
    }
}
