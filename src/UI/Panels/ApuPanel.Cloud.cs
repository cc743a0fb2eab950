/*
 * Builds the row payloads for the presupuesto, costeo and producto workspace exports, and manages
 * the panel's cloud organization and project context. Loading the context checks the workspace
 * authorization flag and the stored session. It then fetches organizations, and projects for the
 * resolved organization, moving the combo boxes through loading, ready and unavailable states. The
 * fields _calsavexOrganizations, _calsavexProjects and _selectedOrganizationId are shared:
 * selection handlers, project creation, cloud save, the presence heartbeat and the audit window
 * all resolve the current organization and project from them plus the combo box text. The
 * unavailable state clears all three and the persisted last organization id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Rhino;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using QuestPDF.Helpers;
using NorviLin.Core.Services.Cloud;
using NorviLin.Core.Services.Products;
using NorviLin.UI.Windows;
using RhinoColor = Rhino.Display.Color4f;
using WinKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WinMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WinSelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using WinSaveFileDialog = Microsoft.Win32.SaveFileDialog;
using WinPoint = System.Windows.Point;

namespace NorviLin.UI.Panels;

public partial class ApuPanel
{
    /// <summary>
    /// Each budget row becomes an export object whose externalId is the project uid, "-pre-" and
    /// the 1-based position, so the third row of project "abc" gets "abc-pre-3". Ids follow row
    /// order, so reordering _budget changes which row carries which id. Null description and piece
    /// key become empty strings.
    /// </summary>
    private IEnumerable<object> BuildWorkspacePresupuestoRows(string projectUid)
    {
        return _budget.Select((row, index) => new
        {
            externalId = $"{projectUid}-pre-{index + 1}",
            unidad = row.Descripcion ?? string.Empty,
            cantidad = RoundMeasure(row.Cantidad),
            unitario = RoundMoney(row.PrecioUnitario),
            totalGs = RoundMoney(row.Total),
            sourceType = NormalizeBudgetSourceType(row.SourceType),
            sourceKey = row.PieceKey ?? string.Empty
        });
    }

    /// <summary>
    /// Uses the rows the parent panel reports as visible for APU sync. It falls back to the current
    /// takeoff contract rows only when that panel is not found or returns null or an empty list.
    /// Both branches emit the same field names and "-cost-" ids, so consumers see one shape
    /// whatever the source.
    /// </summary>
    private IEnumerable<object> BuildWorkspaceCosteoRows(string projectUid)
    {
        var costeoHost = FindParentCalsavexPanel();
        var visibleCosteoRows = costeoHost?.GetVisibleCosteoRowsForApuSync();
        if (visibleCosteoRows is not null && visibleCosteoRows.Count > 0) {
            // Visible rows carry a nullable kg/m3 ratio, which stays null when absent instead of
            // being rounded to zero.
            return visibleCosteoRows.Select((row, index) => new
            {
                externalId = $"{projectUid}-cost-{index + 1}",
                item = row.Item,
                piezaId = row.TakeoffId ?? string.Empty,
                elemento = row.Elemento ?? string.Empty,
                a = RoundMeasure(row.A),
                b = RoundMeasure(row.B),
                h = RoundMeasure(row.H),
                cantidad = RoundMeasure(row.Cantidad),
                volumenM3 = RoundMeasure(row.VolumenM3),
                quantiaKgM3 = row.QuantiaKgM3.HasValue ? RoundMeasure(row.QuantiaKgM3.Value) : (double?)null,
                feKgUnit = RoundMeasure(row.FeKgUnit),
                moldUnitM2 = RoundMeasure(row.MoldUnitM2),
                totalVolumeM3 = RoundMeasure(row.TotalVolumeM3),
                totalFeKg = RoundMeasure(row.TotalFeKg),
                totalMoldM2 = RoundMeasure(row.TotalMoldM2)
            });
        }

        // Fallback source, reached when there is no parent panel or it reported no visible rows.
        var rows = GetCurrentTakeoffContractRows();

        // The property names differ from the branch above: the piece id comes from Id, unit volume
        // from VolumenUnitario, the ratio from RatioKgM3 (always a number here) and the totals
        // from the *Total properties.
        return rows.Select((row, index) => new
        {
            externalId = $"{projectUid}-cost-{index + 1}",
            item = row.Item,
            piezaId = row.Id ?? string.Empty,
            elemento = row.Elemento ?? string.Empty,
            a = RoundMeasure(row.A),
            b = RoundMeasure(row.B),
            h = RoundMeasure(row.H),
            cantidad = RoundMeasure(row.Cantidad),
            volumenM3 = RoundMeasure(row.VolumenUnitario),
            quantiaKgM3 = RoundMeasure(row.RatioKgM3),
            feKgUnit = RoundMeasure(row.FeUnitario),
            moldUnitM2 = RoundMeasure(row.MoldeUnitario),
            totalVolumeM3 = RoundMeasure(row.VolumenTotal),
            totalFeKg = RoundMeasure(row.FeTotal),
            totalMoldM2 = RoundMeasure(row.MoldeTotal)
        });
    }

    private IEnumerable<object> BuildWorkspaceProductoRows(string projectUid)
    {
        // Products come only from the parent panel; there is no local fallback as there is for
        // costeo.
        var rows = FindParentCalsavexPanel()?.GetVisibleProductRowsForWorkspaceExport();
        if (rows is null || rows.Count == 0) {
            // An empty sequence, never null, so callers can enumerate without a check.
            return Enumerable.Empty<object>();
        }

        // A blank name gives a position-based key such as "PRD-007" for the seventh row; otherwise
        // the key is the sanitized name. Two names that sanitize to the same text yield the same
        // itemKey. A blank unit defaults to "und".
        return rows.Select((row, index) => new
        {
            externalId = $"{projectUid}-prd-{index + 1}",
            itemKey = string.IsNullOrWhiteSpace(row.Name) ? $"PRD-{index + 1:000}" : BuildWorkspaceKey(row.Name),
            nombre = (row.Name ?? string.Empty).Trim(),
            tipo = (row.Category ?? string.Empty).Trim(),
            unidad = string.IsNullOrWhiteSpace(row.Unit) ? "und" : row.Unit.Trim(),
            diametro = (row.Diameter ?? string.Empty).Trim(),
            longitud = (row.Length ?? string.Empty).Trim(),
            pesoLinealKg = (row.Weight ?? string.Empty).Trim(),
            kgPorMl = (row.KgPerMl ?? string.Empty).Trim(),
            precioKg = RoundMoney(row.PricePerKg),
            precioUnitario = RoundMoney(row.Value),
            aceptaDecimales = true
        });
    }

    /// <summary>
    /// NaN and infinities become 0, so the payload never carries non-finite numbers. Finite values
    /// round to two decimals with midpoints away from zero: 1.125 becomes 1.13 and -1.125 becomes
    /// -1.13.
    /// </summary>
    private static double RoundMeasure(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value)) {
            return 0;
        }
        return Math.Round(value, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Same non-finite rule, but rounding is to whole units: 1500.5 becomes 1501 and -0.5 becomes
    /// -1.
    /// </summary>
    private static double RoundMoney(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value)) {
            return 0;
        }
        return Math.Round(value, 0, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Keeps letters, digits, '-' and '_', replaces every other character with '_', then strips
    /// underscores from both ends. For example "Barra 12/6" becomes "Barra_12_6". Only outer
    /// whitespace is trimmed first; inner spaces turn into underscores.
    /// </summary>
    private static string BuildWorkspaceKey(string value)
    {
        var key = new string((value ?? string.Empty)
            .Trim()
            .Select(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '_')
            .ToArray());
        key = key.Trim('_');
        // A value made only of symbols, such as "***", becomes "___", trims to empty and yields
        // "item".
        return string.IsNullOrWhiteSpace(key) ? "item" : key;
    }

    /// <summary>
    /// The authorization flag and the session are checked before the loading state is shown, so a
    /// rejected attempt goes straight to the unavailable state without any network call.
    /// </summary>
    private async Task LoadOrganizationContextCoreAsync()
    {
        try
        {
            if (!_cloudWorkspaceAuthorized)
            {
                SetOrganizationContextUnavailable("Licencia NorviLin no validada.");
                return;
            }

            var session = CalsavexCloudSettingsService.GetSession();
            if (!CanUseSessionForOnlineCloud(session))
            {
                SetOrganizationContextUnavailable(GetOnlineCloudSessionUnavailableMessage(session));
                return;
            }

            SetOrganizationContextLoadingState();

            var licenseService = new CalsavexCloudLicenseService("norvilin");
            // ConfigureAwait(true) resumes on the captured UI context, which the following lines
            // need because they touch WPF controls.
            var organizations = await licenseService.GetOrganizationsAsync(CancellationToken.None).ConfigureAwait(true);

            _calsavexOrganizations.Clear();
            _calsavexOrganizations.AddRange(organizations);
            // A remembered id replaces the current selection only when it is non-blank.
            // ResolveSelectedOrganization later checks it against the loaded list and falls back
            // to the name and then to the first organization.
            var remembered = CalsavexCloudSettingsService.GetLastOrganizationId();
            if (!string.IsNullOrWhiteSpace(remembered))
            {
                _selectedOrganizationId = remembered;
            }

            // With no organizations the project cache is emptied too;
            // SetOrganizationContextReadyState then switches to the unavailable state.
            if (_calsavexOrganizations.Count == 0)
            {
                _calsavexProjects.Clear();
            }

            if (OrganizationComboBox is not null)
            {
                // The combo shows names only, so mapping a choice back to an organization relies
                // on case-insensitive name matching.
                OrganizationComboBox.ItemsSource = _calsavexOrganizations.Select(x => x.Name).ToList();
            }

            var selectedOrg = ResolveSelectedOrganization();
            // Projects reload only when the project combo exists and an organization resolved;
            // otherwise the project cache keeps its previous content.
            if (ProjectSelectComboBox is not null && selectedOrg is not null)
            {
                var projects = await licenseService.GetOrganizationProjectsAsync(selectedOrg.OrganizationId, CancellationToken.None).ConfigureAwait(true);
                _calsavexProjects.Clear();
                _calsavexProjects.AddRange(projects);
                RefreshProjectSelectionUi(projects);
            }

            // UpdateOrganizationSelectionUi persists the chosen id before the ready state enables
            // controls based on the cache counts.
            UpdateOrganizationSelectionUi(selectedOrg);
            SetOrganizationContextReadyState();
        }
        catch (Exception ex)
        {
            // A failure in either fetch is logged to the Rhino command line, and the unavailable
            // state then discards every cached organization and project.
            RhinoApp.WriteLine($"[NorviLin][APU] No se pudieron cargar organizaciones: {ex.Message}");
            SetOrganizationContextUnavailable(ex.Message);
        }
    }

    private static bool CanUseSessionForOnlineCloud(CalsavexCloudSession session)
    {
        // The token must still be valid for more than one minute: a token that expires 30 seconds
        // from now counts as unusable.
        return session is not null
            && !string.IsNullOrWhiteSpace(session.AccessToken)
            && session.AccessTokenExpiresAtUtc > DateTimeOffset.UtcNow.AddMinutes(1);
    }

    private static string GetOnlineCloudSessionUnavailableMessage(CalsavexCloudSession session)
    {
        // The checks mirror CanUseSessionForOnlineCloud in the same order, so the message names
        // the first condition that failed.
        if (session is null)
        {
            return "No hay sesión de CalsavexCloudLogin disponible para cargar organizaciones.";
        }

        if (string.IsNullOrWhiteSpace(session.AccessToken))
        {
            return "La sesión de CalsavexCloudLogin no entregó un access token utilizable para cargar organizaciones.";
        }

        if (session.AccessTokenExpiresAtUtc <= DateTimeOffset.UtcNow.AddMinutes(1))
        {
            return "La sesión de CalsavexCloudLogin expiró. Abre CalsavexCloudLogin y renueva la autenticación para recuperar organizaciones y proyectos.";
        }

        // Reached only when every check passes; the caller in this file calls this method only
        // after a failed check.
        return "La sesión de CalsavexCloudLogin no está lista para cargar organizaciones.";
    }

    private void RefreshProjectSelectionUi(IReadOnlyList<CalsavexCloudLicenseService.CalsavexCloudProjectInfo> projects)
    {
        if (ProjectSelectComboBox is null)
        {
            return;
        }

        // "Name (Code)" is the exact format ResolveSelectedProjectUid matches against, so both
        // must change together.
        var items = projects
            .Select(x => $"{x.Name} ({x.Code})")
            .ToList();

        ProjectSelectComboBox.ItemsSource = items;
        // Text is set to the first entry, so after a refresh the first project shows as current,
        // whatever the previous choice.
        ProjectSelectComboBox.Text = items.FirstOrDefault() ?? string.Empty;
    }

    private string ResolveSelectedProjectUid()
    {
        // SelectedItem is preferred; the combo's Text covers a value that was set in code or
        // typed.
        var selectedName = ((ProjectSelectComboBox?.SelectedItem as string) ?? ProjectSelectComboBox?.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(selectedName))
        {
            return null;
        }

        // Case-insensitive match of the display text against the cached projects.
        var matchedProject = _calsavexProjects.FirstOrDefault(x =>
            string.Equals($"{x.Name} ({x.Code})", selectedName, StringComparison.OrdinalIgnoreCase));
        if (matchedProject is not null)
        {
            return matchedProject.ProjectUid;
        }

        // Fallback defensivo: si aún no llegaron los proyectos cloud,
        // usamos un contexto local con external_id estable para no perder la sesión.
        var selectedOrg = ResolveSelectedOrganization();
        // The derived id is deterministic for the same organization and name, whatever their case
        // or outer whitespace, and it starts with "norvilin." rather than being a cloud project
        // uid.
        if (selectedOrg is not null)
        {
            return BuildExternalId("project", selectedOrg.OrganizationId, selectedName);
        }

        // Null when there is no project text or no organization at all.
        return null;
    }

    private async Task PublishCloudPresenceHeartbeatAsync()
    {
        // The in-flight flag stops heartbeats from overlapping: a call made while one is pending
        // returns at once and is not queued.
        if (!_cloudWorkspaceAuthorized || _cloudPresenceHeartbeatInFlight) {
            return;
        }

        var projectUid = ResolveSelectedProjectUid();
        if (string.IsNullOrWhiteSpace(projectUid)) {
            return;
        }

        var session = CalsavexCloudSettingsService.GetSession();
        if (!CanUseSessionForOnlineCloud(session)) {
            return;
        }

        // The flag is raised only after every precondition passes, and the finally block clears
        // it, so a failed heartbeat never blocks later ones.
        _cloudPresenceHeartbeatInFlight = true;

        try {
            var licenseService = new CalsavexCloudLicenseService("norvilin");
            // Display name order: DisplayName, then Email, then the fixed "NorviLin Rhino".
            var displayName = string.IsNullOrWhiteSpace(session.DisplayName)
                ? session.Email
                : session.DisplayName;

            await licenseService.HeartbeatProjectPresenceAsync(
                projectUid,
                new CalsavexCloudLicenseService.CalsavexCloudPresenceHeartbeatRequest(
                    ClientId: _cloudPresenceClientId,
                    ClientType: "rhino",
                    DisplayName: string.IsNullOrWhiteSpace(displayName) ? "NorviLin Rhino" : displayName,
                    Module: ResolveCloudPresenceModule()), CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception ex) {
            // Failures are only logged; the status text is left as it is.
            RhinoApp.WriteLine($"[NorviLin][Presence] No se pudo publicar presencia Rhino: {ex.Message}");
        }
        finally {
            _cloudPresenceHeartbeatInFlight = false;
        }
    }

    private string ResolveCloudPresenceModule()
    {
        // The selected tab is matched by reference; any other tab, or no selection, maps to
        // "apu:apu".
        var selectedTab = (ApuMainTabControl?.SelectedItem as TabItem);
        if (ReferenceEquals(selectedTab, ApuProductosTabItem)) {
            return "apu:productos";
        }

        if (ReferenceEquals(selectedTab, ApuTransporteTabItem)) {
            return "apu:transporte";
        }

        if (ReferenceEquals(selectedTab, ApuCubicacionTabItem)) {
            return "cubicacion";
        }

        if (ReferenceEquals(selectedTab, ApuItemizadoTabItem)) {
            return "itemizado";
        }

        if (ReferenceEquals(selectedTab, ApuPresupuestoTabItem)) {
            return "presupuesto";
        }

        if (ReferenceEquals(selectedTab, ApuPresupuestoNTabItem)) {
            return "presupuesto-n";
        }

        return "apu:apu";
    }

    private CalsavexCloudLicenseService.CalsavexCloudOrganizationInfo ResolveSelectedOrganization()
    {
        // Resolution order: the stored id (case-insensitive), then the organization combo text by
        // name, then the first organization. The result is null only when no organizations are
        // cached, so callers' null checks catch only that case.
        if (!string.IsNullOrWhiteSpace(_selectedOrganizationId))
        {
            var matchedById = _calsavexOrganizations.FirstOrDefault(x =>
                string.Equals(x.OrganizationId, _selectedOrganizationId, StringComparison.OrdinalIgnoreCase));
            if (matchedById is not null)
            {
                return matchedById;
            }
        }

        var selectedOrgName = (OrganizationComboBox?.Text ?? string.Empty).Trim();
        var matchedByName = _calsavexOrganizations.FirstOrDefault(x =>
            string.Equals(x.Name, selectedOrgName, StringComparison.OrdinalIgnoreCase));
        return matchedByName ?? _calsavexOrganizations.FirstOrDefault();
    }

    private async void OnOrganizationSelectionChanged(object sender, WinSelectionChangedEventArgs e)
    {
        // Ignores changes when no organizations are cached, for example after the unavailable
        // state cleared them.
        if (_calsavexOrganizations.Count == 0 || OrganizationComboBox is null)
        {
            return;
        }

        try
        {
            var selectedOrgName = OrganizationComboBox.SelectedItem as string;
            // When the selected item matches no name, the general resolution picks the
            // organization.
            var selectedOrg = _calsavexOrganizations.FirstOrDefault(x =>
                string.Equals(x.Name, selectedOrgName, StringComparison.OrdinalIgnoreCase)) ?? ResolveSelectedOrganization();
            if (selectedOrg is null)
            {
                return;
            }

            _selectedOrganizationId = selectedOrg.OrganizationId;
            // The id is saved before the project fetch; if the fetch throws, the unavailable state
            // overwrites it with an empty value.
            CalsavexCloudSettingsService.SaveLastOrganizationId(_selectedOrganizationId);

            var licenseService = new CalsavexCloudLicenseService("norvilin");
            var projects = await licenseService.GetOrganizationProjectsAsync(selectedOrg.OrganizationId, CancellationToken.None).ConfigureAwait(true);
            _calsavexProjects.Clear();
            _calsavexProjects.AddRange(projects);
            RefreshProjectSelectionUi(projects);
            UpdateOrganizationSelectionUi(selectedOrg);
            SetOrganizationContextReadyState();
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"[NorviLin][APU] No se pudieron recargar proyectos: {ex.Message}");
            // A failed project reload here also discards the whole organization context, not only
            // the projects.
            SetOrganizationContextUnavailable(ex.Message);
        }
    }

    private async void OnProjectSelectionChanged(object sender, WinSelectionChangedEventArgs e)
    {
        // The uid may be the locally derived fallback id when cloud projects have not loaded.
        var projectUid = ResolveSelectedProjectUid();
        if (string.IsNullOrWhiteSpace(projectUid))
        {
            return;
        }

        try
        {
            var licenseService = new CalsavexCloudLicenseService("norvilin");
            // The fetched name and client overwrite the text boxes, and the following heartbeat
            // publishes presence for the newly selected project.
            var project = await licenseService.GetProjectAsync(projectUid, CancellationToken.None).ConfigureAwait(true);
            if (ProjectNameTextBox is not null)
            {
                ProjectNameTextBox.Text = project.Name;
            }
            if (ClientTextBox is not null)
            {
                ClientTextBox.Text = project.Client;
            }
            await PublishCloudPresenceHeartbeatAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Errors are only logged; the text boxes keep their previous values.
            RhinoApp.WriteLine($"[NorviLin][APU] No se pudo cargar el proyecto: {ex.Message}");
        }
    }

    private async void OnCreateProjectClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var selectedOrg = ResolveSelectedOrganization();
            if (selectedOrg is null)
            {
                ApuStatusTextBlock.Text = "Debes elegir una organización antes de crear un proyecto.";
                return;
            }

            var projectName = (ProjectNameTextBox?.Text ?? string.Empty).Trim();
            // A blank name or client falls back to a fixed placeholder, so a request is always
            // sent with both filled.
            if (string.IsNullOrWhiteSpace(projectName))
            {
                projectName = "Nuevo proyecto";
            }

            var client = (ClientTextBox?.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(client))
            {
                client = "Cliente por definir";
            }

            // The code comes from the cached project count: with 4 projects cached it is
            // "PRJ-0005". Math.Max keeps the number at least 1. Codes are not compared with
            // existing ones here.
            var nextCode = $"PRJ-{Math.Max(1, _calsavexProjects.Count + 1):D4}";
            var licenseService = new CalsavexCloudLicenseService("norvilin");
            var created = await licenseService.CreateProjectAsync(new CalsavexCloudLicenseService.CalsavexCloudProjectCreateRequest(
                OrganizationId: selectedOrg.OrganizationId,
                ProjectUid: null,
                Name: projectName,
                Code: nextCode,
                Client: client), CancellationToken.None).ConfigureAwait(true);

            // Inserting at index 0 matters: RefreshProjectSelectionUi sets Text to the first
            // entry, so the new project shows as current.
            _calsavexProjects.Insert(0, created);
            RefreshProjectSelectionUi(_calsavexProjects);
            if (ProjectNameTextBox is not null)
            {
                ProjectNameTextBox.Text = created.Name;
            }
            if (ClientTextBox is not null)
            {
                ClientTextBox.Text = created.Client;
            }
            if (OrganizationComboBox is not null)
            {
                OrganizationComboBox.Text = selectedOrg.Name;
            }
            _selectedOrganizationId = selectedOrg.OrganizationId;
            CalsavexCloudSettingsService.SaveLastOrganizationId(_selectedOrganizationId);
            ApuStatusTextBlock.Text = $"Proyecto creado: {created.Name} ({created.ProjectUid}).";
        }
        catch (Exception ex)
        {
            ApuStatusTextBlock.Text = $"No se pudo crear el proyecto: {ex.Message}";
        }
    }

    private async void OnSaveProjectToCloudClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var selectedOrg = ResolveSelectedOrganization();
            if (selectedOrg is null)
            {
                ApuStatusTextBlock.Text = "Debes elegir una organización antes de guardar en la nube.";
                return;
            }

            var licenseService = new CalsavexCloudLicenseService("norvilin");
            // The project uid may be null when nothing is selected, or the locally derived id when
            // cloud projects have not arrived.
            var ack = await licenseService.ExportProjectAsync(
                BuildCalsavexCloudServiceExportRequest(ResolveSelectedProjectUid(), selectedOrg.OrganizationId),
                CancellationToken.None).ConfigureAwait(true);
            // A conflict ack reports only the server message; success also shows the saved
            // revision and project uid.
            ApuStatusTextBlock.Text = ack.Conflict
                ? $"Conflicto al guardar en la nube: {ack.Message}"
                : $"{ack.Message} Revisión {ack.SavedRevision} ({ack.ProjectUid}).";
        }
        catch (Exception ex)
        {
            ApuStatusTextBlock.Text = $"No se pudo guardar en la nube: {ex.Message}";
        }
    }

    private void UpdateOrganizationSelectionUi(CalsavexCloudLicenseService.CalsavexCloudOrganizationInfo selectedOrg)
    {
        if (OrganizationComboBox is null)
        {
            return;
        }

        // With no organizations, the text, the selected id and the persisted id are all cleared,
        // so a later load starts without a remembered organization.
        if (_calsavexOrganizations.Count == 0)
        {
            OrganizationComboBox.Text = string.Empty;
            _selectedOrganizationId = string.Empty;
            CalsavexCloudSettingsService.SaveLastOrganizationId(string.Empty);
            return;
        }

        // Without a given organization the first one is used, and its id is persisted as the last
        // choice.
        var activeOrg = selectedOrg ?? _calsavexOrganizations.FirstOrDefault();
        if (activeOrg is null)
        {
            OrganizationComboBox.Text = string.Empty;
            return;
        }

        OrganizationComboBox.Text = activeOrg.Name;
        _selectedOrganizationId = activeOrg.OrganizationId;
        CalsavexCloudSettingsService.SaveLastOrganizationId(activeOrg.OrganizationId);
    }

    private void SetOrganizationContextLoadingState()
    {
        if (OrganizationComboBox is not null)
        {
            // A single placeholder item shows progress while the combo is disabled.
            OrganizationComboBox.ItemsSource = new[] { "Cargando organizaciones..." };
            OrganizationComboBox.Text = "Cargando organizaciones...";
            OrganizationComboBox.IsEnabled = false;
        }

        if (ProjectSelectComboBox is not null)
        {
            ProjectSelectComboBox.ItemsSource = Array.Empty<string>();
            ProjectSelectComboBox.Text = string.Empty;
            ProjectSelectComboBox.IsEnabled = false;
        }

        if (CreateProjectButton is not null)
        {
            CreateProjectButton.IsEnabled = false;
        }

        if (AuditProjectButton is not null)
        {
            AuditProjectButton.IsEnabled = false;
        }

        if (RefreshOrganizationsButton is not null)
        {
            // Refresh is disabled during a load, so a second load cannot start from the button
            // while one is running.
            RefreshOrganizationsButton.IsEnabled = false;
        }

        if (ApuStatusTextBlock is not null)
        {
            ApuStatusTextBlock.Text = "Cargando organizaciones desde CalsavexCloud...";
        }
    }

    /// <summary>
    /// Enable rules: the organization combo, the project combo and create depend on the
    /// organization count, audit on the project count, and refresh is always enabled.
    /// </summary>
    private void SetOrganizationContextReadyState()
    {
        if (OrganizationComboBox is not null)
        {
            OrganizationComboBox.IsEnabled = _calsavexOrganizations.Count > 0;
        }

        if (ProjectSelectComboBox is not null)
        {
            ProjectSelectComboBox.IsEnabled = _calsavexOrganizations.Count > 0;
        }

        if (CreateProjectButton is not null)
        {
            CreateProjectButton.IsEnabled = _calsavexOrganizations.Count > 0;
        }

        if (AuditProjectButton is not null)
        {
            AuditProjectButton.IsEnabled = _calsavexProjects.Count > 0;
        }

        if (RefreshOrganizationsButton is not null)
        {
            RefreshOrganizationsButton.IsEnabled = true;
        }

        // With zero organizations the unavailable state takes over, which clears the caches and
        // disables the controls again.
        if (_calsavexOrganizations.Count == 0)
        {
            SetOrganizationContextUnavailable("No hay organizaciones asignadas a esta cuenta.");
            return;
        }

        if (ApuStatusTextBlock is not null)
        {
            // ResolveSelectedOrganization cannot return null here because the count is known to be
            // positive; the index fallback only guards the expression.
            ApuStatusTextBlock.Text = $"Organización activa: {ResolveSelectedOrganization()?.Name ?? _calsavexOrganizations[0].Name}.";
        }
    }

    private void SetOrganizationContextUnavailable(string reason)
    {
        // Clearing the caches and the persisted id keeps a later load from reusing a stale
        // organization.
        _calsavexOrganizations.Clear();
        _calsavexProjects.Clear();
        _selectedOrganizationId = string.Empty;
        CalsavexCloudSettingsService.SaveLastOrganizationId(string.Empty);

        if (OrganizationComboBox is not null)
        {
            OrganizationComboBox.ItemsSource = new[] { "Sesión cloud no disponible" };
            OrganizationComboBox.Text = "Sesión cloud no disponible";
            OrganizationComboBox.IsEnabled = false;
        }

        if (ProjectSelectComboBox is not null)
        {
            ProjectSelectComboBox.ItemsSource = new[] { "Sin contexto de organización" };
            ProjectSelectComboBox.Text = "Sin contexto de organización";
            ProjectSelectComboBox.IsEnabled = false;
        }

        if (CreateProjectButton is not null)
        {
            CreateProjectButton.IsEnabled = false;
        }

        if (AuditProjectButton is not null)
        {
            AuditProjectButton.IsEnabled = false;
        }

        if (RefreshOrganizationsButton is not null)
        {
            // Refresh stays enabled as the way to retry after a failure.
            RefreshOrganizationsButton.IsEnabled = true;
        }

        var normalized = (reason ?? string.Empty).Trim();
        // Any reason mentioning "refresh token", in any case, becomes a fixed re-login
        // instruction; a blank reason becomes a generic message.
        if (normalized.IndexOf("refresh token", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            normalized = "La sesión de CalsavexCloudLogin expiró y Rhino no recibió refresh token. Vuelve a iniciar sesión y sincroniza nuevamente.";
        }
        else if (string.IsNullOrWhiteSpace(normalized))
        {
            normalized = "No se pudo obtener el contexto de organización desde CalsavexCloud.";
        }

        if (ApuStatusTextBlock is not null)
        {
            ApuStatusTextBlock.Text = normalized;
        }
    }

    private void OnOpenAuditClick(object sender, RoutedEventArgs e)
    {
        // The uid may be the locally derived fallback id; the audit window opens modally, owned by
        // the window that holds this panel.
        var projectUid = ResolveSelectedProjectUid();
        if (string.IsNullOrWhiteSpace(projectUid))
        {
            ApuStatusTextBlock.Text = "Selecciona un proyecto antes de abrir la auditoría.";
            return;
        }

        var window = new NorviLinProjectAuditWindow(projectUid)
        {
            Owner = Window.GetWindow(this)
        };
        window.ShowDialog();
    }

    private static string BuildExternalId(params string[] parts)
    {
        // Blank parts are dropped and the rest are trimmed, lowercased and joined with "|".
        // ("project", "ORG1", " Casa ") gives "project|org1|casa", so inputs that differ only in
        // case or outer whitespace share an id.
        var normalized = string.Join("|", parts
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p.Trim().ToLowerInvariant()));

        if (string.IsNullOrWhiteSpace(normalized))
        {
            // When every part is blank the id comes from a new Guid, so it is not stable across
            // calls.
            normalized = Guid.NewGuid().ToString("N");
        }

        // URL-safe Base64 of the UTF-8 bytes: padding removed, '+' turned into '-' and '/' into
        // '_'.
        var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(normalized))
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

        return $"norvilin.{encoded}";
    }
}
