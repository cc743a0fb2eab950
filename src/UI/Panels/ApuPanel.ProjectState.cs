/*
 * Manages the APU panel's project state: editing transport rate rows, choosing where state is
 * stored, and moving the panel's data to and from the Rhino document as JSON. LoadFromDocument
 * reads the raw state, then either resets the panel or rebuilds it through ApplyState, and merges
 * the user's APU catalog. SaveToDocument snapshots everything through BuildState, serializes it,
 * writes it and then saves the user catalog. Both share the _loading flag, so saves triggered by
 * UI changes during a load are ignored. The draft editor handlers (save, update, copy, clear, add
 * material) fill an ApuDefinition from the text boxes through ApplyDraftToTarget, which also syncs
 * the draft's resource rows into the per-kind catalogs.
 */
using System.Collections.Generic;
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorviLin.Core.Dto;
using NorviLin.Core.Services.Apu;
using NorviLin.Core.Services.Products;
using NorviLin.UI.Windows;
using Rhino;
using UserControl = System.Windows.Controls.UserControl;

namespace NorviLin.UI.Panels;

public partial class ApuPanel : UserControl
{
    /// <summary>
    /// Adds a placeholder row with zero price, km and value per km, then selects it and scrolls to
    /// it so the user can edit it straight away in the grid.
    /// </summary>
    private void OnAddTransportRowClick(object sender, RoutedEventArgs e)
    {
        var row = new TransportRateVm
        {
            TipoEquipo = "Nuevo transporte",
            Destino = "Nuevo destino",
            PrecioVenta = 0,
            Km = 0,
            ValorPorKm = 0
        };

        _transportRates.Add(row);
        ApuTransportGrid.SelectedItem = row;
        ApuTransportGrid.ScrollIntoView(row);
        ApuStatusTextBlock.Text = "Fila de transporte agregada.";
    }

    private void OnRemoveTransportRowClick(object sender, RoutedEventArgs e)
    {
        // Only a TransportRateVm selection is removed; with nothing selected, or another kind of
        // item selected, the click does nothing.
        if (ApuTransportGrid.SelectedItem is not TransportRateVm row)
            return;

        _transportRates.Remove(row);
        ApuStatusTextBlock.Text = "Fila de transporte eliminada.";
    }

    private void OnRestoreTransportDefaultsClick(object sender, RoutedEventArgs e)
    {
        SeedTransportRates();
        ApuStatusTextBlock.Text = "Tabla de transporte restaurada a valores por defecto.";
    }

