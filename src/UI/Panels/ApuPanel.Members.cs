/*
 * Provides the APU panel's supporting view types and the handlers that link its budget grid to
 * Rhino geometry. Budget rows of source type Piezas resolve through their PieceKey to itemized
 * pieces, and from those to object ids. Those ids feed the highlight conduit and the selection and
 * zoom helpers. Resource edits push a snapshot of all three resource tables onto an undo stack and
 * clear the redo stack. Budget totals are recomputed from the rows using the IVA rate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NorviLin.UI.Windows;
using Rhino;

namespace NorviLin.UI.Panels;

// View enums, budget view-model extras, and budget/resource helpers (undo, totals, selection, preview).
public partial class ApuPanel
{
    public enum SurfaceMode { Apu, Cubicacion, Itemizado, Presupuesto, PresupuestoN, Resumen }

    public enum BudgetTableViewMode { Full, Sencillo, Compacto, Detallado, Libre, Unitario }

    public sealed partial class BudgetRowVm
    {
        /// <summary>
        /// Raising PropertyChanged with an empty name tells WPF bindings that every property
        /// changed, so all bound cells update.
        /// </summary>
        public void RefreshPresentation() => OnPropertyChanged(string.Empty);
    }

    public sealed partial class BudgetNBlockVm
    {
        public string Body => ToSectionDefinition().Texto.ContentOverride;
        /// <summary>
        /// Rich title and body HTML come from DocumentOverrides, and a missing key gives an empty
        /// string.
        /// </summary>
        public string RichTitleHtml => DocumentOverrides.GetValueOrDefault("RichTitleHtml") ?? string.Empty;
        public string RichBodyHtml => DocumentOverrides.GetValueOrDefault("RichBodyHtml") ?? string.Empty;
        public string ParentId => ContainerId;
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double ContentOffsetY { get; set; }
        public bool AutoSize { get; set; } = true;

        public Dictionary<string, string> ToSettingsDictionary() => ToPersistedState().Settings;
    }

    /// <summary>
    /// Starts the refresh without awaiting it; the discard keeps the event handler synchronous.
    /// </summary>
    private void OnRefreshOrganizationsClick(object sender, RoutedEventArgs e) => _ = RefreshOrganizationContextAsync();

    private void OnBudgetNBlocksListBoxDragOver(object sender, DragEventArgs e)
    {
        // A drag counts as coming from the palette when a module drag session or palette kind is
        // active, or when the data carries the palette format; any other drag must carry an
        // existing block.
        var isPalette = BudgetNDragSession.ActiveModule is not null
                        || _budgetNActivePaletteKind is not null
                        || e.Data.GetDataPresent(BudgetNPaletteFormat);
        if (!isPalette && !e.Data.GetDataPresent(typeof(BudgetNBlockVm)))
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        UpdateBudgetNDropPreview(e.GetPosition(BudgetNBlocksListBox));
        // A palette drop copies in a new block, while dragging a block moves the existing one.
        e.Effects = isPalette ? DragDropEffects.Copy : DragDropEffects.Move;
        e.Handled = true;
    }

    private void PushResourceUndoSnapshot()
    {
        // Skips while a snapshot is being applied, so restoring a snapshot does not push a new
        // entry.
        if (_isApplyingResourceSnapshot)
            return;

        _resourceUndoStack.Push(new ResourceTablesSnapshot
        {
            Materials = _materials.Select(Clone).ToList(),
            Equipments = _equipments.Select(Clone).ToList(),
            Labor = _labor.Select(Clone).ToList()
        });
        // A new edit makes the redo history invalid.
        _resourceRedoStack.Clear();
    }

    private IReadOnlyList<ProductSelectionItem> PickMaterialsFromUserProducts()
    {
        RefreshSelectedUserProducts();
        if (_selectedUserProducts.Count == 0)
        {
            ApuStatusTextBlock.Text = "No hay productos seleccionados. Selecciónalos en la pestaña Productos.";
            return [];
        }

        var picker = new ProductPickerWindow(_selectedUserProducts.Select(ToSelectionItem), [])
        {
            Owner = Window.GetWindow(this)
        };
        return picker.ShowDialog() == true ? picker.SelectedItems : [];
    }

    private void RefreshBudgetTotals()
    {
        var subtotal = _budget.Sum(b => b.Total);
        // IVA is the subtotal times GetBudgetIvaRate. For example, a subtotal of 1000 at rate 0.19
        // gives 190 and a grand total of 1190, all formatted with EsCl.
        var iva = subtotal * GetBudgetIvaRate();
        BudgetNetTextBlock.Text = subtotal.ToString("N2", EsCl);
        BudgetIvaTextBlock.Text = iva.ToString("N2", EsCl);
        BudgetGrandTextBlock.Text = (subtotal + iva).ToString("N2", EsCl);
    }

    // After an edit with nothing selected, selects the edited row again; a row the grid
    // created itself is taken into the budget as a manual line.
    private bool EnsureManualBudgetRowFromSelection()
    {
        // Prefers the current cell's item and falls back to CurrentItem when no cell is current.
        var item = BudgetGrid.CurrentCell.Item ?? BudgetGrid.CurrentItem;
        var row = GetUnderlyingBudgetRows(item).FirstOrDefault();
        if (row == null)
            return false;

        if (!_budget.Contains(row))
        {
            row.SourceType = "Manual";
            row.Origen = "Manual";
            _budget.Add(row);
        }

        BudgetGrid.SelectedItem = item;
        return true;
    }

    private static DataGrid? FindParentDataGrid(DependencyObject? element) => FindParent<DataGrid>(element);

    private static DataGridCell? FindParentDataGridCell(DependencyObject? element) => FindParent<DataGridCell>(element);

    /// <summary>
    /// Rejects Guid.Empty as well as text that does not parse.
    /// </summary>
    private static bool TryParseObjectId(string? text, out Guid id) => Guid.TryParse(text, out id) && id != Guid.Empty;

    private static IEnumerable<Guid> FindRhinoObjectIdsByName(string? name)
    {
        var doc = RhinoDoc.ActiveDoc;
        // Names are compared trimmed and case-insensitively; a blank name or no active document
        // yields no ids.
        var wanted = (name ?? string.Empty).Trim();
        if (doc is null || wanted.Length == 0)
            return [];

        return doc.Objects
            .Where(o => string.Equals((o.Name ?? string.Empty).Trim(), wanted, StringComparison.OrdinalIgnoreCase))
            .Select(o => o.Id)
            .ToList();
    }

    // Only "Piezas" lines point at geometry: the pieces of the Itemizado row they come from.
    private IEnumerable<Guid> GetBudgetRowObjectIds(BudgetRowVm row)
    {
        if (!string.Equals(row.SourceType, "Piezas", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(row.PieceKey))
            return [];

        var piece = FindPieceBudgetByKey(row.PieceKey);
        return piece == null ? [] : GetItemizedPieceObjectIds(piece);
    }

    /// <summary>
    /// Distinct drops ids shared by several selected rows.
    /// </summary>
    private List<Guid> GetSelectedBudgetRowObjectIds() =>
        GetSelectedBudgetRows().SelectMany(GetBudgetRowObjectIds).Distinct().ToList();

    // Highlights the rows' geometry in the viewports without touching Rhino's selection.
    private void UpdateBudgetPreview(IEnumerable<Guid>? ids)
    {
        // A null list clears the highlights, and the redraw shows the change at once.
        _highlightConduit.SetHighlights(ids ?? []);
        RhinoDoc.ActiveDoc?.Views.Redraw();
    }

    private void UpdateBudgetModelSelection(IEnumerable<Guid> ids) => SelectItemizedPieceObjects(ids);

    private void SelectBudgetObjects(IReadOnlyCollection<Guid> ids)
    {
        UpdateBudgetModelSelection(ids);
        ApuStatusTextBlock.Text = $"{ids.Count} objeto(s) seleccionados desde Presupuesto.";
    }

    private void SelectBudgetRowsByGeometry(IEnumerable<BudgetRowVm> rows) =>
        UpdateBudgetModelSelection(rows.SelectMany(GetBudgetRowObjectIds).Distinct().ToList());

    private void ZoomBudgetObjects(IEnumerable<Guid> ids) => ZoomItemizedPieceObjects(ids);
}
