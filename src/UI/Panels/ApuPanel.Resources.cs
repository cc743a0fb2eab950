/*
 * Handles the resource grids (labor, materials, equipment) and the takeoff grid of the APU panel.
 * Material descriptions autocomplete from _selectedUserProducts, and chosen catalog items are
 * copied into rows along with "Default" copies of their values, so a row can later be restored or
 * compared against its source. Catalog and budget buttons pass their APU code through the button
 * Tag. Takeoff rows are synced from Costeo rows, summarized and unsummarized against a snapshot,
 * or refreshed from linked geometry. Most edits end by calling Recalculate and SaveToDocument so
 * totals and the stored document stay in step.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Rhino.UI;
using NorviLin.UI.Windows;
using Rhino;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Rhino.Geometry;
using NorviLin.Core.Dto;
using NorviLin.Core.Services.Products;
namespace NorviLin.UI.Panels;
public partial class ApuPanel : UserControl
{
    /// <summary>
    /// Matches the header on its trimmed, lower-cased text, so "Jornal " and "JORNAL" both set
    /// FactorB. Spellings with and without accents are listed separately. An unknown header leaves
    /// the row unchanged. The field mapping (Rend to FactorA, Jornal to FactorB, LS% to Extra) is
    /// the same one ApplyLaborToRow uses.
    /// </summary>
    private void ApplyLaborCellEdit(ApuResourceItem row, string header, string text)
    {
        switch ((header ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "descripción":
            case "descripcion":
                row.Descripcion = (text ?? string.Empty).Trim();
                break;
            case "und":
                row.Unidad = (text ?? string.Empty).Trim();
                break;
            case "cant base":
                row.Cantidad = ParseDouble(text);
                break;
            case "rend und":
            case "rend und/día":
            case "rend und/dia":
                row.FactorA = ParseDouble(text);
                break;
            case "jornal":
                row.FactorB = ParseDouble(text);
                break;
            case "ls%":
            case "ls %":
                row.Extra = ParseDouble(text);
                break;
        }
    }

    /// <summary>
    /// These keys move through the grid or close the drop-down, so they must not count as typing.
    /// </summary>
    private static bool IsNavigationKey(Key key)
    {
        return key == Key.Left
               || key == Key.Right
               || key == Key.Up
               || key == Key.Down
               || key == Key.Tab
               || key == Key.Enter
               || key == Key.Escape;
    }

    private void OnMaterialDescriptionKeyUp(object sender, KeyEventArgs e)
    {
        try
        {
            // Rebuilding clears and refills MaterialSuggestions, so doing it on arrow keys would
            // throw away the suggestion being moved onto.
            if (IsNavigationKey(e.Key)) return;
            if (sender is not ComboBox combo || combo.DataContext is not ApuResourceItem row) return;
            UpdateMaterialSuggestions(combo, row);
        }
        catch (Exception ex)
        {
            // The exception is logged to the Rhino command line and not thrown out of the key
            // handler.
            RhinoApp.WriteLine("[Calsavex APU] Error en autocomplete de material: " + ex.Message);
        }
    }

    /// <summary>
    /// Offers at most three products whose name or unit contains the typed text, ignoring case,
    /// sorted by name. Each is formatted as "Name | Unit", the same form
    /// OnMaterialSuggestionSelected splits back apart. For example, typing "cem" could list
    /// "Cemento | bolsa".
    /// </summary>
    private void UpdateMaterialSuggestions(ComboBox combo, ApuResourceItem row)
    {
        // The collection is created only once per row and then cleared and refilled, so the same
        // instance is kept.
        row.MaterialSuggestions ??= new ObservableCollection<string>();
        var term = combo.Text?.Trim() ?? string.Empty;
        row.MaterialSuggestions.Clear();
        // Blank input leaves the list empty and closes the drop-down.
        if (string.IsNullOrWhiteSpace(term))
        {
            combo.IsDropDownOpen = false;
            return;
        }
        var suggestions = _selectedUserProducts
            .Where(p =>
                p.Name.Contains(term, StringComparison.OrdinalIgnoreCase)
                || p.Unit.Contains(term, StringComparison.OrdinalIgnoreCase))
            .OrderBy(p => p.Name)
            .Take(3)
            .Select(p => $"{p.Name} | {p.Unit}")
            .ToList();
        foreach (var item in suggestions)
            row.MaterialSuggestions.Add(item);
        // The drop-down opens only when at least one product matched.
        combo.IsDropDownOpen = row.MaterialSuggestions.Count > 0;
    }

    /// <summary>
    /// Reverses the "Name | Unit" format: "Cemento | bolsa" splits into name "Cemento" and unit
    /// "bolsa". The product is then found by trimmed name and unit, ignoring case, and the first
    /// match wins.
    /// </summary>
    private void OnMaterialSuggestionSelected(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            // Selection changes raised while the panel is being loaded are ignored, so loading
            // does not rewrite rows.
            if (_loading) return;
            if (sender is not ComboBox combo || combo.DataContext is not ApuResourceItem row) return;
            if (combo.SelectedItem is not string choice || string.IsNullOrWhiteSpace(choice)) return;
            var parts = choice.Split('|').Select(p => p.Trim()).ToArray();
            string selectedName = parts.Length > 0 ? parts[0] : string.Empty;
            string selectedUnit = parts.Length > 1 ? parts[1] : string.Empty;
            var selected = _selectedUserProducts.FirstOrDefault(p =>
                string.Equals((p.Name ?? string.Empty).Trim(), selectedName, StringComparison.OrdinalIgnoreCase)
                && string.Equals((p.Unit ?? string.Empty).Trim(), selectedUnit, StringComparison.OrdinalIgnoreCase));
            if (selected == null) return;
            // The snapshot is taken before any field changes, so undo returns the row to its state
            // before the suggestion.
            PushResourceUndoSnapshot();
            // The Default* values are the ones that restore and UpdateMaterialOverrideFlags
            // compare against, so they are set before the visible fields.
            row.SourceProductKey = BuildProductKey(selected);
            row.DefaultDescripcion = selected.Name ?? string.Empty;
            row.DefaultUnidad = selected.Unit ?? string.Empty;
            row.DefaultFactorB = selected.Value;
            row.Descripcion = row.DefaultDescripcion;
            row.Unidad = row.DefaultUnidad;
            row.FactorB = row.DefaultFactorB.Value;
            // The total is computed from the new unit and price before the flags are updated and
            // the grid is redrawn.
            row.Total = CalculateResourceTotal("materials", row);
            UpdateMaterialOverrideFlags(row);
            combo.IsDropDownOpen = false;
            // Items.Refresh makes the grid re-read the row values that were set above.
            MaterialsGrid.Items.Refresh();
            // Totals are recalculated before saving, so the saved document holds the new totals.
            Recalculate();
            SaveToDocument(null);
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("[Calsavex APU] Error al seleccionar sugerencia de material: " + ex.Message);
            if (ApuStatusTextBlock != null) ApuStatusTextBlock.Text = "No se pudo aplicar la sugerencia de material.";
        }
    }

    private void OnRestoreMaterialDefaultsClick(object sender, RoutedEventArgs e)
    {
        // The restore button carries its row in Tag. Only rows that came from a product
        // (SourceProductKey set) can be restored.
        if (sender is not Button { Tag: ApuResourceItem row }) return;
        if (string.IsNullOrWhiteSpace(row.SourceProductKey)) return;
        PushResourceUndoSnapshot();
        // A blank default description or unit is skipped so it does not wipe the current text.
        // FactorB is restored only when a default was recorded.
        if (!string.IsNullOrWhiteSpace(row.DefaultDescripcion)) row.Descripcion = row.DefaultDescripcion;
        if (!string.IsNullOrWhiteSpace(row.DefaultUnidad)) row.Unidad = row.DefaultUnidad;
        if (row.DefaultFactorB.HasValue) row.FactorB = row.DefaultFactorB.Value;
        row.Total = CalculateResourceTotal("materials", row);
        UpdateMaterialOverrideFlags(row);
        MaterialsGrid.Items.Refresh();
        Recalculate();
        SaveToDocument(null);
    }
    /// <summary>
    /// The first product overwrites the target row, and the rest are inserted right after it in
    /// order. For example, with the target at index 4 and three products, the rows end up at 4, 5
    /// and 6. If the target is not in _materials, nothing happens. This method does not call
    /// Recalculate or SaveToDocument itself.
    /// </summary>
    private void ApplyProductsToMaterialRows(ApuResourceItem targetRow, IReadOnlyList<ProductSelectionItem> selectedProducts)
    {
        if (selectedProducts.Count == 0) return;
        int currentIndex = _materials.IndexOf(targetRow);
        if (currentIndex < 0) return;
        ApplyProductToMaterialRow(targetRow, selectedProducts[0]);
        for (int i = 1; i < selectedProducts.Count; i++)
        {
            // The seed values act as fallbacks: Cantidad 1 is used when the product has no
            // positive quantity.
            var row = new ApuResourceItem
            {
                Unidad = "und",
                Cantidad = 1
            };
            ApplyProductToMaterialRow(row, selectedProducts[i]);
            _materials.Insert(currentIndex + i, row);
        }
    }
    /// <summary>
    /// Works the same way as the material version, but on _equipments. New rows start with unit
    /// "día" and factors of 1.
    /// </summary>
    private void ApplyProductsToEquipmentRows(ApuResourceItem targetRow, IReadOnlyList<EquipmentSelectionItem> selectedProducts)
    {
        if (selectedProducts.Count == 0) return;
        int currentIndex = _equipments.IndexOf(targetRow);
        if (currentIndex < 0) return;
        ApplyProductToEquipmentRow(targetRow, selectedProducts[0]);
        for (int i = 1; i < selectedProducts.Count; i++)
        {
            var row = new ApuResourceItem
            {
                Unidad = "día",
                Cantidad = 1,
                FactorA = 1,
                FactorB = 1
            };
            ApplyProductToEquipmentRow(row, selectedProducts[i]);
            _equipments.Insert(currentIndex + i, row);
        }
    }
    /// <summary>
    /// Quantity falls back step by step: the product quantity if it is positive, otherwise the
    /// row's current quantity if it is positive, otherwise 1. So a product quantity of 0 with a row
    /// quantity of 2.5 keeps 2.5. FactorA takes DiscountPct when it is zero or more; a negative
    /// value keeps the current FactorA. No default is stored for FactorA, so restore leaves it as
    /// it is.
    /// </summary>
    private void ApplyProductToMaterialRow(ApuResourceItem row, ProductSelectionItem selected)
    {
        row.SourceProductKey = selected.Key;
        row.DefaultDescripcion = selected.Name ?? string.Empty;
        row.DefaultUnidad = selected.Unit ?? string.Empty;
        row.DefaultFactorB = selected.Value;
        row.Descripcion = row.DefaultDescripcion;
        row.Unidad = row.DefaultUnidad;
        row.FactorB = selected.Value;
        row.Cantidad = selected.Quantity > 0 ? selected.Quantity : (row.Cantidad > 0 ? row.Cantidad : 1);
        row.FactorA = selected.DiscountPct >= 0 ? selected.DiscountPct : row.FactorA;
        row.Total = CalculateResourceTotal("materials", row);
        UpdateMaterialOverrideFlags(row);
    }
    /// <summary>
    /// RendUndDia and CopDep fall back to 1 when they are not positive, while Price is copied as
    /// given. When the product has no unit, the visible unit becomes "día", but DefaultUnidad stays
    /// blank. Unlike materials, no override flags are updated here.
    /// </summary>
    private static void ApplyProductToEquipmentRow(ApuResourceItem row, EquipmentSelectionItem selected)
    {
        row.SourceProductKey = selected.Key;
        row.DefaultDescripcion = selected.Name ?? string.Empty;
        row.DefaultUnidad = selected.Unit ?? string.Empty;
        row.DefaultFactorA = selected.RendUndDia > 0 ? selected.RendUndDia : 1;
        row.DefaultFactorB = selected.CopDep > 0 ? selected.CopDep : 1;
        row.DefaultExtra = selected.Price;
        row.Descripcion = row.DefaultDescripcion;
        row.Unidad = string.IsNullOrWhiteSpace(row.DefaultUnidad) ? "día" : row.DefaultUnidad;
        row.Cantidad = selected.Quantity > 0 ? selected.Quantity : (row.Cantidad > 0 ? row.Cantidad : 1);
        // The three defaults were assigned a few lines above, so each .Value is present.
        row.FactorA = row.DefaultFactorA!.Value;
        row.FactorB = row.DefaultFactorB!.Value;
        row.Extra = row.DefaultExtra!.Value;
        row.Total = CalculateResourceTotal("equipment", row);
    }
    /// <summary>
    /// Works the same way as the material version, on _labor. New rows start with unit "HD",
    /// quantity 1 and FactorA 1.
    /// </summary>
    private void ApplyLaborToRows(ApuResourceItem targetRow, IReadOnlyList<LaborSelectionItem> selectedLabor)
    {
        if (selectedLabor.Count == 0) return;
        int currentIndex = _labor.IndexOf(targetRow);
        if (currentIndex < 0) return;
        ApplyLaborToRow(targetRow, selectedLabor[0]);
        for (int i = 1; i < selectedLabor.Count; i++)
        {
            var row = new ApuResourceItem
            {
                Unidad = "HD",
                Cantidad = 1,
                FactorA = 1
            };
            ApplyLaborToRow(row, selectedLabor[i]);
            _labor.Insert(currentIndex + i, row);
        }
    }
    /// <summary>
    /// Jornal and LsPct are copied without any fallback. Only the yield (RendUndDia) is replaced by
    /// 1 when it is not positive. A blank unit is shown as "HD".
    /// </summary>
    private static void ApplyLaborToRow(ApuResourceItem row, LaborSelectionItem selected)
    {
        row.SourceProductKey = selected.Key;
        row.DefaultDescripcion = selected.Name ?? string.Empty;
        row.DefaultUnidad = selected.Unit ?? string.Empty;
        row.DefaultFactorA = selected.RendUndDia > 0 ? selected.RendUndDia : 1;
        row.DefaultFactorB = selected.Jornal;
        row.DefaultExtra = selected.LsPct;
        row.Descripcion = row.DefaultDescripcion;
        row.Unidad = string.IsNullOrWhiteSpace(row.DefaultUnidad) ? "HD" : row.DefaultUnidad;
        row.Cantidad = selected.Quantity > 0 ? selected.Quantity : (row.Cantidad > 0 ? row.Cantidad : 1);
        row.FactorA = row.DefaultFactorA.Value;
        row.FactorB = row.DefaultFactorB.Value;
        row.Extra = row.DefaultExtra.Value;
        row.Total = CalculateResourceTotal("labor", row);
    }
    /// <summary>
    /// Background priority runs the work after pending input and rendering have been handled, so
    /// the grid commits the cell edit before totals are recalculated. Failures are shown in the
    /// status bar instead of escaping to the dispatcher.
    /// </summary>
    private void QueueSafeUiRecalculate()
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                Recalculate();
                SaveToDocument();
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[NorviLin][APU] Error al recalcular edición de grilla: {ex}");
                if (ApuStatusTextBlock != null)
                    ApuStatusTextBlock.Text = "Error al aplicar cambios de la celda. Revisa el valor ingresado.";
            }
        }), DispatcherPriority.Background);
    }
    /// <summary>
    /// Commercial inputs take effect when focus leaves them: totals first, then save.
    /// </summary>
    private void OnApuCommercialInputLostFocus(object? sender, RoutedEventArgs e)
    {
        Recalculate();
        SaveToDocument();
    }
/// <summary>
/// Deletes the APU currently selected in the panel. Nothing happens when none is selected.
/// </summary>
private void OnDeleteApuClick(object? sender, RoutedEventArgs e)
{
if (string.IsNullOrWhiteSpace(_selectedApuCode))
return;
DeleteApuByCode(_selectedApuCode!);
}
/// <summary>
/// Catalog buttons carry the APU code in Tag. Any other sender or tag is ignored.
/// </summary>
private void OnCatalogEditClick(object? sender, RoutedEventArgs e)
{
if (sender is not Button b || b.Tag is not string code)
return;
LoadApuByCode(code, forceReload: true);
ApuStatusTextBlock.Text = $"APU '{code}' cargado para edición.";
}
private void OnCatalogCopyClick(object? sender, RoutedEventArgs e)
{
if (sender is not Button b || b.Tag is not string sourceCode)
return;
// A blank returned code means nothing was copied, so the status text is left unchanged.
var newCode = DuplicateApuInCatalog(sourceCode, true);
if (string.IsNullOrWhiteSpace(newCode))
return;
        ApuStatusTextBlock.Text = $"APU copiado desde '{sourceCode}' a '{newCode}'.";
}
    private void OnCatalogAddToBudgetClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not string code)
            return;
        AddApuToBudgetByCode(code);
    }
private void OnCatalogDeleteClick(object? sender, RoutedEventArgs e)
{
if (sender is not Button b || b.Tag is not string code)
return;
DeleteApuByCode(code);
}
private void OnAddToBudgetClick(object? sender, RoutedEventArgs e)
{
if (string.IsNullOrWhiteSpace(_selectedApuCode))
{
ApuStatusTextBlock.Text = "Selecciona un APU.";
return;
}
        AddApuToBudgetByCode(_selectedApuCode!);
}
private void OnAddTakeoffRowClick(object? sender, RoutedEventArgs e)
{
// The number comes from the count before the add. With four rows, the new row gets Item 5 and Id
// "IT005". Fe starts at 250.
_takeoff.Add(new TakeoffRowVm
{
Item = _takeoff.Count + 1,
Id = $"IT{_takeoff.Count + 1:000}",
Elemento = "Elemento",
Cantidad = 1,
            Fe = 250
});
        // Identity normalization runs after the add so the new row is included.
        NormalizeTakeoffIdentity();
        UpdateTakeoffSummaryUi();
SaveToDocument();
}
private void OnImportSyncCosteoClick(object? sender, RoutedEventArgs e)
{
        // This message is set first and stays as the status when there is no parent panel or no
        // visible Costeo rows.
        ApuStatusTextBlock.Text = "La sincronización desde Costeo ahora es automática.";
        var panel = FindParentCalsavexPanel();
        if (panel == null)
            return;

        var rows = panel.GetVisibleCosteoRowsForApuSync();
        if (rows.Count == 0)
            return;
        SyncCosteoRows(rows, updateStatus: true);
    }

    /// <summary>
    /// Each Costeo row is matched in order: first by an identity built from the element name and
    /// rounded dimensions, then by normalized element name, and otherwise a new takeoff row is
    /// added. Matched rows count as updated and new rows as added. With no input, only the status
    /// is set when asked.
    /// </summary>
    public void SyncCosteoRows(IReadOnlyList<CalsavexPanel.CosteoExportRow> sourceRows, bool updateStatus = false)
    {
        if (sourceRows == null || sourceRows.Count == 0)
        {
            if (updateStatus)
                ApuStatusTextBlock.Text = "No hay filas en Costeo para importar/sincronizar.";
            return;
        }

    // Row Ids must be unique when trimmed and compared without case, because ToDictionary throws
    // on a duplicate key.
    var takeoffByIdentity = _takeoff
            .Where(r => !string.IsNullOrWhiteSpace(r.Id))
            .ToDictionary(r => r.Id.Trim(), StringComparer.OrdinalIgnoreCase);

        // Rows with the same normalized name are kept in lists, so several of them can be claimed
        // one by one.
        var takeoffByElementName = _takeoff
            .Where(r => !string.IsNullOrWhiteSpace(r.Elemento))
            .GroupBy(r => NormalizeElementKey(r.Elemento))
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

        int updated = 0;
        int added = 0;
        // Identical pieces come as one row each: within one sync their quantities add up.
        var syncedIdentities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var syncedRows = new HashSet<TakeoffRowVm>();

        foreach (var src in sourceRows)
        {
            string elemento = (src.Elemento ?? string.Empty).Trim();
            // Dimensions are clamped at zero and rounded to one decimal before the identity is
            // built. For example, 0.254 becomes 0.3 and -1 becomes 0, so tiny differences still
            // map to the same identity.
            double a = Math.Round(Math.Max(0, src.A), 1);
            double b = Math.Round(Math.Max(0, src.B), 1);
            double h = Math.Round(Math.Max(0, src.H), 1);
            string incomingIdentity = BuildTakeoffId(elemento, a, b, h);
            double quantiaKgM3 = src.QuantiaKgM3 ?? 0;

            // A row found by identity is not reused when this sync already claimed it under a
            // different identity. In that case matching falls back to element name or a new row.
            // Reusing it under the same identity is allowed, and that is how quantities
            // accumulate.
            if (!takeoffByIdentity.TryGetValue(incomingIdentity, out var row) || (syncedRows.Contains(row) && !syncedIdentities.Contains(incomingIdentity)))
            {
                string normalizedElement = NormalizeElementKey(elemento);
                if (takeoffByElementName.TryGetValue(normalizedElement, out var sameNameRows) && sameNameRows.Any(r => !syncedRows.Contains(r)))
                {
                    // An unclaimed row already linked to Costeo is preferred, then any unclaimed
                    // row with that name.
                    row = sameNameRows.FirstOrDefault(r => r.IsLinkedToCosteo && !syncedRows.Contains(r)) ?? sameNameRows.First(r => !syncedRows.Contains(r));
                    updated++;
                }
                else
                {
                    row = new TakeoffRowVm();
                    _takeoff.Add(row);
                    added++;
                }
            }
            else
            {
                updated++;
            }

            // The link to a Rhino object is cleared, because the row now takes its values from
            // Costeo.
            row.SourceObjectId = string.Empty;
            row.Elemento = elemento;
            row.A = a;
            row.B = b;
            row.H = h;
            // HashSet.Add returns true the first time an identity appears, so the quantity is
            // replaced. Later it returns false, so the quantity is added on. Two identical
            // 0.3×0.5×4 beams with quantity 1 each end as 2.
            row.Cantidad = Math.Max(0, src.Cantidad) + (syncedIdentities.Add(incomingIdentity) ? 0 : row.Cantidad);
            row.VolumeMode = "Auto";
            row.FeMode = "Ratio";
            row.RatioKgM3 = Math.Max(0, quantiaKgM3);
            row.UseImportedComputed = false;
            row.IsLinkedToCosteo = true;
            row.Recalculate();

            // Both indexes are updated so later source rows in the same batch find this row by
            // identity or by name.
            takeoffByIdentity[incomingIdentity] = row;
            syncedRows.Add(row);
            string normalizedRowElement = NormalizeElementKey(row.Elemento);
            if (!takeoffByElementName.TryGetValue(normalizedRowElement, out var bucket))
            {
                bucket = new List<TakeoffRowVm>();
                takeoffByElementName[normalizedRowElement] = bucket;
            }
            if (!bucket.Contains(row))
                bucket.Add(row);
        }

        // Normalization runs once after all rows are placed. The grid is then refreshed and the
        // result is saved and recalculated.
        NormalizeTakeoffIdentity();
        TakeoffGrid.Items.Refresh();
        UpdateTakeoffSummaryUi();
        SaveToDocument();
        Recalculate();
        if (updateStatus)
            ApuStatusTextBlock.Text = $"Import/Sync.Costeo listo: {added} nueva(s), {updated} actualizada(s).";
    }
    private void OnTakeoffSummarizeClick(object? sender, RoutedEventArgs e)
    {
        if (_takeoff.Count == 0)
        {
            ApuStatusTextBlock.Text = "No hay filas para resumir.";
            return;
        }
        // The snapshot is taken only on the first summarize and kept through later ones, so
        // unsummarize can still restore the original rows.
        if (_takeoffSummarySnapshot == null)
            _takeoffSummarySnapshot = _takeoff.Select(CloneTakeoffRow).ToList();
        var selectedNames = GetSelectedTakeoffBaseNames();
        // When nothing is selected in the grid, every non-blank base name is summarized.
        if (selectedNames.Count == 0)
        {
            selectedNames = _takeoff
                .Select(GetTakeoffBaseName)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        if (selectedNames.Count == 0)
        {
            ApuStatusTextBlock.Text = "No hay elementos válidos para resumir.";
            return;
        }
        // The grid collection is cleared and refilled rather than replaced, so the same instance
        // is kept.
        var rows = BuildTakeoffSummarizedRows(_takeoff.ToList(), _takeoffSummarySnapshot, selectedNames);
        _takeoff.Clear();
        foreach (var row in rows)
            _takeoff.Add(row);
        NormalizeTakeoffIdentity();
        TakeoffGrid.Items.Refresh();
        UpdateTakeoffSummaryUi();
        SaveToDocument();
        Recalculate();
        ApuStatusTextBlock.Text = $"Resumen aplicado: {selectedNames.Count} elemento(s).";
    }
    private void OnTakeoffUnsummarizeClick(object? sender, RoutedEventArgs e)
    {
        if (_takeoffSummarySnapshot == null || _takeoffSummarySnapshot.Count == 0)
        {
            ApuStatusTextBlock.Text = "No hay resumen activo para des-resumir.";
            return;
        }
        var selectedNames = GetSelectedTakeoffBaseNames();
        if (selectedNames.Count == 0)
        {
            // When nothing is selected, every base name that has a summary row is unsummarized.
            selectedNames = _takeoff
                .Where(row => row.IsSummaryRow)
                .Select(GetTakeoffBaseName)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        if (selectedNames.Count == 0)
        {
            ApuStatusTextBlock.Text = "No hay filas resumidas seleccionadas.";
            return;
        }
        var rows = BuildTakeoffUnsummarizedRows(_takeoff.ToList(), _takeoffSummarySnapshot, selectedNames);
        _takeoff.Clear();
        foreach (var row in rows)
            _takeoff.Add(row);
        NormalizeTakeoffIdentity();
        // Once no summary rows remain, the snapshot is dropped so the next summarize takes a fresh
        // one.
        if (!_takeoff.Any(row => row.IsSummaryRow))
            _takeoffSummarySnapshot = null;
        TakeoffGrid.Items.Refresh();
        UpdateTakeoffSummaryUi();
        SaveToDocument();
        Recalculate();
        ApuStatusTextBlock.Text = $"Des-resumen aplicado: {selectedNames.Count} elemento(s).";
    }
private void OnRefreshTakeoffClick(object? sender, RoutedEventArgs e)
{
var doc = RhinoDoc.ActiveDoc;
            int refreshedWithSource = 0;
// Every row has UseImportedComputed cleared and is recalculated. Only rows whose source refresh
// reports success are counted, and that count decides which status message is shown.
foreach (var row in _takeoff)
            {
                row.UseImportedComputed = false;
            if (TryRefreshTakeoffRowFromSource(doc, row))
                        refreshedWithSource++;
row.Recalculate();
}
        NormalizeTakeoffIdentity();
TakeoffGrid.Items.Refresh();
        UpdateTakeoffSummaryUi();
SaveToDocument();
Recalculate();
ApuStatusTextBlock.Text = refreshedWithSource > 0
? $"Cubicación actualizada ({refreshedWithSource} fila(s) desde geometría vinculada)."
: "Cubicación actualizada (sin geometrías vinculadas, solo recálculo).";
}
}