    /// <summary>
    /// The CALSAVEX_APU_SQLITE_PATH environment variable overrides the default database path. Any
    /// exception while resolving the path or building the SQLite store falls back to
    /// InMemoryApuStateStore. This includes the explicit exception thrown when both paths are
    /// blank. The log line tells the user that state stays in memory for this session.
    /// </summary>
    private static IApuStateStore BuildConfiguredStateStore()
    {
        try
        {
            var dbPath = Environment.GetEnvironmentVariable("CALSAVEX_APU_SQLITE_PATH");
            if (string.IsNullOrWhiteSpace(dbPath))
                dbPath = SqliteBackedApuStateStore.DefaultDbPath();

            if (string.IsNullOrWhiteSpace(dbPath))
                throw new InvalidOperationException("No se pudo resolver la ruta de persistencia APU.");

            return new SqliteBackedApuStateStore(dbPath);
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"[Calsavex APU] SQLite no disponible: {ex.Message}. Se usa estado en memoria para esta sesión.");
            return new InMemoryApuStateStore();
        }
    }

    /// <summary>
    /// A null document falls back to the active one; if there is none, nothing is touched. Selected
    /// user products are reloaded before the try block, so a failure there cannot leave _loading
    /// set.
    /// </summary>
    public void LoadFromDocument(RhinoDoc? doc = null)
    {
        doc ??= RhinoDoc.ActiveDoc;
        if (doc is null)
            return;

        LoadSelectedUserProducts();

        try
        {
            // While _loading is true, SaveToDocument returns at once, so UI change events fired
            // while fields are being filled cannot write a half-applied state. The finally block
            // clears the flag even when loading fails.
            _loading = true;
            var raw = _stateStore.LoadRawState(doc);

            // With no stored state, the panel is reset and _apus is replaced by the user APU
            // catalog. JSON that deserializes to null (the literal null) takes the same path
            // below.
            if (string.IsNullOrWhiteSpace(raw))
            {
                ClearAll();
                LoadUserApuCatalogIntoCurrent();
                UpdatePersistenceModeStatus($"APU cargado ({_apus.Count} APU de usuario).");
                return;
            }

            var state = JsonSerializer.Deserialize<ApuProjectState>(raw);
            if (state is null)
            {
                ClearAll();
                LoadUserApuCatalogIntoCurrent();
                UpdatePersistenceModeStatus($"APU cargado ({_apus.Count} APU de usuario).");
                return;
            }

            // With stored state, the document's APUs come first; the user catalog only adds codes
            // that the document does not already have.
            ApplyState(state);
            MergeUserApuCatalogIntoCurrent();
            UpdatePersistenceModeStatus($"APU cargado ({_apus.Count} APU).");
        }
        catch (Exception ex)
        {
            // Malformed JSON or a failure inside ApplyState is reported only in the status text
            // and is not rethrown.
            ApuStatusTextBlock.Text = $"Error al cargar APU: {ex.Message}";
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// CommitCurrentApuDraftToCatalog runs before BuildState, so whatever it changes is part of the
    /// snapshot. The document store is written before the user catalog. SharedStateSaved receives
    /// the document's RuntimeSerialNumber only after both writes are attempted.
    /// </summary>
    public void SaveToDocument(RhinoDoc? doc = null)
    {
        if (_loading)
            return;

        doc ??= RhinoDoc.ActiveDoc;
        if (doc is null)
            return;

        try
        {
            CommitCurrentApuDraftToCatalog();
            var state = BuildState();
            var json = JsonSerializer.Serialize(state, ExternalJsonOptions);
            _stateStore.SaveRawState(json, doc);
            SaveUserApuCatalogFromCurrent();
            UpdatePersistenceModeStatus();
            SharedStateSaved?.Invoke(this, doc.RuntimeSerialNumber);
        }
        catch (Exception ex)
        {
            // The full exception goes to the Rhino command line, while the panel shows a fixed
            // message. OnSaveApuClick and OnUpdateApuClick compare the status text against this
            // exact string, so the two strings must stay identical.
            RhinoApp.WriteLine($"[NorviLin][APU] Error al guardar estado: {ex}");
            if (ApuStatusTextBlock is not null)
                ApuStatusTextBlock.Text = "Error al guardar APU. Revisa permisos/ruta de almacenamiento.";
        }
    }

    /// <summary>
    /// Replaces _apus with the user catalog, passing each entry through Clone, then refreshes the
    /// grid and totals.
    /// </summary>
    private void LoadUserApuCatalogIntoCurrent()
    {
        var catalog = _userApuCatalogStore.Load();
        _apus.Clear();
        foreach (var apu in catalog)
            _apus.Add(Clone(apu));
        RefreshApuCatalogGrid();
        Recalculate();
    }

    /// <summary>
    /// Adds only user-catalog APUs whose Codigo matches none already in _apus, ignoring case.
    /// Example: the project holds "APU-001" and the user catalog holds "apu-001" and "APU-002", so
    /// only APU-002 is added and added = 1. The grid refresh and recalculation run only when
    /// something was added.
    /// </summary>
    private void MergeUserApuCatalogIntoCurrent()
    {
        var fromUser = _userApuCatalogStore.Load();
        var added = 0;
        foreach (var apu in fromUser)
        {
            if (_apus.Any(a => string.Equals(a.Codigo, apu.Codigo, StringComparison.OrdinalIgnoreCase)))
                continue;
            _apus.Add(Clone(apu));
            added++;
        }

        if (added > 0)
        {
            RefreshApuCatalogGrid();
            Recalculate();
        }
    }

    private void SaveUserApuCatalogFromCurrent()
    {
        try
        {
            // A failure here is logged and swallowed, so SaveToDocument still treats the document
            // save as done and still raises SharedStateSaved.
            _userApuCatalogStore.Save(_apus.Select(Clone).ToList());
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"[Calsavex APU] No se pudo guardar catálogo de usuario: {ex.Message}");
        }
    }

    /// <summary>
    /// The list is cleared first, so a store error or a missing Catalog or SelectedKeys list leaves
    /// it empty.
    /// </summary>
    private void LoadSelectedUserProducts()
    {
        _selectedUserProducts.Clear();
        try
        {
            var state = _userProductsStore.Load();
            if (state.Catalog is null || state.SelectedKeys is null)
                return;

            // Stored keys are matched case-insensitively, although BuildProductKey itself always
            // produces lowercase keys.
            var selected = state.SelectedKeys.ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var row in state.Catalog)
            {
                var key = BuildProductKey(row);
                if (selected.Contains(key))
                    _selectedUserProducts.Add(row);
            }
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"[Calsavex APU] No se pudo cargar productos seleccionados de usuario: {ex.Message}");
        }
    }

    /// <summary>
    /// The key joins six fields with '|', each trimmed and lowercased, with null treated as empty.
    /// Example: Name " Tubo ", Unit "M" and the rest null gives "tubo|m||||". Rows that differ only
    /// in case or surrounding spaces therefore share a key.
    /// </summary>
    private static string BuildProductKey(UserProductRow row)
    {
        static string N(string? v) => (v ?? string.Empty).Trim().ToLowerInvariant();
        return $"{N(row.Name)}|{N(row.Unit)}|{N(row.Category)}|{N(row.Diameter)}|{N(row.Length)}|{N(row.Weight)}";
    }

    /// <summary>
    /// All three converters use the same key and turn null text fields into empty strings. This one
    /// keeps diameter, length and weight and maps row.Value to Value.
    /// </summary>
    private static ProductSelectionItem ToSelectionItem(UserProductRow row) => new()
    {
        Key = BuildProductKey(row),
        Name = row.Name ?? string.Empty,
        Unit = row.Unit ?? string.Empty,
        Category = row.Category ?? string.Empty,
        Diameter = row.Diameter ?? string.Empty,
        Length = row.Length ?? string.Empty,
        Weight = row.Weight ?? string.Empty,
        Value = row.Value
    };

    /// <summary>
    /// Drops diameter, length and weight; row.Value becomes Price.
    /// </summary>
    private static EquipmentSelectionItem ToEquipmentSelectionItem(UserProductRow row) => new()
    {
        Key = BuildProductKey(row),
        Name = row.Name ?? string.Empty,
        Unit = row.Unit ?? string.Empty,
        Category = row.Category ?? string.Empty,
        Price = row.Value
    };

    /// <summary>
    /// row.Value becomes Jornal.
    /// </summary>
    private static LaborSelectionItem ToLaborSelectionItem(UserProductRow row) => new()
    {
        Key = BuildProductKey(row),
        Name = row.Name ?? string.Empty,
        Unit = row.Unit ?? string.Empty,
        Category = row.Category ?? string.Empty,
        Jornal = row.Value
    };

    /// <summary>
    /// Numbers are formatted with the EsCl culture. Currency falls back to "CLP" only when it is
    /// null, so an empty stored currency stays empty here. APUs are added as stored, while the
    /// catalogs and draft rows pass through Clone.
    /// </summary>
    private void ApplyState(ApuProjectState state)
    {
        ProjectNameTextBox.Text = state.Proyecto ?? string.Empty;
        ClientTextBox.Text = state.Cliente ?? string.Empty;
        CurrencyTextBox.Text = state.Moneda ?? "CLP";
        ObsTextBox.Text = state.Observaciones ?? string.Empty;
        M3TextBox.Text = state.M3Hormigon.ToString("0.###", EsCl);
        if (BudgetIvaRateTextBox is not null)
            BudgetIvaRateTextBox.Text = state.BudgetIvaPct.ToString("0.##", EsCl);

        _apus.Clear();
        foreach (var apu in state.Apus ?? new List<ApuDefinition>())
            _apus.Add(apu);

        LoadCatalogs(state.Catalogs);
        ApplyDraftFromState(state.ApuDraft);

        _selectedApuCode = (state.SelectedApuCode ?? string.Empty).Trim();

        _budget.Clear();
        foreach (var row in state.Presupuesto ?? new List<ApuBudgetLine>())
            _budget.Add(new BudgetRowVm(row));
        RefreshBudgetTableView();
        ConfigureBudgetGridMode();

        _takeoff.Clear();
        foreach (var row in state.Takeoff ?? new List<ApuTakeoffRow>())
            _takeoff.Add(new TakeoffRowVm(row));
        _pieceBudget.Clear();
        foreach (var row in state.PieceBudget ?? new List<ApuPieceBudgetRow>())
            _pieceBudget.Add(new PieceBudgetRowVm(row));
        ApplyBudgetNDocumentState(state.PresupuestoN);
        // When the stored state has piece budget rows but no takeoff rows, the takeoff cache is
        // rebuilt from the piece budget. This happens after PresupuestoN has been applied.
        if (_takeoff.Count == 0 && _pieceBudget.Count > 0)
            HydrateTakeoffCacheFromPieceBudget();
        ConfigureBudgetCombos();
        // The first piece budget row becomes active, and its Extras drive the extras grid. With no
        // rows, the extras grid is unbound, so it does not keep showing the previous document's
        // extras.
        if (_pieceBudget.Count > 0)
        {
            _activePieceBudgetRow = _pieceBudget[0];
            PieceBudgetGrid.SelectedIndex = 0;
            PieceExtrasGrid.ItemsSource = _activePieceBudgetRow.Extras;
        }
        else
        {
            _activePieceBudgetRow = null;
            PieceExtrasGrid.ItemsSource = null;
        }

        RefreshApuCatalogGrid();

        // The trimmed selected code is reloaded with forceReload only after the catalog grid has
        // been refreshed; a blank code skips this step.
        if (!string.IsNullOrWhiteSpace(_selectedApuCode))
            LoadApuByCode(_selectedApuCode, forceReload: true);

        Recalculate();
    }

    /// <summary>
    /// The state is stored as SchemaVersion 4 with a UTC timestamp. A blank currency is saved as
    /// "CLP" and M3 goes through ParseDouble. Apus is a new list holding the same objects, while
    /// catalog items pass through Clone.
    /// </summary>
    private ApuProjectState BuildState()
    {
        return new ApuProjectState
        {
            Proyecto = (ProjectNameTextBox.Text ?? string.Empty).Trim(),
            Cliente = (ClientTextBox.Text ?? string.Empty).Trim(),
            Moneda = string.IsNullOrWhiteSpace(CurrencyTextBox.Text) ? "CLP" : CurrencyTextBox.Text.Trim(),
            Observaciones = (ObsTextBox.Text ?? string.Empty).Trim(),
            M3Hormigon = ParseDouble(M3TextBox.Text),
            SelectedApuCode = _selectedApuCode,
            Apus = _apus.ToList(),
            ApuDraft = BuildDraftDefinition(),
            Catalogs = new ApuCatalogState
            {
                Materials = _catalogMaterials.Select(Clone).ToList(),
                Equipment = _catalogEquipment.Select(Clone).ToList(),
                Labor = _catalogLabor.Select(Clone).ToList()
            },
            Takeoff = BuildPersistedTakeoffRows(),
            PieceBudget = _pieceBudget.Select(p => p.ToModel()).ToList(),
            Presupuesto = _budget.Select(row => row.ToModel()).ToList(),
            PresupuestoN = BuildBudgetNDocumentState(),
            BudgetIvaPct = GetBudgetIvaRatePercent(),
            UpdatedAtUtc = DateTime.UtcNow,
            SchemaVersion = 4
        };
    }

    /// <summary>
    /// Because ApplyDraftToTarget syncs the draft rows into the resource catalogs, building the
    /// draft, and therefore BuildState, can add catalog entries and assign CatalogIds.
    /// </summary>
    private ApuDefinition BuildDraftDefinition()
    {
        var code = (ApuCodeTextBox.Text ?? string.Empty).Trim();
        var current = new ApuDefinition();
        ApplyDraftToTarget(current, code);
        return current;
    }

    /// <summary>
    /// All three catalogs are cleared first, so a null catalogs object leaves them empty. Null
    /// sublists count as empty.
    /// </summary>
    private void LoadCatalogs(ApuCatalogState? catalogs)
    {
        _catalogMaterials.Clear();
        _catalogEquipment.Clear();
        _catalogLabor.Clear();
        if (catalogs is null)
            return;

        _catalogMaterials.AddRange((catalogs.Materials ?? new List<ApuResourceItem>()).Select(Clone));
        _catalogEquipment.AddRange((catalogs.Equipment ?? new List<ApuResourceItem>()).Select(Clone));
        _catalogLabor.AddRange((catalogs.Labor ?? new List<ApuResourceItem>()).Select(Clone));
    }

    /// <summary>
    /// A null draft leaves the editor fields and the three resource lists as they were.
    /// </summary>
    private void ApplyDraftFromState(ApuDefinition? draft)
    {
        if (draft is null)
            return;

        ApuCodeTextBox.Text = draft.Codigo ?? string.Empty;
        ApuNameTextBox.Text = draft.Nombre ?? string.Empty;
        ApuUnitTextBox.Text = string.IsNullOrWhiteSpace(draft.Unidad) ? "und" : draft.Unidad;
        ApuGgTextBox.Text = draft.GastosGeneralesPct.ToString("0.##", EsCl);
        ApuUtilTextBox.Text = draft.UtilidadPct.ToString("0.##", EsCl);

        _materials.Clear();
        foreach (var row in draft.Materiales ?? new List<ApuResourceItem>())
            _materials.Add(Clone(row));
        UpdateAllMaterialOverrideFlags();

        _equipments.Clear();
        foreach (var row in draft.Equipos ?? new List<ApuResourceItem>())
            _equipments.Add(Clone(row));

        _labor.Clear();
        foreach (var row in draft.ManoDeObra ?? new List<ApuResourceItem>())
            _labor.Add(Clone(row));
    }

    /// <summary>
    /// Fills only blank fields and keeps any existing value. The project name comes from the active
    /// document's name, or "Proyecto" when there is no document or no name.
    /// </summary>
    private void SetProjectDefaults()
    {
        if (string.IsNullOrWhiteSpace(ProjectNameTextBox.Text))
            ProjectNameTextBox.Text = RhinoDoc.ActiveDoc?.Name ?? "Proyecto";
        if (string.IsNullOrWhiteSpace(CurrencyTextBox.Text))
            CurrencyTextBox.Text = "CLP";
        if (string.IsNullOrWhiteSpace(M3TextBox.Text))
            M3TextBox.Text = "0";
        if (BudgetIvaRateTextBox is not null && string.IsNullOrWhiteSpace(BudgetIvaRateTextBox.Text))
            BudgetIvaRateTextBox.Text = "19";
        if (string.IsNullOrWhiteSpace(ApuUnitTextBox.Text))
            ApuUnitTextBox.Text = "und";
        if (string.IsNullOrWhiteSpace(ApuGgTextBox.Text))
            ApuGgTextBox.Text = "0";
        if (string.IsNullOrWhiteSpace(ApuUtilTextBox.Text))
            ApuUtilTextBox.Text = "0";
    }

    /// <summary>
    /// Resets collections and draft text, but not the three resource catalogs or the transport
    /// rates. Currency, M3 and percentage fields are not blanked, so SetProjectDefaults keeps their
    /// current values.
    /// </summary>
    private void ClearAll()
    {
        _apus.Clear();
        _budget.Clear();
        _takeoff.Clear();
        _pieceBudget.Clear();
        _materials.Clear();
        _equipments.Clear();
        _labor.Clear();
        _selectedApuCode = string.Empty;
        ProjectNameTextBox.Text = string.Empty;
        ClientTextBox.Text = string.Empty;
        ObsTextBox.Text = string.Empty;
        ApuCodeTextBox.Text = string.Empty;
        ApuNameTextBox.Text = string.Empty;
        // Handlers that check this flag skip the quick-search lookup while the box is cleared in
        // code.
        _suppressApuQuickSearchLookup = true;
        ApuQuickSearchTextBox.Text = string.Empty;
        _suppressApuQuickSearchLookup = false;
        CloseApuQuickSearchSuggestions();
        SetProjectDefaults();
        if (BudgetIvaRateTextBox is not null && string.IsNullOrWhiteSpace(BudgetIvaRateTextBox.Text))
            BudgetIvaRateTextBox.Text = "19";
        RefreshApuCatalogGrid();
        Recalculate();
    }

    /// <summary>
    /// A blank code is replaced by a generated one. The draft is built and then applied again with
    /// that final code, because BuildDraftDefinition read the code from the text box. The code
    /// returned by Upsert becomes the selected APU.
    /// </summary>
    private void OnSaveApuClick(object sender, RoutedEventArgs e)
    {
        var code = (ApuCodeTextBox.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(code))
            code = GenerateApuCode();

        var draft = BuildDraftDefinition();
        ApplyDraftToTarget(draft, code);

        var saved = _apuCatalogService.Upsert(_apus, draft, code);
        ApuCodeTextBox.Text = code;
        _selectedApuCode = saved.Codigo;

        RefreshApuCatalogGrid();
        Recalculate();
        SaveToDocument();
        // The success message is written only when SaveToDocument has not left its error message
        // in the status text.
        if (ApuStatusTextBlock.Text != "Error al guardar APU. Revisa permisos/ruta de almacenamiento.")
            ApuStatusTextBlock.Text = $"APU '{saved.Codigo}' guardado.";
    }

    /// <summary>
    /// Starts at count + 1 and counts up until the code is unused, ignoring case. Example: _apus
    /// holds APU-001 and APU-003, so the loop starts at 3, finds APU-003 taken and returns APU-004.
    /// The :000 format pads to three digits, and index 1000 gives APU-1000.
    /// </summary>
    private string GenerateApuCode()
    {
        var index = _apus.Count + 1;
        string code;
        do
        {
            code = $"APU-{index:000}";
            index++;
        }
        while (_apus.Any(a => string.Equals(a.Codigo, code, StringComparison.OrdinalIgnoreCase)));

        return code;
    }

    /// <summary>
    /// The code must already exist in _apus. The existing object is overwritten in place by
    /// ApplyDraftToTarget before Upsert.
    /// </summary>
    private void OnUpdateApuClick(object sender, RoutedEventArgs e)
    {
        var code = (ApuCodeTextBox.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(code))
        {
            ApuStatusTextBlock.Text = "Ingresa codigo APU.";
            return;
        }

        var existing = _apuCatalogService.GetByCode(_apus, code);
        if (existing is null)
        {
            ApuStatusTextBlock.Text = $"No existe APU '{code}' para actualizar.";
            return;
        }

        ApplyDraftToTarget(existing, code);
        var saved = _apuCatalogService.Upsert(_apus, existing, code);
        _selectedApuCode = saved.Codigo;
        RefreshApuCatalogGrid();
        Recalculate();
        SaveToDocument();
        if (ApuStatusTextBlock.Text != "Error al guardar APU. Revisa permisos/ruta de almacenamiento.")
            ApuStatusTextBlock.Text = $"APU '{saved.Codigo}' actualizado.";
    }

    /// <summary>
    /// Appends " (copia)" only once and clears the code and selection. The next save therefore
    /// generates a new APU instead of overwriting the original. The resource rows stay as they are.
    /// </summary>
    private void OnCopyApuDraftClick(object sender, RoutedEventArgs e)
    {
        var currentName = (ApuNameTextBox.Text ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(currentName) && !currentName.EndsWith(" (copia)", StringComparison.OrdinalIgnoreCase))
            ApuNameTextBox.Text = $"{currentName} (copia)";

        ApuCodeTextBox.Text = string.Empty;
        _selectedApuCode = string.Empty;
        Recalculate();
        ApuStatusTextBlock.Text = "Borrador duplicado. Asigna un código y guarda.";
    }

    /// <summary>
    /// Resets only the draft editor; saved APUs and catalogs are left alone, and nothing is written
    /// to the document.
    /// </summary>
    private void OnClearApuClick(object sender, RoutedEventArgs e)
    {
        _selectedApuCode = string.Empty;
        ApuCodeTextBox.Text = string.Empty;
        ApuNameTextBox.Text = string.Empty;
        ApuUnitTextBox.Text = "und";
        ApuGgTextBox.Text = "0";
        ApuUtilTextBox.Text = "0";
        _materials.Clear();
        _equipments.Clear();
        _labor.Clear();
        Recalculate();
    }

    /// <summary>
    /// The unit defaults to "und", and the percentages go through ParseDouble. Catalog syncing runs
    /// before the rows are copied, so CatalogIds assigned to the live rows end up in the copies.
    /// Totals are computed after the lists are set, so they reflect the new rows.
    /// </summary>
    private void ApplyDraftToTarget(ApuDefinition target, string code)
    {
        target.Codigo = code;
        target.Nombre = (ApuNameTextBox.Text ?? string.Empty).Trim();
        target.Unidad = string.IsNullOrWhiteSpace(ApuUnitTextBox.Text) ? "und" : ApuUnitTextBox.Text.Trim();
        target.GastosGeneralesPct = ParseDouble(ApuGgTextBox.Text);
        target.UtilidadPct = ParseDouble(ApuUtilTextBox.Text);
        SyncResourceCatalog("materials", _materials);
        SyncResourceCatalog("equipment", _equipments);
        SyncResourceCatalog("labor", _labor);
        target.Materiales = _materials.Select(Clone).ToList();
        target.Equipos = _equipments.Select(Clone).ToList();
        target.ManoDeObra = _labor.Select(Clone).ToList();
        target.Totals = ComputeApuTotals(target);
    }

    /// <summary>
    /// An unknown kind falls back to the materials catalog. Rows without a description or a unit
    /// are skipped and get no CatalogId.
    /// </summary>
    private void SyncResourceCatalog(string kind, IEnumerable<ApuResourceItem> rows)
    {
        var catalog = kind switch
        {
            "materials" => _catalogMaterials,
            "equipment" => _catalogEquipment,
            "labor" => _catalogLabor,
            _ => _catalogMaterials
        };

        foreach (var row in rows)
        {
            if (string.IsNullOrWhiteSpace(row.Descripcion) || string.IsNullOrWhiteSpace(row.Unidad))
                continue;

            // A new ID uses catalog.Count + 1; for example, a catalog of 4 materials gives
            // "MAT-005". The ID is written back to the live row, so later syncs find the same
            // entry.
            if (string.IsNullOrWhiteSpace(row.CatalogId))
                row.CatalogId = BuildCatalogItemId(kind, catalog.Count + 1);

            var byId = catalog.FirstOrDefault(x => string.Equals(x.CatalogId, row.CatalogId, StringComparison.OrdinalIgnoreCase));
            if (byId is null)
            {
                catalog.Add(Clone(row));
                continue;
            }

            // An existing entry is updated field by field, keeping the same catalog object and its
            // CatalogId.
            byId.Descripcion = row.Descripcion;
            byId.Unidad = row.Unidad;
            byId.Cantidad = row.Cantidad;
            byId.FactorA = row.FactorA;
            byId.FactorB = row.FactorB;
            byId.Extra = row.Extra;
            byId.Total = row.Total;
        }
    }

    private static string BuildCatalogItemId(string kind, int index)
    {
        var prefix = kind switch
        {
            "materials" => "MAT",
            "equipment" => "EQU",
            "labor" => "LAB",
            _ => "CAT"
        };
        return $"{prefix}-{index:000}";
    }

    /// <summary>
    /// When nothing is picked, nothing changes and no undo snapshot is taken. The snapshot is
    /// pushed once before the batch is added. Each new row starts as unit "und" and quantity 1
    /// before the product is applied. The last added row is selected, and the state is saved
    /// immediately.
    /// </summary>
    private void OnAddMaterialRowClick(object sender, RoutedEventArgs e)
    {
        var selectedRows = PickMaterialsFromUserProducts();
        if (selectedRows.Count == 0)
            return;

        PushResourceUndoSnapshot();
        foreach (var product in selectedRows)
        {
            var row = new ApuResourceItem
            {
                Unidad = "und",
                Cantidad = 1
            };
            ApplyProductToMaterialRow(row, product);
            _materials.Add(row);
        }
        MaterialsGrid.SelectedItem = _materials.LastOrDefault();
        MaterialsGrid.Items.Refresh();
        Recalculate();
        SaveToDocument();
        ApuStatusTextBlock.Text = $"Se agregaron {selectedRows.Count} material(es).";
    }
}
