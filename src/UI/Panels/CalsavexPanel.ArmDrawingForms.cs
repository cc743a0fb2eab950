/*
 * Tracks which drawing-table columns are visible per scope, runs the interactive Draw.Form command
 * that lays out one arm curve per Marca in the active view, and handles the panel's export, Costeo
 * IA and INS search buttons. Column visibility lives in _drawTableColumnVisibility, is read from
 * plugin settings once on first use and is written back in full on every save. Draw.Form collects
 * the form entries, then asks for two rectangle corners, a global padding, a local padding and a
 * text height. After each answer it rebuilds the preview layout and stops on cancel or when the
 * layout cannot be built. The export handlers build DataTables and hand them to ExportService as
 * named xlsx sheets.
 */
using NorviLin.Core.Services;
using NorviLin.UI.Models;
using NorviLin.UI.Windows;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Globalization;

namespace NorviLin.UI.Panels;

public partial class CalsavexPanel : UserControl
{
    /// <summary>
    /// Returns the column names whose toggle is on, compared case-insensitively. There is always at
    /// least one unless there are neither toggles nor table columns.
    /// </summary>
    private static HashSet<string> GetEnabledDrawTableColumns(IReadOnlyList<DrawTableColumnToggle> toggles, DataTable table)
    {
        var enabled = toggles
            .Where(toggle => toggle.Toggle.CurrentValue)
            .Select(toggle => toggle.ColumnName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // An empty selection is never returned if it can be avoided. With toggles present, the
        // first toggle is switched on, so the UI reflects the choice. With no toggles, the table's
        // first column is used and no toggle changes.
        if (enabled.Count == 0)
        {
            var fallback = toggles.FirstOrDefault();
            if (fallback != null)
            {
                fallback.Toggle.CurrentValue = true;
                enabled.Add(fallback.ColumnName);
            }
            else if (table.Columns.Count > 0)
            {
                enabled.Add(table.Columns[0].ColumnName);
            }
        }

        return enabled;
    }

    /// <summary>
    /// Reads the saved state for scopeKey and keeps only the table's columns stored as visible.
    /// Saved columns the table no longer has are ignored, and table columns with no saved entry
    /// count as hidden.
    /// </summary>
    private HashSet<string> GetVisibleColumnsForDrawTable(string scopeKey, DataTable table)
    {
        EnsureDrawTableColumnVisibilityLoaded();

        var visible = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (_drawTableColumnVisibility.TryGetValue(scopeKey, out var scopeState))
        {
            foreach (DataColumn column in table.Columns)
            {
                if (scopeState.TryGetValue(column.ColumnName, out var isVisible) && isVisible)
                {
                    visible.Add(column.ColumnName);
                }
            }
        }

        // If nothing is visible, every column is shown. That covers a missing scope, a scope with
        // no matching columns, and a scope saved with all columns hidden.
        if (visible.Count == 0)
        {
            foreach (DataColumn column in table.Columns)
            {
                visible.Add(column.ColumnName);
            }
        }

        return visible;
    }

    /// <summary>
    /// Records, for every column of the table, whether it is in visibleColumns, then persists every
    /// scope. Saved columns that are not in this table keep their earlier value.
    /// </summary>
    private void SaveVisibleColumnsForDrawTable(string scopeKey, DataTable table, IReadOnlyCollection<string> visibleColumns)
    {
        // Loading must happen first, or this save would overwrite settings that were never read.
        EnsureDrawTableColumnVisibilityLoaded();

        var visible = new HashSet<string>(visibleColumns, StringComparer.OrdinalIgnoreCase);
        if (!_drawTableColumnVisibility.TryGetValue(scopeKey, out var scopeState))
        {
            scopeState = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            _drawTableColumnVisibility[scopeKey] = scopeState;
        }

        foreach (DataColumn column in table.Columns)
        {
            scopeState[column.ColumnName] = visible.Contains(column.ColumnName);
        }

        // Without plugin settings the change stays in memory for this session only.
        var settings = NorviLinPlugin.Instance?.Settings;
        if (settings == null)
        {
            return;
        }

        // The nested scope-to-column map is flattened into one entry per scope and column pair,
        // because that is the shape the loader reads back.
        var entries = new List<DrawTableColumnVisibilityEntry>();
        foreach (var scopeEntry in _drawTableColumnVisibility)
        {
            foreach (var columnEntry in scopeEntry.Value)
            {
                entries.Add(new DrawTableColumnVisibilityEntry
                {
                    Scope = scopeEntry.Key,
                    Column = columnEntry.Key,
                    Visible = columnEntry.Value
                });
            }
        }

        settings.SetString(DrawTableColumnsSettingsKey, JsonSerializer.Serialize(entries));
    }

    /// <summary>
    /// Fills _drawTableColumnVisibility from settings at most once per panel instance.
    /// </summary>
    private void EnsureDrawTableColumnVisibilityLoaded()
    {
        if (_drawTableColumnVisibilityLoaded)
        {
            return;
        }

        // The flag is set before any early return, so missing settings, empty text or bad JSON are
        // not retried on later calls.
        _drawTableColumnVisibilityLoaded = true;

        var settings = NorviLinPlugin.Instance?.Settings;
        if (settings == null)
        {
            return;
        }

        var raw = settings.GetString(DrawTableColumnsSettingsKey, string.Empty);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return;
        }

        try
        {
            var entries = JsonSerializer.Deserialize<List<DrawTableColumnVisibilityEntry>>(raw) ?? [];
            foreach (var entry in entries)
            {
                // Entries with a blank scope or column are skipped. When a scope and column pair
                // repeats, the later entry wins.
                if (string.IsNullOrWhiteSpace(entry.Scope) || string.IsNullOrWhiteSpace(entry.Column))
                {
                    continue;
                }

                if (!_drawTableColumnVisibility.TryGetValue(entry.Scope, out var scopeState))
                {
                    scopeState = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                    _drawTableColumnVisibility[entry.Scope] = scopeState;
                }

                scopeState[entry.Column] = entry.Visible;
            }
        }
        catch
        {
            // On any deserialization failure, partly loaded data is discarded and every table
            // falls back to showing all its columns.
            _drawTableColumnVisibility.Clear();
        }
    }

