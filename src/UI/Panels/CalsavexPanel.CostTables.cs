/*
 * Turns layout records into Rhino geometry and builds the cost tables behind the panel. Table
 * grids and arm-form sheets are either baked into the document as lines, curves and text entities,
 * or drawn as transient preview geometry through a display pipeline, and both routes derive grid
 * lines and text positions with the same arithmetic. Every cost table, narration list and sync
 * list is built from GetVisibleCostRows, which prefers the grid's current items over the
 * _costItems backing list. Cost rows can also be read back from the first worksheet of an xlsx
 * through Open XML: header names are mapped to column indexes, numbers are parsed invariant-first
 * and then in es-ES, and each item's derived fields are recalculated.
 */
using System;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using NorviLin.Core.Services;
using System.Data;
using System.Globalization;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;

namespace NorviLin.UI.Panels;

public partial class CalsavexPanel : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Bakes an arm-form sheet: the frame rectangle first, then each form's curve, its marca label,
    /// and segment labels at 0.9 of the text height with their own rotation. One attributes
    /// instance is shared by every added object, so the chosen space applies to all of them.
    /// </summary>
    private static void DrawArmForms(RhinoDoc doc, ArmFormLayout layout, bool isPageSpace)
    {
        // Page space puts the objects on the active layout; otherwise they land in model space.
        var attributes = new ObjectAttributes
        {
            Space = isPageSpace ? ActiveSpace.PageSpace : ActiveSpace.ModelSpace
        };
        var plane = layout.Plane;
        // The corners run around the frame in plane coordinates (min,min), (max,min), (max,max),
        // (min,max), and the fourth line returns from p3 to p0 to close it.
        var p0 = plane.PointAt(layout.MinU, layout.MinV);
        var p1 = plane.PointAt(layout.MaxU, layout.MinV);
        var p2 = plane.PointAt(layout.MaxU, layout.MaxV);
        var p3 = plane.PointAt(layout.MinU, layout.MaxV);
        doc.Objects.AddLine(p0, p1, attributes);
        doc.Objects.AddLine(p1, p2, attributes);
        doc.Objects.AddLine(p2, p3, attributes);
        doc.Objects.AddLine(p3, p0, attributes);
        foreach (ArmPlacedForm form in layout.Forms)
        {
            doc.Objects.AddCurve(form.Curve, attributes);
            AddTextEntity(doc, form.Marca, plane, form.MarcaPoint, layout.TextHeight, attributes, 0.0, TextJustification.MiddleCenter);
            foreach (var label in form.SegmentLabels)
                AddTextEntity(doc, label.Text, plane, label.Point, layout.TextHeight * 0.9, attributes, label.Rotation, TextJustification.MiddleCenter);
        }
    }

    /// <summary>
    /// Bakes a table as a grid of lines plus one centered text entity per header and cell. Vertical
    /// lines run from MinV to MaxV at cumulative column widths, and horizontal lines run from MinU
    /// to MaxU, stepping down one RowHeight from MaxV for the header and for each row.
    /// </summary>
    private static void DrawLayoutGeometry(RhinoDoc doc, ArmTableLayout layout, ObjectAttributes attributes)
    {
        var plane = layout.Plane;
        var left = layout.MinU;
        var bottom = layout.MinV;
        var right = layout.MaxU;
        var top = layout.MaxV;
        // Vertical line positions are running sums of the column widths; for example left 0 and
        // widths [2, 3] give [0, 2, 5].
        var uLines = new System.Collections.Generic.List<double> { left };
        double xCursor = left;
        foreach (var width in layout.ColumnWidths)
        {
            xCursor += width;
            uLines.Add(xCursor);
        }

        // The added one is the header row; for example 2 rows, RowHeight 1 and top 10 give
        // horizontal lines at [10, 9, 8, 7].
        int rowCount = layout.Rows.Count + 1;
        var vLines = new System.Collections.Generic.List<double> { top };
        for (int i = 1; i <= rowCount; i++)
        {
            vLines.Add(top - (layout.RowHeight * i));
        }

        foreach (double u in uLines)
        {
            var start = plane.PointAt(u, bottom);
            var end = plane.PointAt(u, top);
            doc.Objects.AddLine(start, end, attributes);
        }

        foreach (double v in vLines)
        {
            var start = plane.PointAt(left, v);
            var end = plane.PointAt(right, v);
            doc.Objects.AddLine(start, end, attributes);
        }

        // There is one center per column, halfway between its two boundary lines ([0, 2, 5] gives
        // [1, 3.5]). Headers index into this list, so Headers.Count must not exceed
        // ColumnWidths.Length or the lookup throws.
        var centerU = new System.Collections.Generic.List<double>();
        for (int c = 0; c < layout.ColumnWidths.Length; c++)
        {
            var uStart = uLines[c];
            var uEnd = uLines[c + 1];
            centerU.Add((uStart + uEnd) * 0.5);
        }

        // Header text sits halfway down the first row band.
        var headerV = top - (layout.RowHeight * 0.5);
        for (int c = 0; c < layout.Headers.Count; c++)
        {
            string header = layout.Headers[c];
            var point = plane.PointAt(centerU[c], headerV);
            AddTextEntity(doc, header, plane, point, layout.TextHeight,
                attributes);
        }

        for (int r = 0; r < layout.Rows.Count; r++)
        {
            // Data row r is centered 1.5 + r row heights below the top, skipping the header band;
            // with top 10 and RowHeight 1, row 0 sits at 8.5 and row 1 at 7.5.
            var rowV = top - (layout.RowHeight * (r + 1.5));
            var values = layout.Rows[r];
            for (int c = 0; c < layout.Headers.Count; c++)
            {
                // A row shorter than the header list leaves its trailing cells blank, and values
                // beyond the header count are never drawn.
                if (c >= values.Count)
                    continue;

                var value = values[c];
                var point = plane.PointAt(centerU[c], rowV);
                AddTextEntity(doc, value, plane, point, layout.TextHeight,
                    attributes);
            }
        }

        // The footer note goes below the frame, 0.9 text heights under MinV, right-aligned 0.2
        // text heights inside MaxU, at 0.75 of the text height.
        if (!string.IsNullOrWhiteSpace(layout.FooterNote))
        {
            double gap = layout.TextHeight * 0.2;
            var notePoint = plane.PointAt(layout.MaxU - gap, layout.MinV - (layout.TextHeight * 0.9));
            AddTextEntity(doc, layout.FooterNote, plane, notePoint,
                layout.TextHeight * 0.75, attributes,
                justification: TextJustification.MiddleRight);
        }
    }

    /// <summary>
    /// Adds one text entity whose plane is the layout plane moved to the given point. Blank or
    /// whitespace text adds nothing. A rotation is applied about the plane's normal only when it
    /// exceeds Rhino's zero tolerance.
    /// </summary>
    private static void AddTextEntity(
        RhinoDoc doc,
        string text,
        Plane plane,
        Point3d point,
        double textHeight,
        ObjectAttributes attributes,
        double rotationDegrees = 0.0,
        TextJustification justification = TextJustification.MiddleCenter)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;

        // Plane is a value type, so this copy can move its origin and rotate without changing the
        // caller's layout plane.
        var textPlane = plane;
        textPlane.Origin = point;
        if (Math.Abs(rotationDegrees) > RhinoMath.ZeroTolerance)
            textPlane.Rotate(RhinoMath.ToRadians(rotationDegrees), textPlane.ZAxis);

        var entity = new TextEntity();
        entity.Plane = textPlane;
        entity.TextHeight = textHeight;
        entity.Justification = justification;
        entity.PlainText = text;
        doc.Objects.AddText(entity, attributes);
    }

    /// <summary>
    /// Preview counterpart of the baking path: the grid, then the text, then optional size
    /// annotations, in fixed grey tones.
    /// </summary>
    private static void DrawLayout(DisplayPipeline display, ArmTableLayout layout, bool includeDimensions, string unitLabel)
    {
        var gridColor = System.Drawing.Color.FromArgb(120, 120, 120);
        var textColor = System.Drawing.Color.FromArgb(30, 30, 30);
        DrawPreviewGrid(display, layout, gridColor);
        DrawPreviewText(display, layout, textColor);
        if (includeDimensions)
            DrawPreviewDimensions(display, layout, unitLabel, textColor);
    }

    /// <summary>
    /// Preview counterpart of DrawArmForms, using separate grey tones for the frame, the curves and
    /// the text. For dimensions, the extents are wrapped in a temporary ArmTableLayout that carries
    /// only the plane, bounds and text height, which are the only layout values
    /// DrawPreviewDimensions reads.
    /// </summary>
    private static void DrawFormLayout(DisplayPipeline display, ArmFormLayout layout, bool includeDimensions, string unitLabel)
    {
        var gridColor = System.Drawing.Color.FromArgb(120, 120, 120);
        var textColor = System.Drawing.Color.FromArgb(30, 30, 30);
        var curveColor = System.Drawing.Color.FromArgb(70, 70, 70);
        var plane = layout.Plane;
        var a = plane.PointAt(layout.MinU, layout.MinV);
        var b = plane.PointAt(layout.MaxU, layout.MinV);
        var c = plane.PointAt(layout.MaxU, layout.MaxV);
        var d = plane.PointAt(layout.MinU, layout.MaxV);
        display.DrawLine(a, b, gridColor, 1);
        display.DrawLine(b, c, gridColor, 1);
        display.DrawLine(c, d, gridColor, 1);
        display.DrawLine(d, a, gridColor, 1);
        foreach (ArmPlacedForm form in layout.Forms)
        {
            display.DrawCurve(form.Curve, curveColor, 1);
            DrawText(display, form.Marca, plane, form.MarcaPoint, layout.TextHeight, textColor, 0.0, TextJustification.MiddleCenter);
            foreach (var label in form.SegmentLabels)
                DrawText(display, label.Text, plane, label.Point, layout.TextHeight * 0.9, textColor, label.Rotation, TextJustification.MiddleCenter);
        }
        if (includeDimensions)
        {
            var dimLayout = new ArmTableLayout
            {
                Plane = layout.Plane,
                MinU = layout.MinU,
                MinV = layout.MinV,
                MaxU = layout.MaxU,
                MaxV = layout.MaxV,
                TextHeight = layout.TextHeight
            };
            DrawPreviewDimensions(display, dimLayout, unitLabel, textColor);
        }
    }

    /// <summary>
    /// Derives grid lines exactly as DrawLayoutGeometry does and draws each one at 1 pixel instead
    /// of adding it to the document.
    /// </summary>
    private static void DrawPreviewGrid(DisplayPipeline display, ArmTableLayout layout, System.Drawing.Color color)
    {
        var plane = layout.Plane;
        double left = layout.MinU;
        double bottom = layout.MinV;
        double right = layout.MaxU;
        double top = layout.MaxV;
        var uLines = new System.Collections.Generic.List<double> { left };
        double xCursor = left;
        foreach (var width in layout.ColumnWidths)
        {
            xCursor += width;
            uLines.Add(xCursor);
        }

        int rowCount = layout.Rows.Count + 1;
        var vLines = new System.Collections.Generic.List<double> { top };
        for (int i = 1; i <= rowCount; i++)
            vLines.Add(top - (layout.RowHeight * i));

        foreach (double u in uLines)
            display.DrawLine(plane.PointAt(u, bottom), plane.PointAt(u, top), color, 1);
        foreach (double v in vLines)
            display.DrawLine(plane.PointAt(left, v), plane.PointAt(right, v), color, 1);
    }

    /// <summary>
    /// Places header, cell and footer text at the same positions the baking path uses, so the
    /// preview matches what gets added to the document.
    /// </summary>
    private static void DrawPreviewText(DisplayPipeline display, ArmTableLayout layout, System.Drawing.Color color)
    {
        var plane = layout.Plane;
        double top = layout.MaxV;
        var uLines = new System.Collections.Generic.List<double> { layout.MinU };
        double uCursor = layout.MinU;
        foreach (var width in layout.ColumnWidths)
        {
            uCursor += width;
            uLines.Add(uCursor);
        }

        var centerU = new System.Collections.Generic.List<double>();
        for (int c = 0; c < layout.ColumnWidths.Length; c++)
            centerU.Add((uLines[c] + uLines[c + 1]) * 0.5);

        double headerV = top - (layout.RowHeight * 0.5);
        for (int c = 0; c < layout.Headers.Count; c++)
        {
            string header = layout.Headers[c];
            DrawText(display, header, plane, plane.PointAt(centerU[c], headerV), layout.TextHeight, color);
        }

        for (int r = 0; r < layout.Rows.Count; r++)
        {
            double rowV = top - (layout.RowHeight * (r + 1.5));
            var row = layout.Rows[r];
            for (int c = 0; c < layout.Headers.Count; c++)
            {
                if (c >= row.Count)
                    continue;
                DrawText(display, row[c], plane, plane.PointAt(centerU[c], rowV), layout.TextHeight, color);
            }
        }

        if (!string.IsNullOrWhiteSpace(layout.FooterNote))
        {
            double gap = layout.TextHeight * 0.2;
            var notePoint = plane.PointAt(layout.MaxU - gap, layout.MinV - (layout.TextHeight * 0.9));
            DrawText(display, layout.FooterNote, plane, notePoint, layout.TextHeight * 0.75, color,
                justification: TextJustification.MiddleRight);
        }
    }

    /// <summary>
    /// Annotates the frame with its height, its width and the text height. The height label sits to
    /// the left of the frame rotated -90 degrees, the width label sits above the top edge, and the
    /// text-height label sits a further 1.2 text heights above that.
    /// </summary>
    private static void DrawPreviewDimensions(
        DisplayPipeline display,
        ArmTableLayout layout,
        string unitLabel,
        System.Drawing.Color color)
    {
        var plane = layout.Plane;
        double width = layout.MaxU - layout.MinU;
        double height = layout.MaxV - layout.MinV;
        // For any positive text height, the larger of 0.8h and h is h, so the labels use the full
        // text height.
        double txtHeight = Math.Max(layout.TextHeight * 0.8, layout.TextHeight);
        double clearance = layout.TextHeight * 0.8;

        // Both labels are offset outward by 0.8 text heights; for example MinU 0, MinV 0, MaxV 10
        // and TextHeight 1 put the height label at plane coordinates (-0.8, 5).
        var heightPoint = plane.PointAt(layout.MinU, (layout.MinV + layout.MaxV) * 0.5) - (plane.XAxis * clearance);
        var widthPoint = plane.PointAt((layout.MinU + layout.MaxU) * 0.5, layout.MaxV) + (plane.YAxis * clearance);
        var txtPoint = widthPoint + (plane.YAxis * (layout.TextHeight * 1.2));
        // N2 in the current culture always shows two decimals; a text height of 2.5 with unit "cm"
        // reads "h txt = 2.50 [cm]" under an en-US culture.
        string txtLabel = $"h txt = {layout.TextHeight.ToString("N2", CultureInfo.CurrentCulture)} [{unitLabel}]";

        DrawText(display, FormatDimension(height, unitLabel), plane, heightPoint, txtHeight, color, -90.0,
            TextJustification.MiddleCenter);
        DrawText(display, FormatDimension(width, unitLabel), plane, widthPoint, txtHeight, color, 0.0,
            TextJustification.MiddleCenter);
        DrawText(display, txtLabel, plane, txtPoint, txtHeight, color, 0.0,
            TextJustification.MiddleCenter);
    }

    /// <summary>
    /// Uses the same plane copy and rotation handling as AddTextEntity, but draws a transient text
    /// entity in the pipeline rather than adding it to the document.
    /// </summary>
    private static void DrawText(
        DisplayPipeline display,
        string text,
        Plane plane,
        Point3d point,
        double height,
        System.Drawing.Color color,
        double rotationDegrees = 0.0,
        TextJustification justification = TextJustification.MiddleCenter)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;

        var textPlane = plane;
        textPlane.Origin = point;
        if (Math.Abs(rotationDegrees) > RhinoMath.ZeroTolerance)
            textPlane.Rotate(RhinoMath.ToRadians(rotationDegrees), textPlane.ZAxis);

        var entity = new TextEntity();
        entity.Plane = textPlane;
        entity.TextHeight = height;
        entity.Justification = justification;
        entity.PlainText = text;
        display.DrawText(entity, color);
    }

    /// <summary>
    /// Export table with typed columns, filled from the visible cost rows. Dimensions pass through
    /// TruncateDecimals with 1 place and quantities with 2, so numeric cells keep real number types
    /// for the spreadsheet writer.
    /// </summary>
    private DataTable BuildCostExportTable()
    {
        var dt = new DataTable();
        dt.Columns.Add("Item", typeof(int));
        dt.Columns.Add("ID", typeof(string));
        dt.Columns.Add("Elemento", typeof(string));
        dt.Columns.Add("A [cm]", typeof(double));
        dt.Columns.Add("B [cm]", typeof(double));
        dt.Columns.Add("h [cm]", typeof(double));
        dt.Columns.Add("Cant. [und]", typeof(int));
        dt.Columns.Add("Volumen [m3]", typeof(double));
        dt.Columns.Add("fe [kg]", typeof(double));
        dt.Columns.Add("Cuantia [Kg/M3]", typeof(int));
        dt.Columns.Add("Area molde [m2]", typeof(double));
        dt.Columns.Add("Volumen total [m3]", typeof(double));
        dt.Columns.Add("fe total [kg]", typeof(double));
        dt.Columns.Add("Molde total [m2]", typeof(double));
        dt.Columns.Add("X | Y", typeof(string));

        foreach (CostItem row in GetVisibleCostRows())
        {
            var dr = dt.NewRow();
            dr["Item"] = row.ItemNumber;
            dr["ID"] = row.TakeoffId;
            dr["Elemento"] = row.Name;
            dr["A [cm]"] = TruncateDecimals(row.A, 1);
            dr["B [cm]"] = TruncateDecimals(row.B, 1);
            dr["h [cm]"] = TruncateDecimals(row.H, 1);
            dr["Cant. [und]"] = row.Count;
            dr["Volumen [m3]"] = TruncateDecimals(row.VolumeM3, 2);
            dr["fe [kg]"] = TruncateDecimals(row.FeKgUnit, 2);
            // Cuantia is written only when it has a value above zero, rounded up to an integer
            // (85.2 gives 86); null, zero or negative values leave the cell as DBNull.
            dr["Cuantia [Kg/M3]"] = row.QuantiaKgM3 is > 0 ? (int)Math.Ceiling(row.QuantiaKgM3.Value) : DBNull.Value;
            dr["Area molde [m2]"] = TruncateDecimals(row.MoldUnitM2, 2);
            dr["Volumen total [m3]"] = TruncateDecimals(row.TotalVolumeM3, 2);
            dr["fe total [kg]"] = TruncateDecimals(row.TotalFeKg, 2);
            dr["Molde total [m2]"] = TruncateDecimals(row.TotalMoldM2, 2);
            dr["X | Y"] = row.NameRatio;
            dt.Rows.Add(dr);
        }

        return dt;
    }

    /// <summary>
    /// Opens the workbook read-only and reads only its first sheet, taking row one as headers. Each
    /// missing structure along the way (workbook, sheets, sheet, worksheet part, sheet data, rows)
    /// yields an empty list instead of an exception.
    /// </summary>
    private System.Collections.Generic.List<CostItem> ReadCostRowsFromExcel(string filePath)
    {
        var result = new System.Collections.Generic.List<CostItem>();
        using var document = SpreadsheetDocument.Open(filePath, false);
        var workbookPart = document.WorkbookPart;
        if (workbookPart?.Workbook?.Sheets == null)
            return result;

        var sheet = workbookPart.Workbook.Sheets.Elements<Sheet>().FirstOrDefault();
        if (sheet == null)
            return result;

        var worksheetPart = workbookPart.GetPartById(sheet.Id!) as WorksheetPart;
        if (worksheetPart == null)
            return result;

        var sheetData = worksheetPart.Worksheet.Elements<SheetData>().FirstOrDefault();
        if (sheetData == null)
            return result;

        var rows = sheetData.Elements<Row>().ToList();
        if (rows.Count == 0)
            return result;

        var headerValues = ReadExcelRowValues(workbookPart, rows[0]);
        // Headers are trimmed and matched case-insensitively, and blank headers are skipped. Two
        // headers that match after trimming make ToDictionary throw an ArgumentException.
        var map = headerValues
            .Select((h, idx) => new { h, idx })
            .Where(x => !string.IsNullOrWhiteSpace(x.h))
            .Select(x => new { Name = x.h.Trim(), x.idx })
            .ToDictionary(x => x.Name, x => x.idx, StringComparer.OrdinalIgnoreCase);

        // A header that is absent returns -1, which get below turns into an empty string and
        // ParseExcelDouble turns into 0.
        int col(string name) => map.TryGetValue(name, out var idx) ? idx : -1;

        int idCix = col("ID");
        int nameCix = col("Elemento");
        int aCix = col("A [cm]");
        int bCix = col("B [cm]");
        int hCix = col("h [cm]");
        int cantCix = col("Cant. [und]");
        int volCix = col("Volumen [m3]");
        int feCix = col("fe [kg]");
        int cuantiaCix = col("Cuantia [Kg/M3]");
        // Falls back to the accented spelling of the Cuantia header when the plain one is absent.
        if (cuantiaCix < 0) cuantiaCix = col("Cuantía [Kg/M3]");
        int areaUnitCix = col("Area molde [m2]");
        int volTotCix = col("Volumen total [m3]");
        int feTotCix = col("fe total [kg]");
        int areaTotCix = col("Molde total [m2]");

        // Data rows with an empty Elemento cell are skipped entirely.
        foreach (var row in rows.Skip(1))
        {
            var values = ReadExcelRowValues(workbookPart, row);
            string get(int idx) => idx >= 0 && idx < values.Count ? values[idx] : string.Empty;

            string name = get(nameCix).Trim();
            if (string.IsNullOrWhiteSpace(name))
                continue;

            var item = new CostItem
            {
                Id = Guid.NewGuid(),
                Name = name,
                A = ParseExcelDouble(get(aCix)),
                B = ParseExcelDouble(get(bCix)),
                H = ParseExcelDouble(get(hCix)),
                Count = Math.Max(0, (int)Math.Round(ParseExcelDouble(get(cantCix)), MidpointRounding.AwayFromZero)),
                VolumeM3 = Math.Max(0, ParseExcelDouble(get(volCix))),
                QuantiaKgM3 = ParseExcelDouble(get(cuantiaCix)),
                FeKgUnit = Math.Max(0, ParseExcelDouble(get(feCix))),
                MoldUnitM2 = Math.Max(0, ParseExcelDouble(get(areaUnitCix))),
                TotalVolumeM3 = Math.Max(0, ParseExcelDouble(get(volTotCix))),
                TotalFeKg = Math.Max(0, ParseExcelDouble(get(feTotCix))),
                TotalMoldM2 = Math.Max(0, ParseExcelDouble(get(areaTotCix))),
                IsLinkedToTakeoff = true
            };
            // An ID cell with text is kept after trimming; otherwise an ID is built from the name
            // and the A, B and H dimensions.
            item.TakeoffId = string.IsNullOrWhiteSpace(get(idCix))
                ? BuildCostTakeoffId(item.Name, item.A, item.B, item.H)
                : get(idCix).Trim();
            // When the count came out as 0 it is set to 1, and the recalculation runs again so
            // that anything derived from Count matches the final value.
            RecalculateCostTakeoffFields(item);
            if (item.Count == 0)
            {
                item.Count = 1;
                RecalculateCostTakeoffFields(item);
            }
            result.Add(item);
        }

        return result;
    }

    /// <summary>
    /// Open XML omits empty cells, so each cell's reference letters decide its position and the
    /// gaps are padded with empty strings; cells A1 and C1 give ["a", "", "c"]. A cell with no
    /// reference (index -1) or one out of order is appended at the end because of the Math.Max with
    /// the current count.
    /// </summary>
    private static System.Collections.Generic.List<string> ReadExcelRowValues(WorkbookPart workbookPart, Row row)
    {
        var values = new System.Collections.Generic.List<string>();
        foreach (var cell in row.Elements<Cell>())
        {
            int index = Math.Max(GetExcelColumnIndex(cell.CellReference?.Value), values.Count);
            while (values.Count < index)
                values.Add(string.Empty);
            values.Add(ReadExcelCellText(workbookPart, cell));
        }
        return values;
    }

    /// <summary>
    /// Reads the leading letters as base 26 and returns a zero-based index: "A1" gives 0, "Z3"
    /// gives 25, and "AB12" gives 1*26 + 2 - 1 = 27. A null or empty reference, or one that starts
    /// with a digit, gives -1.
    /// </summary>
    private static int GetExcelColumnIndex(string? reference)
    {
        if (string.IsNullOrEmpty(reference))
            return -1;
        int index = 0;
        foreach (char ch in reference)
        {
            if (!char.IsLetter(ch))
                break;
            index = (index * 26) + (char.ToUpperInvariant(ch) - 'A' + 1);
        }
        return index - 1;
    }

    private static string ReadExcelCellText(WorkbookPart workbookPart, Cell cell)
    {
        string raw = cell.CellValue?.InnerText ?? string.Empty;
        // For shared-string cells, the stored value is an index into the workbook's shared string
        // table, so the text is looked up there. An index outside the table yields an empty
        // string.
        if (cell.DataType?.Value == CellValues.SharedString && int.TryParse(raw, out int sstIndex))
        {
            var sst = workbookPart.SharedStringTablePart?.SharedStringTable;
            if (sst != null)
                return sst.Elements<SharedStringItem>().ElementAtOrDefault(sstIndex)?.InnerText ?? string.Empty;
        }

        // Every other cell type returns its stored value text as-is, or an empty string when there
        // is no value.
        return raw;
    }

    /// <summary>
    /// Strips all spaces, then tries the invariant culture and then es-ES: "12.5" parses
    /// invariantly, while "12,5" fails there and parses as 12.5 under es-ES. Blank or unparseable
    /// text yields 0.
    /// </summary>
    private static double ParseExcelDouble(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return 0;

        string cleaned = text.Trim().Replace(" ", string.Empty);
        if (double.TryParse(cleaned, NumberStyles.Float, CultureInfo.InvariantCulture, out double invariant))
            return invariant;
        if (double.TryParse(cleaned, NumberStyles.Float, CultureInfo.GetCultureInfo("es-ES"), out double es))
            return es;
        return 0;
    }

    /// <summary>
    /// Preview table with every column typed as string. It is filled from the CostItem display
    /// properties, with integers formatted in the invariant culture and null names or ratios shown
    /// as empty.
    /// </summary>
    private DataTable BuildCostPreviewTable()
    {
        var dt = new DataTable();
        dt.Columns.Add("Item", typeof(string));
        dt.Columns.Add("ID", typeof(string));
        dt.Columns.Add("Elemento", typeof(string));
        dt.Columns.Add("A [cm]", typeof(string));
        dt.Columns.Add("B [cm]", typeof(string));
        dt.Columns.Add("h [cm]", typeof(string));
        dt.Columns.Add("Cant. [und]", typeof(string));
        dt.Columns.Add("Volumen [m3]", typeof(string));
        dt.Columns.Add("fe [kg]", typeof(string));
        dt.Columns.Add("Cuantia [Kg/M3]", typeof(string));
        dt.Columns.Add("Area molde [m2]", typeof(string));
        dt.Columns.Add("Volumen total [m3]", typeof(string));
        dt.Columns.Add("fe total [kg]", typeof(string));
        dt.Columns.Add("Molde total [m2]", typeof(string));
        dt.Columns.Add("X | Y", typeof(string));

        foreach (CostItem row in GetVisibleCostRows())
        {
            var dr = dt.NewRow();
            dr["Item"] = row.ItemNumber.ToString(CultureInfo.InvariantCulture);
            dr["ID"] = row.TakeoffId;
            dr["Elemento"] = row.Name ?? string.Empty;
            dr["A [cm]"] = row.ADisplay;
            dr["B [cm]"] = row.BDisplay;
            dr["h [cm]"] = row.HDisplay;
            dr["Cant. [und]"] = row.Count.ToString(CultureInfo.InvariantCulture);
            dr["Volumen [m3]"] = row.VolumeDisplay;
            dr["fe [kg]"] = row.FeUnitDisplay;
            dr["Cuantia [Kg/M3]"] = row.QuantiaDisplay;
            dr["Area molde [m2]"] = row.MoldUnitDisplay;
            dr["Volumen total [m3]"] = row.TotalVolumeDisplay;
            dr["fe total [kg]"] = row.TotalFeDisplay;
            dr["Molde total [m2]"] = row.TotalMoldDisplay;
            dr["X | Y"] = row.NameRatio ?? string.Empty;
            dt.Rows.Add(dr);
        }

        return dt;
    }

    /// <summary>
    /// Projects each visible cost row into a narration record carrying only its number, name,
    /// dimensions, count, volume and ratio.
    /// </summary>
    private System.Collections.Generic.List<CosteoNarrationRow> BuildCosteoNarrationRows()
    {
        return GetVisibleCostRows().Select(item => new CosteoNarrationRow(
            item.ItemNumber,
            item.Name ?? string.Empty,
            item.A,
            item.B,
            item.H,
            item.Count,
            item.VolumeM3,
            item.NameRatio ?? string.Empty)).ToList();
    }

    /// <summary>
    /// Uses the grid's current items, including any view applied to them, when at least one
    /// CostItem is present. An empty or missing grid source falls back to a snapshot list of all
    /// _costItems.
    /// </summary>
    private System.Collections.Generic.List<CostItem> GetVisibleCostRows()
    {
        var source = CostGrid.ItemsSource;
        if (source != null)
        {
            var rows = source.OfType<CostItem>().ToList();
            if (rows.Count > 0)
                return rows;
        }
        return _costItems.ToList();
    }

    /// <summary>
    /// Maps the visible rows into export rows for APU synchronization, carrying unit and total
    /// values through unrounded, unlike the export table.
    /// </summary>
    public System.Collections.Generic.List<CalsavexPanel.CosteoExportRow> GetVisibleCosteoRowsForApuSync()
    {
        return GetVisibleCostRows().Select(row => new CalsavexPanel.CosteoExportRow
        {
            Item = row.ItemNumber,
            TakeoffId = row.TakeoffId,
            Elemento = row.Name ?? string.Empty,
            A = row.A,
            B = row.B,
            H = row.H,
            Cantidad = row.Count,
            VolumenM3 = row.VolumeM3,
            QuantiaKgM3 = row.QuantiaKgM3,
            FeKgUnit = row.FeKgUnit,
            MoldUnitM2 = row.MoldUnitM2,
            TotalVolumeM3 = row.TotalVolumeM3,
            TotalFeKg = row.TotalFeKg,
            TotalMoldM2 = row.TotalMoldM2
        }).ToList();
    }

    /// <summary>
    /// Resolution order: with no active document, a fixed unsaved-document name; then the tracked
    /// project name stored in the document; then the project user text; and finally a name taken
    /// from the document path.
    /// </summary>
    private string ResolveCosteoProjectName()
    {
        var rhinoDoc = RhinoDoc.ActiveDoc;
        if (rhinoDoc == null)
            return "DocumentoSinGuardar";

        string trackedCanonicalName = (rhinoDoc.Strings.GetValue(TrackingProjectNameDocKey) ?? string.Empty).Trim();
        if (IsUsableLogicalProjectName(trackedCanonicalName))
            return trackedCanonicalName;

        string projectName = (rhinoDoc.Strings.GetValue(DocumentProjectUserTextKey) ?? string.Empty).Trim();
        if (IsUsableLogicalProjectName(projectName))
            return projectName;

        return ResolveProjectNameFromDocPath(rhinoDoc);
    }

    /// <summary>
    /// Checks the full _costItems list, not the visible rows. When it is empty, the result is an
    /// empty table with a narrower eight-column schema instead of the full export columns.
    /// </summary>
    private DataTable BuildCostExportTableOrEmpty()
    {
        if (_costItems.Count > 0)
            return BuildCostExportTable();

        return new DataTable
        {
            Columns =
            {
                { "Item", typeof(int) },
                { "Elemento", typeof(string) },
                { "A [cm]", typeof(double) },
                { "B [cm]", typeof(double) },
                { "h [cm]", typeof(double) },
                { "Cant. [und]", typeof(int) },
                { "Volumen [m3]", typeof(double) },
                { "X | Y", typeof(string) }
            }
        };
    }

}
