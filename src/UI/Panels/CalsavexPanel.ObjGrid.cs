/*
 * Runs the object results grid of the panel. It computes dimensions, volume and weight from Rhino
 * solids, isolates and sorts rows, zooms to objects, and remembers the right-clicked cell for the
 * context menu. Each action builds a new list into _lastResults, assigns it to
 * ResultsGrid.ItemsSource and refreshes the grid. In summary view, _objSummarySnapshot holds the
 * detailed rows behind the summary, so weights are computed on those rows and the summary is
 * rebuilt. Enter keys and the Real checkbox in the density and costing inputs are routed to the
 * existing click handlers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NorviLin.Core.Dto;
using NorviLin.Core.Services;
using Microsoft.Data.Sqlite;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.UI;

namespace NorviLin.UI.Panels
{
    public partial class CalsavexPanel : UserControl
    {
    /// <summary>
    /// The rows to process come from whole selected rows or, failing that, from selected cells. If
    /// nothing is selected, every row of the calculation source is processed.
    /// </summary>
    private void OnWeightClick(object sender, RoutedEventArgs e)
    {
        if (_lastResults.Count == 0)
        {
            StatusTextBlock.Text = "No hay resultados para calcular.";
            return;
        }

        if (!TryParseDensity(out var density))
        {
            StatusTextBlock.Text = "Masa inválida. Usa un número (ej: 2500).";
            return;
        }

        var selected = new List<ObjectInfoDto>();
        foreach (var item in ResultsGrid.SelectedItems)
        {
            if (item is ObjectInfoDto dto)
                selected.Add(dto);
        }
        if (selected.Count == 0)
        {
            foreach (var cellInfo in ResultsGrid.SelectedCells)
            {
                if (cellInfo.Item is ObjectInfoDto dto)
                    selected.Add(dto);
            }
            // Several selected cells in one row give the same dto more than once, so rows are
            // reduced to one per Id. This only happens on the cell path.
            selected = selected.GroupBy(dto => dto.Id).Select(group => group.First()).ToList();
        }

        // Summary mode applies only when summary rows are shown and the snapshot has rows. The
        // calculation then runs over the snapshot's detail rows, so ExpandObjSelectionIds has to
        // turn selected summary rows into their detail ids.
        var isSummaryViewCalc = HasObjSummaryRows() && _objSummarySnapshot != null && _objSummarySnapshot.Count > 0;
        var sourceForCalc = isSummaryViewCalc ? _objSummarySnapshot! : _lastResults.ToList();

        var selectedIds = selected.Count > 0
            ? ExpandObjSelectionIds(selected).ToHashSet()
            : sourceForCalc.Select(x => x.Id).ToHashSet();
        // The prompt appears only above 200 ids, so a selection of exactly 200 runs without
        // asking.
        if (selectedIds.Count > 200)
        {
            var confirm = MessageBox.Show(
                "Hay mas de 200 elementos seleccionados, esto podria llevar mas tiempo de lo esperado, ¿desea continuar de todos modos?",
                "Confirmar calculo",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes)
            {
                StatusTextBlock.Text = "Calculo cancelado.";
                return;
            }
        }

        var doc = RhinoDoc.ActiveDoc;
        if (doc is null)
        {
            StatusTextBlock.Text = "No hay documento activo en Rhino.";
            return;
        }

        // The undo snapshot is taken only after every check and the confirmation pass, so a
        // cancelled or rejected run leaves no undo entry.
        CapturePanelUndoSnapshot();
        // Volume scales with the cube of the length factor. For a model in millimetres, toMeters
        // is 0.001, so 1,000,000 mm³ becomes 0.001 m³, and a density of 2500 gives 2.5 kg.
        var toMeters = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);
        // Dimensions are linear, so a single factor is enough: in millimetres the factor is 0.1,
        // and 250 mm becomes 25 cm.
        var unitToCm = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Centimeters);
        var updated = new List<ObjectInfoDto>(sourceForCalc.Count);
        int countWithVolume = 0;

        foreach (var dto in sourceForCalc)
        {
            // Rows outside the selection are copied unchanged in their original position, so the
            // list keeps its order.
            if (!selectedIds.Contains(dto.Id))
            {
                updated.Add(dto);
                continue;
            }

            var obj = doc.Objects.FindId(dto.Id);
            if (obj is not null && TryGetSolidBrep(obj.Geometry, out var brep))
            {
                double? a = null;
                double? b = null;
                double? h = null;
                // If orientation fails, the dimensions stay null, but volume and weight are still
                // computed.
                if (TryGetOrientedDimensions(brep, out var dimA, out var dimB, out var dimH))
                {
                    a = dimA * unitToCm;
                    b = dimB * unitToCm;
                    h = dimH * unitToCm;
                }
                var volumeProps = VolumeMassProperties.Compute(brep);
                // A failed or zero volume keeps any dimensions found but clears both weight and
                // volume.
                if (volumeProps is not null && volumeProps.Volume > 0)
                {
                    var volumeM3 = volumeProps.Volume * toMeters * toMeters * toMeters;
                    var weightKg = density * volumeM3;
                    updated.Add(dto.WithGeometryAndWeight(a, b, h, weightKg, volumeM3));
                    countWithVolume++;
                }
                else
                {
                    updated.Add(dto.WithGeometryAndWeight(a, b, h, null, null));
                }
            }
            else
            {
                // Objects that are missing from the document or are not solid get all five values
                // cleared, which wipes any earlier results on that row.
                updated.Add(dto.WithGeometryAndWeight(null, null, null, null, null));
            }
        }

        if (isSummaryViewCalc)
        {
            // The names of the summary rows currently shown are read before _lastResults is
            // replaced, so the rebuilt summary covers the same groups. Names are compared ignoring
            // case. If no names are found, the detailed rows are shown instead.
            var selectedNames = _lastResults
                .Where(IsObjSummaryRow)
                .Select(row => GetObjBaseName(row.Name))
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            _objSummarySnapshot = updated.ToList();
            _lastResults = selectedNames.Count > 0
                ? BuildObjSummarizedRows(updated, updated, selectedNames)
                : updated;
        }
        else
        {
            _lastResults = updated;
            // The grid now holds detailed rows, so any leftover summary state is dropped.
            ResetObjSummaryState();
        }
        _lastResults = RenumberObjectResults(_lastResults);
        ResultsGrid.ItemsSource = _lastResults;
        ResultsGrid.Items.Refresh();

        var modeSuffix = isSummaryViewCalc ? " (modo resumido)" : string.Empty;
        // countWithVolume counts only rows with a positive volume, so the message can report fewer
        // objects than were selected.
        UpdateObjState($"Peso calculado para {countWithVolume} objeto(s){modeSuffix}.", selectedIds);
    }

    /// <summary>
    /// Replaces the grid with only the selected rows. Unlike the weight calculation, this removes
    /// duplicates whether the selection came from rows or from cells.
    /// </summary>
    private void OnObjIsolateClick(object sender, RoutedEventArgs e)
    {
        if (_lastResults.Count == 0)
        {
            StatusTextBlock.Text = "No hay resultados para aislar.";
            return;
        }

        var selected = new List<ObjectInfoDto>();
        foreach (var item in ResultsGrid.SelectedItems)
        {
            if (item is ObjectInfoDto dto)
                selected.Add(dto);
        }
        if (selected.Count == 0)
        {
            foreach (var cellInfo in ResultsGrid.SelectedCells)
            {
                if (cellInfo.Item is ObjectInfoDto dto)
                    selected.Add(dto);
            }
        }

        selected = selected.GroupBy(dto => dto.Id).Select(group => group.First()).ToList();

        if (selected.Count == 0)
        {
            StatusTextBlock.Text = "Selecciona filas o celdas para aislar.";
            return;
        }

        CapturePanelUndoSnapshot();
        _lastResults = RenumberObjectResults(selected);
        ResultsGrid.ItemsSource = _lastResults;
        ResultsGrid.Items.Refresh();
        UpdateObjState($"Aisladas {_lastResults.Count} fila(s).", _lastResults.Select(dto => dto.Id).ToList());
        // After isolation the buttons are turned on or off based on whether any rows remain.
        SelectButton.IsEnabled = _lastResults.Count > 0;
        WeightButton.IsEnabled = _lastResults.Count > 0;
        ObjIsolateButton.IsEnabled = _lastResults.Count > 0;
        ObjRefreshButton.IsEnabled = _lastResults.Count > 0;
        UpdateObjExportButtons();
    }

    /// <summary>
    /// Row and cell selection changes run the same steps, so highlights and state follow either
    /// kind of selection.
    /// </summary>
    private void OnResultsSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var selected = CollectSelectedObjectDtosFromGrid();
        var expandedIds = ExpandObjSelectionIds(selected);
        UpdateHighlightsByIds(expandedIds);
        UpdateObjState(null, expandedIds);
    }

    private void OnResultsGridSelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
    {
        var selected = CollectSelectedObjectDtosFromGrid();
        var expandedIds = ExpandObjSelectionIds(selected);
        UpdateHighlightsByIds(expandedIds);
        UpdateObjState(null, expandedIds);
    }

    private void OnResultsGridPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
            return;

        ClearAllSelections();
        // Marking the key as handled stops the grid from also processing Escape.
        e.Handled = true;
    }

    private void OnResultsGridMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Si el doble clic fue en una celda de la columna Item, hacer zoom al objeto
        var cell = FindParentControl<DataGridCell>(e.OriginalSource as DependencyObject);
        // Only the Item column zooms. Returning here keeps the double click from also running the
        // Rhino selection.
        if (cell?.DataContext is ObjectInfoDto dto && SpanishHeader(cell.Column?.Header)?.Equals("Item", StringComparison.OrdinalIgnoreCase) == true)
        {
            ZoomToObjResult(dto);
            e.Handled = true;
            return;
        }
        // Para otras columnas, el doble clic selecciona en Rhino
        OnSelectClick(sender, e);
    }

    private void ZoomToObjResult(ObjectInfoDto dto)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc is null)
        {
            StatusTextBlock.Text = "No hay documento activo en Rhino.";
            return;
        }

        var obj = doc.Objects.FindId(dto.Id);
        if (obj is null || obj.IsDeleted)
        {
            StatusTextBlock.Text = "No se encontró el objeto en el modelo.";
            return;
        }

        // Clearing the selection first leaves only the target selected, which the _Zoom _Selected
        // fallback depends on.
        doc.Objects.UnselectAll();
        obj.Select(true);

        var view = doc.Views.ActiveView;
        // Null geometry gives an empty, invalid box, which sends the code to the fallback.
        var bbox = obj.Geometry?.GetBoundingBox(true) ?? BoundingBox.Empty;
        if (view is not null && bbox.IsValid)
        {
            // Zoom a la extensión real del objeto
            view.ActiveViewport.ZoomBoundingBox(bbox);
            view.Redraw();
        }
        else
        {
            // Fallback: usar comando de zoom a seleccionado
            RhinoApp.RunScript("_Zoom _Selected", false);
            doc.Views.Redraw();
        }

        UpdateObjState($"Zoom a: {dto.Name}", new[] { dto.Id });
    }

    private void OnResultsGridPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks that IsClickOnDataGridCell does not count as cell clicks clear every selection.
        if (IsClickOnDataGridCell(e.OriginalSource))
            return;

        ClearAllSelections();
    }

    private void OnResultsGridPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        var cell = FindParentControl<DataGridCell>(e.OriginalSource as DependencyObject);
        if (cell is null)
        {
            // Both fields are cleared when the click is not on a cell, so the menu cannot act on a
            // stale row or header.
            _objContextDto = null;
            _objContextHeader = null;
            return;
        }

        _objContextDto = cell.DataContext as ObjectInfoDto;
        _objContextHeader = SpanishHeader(cell.Column?.Header);

        if (_objContextDto is not null)
        {
            // The right-clicked row is selected and added to the selection if missing, so menu
            // commands act on it.
            ResultsGrid.SelectedItem = _objContextDto;
            if (!ResultsGrid.SelectedItems.Contains(_objContextDto))
                ResultsGrid.SelectedItems.Add(_objContextDto);
        }
    }

    private void OnResultsGridContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        var isNameRatio = string.Equals(_objContextHeader, "NameRatio", StringComparison.OrdinalIgnoreCase);
        // Select group is only enabled for a NameRatio cell. The sort items need both a row and a
        // header, while reset only needs the grid to have rows.
        ObjSelectGroupMenuItem.IsEnabled = _objContextDto is not null && isNameRatio;

        var hasHeader = _objContextDto is not null && !string.IsNullOrWhiteSpace(_objContextHeader);
        ObjSortAscMenuItem.IsEnabled = hasHeader;
        ObjSortDescMenuItem.IsEnabled = hasHeader;
        ObjSortResetMenuItem.IsEnabled = _lastResults.Count > 0;
    }

    private void OnObjSortAscendingClick(object sender, RoutedEventArgs e)
    {
        ApplyObjSort(_objContextHeader, ascending: true);
    }

    private void OnObjSortDescendingClick(object sender, RoutedEventArgs e)
    {
        ApplyObjSort(_objContextHeader, ascending: false);
    }

    private void OnObjSortResetClick(object sender, RoutedEventArgs e)
    {
        if (_lastResults.Count == 0)
            return;

        // ItemNumber is the order assigned by RenumberObjectResults, so sorting by it restores
        // that order.
        _lastResults = _lastResults.OrderBy(r => r.ItemNumber).ToList();
        ResultsGrid.ItemsSource = _lastResults;
        ResultsGrid.Items.Refresh();
        UpdateObjState("Orden restaurado (Item).", CollectSelectedObjectDtosFromGrid().Select(d => d.Id).ToList());
    }

    private void ApplyObjSort(string? header, bool ascending)
    {
        if (_lastResults.Count == 0 || string.IsNullOrWhiteSpace(header))
            return;

        // Header text is mapped to a sort key, and both Name and Nombre headers are accepted. Null
        // numbers become double.MinValue, so they sort first when ascending and last when
        // descending. Unknown headers fall back to ItemNumber.
        Func<ObjectInfoDto, object?> keySelector = header switch
        {
            "Item" => r => r.ItemNumber,
            "Name" or "Nombre" => r => r.Name ?? string.Empty,
            "Cant." => r => r.Quantity,
            "ObjectType" => r => r.ObjectType ?? string.Empty,
            "A [cm]" => r => r.ACm ?? double.MinValue,
            "B [cm]" => r => r.BCm ?? double.MinValue,
            "h [cm]" => r => r.HCm ?? double.MinValue,
            "Vol.[m3]" => r => r.VolumeM3 ?? double.MinValue,
            "Peso[Kg]" => r => r.WeightKg ?? double.MinValue,
            "NameRatio" => r => r.NameIndex,
            _ => r => r.ItemNumber
        };

        // LINQ ordering is stable, so rows with equal keys keep their previous relative order.
        _lastResults = ascending
            ? _lastResults.OrderBy(keySelector).ToList()
            : _lastResults.OrderByDescending(keySelector).ToList();

        ResultsGrid.ItemsSource = _lastResults;
        ResultsGrid.Items.Refresh();
        var direction = ascending ? "ascendente" : "descendente";
        UpdateObjState($"Ordenado por {header} ({direction}).", CollectSelectedObjectDtosFromGrid().Select(d => d.Id).ToList());
    }

    private void OnObjSelectGroupClick(object sender, RoutedEventArgs e)
    {
        if (_objContextDto is null)
        {
            StatusTextBlock.Text = "Selecciona una celda de NameRatio.";
            return;
        }

        if (!string.Equals(_objContextHeader, "NameRatio", StringComparison.OrdinalIgnoreCase))
        {
            StatusTextBlock.Text = "Selecciona una celda de NameRatio.";
            return;
        }

        // The group is every row whose Name matches this one ignoring case. It is matched by name,
        // not by the NameIndex shown in the column.
        var targetName = _objContextDto.Name ?? string.Empty;
        if (string.IsNullOrWhiteSpace(targetName))
        {
            StatusTextBlock.Text = "La fila no tiene nombre para agrupar.";
            return;
        }

        var group = _lastResults
            .Where(dto => string.Equals(dto.Name ?? string.Empty, targetName, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (group.Count == 0)
        {
            StatusTextBlock.Text = "No se encontraron filas del grupo.";
            return;
        }

        // The old row and cell selection is cleared before the group is added, so only group rows
        // remain selected. The group is then highlighted and selected in Rhino as well.
        ResultsGrid.SelectedItems.Clear();
        ResultsGrid.SelectedCells.Clear();
        foreach (var dto in group)
        {
            ResultsGrid.SelectedItems.Add(dto);
        }
        ResultsGrid.SelectedItem = group[0];
        UpdateHighlights(group);
        SelectObjectsByIds(group.Select(dto => dto.Id));
        UpdateObjState($"Grupo seleccionado: {group.Count} fila(s).", group.Select(dto => dto.Id).ToList());
    }

    private void OnDensityTextBoxKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        // Pressing Enter in the density box runs the same weight calculation as the button.
        OnWeightClick(sender, new RoutedEventArgs());
        e.Handled = true;
    }

    private void OnCostNameFilterKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        // The search runs first, and the calculation runs only if the search filled _costItems.
        OnCostSearchClick(sender, new RoutedEventArgs());
        if (_costItems.Count > 0)
            OnCostCalculateClick(sender, new RoutedEventArgs());
        e.Handled = true;
    }

    private void OnCostQuantiaKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        OnCostCalculateClick(sender, new RoutedEventArgs());
        e.Handled = true;
    }

    private void OnCostUseRealQuantiaChecked(object sender, RoutedEventArgs e)
    {
        // Only checking the box triggers work. Unchecking it returns at once.
        if (CostUseRealQuantiaCheckBox?.IsChecked != true)
            return;

        if (_costItems.Count == 0)
        {
            CostStatusTextBlock.Text = "Activa Real después de buscar objetos en Costeo.";
            return;
        }

        // Father matching runs first, then the calculation.
        OnCostMatchFatherClick(sender, new RoutedEventArgs());
        OnCostCalculateClick(sender, new RoutedEventArgs());
    }

    private void OnCostGridSelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
    {
        var selectedIds = GetSelectedCostRowIds();
        // If the armaduras preview takes the selection, the normal highlight handling is skipped.
        if (TryPreviewCostQuantiaArmaduras(selectedIds))
            return;

        // An empty selection clears highlights, the Rhino selection and the cost state together.
        if (selectedIds.Count == 0)
        {
            UpdateHighlightsByIds(Array.Empty<Guid>());
            ClearRhinoSelection();
            UpdateCostState(null, null);
            return;
        }

        var ids = selectedIds.ToList();
        UpdateHighlightsByIds(ids);
        UpdateCostState(null, selectedIds);
    }
    }
}