    /// <summary>
    /// Drives Draw.Form: each prompt feeds the shared preview, and every result is checked with a
    /// TryBuildLayout overload that takes one more parameter than the step before. Any exception is
    /// shown in the status text and the Rhino command line instead of propagating.
    /// </summary>
    private void OnArmDrawingFormClick(object sender, RoutedEventArgs e)
    {
        try
        {
            _productsLastSyncLocal = DateTime.Now;

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                ArmStatusTextBlock.Text = "No hay documento activo.";
                return;
            }

            var forms = GetArmDrawingForms(doc);
            if (forms.Count == 0)
            {
                ArmStatusTextBlock.Text = "Draw.Form: no se encontraron curvas por MARCA. Prueba con Cargar para refrescar.";
                RhinoApp.WriteLine("Draw.Form: no se encontraron curvas por MARCA. Ejecuta Cargar y vuelve a intentar.");
                return;
            }

            var view = doc.Views.ActiveView;
            if (view == null)
            {
                ArmStatusTextBlock.Text = "No hay vista activa.";
                return;
            }

            // Points are picked on the active construction plane. Layout and page views use the
            // page unit system, and all other views use the model unit system.
            var plane = view.ActiveViewport.ConstructionPlane();
            var isPageView = view is RhinoPageView;
            var targetUnits = isPageView ? doc.PageUnitSystem : doc.ModelUnitSystem;
            // This factor converts typed model-unit values into the target units. For example,
            // with millimetre model units on a centimetre page, the factor is 0.1.
            var scaleToTargetUnits = RhinoMath.UnitScale(doc.ModelUnitSystem, targetUnits);
            var targetUnitLabel = GetUnitLabel(targetUnits);
            var modelUnitLabel = GetUnitLabel(doc.ModelUnitSystem);

            RhinoApp.WriteLine("Draw.Form: listo para dibujar formas.");
            RhinoApp.WriteLine($"Draw.Form: se detectaron {forms.Count} marca(s).");
            RhinoApp.WriteLine("Draw.Form: paso 1/5 -> selecciona el primer punto del rectangulo.");

            ArmStatusTextBlock.Text = "Draw.Form: clic en el primer punto.";
            var firstPoint = GetPointOnActivePlane("Draw.Form: primer punto.");
            if (!firstPoint.HasValue)
            {
                ArmStatusTextBlock.Text = "Draw.Form: cancelado.";
                RhinoApp.WriteLine("Draw.Form: cancelado en el primer punto.");
                return;
            }

            // The preview object carries the forms, the plane, the first corner and both unit
            // labels through every later prompt, so each getter can draw the same layout.
            var preview = new ArmDrawingFormPreview(forms, plane, firstPoint.Value, targetUnitLabel, modelUnitLabel, 1d);
            ArmStatusTextBlock.Text = $"Draw.Form: clic en el segundo punto (Shift = snap a 1 {targetUnitLabel}).";
            RhinoApp.WriteLine($"Draw.Form: paso 2/5 -> selecciona el segundo punto (Shift = snap a 1 {targetUnitLabel}).");
            // The getters are declared with using var, so they are disposed when the method exits,
            // including on the early returns.
            using var getPoint = new ArmDrawingFormGetPoint(preview);
            getPoint.SetCommandPrompt("Draw.Form: segundo punto.");
            getPoint.ConstrainToConstructionPlane(true);
            if (getPoint.Get() != GetResult.Point)
            {
                ArmStatusTextBlock.Text = "Draw.Form: cancelado.";
                RhinoApp.WriteLine("Draw.Form: cancelado en el segundo punto.");
                return;
            }

            // The raw pick and the Shift state at the last mouse event go to the preview, so the
            // corner used from here on matches what was previewed.
            var secondPoint = preview.GetFinalPoint(getPoint.Point(), getPoint.LastShiftDown);
            // A rectangle too small to hold the forms ends the command here, before any padding is
            // asked for.
            if (!preview.TryBuildLayout(secondPoint, out _))
            {
                ArmStatusTextBlock.Text = "Draw.Form: rectángulo muy pequeño.";
                RhinoApp.WriteLine("Draw.Form: el rectangulo es muy pequeno.");
                return;
            }

            ArmStatusTextBlock.Text = "Draw.Form: define padding global (clic o numero).";
            RhinoApp.WriteLine("Draw.Form: paso 3/5 -> define padding global con clic o escribe un numero.");
            using var globalPaddingPoint = new ArmDrawingFormPaddingGetPoint(preview, secondPoint);
            globalPaddingPoint.SetCommandPrompt("Draw.Form: define padding global (clic o numero).");
            globalPaddingPoint.ConstrainToConstructionPlane(true);
            globalPaddingPoint.AcceptNumber(true, false);
            var globalPaddingResult = globalPaddingPoint.Get();
            // Only Cancel aborts. Any other result that is not a typed number uses the padding
            // last tracked by the getter.
            if (globalPaddingResult == GetResult.Cancel)
            {
                ArmStatusTextBlock.Text = "Draw.Form: cancelado.";
                RhinoApp.WriteLine("Draw.Form: cancelado al definir padding global.");
                return;
            }

            // A typed number is clamped to zero or more, so a negative entry becomes 0.
            var globalPadding = globalPaddingResult == GetResult.Number ? Math.Max(0d, globalPaddingPoint.Number()) : globalPaddingPoint.LastPadding;
            if (!preview.TryBuildLayout(secondPoint, globalPadding, out _))
            {
                ArmStatusTextBlock.Text = "Draw.Form: padding global excesivo para el rectangulo.";
                RhinoApp.WriteLine("Draw.Form: padding global excesivo para el rectangulo.");
                return;
            }

            ArmStatusTextBlock.Text = "Draw.Form: define padding local por elemento (clic o numero).";
            RhinoApp.WriteLine("Draw.Form: paso 4/5 -> define padding local de cada elemento con clic o escribe un numero.");
            using var localPaddingPoint = new ArmDrawingFormLocalPaddingGetPoint(preview, secondPoint, globalPadding);
            localPaddingPoint.SetCommandPrompt("Draw.Form: define padding local por elemento (clic o numero).");
            localPaddingPoint.ConstrainToConstructionPlane(true);
            localPaddingPoint.AcceptNumber(true, false);
            var localPaddingResult = localPaddingPoint.Get();
            if (localPaddingResult == GetResult.Cancel)
            {
                ArmStatusTextBlock.Text = "Draw.Form: cancelado.";
                RhinoApp.WriteLine("Draw.Form: cancelado al definir padding local.");
                return;
            }

            var localPadding = localPaddingResult == GetResult.Number ? Math.Max(0d, localPaddingPoint.Number()) : localPaddingPoint.LastLocalPadding;
            // This layout is only a validation of the local padding. The layout that gets drawn
            // comes from the text-height step below.
            if (!preview.TryBuildLayout(secondPoint, globalPadding, localPadding, out var textPreviewLayout))
            {
                ArmStatusTextBlock.Text = "Draw.Form: padding local excesivo para los elementos.";
                RhinoApp.WriteLine("Draw.Form: padding local excesivo para los elementos.");
                return;
            }

            ArmStatusTextBlock.Text = $"Draw.Form: define alto de anotaciones en {modelUnitLabel} (clic o numero).";
            RhinoApp.WriteLine($"Draw.Form: paso 5/5 -> define alto de anotaciones con clic o escribe un numero absoluto en {modelUnitLabel}.");
            using var textScalePoint = new ArmDrawingFormTextScaleGetPoint(preview, secondPoint, globalPadding, localPadding);
            textScalePoint.SetCommandPrompt($"Draw.Form: define alto de anotaciones en {modelUnitLabel} (clic o numero).");
            textScalePoint.ConstrainToConstructionPlane(true);
            textScalePoint.AcceptNumber(true, false);
            var textScaleResult = textScalePoint.Get();
            if (textScaleResult == GetResult.Cancel)
            {
                ArmStatusTextBlock.Text = "Draw.Form: cancelado.";
                RhinoApp.WriteLine("Draw.Form: cancelado al definir alto de anotaciones.");
                return;
            }

            // A typed height is in model units and is converted to target units, with a small
            // positive floor so it is never zero or negative. For example, typing 25 with a 0.1
            // factor gives 2.5. A clicked height is taken from the getter as it stands.
            var textHeightTargetUnits = textScaleResult == GetResult.Number
                ? Math.Max(2.3283064365386963e-09, textScalePoint.Number() * scaleToTargetUnits)
                : textScalePoint.LastTextHeight;
            if (!preview.TryBuildLayout(secondPoint, globalPadding, localPadding, textHeightTargetUnits, out var layout))
            {
                ArmStatusTextBlock.Text = "Draw.Form: alto de anotaciones no valido para el tamano disponible.";
                RhinoApp.WriteLine("Draw.Form: alto de anotaciones no valido para el tamano disponible.");
                return;
            }

            // Geometry is added only after all five inputs produced a valid layout. The views are
            // redrawn afterwards so the result appears immediately.
            DrawArmForms(doc, layout, isPageView);
            doc.Views.Redraw();
            ArmStatusTextBlock.Text = "Draw.Form: formas dibujadas.";
            RhinoApp.WriteLine("Draw.Form: formas dibujadas correctamente.");
        }
        catch (Exception ex)
        {
            ArmStatusTextBlock.Text = $"Draw.Form error: {ex.Message}";
            RhinoApp.WriteLine($"Draw.Form error: {ex.Message}");
        }
    }

    /// <summary>
    /// Builds one ArmFormEntry per distinct Marca from the active rows. Each entry gets its own
    /// curve copy, segment lengths and a quantity of at least 1.
    /// </summary>
    private List<ArmFormEntry> GetArmDrawingForms(RhinoDoc doc)
    {
        var result = new List<ArmFormEntry>();
        // The loaded arm table is preferred when it has rows and both the Marca and Refs columns.
        // Otherwise a detail table is built from the candidate map, if it is not empty.
        var sourceTable = _armTable != null && _armTable.Rows.Count > 0
            && _armTable.Columns.Contains("Marca")
            && _armTable.Columns.Contains("Refs")
            ? _armTable
            : _armCandidateMap.Count > 0
                ? BuildArmDetailTable(doc, _armCandidateMap.Values)
                : null;

        // The columns are checked again because a table built from the candidates might lack rows
        // or columns.
        if (sourceTable == null || sourceTable.Rows.Count == 0 || !sourceTable.Columns.Contains("Marca") || !sourceTable.Columns.Contains("Refs"))
        {
            return result;
        }

        var rows = GetActiveArmRowsForDrawForm(sourceTable);
        if (rows.Count == 0)
        {
            return result;
        }

        // One duplicate curve is cached per instance and part reference. When candidates share a
        // key, the first one seen supplies the curve.
        var duplicatedSelectionCurves = new Dictionary<ArmSelectionRef, Curve>();
        foreach (var candidate in _armCandidateMap.Values)
        {
            var key = new ArmSelectionRef(candidate.InstanceId, candidate.PartIndex);
            if (!duplicatedSelectionCurves.ContainsKey(key))
            {
                duplicatedSelectionCurves[key] = candidate.Curve.DuplicateCurve();
            }
        }

        var processedMarcas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var tolerance = doc.ModelAbsoluteTolerance;
        foreach (var row in rows)
        {
            var marca = Convert.ToString(row["Marca"], CultureInfo.CurrentCulture)?.Trim();
            // Marca values are trimmed and compared case-insensitively. Only the first row for
            // each Marca is used, so a later duplicate row's quantity is ignored.
            if (string.IsNullOrWhiteSpace(marca) || !processedMarcas.Add(marca))
            {
                continue;
            }

            // Rows whose Refs cell is not a non-empty List<ArmSelectionRef> cannot locate a curve
            // and are skipped.
            if (row["Refs"] is not List<ArmSelectionRef> refs || refs.Count == 0)
            {
                continue;
            }

            Curve? curve = null;
            foreach (var reference in refs)
            {
                if (duplicatedSelectionCurves.TryGetValue(reference, out var duplicatedCurve))
                {
                    // The cached curve is duplicated again, so no two entries share a curve
                    // instance.
                    curve = duplicatedCurve.DuplicateCurve();
                    break;
                }

                // References that are not in the cache are resolved from the document. The first
                // reference that yields a curve wins.
                if (TryGetCurveFromArmSelectionRef(doc, reference, out var duplicated))
                {
                    curve = duplicated;
                    break;
                }
            }

            // As a last resort, the first candidate whose own Marca matches case-insensitively is
            // used.
            if (curve == null)
            {
                foreach (var candidate in _armCandidateMap.Values)
                {
                    if (!string.Equals(GetArmMarcaFromCandidate(doc, candidate), marca, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    curve = candidate.Curve.DuplicateCurve();
                    break;
                }
            }

            if (curve == null)
            {
                continue;
            }

            // Segment lengths are measured on the chosen curve using the document's absolute
            // tolerance and then normalized.
            var segments = NormalizeArmSegments(GetArmSegmentLengthsCm(doc, curve, tolerance));
            var quantity = 1;
            if (row.Table.Columns.Contains("Cant."))
            {
                // The quantity text is parsed as an integer and clamped to at least 1. For
                // example, "3" gives 3, while "0", "-2", "2.5" or an empty cell all give 1.
                quantity = int.TryParse(Convert.ToString(row["Cant."], CultureInfo.CurrentCulture), out var parsed)
                    ? Math.Max(1, parsed)
                    : 1;
            }

            result.Add(new ArmFormEntry(marca, quantity, curve, segments));
        }

        return result;
    }

    /// <summary>
    /// Returns the rows whose Marca is selected in the grid. It returns every row when nothing is
    /// selected, when the table has no Marca column, or when no row matches the selection.
    /// </summary>
    private List<DataRow> GetActiveArmRowsForDrawForm(DataTable sourceTable)
    {
        var result = new List<DataRow>();
        if (sourceTable.Rows.Count == 0)
        {
            return result;
        }

        var selectedMarcas = GetSelectedArmMarcasForDrawForm();
        if (selectedMarcas.Count > 0 && sourceTable.Columns.Contains("Marca"))
        {
            foreach (DataRow row in sourceTable.Rows)
            {
                var marca = Convert.ToString(row["Marca"], CultureInfo.CurrentCulture)?.Trim();
                if (!string.IsNullOrWhiteSpace(marca) && selectedMarcas.Contains(marca))
                {
                    result.Add(row);
                }
            }

            if (result.Count > 0)
            {
                return result;
            }
        }

        result.AddRange(sourceTable.Rows.Cast<DataRow>());
        return result;
    }

    /// <summary>
    /// The grid selection counts only while the tab at index 1 is showing. On any other tab, an
    /// empty set is returned, which makes Draw.Form use every row.
    /// </summary>
    private HashSet<string> GetSelectedArmMarcasForDrawForm()
    {
        var selected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (ArmTabControl == null || ArmTabControl.SelectedIndex != 1 || ArmGrid == null)
        {
            return selected;
        }

        // Full row selections and individually selected cells are merged, so any selection mode
        // contributes its rows' Marca values.
        foreach (DataRowView selectedRow in ArmGrid.SelectedItems.OfType<DataRowView>())
        {
            if (!selectedRow.Row.Table.Columns.Contains("Marca"))
            {
                continue;
            }

            var marca = Convert.ToString(selectedRow.Row["Marca"], CultureInfo.CurrentCulture)?.Trim();
            if (!string.IsNullOrWhiteSpace(marca))
            {
                selected.Add(marca);
            }
        }

        foreach (var cell in ArmGrid.SelectedCells)
        {
            if (cell.Item is not DataRowView rowView || !rowView.Row.Table.Columns.Contains("Marca"))
            {
                continue;
            }

            var marca = Convert.ToString(rowView.Row["Marca"], CultureInfo.CurrentCulture)?.Trim();
            if (!string.IsNullOrWhiteSpace(marca))
            {
                selected.Add(marca);
            }
        }

        // The current row is used only when nothing else is selected.
        if (selected.Count == 0 && ArmGrid.CurrentItem is DataRowView currentRowView && currentRowView.Row.Table.Columns.Contains("Marca"))
        {
            var marca = Convert.ToString(currentRowView.Row["Marca"], CultureInfo.CurrentCulture)?.Trim();
            if (!string.IsNullOrWhiteSpace(marca))
            {
                selected.Add(marca);
            }
        }

        return selected;
    }

    /// <summary>
    /// Exports the Avance data to a single-sheet workbook. The empty check runs before the file
    /// dialog, so no dialog opens when there is nothing to export.
    /// </summary>
    private void OnAdvanceExportSheetClick(object sender, RoutedEventArgs e)
    {
        if (_advanceItems.Count == 0)
        {
            StatusTextBlock.Text = "No hay datos para exportar.";
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Exportar Avance",
            Filter = "Excel Workbook (*.xlsx)|*.xlsx",
            DefaultExt = "xlsx",
            FileName = "NorviLin_Avance.xlsx",
            OverwritePrompt = true
        };

        // ShowDialog returns a nullable bool, and comparing against true treats both false and
        // null as cancel.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            var table = BuildAdvanceExportTable();
            ExportService.WriteXlsxSheets(new Dictionary<string, DataTable>
            {
                ["Avance"] = table
            }, dialog.FileName);

            StatusTextBlock.Text = $"Exportado: {dialog.FileName}";
        }
        catch (Exception ex)
        {
            StatusTextBlock.Text = $"Error al exportar: {ex.Message}";
        }
    }

    /// <summary>
    /// Exports the costeo table to a single sheet and reports the outcome in the Costeo status
    /// text.
    /// </summary>
    private void OnCostExportSheetClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Exportar costeo",
            Filter = "Excel Workbook (*.xlsx)|*.xlsx",
            DefaultExt = "xlsx",
            FileName = "NorviLin-costeo.xlsx",
            OverwritePrompt = true
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            var table = BuildCostExportTable();
            ExportService.WriteXlsxSheets(new Dictionary<string, DataTable>
            {
                ["costeo"] = table
            }, dialog.FileName);

            CostStatusTextBlock.Text = $"Exportado: {dialog.FileName}";
        }
        catch (Exception ex)
        {
            CostStatusTextBlock.Text = $"Error al exportar: {ex.Message}";
        }
    }

    /// <summary>
    /// Opens the Costeo IA window as a modal dialog owned by this panel's window. It needs at least
    /// one cost item and at least one narration row built from those items.
    /// </summary>
    private void OnCostAiClick(object sender, RoutedEventArgs e)
    {
        if (_costItems.Count == 0)
        {
            CostStatusTextBlock.Text = "No hay datos en Costeo para redactar.";
            return;
        }

        var narrationRows = BuildCosteoNarrationRows();
        if (narrationRows.Count == 0)
        {
            CostStatusTextBlock.Text = "No se pudieron construir filas validas para Costeo IA.";
            return;
        }

        var projectName = ResolveCosteoProjectName();
        var previewTable = BuildCostPreviewTable();

        var window = new CosteoAiWindow(projectName, narrationRows, previewTable)
        {
            Owner = Window.GetWindow(this)
        };

        window.ShowDialog();
    }

    /// <summary>
    /// Writes six sheets to one workbook. The dictionary keys become the sheet names.
    /// </summary>
    private void OnExportAllClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Exportar todas las pestañas",
            Filter = "Excel Workbook (*.xlsx)|*.xlsx",
            DefaultExt = "xlsx",
            FileName = "NorviLin.xlsx",
            OverwritePrompt = true
        };

        if (dialog.ShowDialog() != true)
            return;

        try
        {
            var summaryTable = BuildArmSummaryExportTableOrEmpty();
            var detailTable = BuildArmDetailExportTableOrEmpty();
            var sheets = new Dictionary<string, DataTable>
            {
                ["OBJ.explorer"] = BuildObjExportTable(),
                ["INS.explorer"] = BuildInsExportTableOrEmpty(),
                ["General"] = summaryTable,
                ["Detalle"] = detailTable,
                ["Avance"] = BuildAdvanceExportTable(),
                ["costeo"] = BuildCostExportTableOrEmpty()
            };

            // The same success or error message goes to all four tab status texts, because this
            // export covers every tab.
            ExportService.WriteXlsxSheets(sheets, dialog.FileName);
            StatusTextBlock.Text = $"Exportado: {dialog.FileName}";
            InsStatusTextBlock.Text = $"Exportado: {dialog.FileName}";
            ArmStatusTextBlock.Text = $"Exportado: {dialog.FileName}";
            CostStatusTextBlock.Text = $"Exportado: {dialog.FileName}";
        }
        catch (Exception ex)
        {
            StatusTextBlock.Text = $"Error al exportar: {ex.Message}";
            InsStatusTextBlock.Text = $"Error al exportar: {ex.Message}";
            ArmStatusTextBlock.Text = $"Error al exportar: {ex.Message}";
            CostStatusTextBlock.Text = $"Error al exportar: {ex.Message}";
        }
    }

    /// <summary>
    /// Runs the INS search: it finds closed Brep containers matching the normalized filter text,
    /// rebuilds the INS grid and enables the action buttons only when something was found.
    /// </summary>
    private void OnInsSearchClick(object sender, RoutedEventArgs e)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            InsStatusTextBlock.Text = "No hay documento activo en Rhino.";
            return;
        }

        try
        {
            SetInsProgress(true);
            // The suggestion timer is stopped and the popup closed, so a pending suggestion does
            // not reopen over the new results.
            _insSearchSuggestionTimer.Stop();
            InsSearchSuggestionsPopup.IsOpen = false;
            // The undo snapshot is captured before _insContainers and _insTable are replaced.
            CapturePanelUndoSnapshot();
            var filter = NormalizeFilter(InsSearchTextBox.Text);
            _insContainers = FindClosedBrepContainers(doc, filter);
            // The container cache is invalidated right after the container list changes, so later
            // lookups do not use entries from the previous search.
            InvalidateInsContainerCache();

            _insTable = BuildInsTable(doc, _insContainers, Array.Empty<string>(), null, null);
            InsGrid.ItemsSource = _insTable.DefaultView;
            InsStatusTextBlock.Text = $"{_insContainers.Count} sólido(s) encontrados.";

            InsFindButton.IsEnabled = _insContainers.Count > 0;
            InsIsolateButton.IsEnabled = _insContainers.Count > 0;
            InsSelectButton.IsEnabled = _insContainers.Count > 0;
            UpdateInsExportButtons();

            // Matches from any earlier search are discarded along with the old results.
            _insMatchMap = [];
        }
        catch (Exception ex)
        {
            InsStatusTextBlock.Text = $"Error: {ex.Message}";
            return;
        }
        finally
        {
            // Runs on success and on the error path alike, so the progress indicator is always
            // turned off.
            SetInsProgress(false);
        }
    }
}
