/*
 * Exports the panel's OBJ, INS and armadura result tables to xlsx workbooks through ExportService,
 * and draws those tables or INS block layouts into the active Rhino document on the active
 * construction plane. Table drawing follows one path: a handler checks its data, builds a
 * DataTable and calls DrawTableFromData. That method takes a first point while column toggles act
 * as command-line options, then builds an ArmDrawingPreview and takes a second point. It turns
 * that point into a layout and passes the layout to DrawArmTable. The INS Draw.Form path loads
 * block definitions from a folder of .3dm files and places them from two points plus a padding
 * value. Handlers share the fields _lastResults, _insTable, _armTable and _armSummaryTable, and
 * each reports its outcome to its own status text block.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using NorviLin.Core.Services;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

using IComponentConnector = System.Windows.Markup.IComponentConnector;
using IStyleConnector = System.Windows.Markup.IStyleConnector;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using RoutedEventArgs = System.Windows.RoutedEventArgs;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using UserControl = System.Windows.Controls.UserControl;
using Vector3d = Rhino.Geometry.Vector3d;

namespace NorviLin.UI.Panels
{
    public partial class CalsavexPanel : UserControl
    {
        /// <summary>
        /// Builds a plane on the brep's largest face. The origin and normal come from the middle of
        /// that face's parameter domain. The x axis is the tangent at half the arc length of the
        /// longest edge in any of the face's loops. On every false return, plane stays WorldXY.
        /// </summary>
        private static bool TryGetReferencePlane(Brep brep, out Plane plane)
        {
            plane = Plane.WorldXY;
            BrepFace largestFace = null;
            double largestArea = 0.0;
            foreach (BrepFace face in brep.Faces)
            {
                // A null mass-properties result counts as zero area, and the comparison is strict,
                // so a brep whose faces all measure zero area leaves largestFace null and returns
                // false.
                var area = AreaMassProperties.Compute(face)?.Area ?? 0.0;
                if (area > largestArea)
                {
                    largestArea = area;
                    largestFace = face;
                }
            }

            if (largestFace == null)
            {
                return false;
            }

            // The point is evaluated at the middle of the untrimmed u and v domains, not at an
            // area centroid.
            var u = largestFace.Domain(0).Mid;
            var v = largestFace.Domain(1).Mid;
            var origin = largestFace.PointAt(u, v);
            var normal = largestFace.NormalAt(u, v);
            if (!normal.Unitize())
            {
                return false;
            }

            var xAxis = Vector3d.Unset;
            double longestEdge = 0.0;
            foreach (BrepLoop loop in largestFace.Loops)
            {
                foreach (BrepTrim trim in loop.Trims)
                {
                    var edgeCurve = trim.Edge?.EdgeCurve;
                    if (edgeCurve == null)
                    {
                        continue;
                    }

                    var length = edgeCurve.GetLength();
                    // Only a strictly longer edge replaces the current one, so on ties the first
                    // edge found wins. NormalizedLengthParameter(0.5) gives the parameter at half
                    // the edge's arc length.
                    if (length <= longestEdge || !edgeCurve.NormalizedLengthParameter(0.5, out var mid))
                    {
                        continue;
                    }

                    var tangent = edgeCurve.TangentAt(mid);
                    if (tangent.IsValid && !tangent.IsZero)
                    {
                        xAxis = tangent;
                        longestEdge = length;
                    }
                }
            }

            // Falls back when no edge gave a tangent, or when the tangent is within about 11.5
            // degrees of the normal (|cos| > 0.98), because such a vector cannot serve as an
            // in-plane x axis.
            if (xAxis == Vector3d.Unset || !xAxis.Unitize() || Math.Abs(xAxis * normal) > 0.98)
            {
                // normal × Z gives a horizontal direction. For a face whose normal is parallel to
                // Z this is zero, so normal × X is used instead.
                xAxis = Vector3d.CrossProduct(normal, Vector3d.ZAxis);
                if (xAxis.IsZero)
                {
                    xAxis = Vector3d.CrossProduct(normal, Vector3d.XAxis);
                }

                if (!xAxis.Unitize())
                {
                    return false;
                }
            }

            // y = normal × x keeps the frame right-handed, so the plane's z axis (x × y) lies on
            // the same side as the face normal even when x is only nearly perpendicular to it.
            var yAxis = Vector3d.CrossProduct(normal, xAxis);
            if (!yAxis.Unitize())
            {
                return false;
            }

            plane = new Plane(origin, xAxis, yAxis);
            return plane.IsValid;
        }

        /// <summary>
        /// Orders the three extents by absolute value: the smallest becomes h, the middle a and the
        /// largest b. For example dx = -30, dy = 10, dz = 50 sorts to 10, 30, 50, giving h = 10, a
        /// = 30, b = 50. A flat box with one zero extent returns false, yet its outputs are still
        /// assigned.
        /// </summary>
        private static bool TryAssignSortedDimensions(double dx, double dy, double dz, out double a, out double b, out double h)
        {
            a = 0.0;
            b = 0.0;
            h = 0.0;
            var sorted = new[] { Math.Abs(dx), Math.Abs(dy), Math.Abs(dz) };
            Array.Sort(sorted);
            if (sorted[2] <= RhinoMath.ZeroTolerance)
            {
                return false;
            }

            h = sorted[0];
            a = sorted[1];
            b = sorted[2];
            return h > 0.0 && a > 0.0 && b > 0.0;
        }

        /// <summary>
        /// Quantizes A, B, h and volume so that nearly equal results share one key. With tolDim
        /// 0.5, A = 30.2 and A = 29.9 both become 30 (60.4 and 59.8 both round to 60). The text
        /// keeps at most three decimals in invariant culture, so steps finer than 0.001 collapse in
        /// the key.
        /// </summary>
        private static string BuildCostGroupKey(CostCalc result, double tolDim, double tolVol)
        {
            var a = Quantize(result.AModel, tolDim);
            var b = Quantize(result.BModel, tolDim);
            var h = Quantize(result.HModel, tolDim);
            var volume = Quantize(result.VolumeModel, tolVol);
            return string.Create(CultureInfo.InvariantCulture, $"{a:0.###}|{b:0.###}|{h:0.###}|{volume:0.###}");
        }

        /// <summary>
        /// Math.Round here uses banker's rounding. With tolerance 0.5, the values 0.75 (1.5 → 2)
        /// and 1.25 (2.5 → 2) both give 1.0. A tolerance of zero or less returns the value
        /// untouched.
        /// </summary>
        private static double Quantize(double value, double tolerance)
        {
            if (tolerance <= 0.0)
            {
                return value;
            }

            return Math.Round(value / tolerance) * tolerance;
        }

        /// <summary>
        /// Uses Spanish separators, so the decimal mark is a comma: 3.14159 with 2 decimals gives
        /// "3,14".
        /// </summary>
        private static string FormatNumber(double value, int decimals)
        {
            return value.ToString($"N{decimals}", CultureInfo.GetCultureInfo("es-ES"));
        }

        /// <summary>
        /// Cuts toward zero instead of rounding: 2.789 with 2 decimals gives 278.9 → 278 → 2.78,
        /// and -2.789 gives -2.78. Negative decimal counts return the value unchanged.
        /// </summary>
        private static double TruncateDecimals(double value, int decimals)
        {
            if (decimals < 0)
            {
                return value;
            }

            var factor = Math.Pow(10.0, decimals);
            return Math.Truncate(value * factor) / factor;
        }

        /// <summary>
        /// The prefix is the trimmed, upper-cased name with everything but letters, digits and
        /// underscores removed, falling back to ITEM. For example "Viga 1" with 30, 45.25, 12 gives
        /// "VIGA1_30x45.2x12", since 45.25 rounds to even at one decimal and "0.#" drops a trailing
        /// zero. Negative sizes print as 0.
        /// </summary>
        private static string BuildCostTakeoffId(string elemento, double aValue, double bValue, double hValue)
        {
            var prefix = string.IsNullOrWhiteSpace(elemento) ? "ITEM" : elemento.Trim().ToUpperInvariant();
            prefix = new string(prefix.Where(ch => char.IsLetterOrDigit(ch) || ch == '_').ToArray());
            if (string.IsNullOrWhiteSpace(prefix))
            {
                prefix = "ITEM";
            }

            var aText = Math.Round(Math.Max(0.0, aValue), 1).ToString("0.#", CultureInfo.InvariantCulture);
            var bText = Math.Round(Math.Max(0.0, bValue), 1).ToString("0.#", CultureInfo.InvariantCulture);
            var hText = Math.Round(Math.Max(0.0, hValue), 1).ToString("0.#", CultureInfo.InvariantCulture);
            return $"{prefix}_{aText}x{bText}x{hText}";
        }

        /// <summary>
        /// Fills the derived takeoff fields of the item in place. Volume and count are clamped at
        /// zero only for these calculations; VolumeM3 and Count themselves are not rewritten.
        /// </summary>
        private static void RecalculateCostTakeoffFields(CostItem item)
        {
            var volume = Math.Max(0.0, item.VolumeM3);
            var count = Math.Max(0, item.Count);
            var quantia = item.QuantiaKgM3.GetValueOrDefault();
            var feKgUnit = Math.Max(0.0, item.FeKgUnit);
            // A missing or non-positive FeKgUnit is derived from volume × kg/m³. For example 0.36
            // m³ × 120 gives 43.2 kg. A value entered above zero is kept.
            if (feKgUnit <= 0.0 && volume > 0.0 && quantia > 0.0)
            {
                feKgUnit = Math.Round(volume * quantia, 2, MidpointRounding.AwayFromZero);
            }

            item.TakeoffId = BuildCostTakeoffId(item.Name, item.A, item.B, item.H);
            item.FeKgUnit = feKgUnit;
            // 2(A+B)·H is the side area in cm² when the sizes are centimetres, and dividing by
            // 10000 gives m². A = 30, B = 40, H = 300 gives 42000 / 10000 = 4.2. This unit value
            // is not rounded, but the totals below are rounded to two decimals, away from zero.
            item.MoldUnitM2 = Math.Max(0.0, 2.0 * (item.A + item.B) * item.H / 10000.0);
            item.TotalVolumeM3 = Math.Round(volume * count, 2, MidpointRounding.AwayFromZero);
            item.TotalFeKg = Math.Round(item.FeKgUnit * count, 2, MidpointRounding.AwayFromZero);
            item.TotalMoldM2 = Math.Round(item.MoldUnitM2 * count, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Writes the OBJ table as a workbook with one sheet. If the dialog is cancelled, the
        /// method returns without changing the status. Any failure while building or writing is
        /// shown in the status instead of being thrown.
        /// </summary>
        private void OnObjExportSheetClick(object sender, RoutedEventArgs e)
        {
            if (_lastResults.Count == 0)
            {
                StatusTextBlock.Text = "No hay resultados para exportar.";
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = "Exportar OBJ.explorer",
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                DefaultExt = "xlsx",
                FileName = "NorviLin_OBJ.xlsx",
                OverwritePrompt = true
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                var table = BuildObjExportTable();
                ExportService.WriteXlsxSheets(
                    new Dictionary<string, DataTable>
                    {
                        ["OBJ.explorer"] = table
                    },
                    dialog.FileName);
                StatusTextBlock.Text = "Exportado: " + dialog.FileName;
            }
            catch (Exception ex)
            {
                StatusTextBlock.Text = "Error al exportar: " + ex.Message;
            }
        }

        /// <summary>
        /// The exported sheet comes from BuildInsExportTable, the same transform that
        /// OnInsDrawingClick draws, so the file and the drawing show the same columns.
        /// </summary>
        private void OnInsExportSheetClick(object sender, RoutedEventArgs e)
        {
            if (_insTable == null || _insTable.Rows.Count == 0)
            {
                InsStatusTextBlock.Text = "No hay datos para exportar.";
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = "Exportar INS.explorer",
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                DefaultExt = "xlsx",
                FileName = "NorviLin_INS.xlsx",
                OverwritePrompt = true
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                var table = BuildInsExportTable(_insTable);
                ExportService.WriteXlsxSheets(
                    new Dictionary<string, DataTable>
                    {
                        ["INS.explorer"] = table
                    },
                    dialog.FileName);
                InsStatusTextBlock.Text = "Exportado: " + dialog.FileName;
            }
            catch (Exception ex)
            {
                InsStatusTextBlock.Text = "Error al exportar: " + ex.Message;
            }
        }

        private void OnObjDrawingClick(object sender, RoutedEventArgs e)
        {
            if (_lastResults.Count == 0)
            {
                StatusTextBlock.Text = "No hay datos para dibujar.";
                return;
            }

            var table = BuildObjDrawingTable();
            // The summary footer text is added only when the OBJ results include summary rows.
            var footer = HasObjSummaryRows() ? ObjSummaryFooterText : string.Empty;
            DrawTableFromData(table, "Drawing (OBJ.explorer)", StatusTextBlock, footer);
        }

        private void OnInsDrawingClick(object sender, RoutedEventArgs e)
        {
            if (_insTable == null || _insTable.Rows.Count == 0)
            {
                InsStatusTextBlock.Text = "No hay datos para dibujar.";
                return;
            }

            var table = BuildInsExportTable(_insTable);
            DrawTableFromData(table, "Drawing (INS.explorer)", InsStatusTextBlock);
        }

        /// <summary>
        /// The chosen .3dm file is used only to get its folder, which becomes the Draw.Form source
        /// path. The dialog starts in the current or default folder only if that folder exists.
        /// </summary>
        private void OnInsFormBrowseClick(object sender, RoutedEventArgs e)
        {
            var initialFolder = (InsFormFolderTextBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(initialFolder))
            {
                initialFolder = InsDrawFormDefaultFolder;
            }

            var dialog = new OpenFileDialog
            {
                Title = "Selecciona cualquier .3dm de la carpeta de bloques",
                Filter = "Rhino 3D (*.3dm)|*.3dm",
                CheckFileExists = true,
                Multiselect = false
            };

            if (Directory.Exists(initialFolder))
            {
                dialog.InitialDirectory = initialFolder;
            }

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            var folder = Path.GetDirectoryName(dialog.FileName);
            if (!string.IsNullOrWhiteSpace(folder))
            {
                InsFormFolderTextBox.Text = folder;
                InsStatusTextBlock.Text = "Ruta Draw.Form: " + folder;
            }
        }

        private void OnInsDrawingFormClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The sync timestamp is set before any checks, so it updates even when the command
                // stops early.
                _productsLastSyncLocal = DateTime.Now;

                var doc = RhinoDoc.ActiveDoc;
                if (doc == null)
                {
                    InsStatusTextBlock.Text = "No hay documento activo.";
                    return;
                }

                if (_insTable == null || _insTable.Rows.Count == 0)
                {
                    InsStatusTextBlock.Text = "No hay datos para Draw.Form.";
                    return;
                }

                var sourceFolder = (InsFormFolderTextBox.Text ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(sourceFolder))
                {
                    sourceFolder = InsDrawFormDefaultFolder;
                    InsFormFolderTextBox.Text = sourceFolder;
                }

                if (!Directory.Exists(sourceFolder))
                {
                    InsStatusTextBlock.Text = "La ruta Draw.Form no existe.";
                    return;
                }

                var rawRequests = BuildInsDrawFormRequests();
                if (rawRequests.Count == 0)
                {
                    InsStatusTextBlock.Text = "Draw.Form: no hay tipos de inserto para dibujar.";
                    return;
                }

                // missing receives the requested names with no matching block, so definitions may
                // be fewer than rawRequests. The command carries on as long as at least one block
                // was found.
                var definitions = LoadInsDrawFormDefinitions(doc, sourceFolder, rawRequests, out var missing);
                if (definitions.Count == 0)
                {
                    InsStatusTextBlock.Text = "Draw.Form: no se encontraron bloques .3dm compatibles en la ruta.";
                    return;
                }

                // Each definition is paired back to its request by name, ignoring case, to get its
                // count. The count is at least 1, even when there is no request or it holds zero.
                // The source rectangle is centred and sized from the block's own width and height.
                var formEntries = definitions.Select(def =>
                {
                    var req = rawRequests.FirstOrDefault(r => string.Equals(r.LookupName, def.LookupName, StringComparison.OrdinalIgnoreCase));
                    var count = req == null ? 1 : Math.Max(1, req.Count);
                    var sourceRect = BuildCenteredRectangleCurve(def.SourceWidth, def.SourceHeight);
                    return new ArmFormEntry(
                        def.LookupName,
                        count,
                        sourceRect,
                        Array.Empty<double>());
                }).ToList();

                var view = doc.Views.ActiveView;
                if (view == null)
                {
                    InsStatusTextBlock.Text = "No hay vista activa.";
                    return;
                }

                var viewPlane = view.ActiveViewport.ConstructionPlane();
                var isPageView = view is RhinoPageView;
                // In a layout page, point input is measured in page units, while the second label
                // always reports model units. Both labels are passed to the preview.
                var inputUnitSystem = isPageView ? doc.PageUnitSystem : doc.ModelUnitSystem;
                var inputUnitLabel = GetUnitLabel(inputUnitSystem);
                var modelUnitLabel = GetUnitLabel(doc.ModelUnitSystem);

                RhinoApp.WriteLine("Draw.Form (INS.explorer): listo para dibujar bloques.");
                RhinoApp.WriteLine($"Draw.Form (INS.explorer): tipos detectados {definitions.Count}.");
                if (missing.Count > 0)
                {
                    RhinoApp.WriteLine("Draw.Form (INS.explorer): no encontrados -> " + string.Join(", ", missing));
                }

                InsStatusTextBlock.Text = "Draw.Form (INS.explorer): clic en el primer punto.";
                // A null point means the pick was cancelled.
                var firstPoint = GetPointOnActivePlane("Draw.Form (INS.explorer): primer punto.");
                if (!firstPoint.HasValue)
                {
                    InsStatusTextBlock.Text = "Draw.Form (INS.explorer): cancelado.";
                    return;
                }

                var preview = new ArmDrawingFormPreview(
                    formEntries,
                    viewPlane,
                    firstPoint.Value,
                    inputUnitLabel,
                    modelUnitLabel,
                    1.0);

                InsStatusTextBlock.Text = "Draw.Form (INS.explorer): clic en el segundo punto (Shift = snap a 1 " + inputUnitLabel + ").";
                using var getter = new ArmDrawingFormGetPoint(preview);
                getter.SetCommandPrompt("Draw.Form (INS.explorer): segundo punto.");
                getter.ConstrainToConstructionPlane(true);

                var secondResult = getter.Get();
                if (secondResult != GetResult.Point)
                {
                    InsStatusTextBlock.Text = "Draw.Form (INS.explorer): cancelado.";
                    return;
                }

                // Applies Shift snapping to the picked point. This TryBuildLayout call only checks
                // that a layout fits without padding; its result is thrown away.
                var baseSecondPoint = preview.GetFinalPoint(getter.Point(), getter.LastShiftDown);
                if (!preview.TryBuildLayout(baseSecondPoint, out _))
                {
                    InsStatusTextBlock.Text = "Draw.Form (INS.explorer): rectangulo muy pequeno.";
                    return;
                }

                InsStatusTextBlock.Text = "Draw.Form (INS.explorer): define padding con clic o numero.";
                using var paddingGetter = new ArmDrawingFormPaddingGetPoint(preview, baseSecondPoint);
                paddingGetter.SetCommandPrompt("Draw.Form (INS.explorer): tercer punto o valor de padding.");
                paddingGetter.ConstrainToConstructionPlane(true);
                // The user may type the padding. Only Cancel aborts here: a clicked point, or any
                // other result except Number, uses the padding the getter tracked last.
                paddingGetter.AcceptNumber(true, false);

                var paddingResult = paddingGetter.Get();
                if (paddingResult == GetResult.Cancel)
                {
                    InsStatusTextBlock.Text = "Draw.Form (INS.explorer): cancelado.";
                    return;
                }

                double padding = paddingGetter.LastPadding;
                if (paddingResult == GetResult.Number)
                {
                    padding = paddingGetter.Number();
                }

                // The layout is built again with the final padding, and this one is used for
                // insertion.
                if (!preview.TryBuildLayout(baseSecondPoint, padding, out var layout))
                {
                    InsStatusTextBlock.Text = "Draw.Form (INS.explorer): padding excesivo.";
                    return;
                }

                // Blocks are looked up by name ignoring case, the same comparison used when
                // pairing requests above.
                var drawByName = definitions.ToDictionary(def => def.LookupName, def => def, StringComparer.OrdinalIgnoreCase);
                var inserted = DrawInsBlocksFromArmLayout(doc, layout, drawByName, isPageView);
                doc.Views.Redraw();
                var missingPart = missing.Count > 0 ? $" | faltantes: {missing.Count}" : string.Empty;
                InsStatusTextBlock.Text = $"Draw.Form (INS.explorer): bloques insertados {inserted}.{missingPart}";
            }
            catch (Exception ex)
            {
                InsStatusTextBlock.Text = "Draw.Form INS error: " + ex.Message;
                RhinoApp.WriteLine("Draw.Form INS error: " + ex.Message);
            }
        }

        /// <summary>
        /// Proceeds if either the summary or the detail table has rows. Both sheets, General and
        /// Detalle, are always written, each from its own builder.
        /// </summary>
        private void OnArmExportSheetClick(object sender, RoutedEventArgs e)
        {
            bool hasSummary = _armSummaryTable != null && _armSummaryTable.Rows.Count > 0;
            bool hasDetail = _armTable != null && _armTable.Rows.Count > 0;
            if (!hasSummary && !hasDetail)
            {
                ArmStatusTextBlock.Text = "No hay datos para exportar.";
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = "Exportar armadura",
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                DefaultExt = "xlsx",
                FileName = "NorviLin_armadura.xlsx",
                OverwritePrompt = true
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                var summaryTable = BuildArmSummaryExportTableOrEmpty();
                var detailTable = BuildArmDetailExportTableOrEmpty();

                ExportService.WriteXlsxSheets(
                    new Dictionary<string, DataTable>
                    {
                        ["General"] = summaryTable,
                        ["Detalle"] = detailTable
                    },
                    dialog.FileName);

                ArmStatusTextBlock.Text = "Exportado: " + dialog.FileName;
            }
            catch (Exception ex)
            {
                ArmStatusTextBlock.Text = "Error al exportar: " + ex.Message;
            }
        }

        private void OnArmDrawingClick(object sender, RoutedEventArgs e)
        {
            // Item1 is the table to draw and Item2 a mode label. The label becomes part of the
            // status prefix, which also keys the saved column visibility.
            var context = GetArmDrawingTable();
            var table = context.Item1;
            var mode = context.Item2;

            if (table == null || table.Columns.Count == 0 || table.Rows.Count == 0)
            {
                ArmStatusTextBlock.Text = "No hay datos para dibujar.";
                return;
            }

            DrawTableFromData(table, $"Drawing ({mode})", ArmStatusTextBlock);
        }

        /// <summary>
        /// Runs the interactive table placement for every table kind, not only armadura.
        /// statusPrefix is both the status text and the key under which column visibility is loaded
        /// and saved, so renaming a prefix loses the saved choices. table must be non-null, because
        /// it is used without a null check.
        /// </summary>
        private void DrawTableFromData(
            DataTable table,
            string statusPrefix,
            System.Windows.Controls.TextBlock statusTextBlock,
            string footerNote = null)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                statusTextBlock.Text = "No hay documento activo.";
                return;
            }

            if (table.Columns.Count == 0 || table.Rows.Count == 0)
            {
                statusTextBlock.Text = "No hay datos para dibujar.";
                return;
            }

            var view = doc.Views.ActiveView;
            if (view == null)
            {
                statusTextBlock.Text = "No hay vista activa.";
                return;
            }

            var viewPlane = view.ActiveViewport.ConstructionPlane();
            var isPageView = view is RhinoPageView;
            var unitLabel = GetUnitLabel(isPageView ? doc.PageUnitSystem : doc.ModelUnitSystem);
            var visibleColumns = GetVisibleColumnsForDrawTable(statusPrefix, table);
            var footer = string.IsNullOrWhiteSpace(footerNote) ? string.Empty : footerNote.Trim();

            statusTextBlock.Text = statusPrefix + ": clic en el primer punto (columnas en línea de comando).";
            using var getPoint = new GetPoint();
            getPoint.SetCommandPrompt(statusPrefix + ": primer punto.");
            getPoint.ConstrainToConstructionPlane(true);
            var columnToggles = BuildDrawTableColumnToggles(table, visibleColumns);
            AddDrawTableColumnOptions(getPoint, columnToggles);

            // An Option result means a column toggle changed. The enabled set is re-read, saved
            // and the prompt repeats. Any result other than a point or an option cancels.
            while (true)
            {
                var firstResult = getPoint.Get();
                if (firstResult == GetResult.Point)
                {
                    break;
                }

                if (firstResult == GetResult.Option)
                {
                    visibleColumns = GetEnabledDrawTableColumns(columnToggles, table);
                    SaveVisibleColumnsForDrawTable(statusPrefix, table, visibleColumns);
                    statusTextBlock.Text = $"{statusPrefix}: columnas activas {visibleColumns.Count}.";
                    continue;
                }

                statusTextBlock.Text = statusPrefix + ": cancelado.";
                return;
            }

            var firstPoint = getPoint.Point();
            // The preview starts with the columns chosen so far, at scale 1.0.
            var preview = new ArmDrawingPreview(table, viewPlane, firstPoint, unitLabel, 1.0, visibleColumns, footer);

            statusTextBlock.Text = $"{statusPrefix}: clic en el segundo punto (snap 1 {unitLabel}; Shift = 10 {unitLabel}; Ctrl+Shift = libre).";
            using var secondGetter = new ArmDrawingGetPoint(preview);
            secondGetter.SetCommandPrompt(statusPrefix + ": segundo punto.");
            secondGetter.ConstrainToConstructionPlane(true);
            // New toggles are built for the second getter from the current visibility, so it
            // starts with the columns chosen at the first prompt.
            var secondColumnToggles = BuildDrawTableColumnToggles(table, visibleColumns);
            AddDrawTableColumnOptions(secondGetter, secondColumnToggles);

            while (true)
            {
                var secondResult = secondGetter.Get();
                if (secondResult == GetResult.Point)
                {
                    break;
                }

                if (secondResult == GetResult.Option)
                {
                    visibleColumns = GetEnabledDrawTableColumns(secondColumnToggles, table);
                    // The preview is updated so the rubber-band drawing reflects the new column
                    // set right away.
                    preview.SetVisibleColumns(visibleColumns);
                    SaveVisibleColumnsForDrawTable(statusPrefix, table, visibleColumns);
                    statusTextBlock.Text = $"{statusPrefix}: columnas activas {visibleColumns.Count}.";
                    continue;
                }

                statusTextBlock.Text = statusPrefix + ": cancelado.";
                return;
            }

            // The modifier keys from the last mouse event pick the snap: 1 unit by default, 10
            // with Shift, free with Ctrl+Shift, as the prompt says.
            var finalPoint = preview.GetFinalPoint(secondGetter.Point(), secondGetter.LastShiftDown, secondGetter.LastCtrlDown);
            if (!preview.TryBuildLayout(finalPoint, out var layout))
            {
                statusTextBlock.Text = statusPrefix + ": rectángulo muy pequeño.";
                return;
            }

            DrawArmTable(doc, layout, isPageView);
            doc.Views.Redraw();
            statusTextBlock.Text = statusPrefix + ": tabla dibujada.";
        }

        /// <summary>
        /// Pairs a table column with its command-line option name and toggle. Toggle is a field
        /// rather than a property because AddOptionToggle takes it by ref.
        /// </summary>
        private sealed class DrawTableColumnToggle
        {
            public string ColumnName { get; set; } = string.Empty;
            public string OptionName { get; set; } = string.Empty;
            public OptionToggle Toggle;
        }

        /// <summary>
        /// Makes one toggle per column in table order. Each starts on if the column name is in
        /// visibleColumns, ignoring case. index is 1-based and only feeds fallback names.
        /// usedOptionNames keeps option names unique within this one table.
        /// </summary>
        private static List<DrawTableColumnToggle> BuildDrawTableColumnToggles(
            DataTable table,
            IReadOnlyCollection<string> visibleColumns)
        {
            var visibleSet = new HashSet<string>(visibleColumns, StringComparer.OrdinalIgnoreCase);
            var result = new List<DrawTableColumnToggle>(table.Columns.Count);
            var usedOptionNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var index = 1;
            foreach (DataColumn column in table.Columns)
            {
                result.Add(new DrawTableColumnToggle
                {
                    ColumnName = column.ColumnName,
                    OptionName = BuildDrawTableOptionName(column.ColumnName, index, usedOptionNames),
                    Toggle = new OptionToggle(
                        visibleSet.Contains(column.ColumnName),
                        "False",
                        "True")
                });
                index++;
            }

            return result;
        }

        private static void AddDrawTableColumnOptions(
            GetPoint getPoint,
            IReadOnlyList<DrawTableColumnToggle> toggles)
        {
            foreach (var item in toggles)
            {
                // Passing the field by ref lets the getter update the toggle that
                // GetEnabledDrawTableColumns later reads.
                getPoint.AddOptionToggle(item.OptionName, ref item.Toggle);
            }
        }

        /// <summary>
        /// Turns a header into an option name and keeps it unique by adding a counter from 2. If
        /// two headers both normalize to "Vol", they become "Vol" and "Vol2". An empty header at
        /// index 4 becomes "Col4", and "2 capas" becomes "2capas" and then "C2capas".
        /// </summary>
        private static string BuildDrawTableOptionName(
            string columnName,
            int index,
            ISet<string> usedOptionNames)
        {
            var normalized = NormalizeDrawTableOptionHeader(columnName);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                normalized = $"Col{index}";
            }
            if (char.IsDigit(normalized[0]))
            {
                normalized = "C" + normalized;
            }

            var candidate = normalized;
            var dedupe = 2;
            while (usedOptionNames.Contains(candidate))
            {
                candidate = $"{normalized}{dedupe}";
                dedupe++;
            }

            usedOptionNames.Add(candidate);
            return candidate;
        }

        /// <summary>
        /// Maps five known headers directly, ignoring case. Other headers lose any bracketed units,
        /// keep only runs of ASCII letters and digits, and join them. "Long. total [m]" gives
        /// "Longtotal", and "Diámetro" gives "Dimetro" because the accented letter splits and is
        /// dropped.
        /// </summary>
        private static string NormalizeDrawTableOptionHeader(string columnName)
        {
            if (string.IsNullOrWhiteSpace(columnName))
            {
                return string.Empty;
            }

            if (string.Equals(columnName, "A [cm]", StringComparison.OrdinalIgnoreCase)) return "A";
            if (string.Equals(columnName, "B [cm]", StringComparison.OrdinalIgnoreCase)) return "B";
            if (string.Equals(columnName, "h [cm]", StringComparison.OrdinalIgnoreCase)) return "h";
            if (string.Equals(columnName, "Vol.[m3]", StringComparison.OrdinalIgnoreCase)) return "Vol";
            if (string.Equals(columnName, "Peso[Kg]", StringComparison.OrdinalIgnoreCase)) return "Peso";

            var noUnits = System.Text.RegularExpressions.Regex.Replace(columnName, @"\[[^\]]*\]", string.Empty).Trim();
            var tokens = System.Text.RegularExpressions.Regex.Matches(noUnits, "[A-Za-z0-9]+");
            // A header with no ASCII letters or digits returns empty, which
            // BuildDrawTableOptionName replaces with ColN.
            if (tokens.Count == 0)
            {
                return string.Empty;
            }

            if (tokens.Count == 1)
            {
                return tokens[0].Value;
            }

            var parts = new List<string>(tokens.Count);
            foreach (System.Text.RegularExpressions.Match token in tokens)
            {
                if (!token.Success)
                {
                    continue;
                }

                parts.Add(token.Value);
            }

            return string.Concat(parts);
        }
    }
}
