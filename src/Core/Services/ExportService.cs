/*
 * Exports object data and named DataTables to CSV files and Excel workbooks through the Open XML
 * SDK. WriteCsv and WriteXlsx write the same seven-column layout from ObjectInfoDto items, while
 * WriteXlsxSheets writes one worksheet per dictionary entry. For each sheet it picks one of three
 * layouts: a summary table with left-aligned cells and a merged total row, a table with per-column
 * number formats, or a plain table. Style indices are looked up or added in the workbook
 * stylesheet, and they are cached for the rest of a WriteXlsxSheets call. Every cell is built by
 * CreateCell, which turns the column's .NET type into a number, boolean or string cell.
 */
using System.Data;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using NorviLin.Core.Dto;

namespace NorviLin.Core.Services;

public static class ExportService
{
    /// <summary>
    /// Builds the whole file in memory and sends every field through Escape. A null weight becomes
    /// an empty field. The weight uses "0.##" with the current culture, so 12.5 is written as
    /// "12.5" or "12,5"; in the second case Escape wraps the field in quotes because it contains a
    /// comma.
    /// </summary>
    public static void WriteCsv(IReadOnlyList<ObjectInfoDto> items, string filePath)
    {
        var csv = new System.Text.StringBuilder();
        csv.AppendLine("Id,X/Y,Nombre,Capa,Tipo,UserText,PesoKg");
        foreach (var item in items)
        {
            csv.AppendLine(string.Join(",",
                Escape(item.Id.ToString()),
                Escape(item.NameRatio),
                Escape(item.Name),
                Escape(item.LayerPath),
                Escape(item.ObjectType),
                Escape(item.UserTextSummary),
                Escape(item.WeightKg?.ToString("0.##") ?? string.Empty)));
        }

        // The UTF8Encoding(true) argument makes the file start with a UTF-8 byte order mark.
        File.WriteAllText(filePath, csv.ToString(), new System.Text.UTF8Encoding(true));
    }

    /// <summary>
    /// Writes one sheet named "Datos": a header row and then one row per item. All cells go through
    /// AppendRow, so the Id and the weight are stored as text cells, not numbers.
    /// </summary>
    public static void WriteXlsx(IReadOnlyList<ObjectInfoDto> items, string filePath)
    {
        using var document = SpreadsheetDocument.Create(filePath, SpreadsheetDocumentType.Workbook);
        var workbookPart = document.AddWorkbookPart();
        workbookPart.Workbook = new Workbook();

        var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
        var sheetData = new SheetData();
        worksheetPart.Worksheet = new Worksheet(sheetData);

        // The Sheet entry points to the worksheet part through the relationship id returned by
        // GetIdOfPart; without that link the sheet would have no content.
        var sheets = document.WorkbookPart!.Workbook.AppendChild(new Sheets());
        var sheet = new Sheet
        {
            Id = document.WorkbookPart.GetIdOfPart(worksheetPart),
            SheetId = 1,
            Name = "Datos"
        };
        sheets.Append(sheet);

        AppendRow(sheetData, "Id", "X/Y", "Nombre", "Capa", "Tipo", "UserText", "PesoKg");
        foreach (var item in items)
        {
            AppendRow(
                sheetData,
                item.Id.ToString(),
                item.NameRatio,
                item.Name,
                item.LayerPath,
                item.ObjectType,
                item.UserTextSummary,
                item.WeightKg?.ToString("0.##") ?? string.Empty);
        }

        workbookPart.Workbook.Save();
    }

    /// <summary>
    /// Sheet order follows the dictionary's enumeration order. The left-align style and the number
    /// styles are created at most once per call, on the first sheet that needs them, and then
    /// reused.
    /// </summary>
    public static void WriteXlsxSheets(Dictionary<string, DataTable> sheets, string filePath)
    {
        using var document = SpreadsheetDocument.Create(filePath, SpreadsheetDocumentType.Workbook);
        var workbookPart = document.AddWorkbookPart();
        workbookPart.Workbook = new Workbook();
        var workbookSheets = document.WorkbookPart!.Workbook.AppendChild(new Sheets());

        // sheetId numbers the sheets from 1 and also names a sheet whose key is blank, for example
        // "Sheet3".
        uint sheetId = 1;
        uint? leftAlignStyleIndex = null;
        NumberStyles? numberStyles = null;
        foreach (var pair in sheets)
        {
            // The name is sanitized before this sheet's entry is appended, so the duplicate check
            // only sees sheets written earlier.
            var sheetName = SanitizeSheetName(pair.Key, workbookSheets, sheetId);
            var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
            // The checks run in a fixed order: summary, then cost, then object, then plain. Each
            // check needs both a case-insensitive sheet name and a set of columns, so a sheet
            // named "costeo" that lacks a required column is written as a plain table.
            if (IsArmSummarySheet(pair.Key, pair.Value))
            {
                var styleIndex = leftAlignStyleIndex ?? EnsureLeftAlignStyle(workbookPart);
                leftAlignStyleIndex = styleIndex;
                AppendArmSummaryTable(worksheetPart, pair.Value, styleIndex);
            }
            else
            {
                var sheetData = new SheetData();
                worksheetPart.Worksheet = new Worksheet(sheetData);

                if (IsCostSheet(pair.Key, pair.Value))
                {
                    numberStyles ??= EnsureNumberStyles(workbookPart);
                    // Column names are matched without regard to case. Columns missing from this
                    // map keep style index 0, the default format. Volumen always shows two
                    // decimals here, while the object sheet below uses "0.##".
                    var numberStyleByColumn = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["A [cm]"] = numberStyles.OneDecimalStyleIndex,
                        ["B [cm]"] = numberStyles.OneDecimalStyleIndex,
                        ["h [cm]"] = numberStyles.OneDecimalStyleIndex,
                        ["Volumen [m3]"] = numberStyles.TwoDecimalStyleIndex
                    };

                    AppendDataTable(sheetData, pair.Value, numberStyleByColumn);
                }
                else if (IsObjSheet(pair.Key, pair.Value))
                {
                    numberStyles ??= EnsureNumberStyles(workbookPart);
                    var numberStyleByColumn = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["A [cm]"] = numberStyles.OneDecimalStyleIndex,
                        ["B [cm]"] = numberStyles.OneDecimalStyleIndex,
                        ["h [cm]"] = numberStyles.OneDecimalStyleIndex,
                        ["Vol [m³]"] = numberStyles.UpToTwoDecimalStyleIndex,
                        ["Peso [Kg]"] = numberStyles.UpToTwoDecimalStyleIndex
                    };

                    AppendDataTable(sheetData, pair.Value, numberStyleByColumn);
                }
                else
                {
                    AppendDataTable(sheetData, pair.Value);
                }
            }

            // The post-increment gives this sheet the current id and leaves the next id ready for
            // the following sheet.
            var excelSheet = new Sheet
            {
                Id = document.WorkbookPart.GetIdOfPart(worksheetPart),
                SheetId = sheetId++,
                Name = sheetName
            };
            workbookSheets.Append(excelSheet);
        }

        workbookPart.Workbook.Save();
    }

    /// <summary>
    /// Writes a header row of column names as string cells and then one row per DataRow. Each
    /// cell's type comes from its column's DataType. A style is applied only when a map is given
    /// and the column name is in it.
    /// </summary>
    private static void AppendDataTable(SheetData sheetData, DataTable table, Dictionary<string, uint>? numberStyleByColumn = null)
    {
        var headers = table.Columns.Cast<DataColumn>().Select(col => col.ColumnName).ToArray();
        AppendRow(sheetData, headers);

        foreach (DataRow row in table.Rows)
        {
            var excelRow = new Row();
            foreach (DataColumn column in table.Columns)
            {
                var cell = CreateCell(row[column], column.DataType);
                if (numberStyleByColumn is not null && numberStyleByColumn.TryGetValue(column.ColumnName, out var styleIndex))
                {
                    cell.StyleIndex = styleIndex;
                }

                excelRow.Append(cell);
            }

            sheetData.Append(excelRow);
        }
    }

    /// <summary>
    /// Writes the summary layout. The first column keeps the default style and every other column
    /// gets the left-align style. A data row whose "Fila" value is "TOTAL [kg]" (any case) has
    /// columns B through the last column merged; if several rows match, the last one is used.
    /// </summary>
    private static void AppendArmSummaryTable(WorksheetPart worksheetPart, DataTable table, uint leftAlignStyleIndex)
    {
        var sheetData = new SheetData();
        worksheetPart.Worksheet = new Worksheet(sheetData);

        var headers = table.Columns.Cast<DataColumn>().Select(col => col.ColumnName).ToArray();
        AppendRow(sheetData, headers);

        // The header is row 1, so data rows are counted from 2. For example, a total on the third
        // data row gets index 4, and with four columns the merge reference is "B4:D4".
        var rowIndex = 2;
        var totalRowIndex = -1;
        foreach (DataRow row in table.Rows)
        {
            var excelRow = new Row();
            var isFirstColumn = true;
            foreach (DataColumn column in table.Columns)
            {
                var cell = CreateCell(row[column], column.DataType);
                if (!isFirstColumn)
                {
                    cell.StyleIndex = leftAlignStyleIndex;
                }

                excelRow.Append(cell);
                isFirstColumn = false;
            }

            sheetData.Append(excelRow);
            // The "Fila" column is always present here, because IsArmSummarySheet requires it
            // before this method is called.
            if (string.Equals(row["Fila"]?.ToString(), "TOTAL [kg]", StringComparison.OrdinalIgnoreCase))
            {
                totalRowIndex = rowIndex;
            }

            rowIndex++;
        }

        // This skips the merge when no total row was found or the table has a single column. With
        // exactly two columns the range covers only column B.
        if (totalRowIndex > 0 && table.Columns.Count > 1)
        {
            var mergeStartColumn = GetColumnName(2);
            var mergeEndColumn = GetColumnName(table.Columns.Count);
            var mergeCells = new MergeCells(
                new MergeCell
                {
                    Reference = new StringValue($"{mergeStartColumn}{totalRowIndex}:{mergeEndColumn}{totalRowIndex}")
                });

            // The MergeCells element goes directly after SheetData, because the worksheet schema
            // requires mergeCells to come after sheetData.
            worksheetPart.Worksheet.InsertAfter(mergeCells, sheetData);
        }

        worksheetPart.Worksheet.Save();
    }

    private static bool IsArmSummarySheet(string name, DataTable table)
    {
        if (!string.Equals(name, "General", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return table.Columns.Contains("Fila");
    }

    private static bool IsCostSheet(string name, DataTable table)
    {
        if (!string.Equals(name, "costeo", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return table.Columns.Contains("A [cm]") &&
               table.Columns.Contains("B [cm]") &&
               table.Columns.Contains("h [cm]") &&
               table.Columns.Contains("Volumen [m3]");
    }

    private static bool IsObjSheet(string name, DataTable table)
    {
        if (!string.Equals(name, "OBJ.explorer", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return table.Columns.Contains("A [cm]") &&
               table.Columns.Contains("B [cm]") &&
               table.Columns.Contains("h [cm]") &&
               table.Columns.Contains("Vol [m³]") &&
               table.Columns.Contains("Peso [Kg]");
    }

    /// <summary>
    /// Gets or creates the styles part. A new part starts with one font, fills None and Gray125,
    /// one border and one default cell format. For an existing stylesheet, it adds any of these
    /// collections that are missing. It then makes sure three custom number formats and matching
    /// cell formats exist, and returns their indices.
    /// </summary>
    private static NumberStyles EnsureNumberStyles(WorkbookPart workbookPart)
    {
        WorkbookStylesPart stylesPart;
        if (workbookPart.WorkbookStylesPart is null)
        {
            stylesPart = workbookPart.AddNewPart<WorkbookStylesPart>();
            stylesPart.Stylesheet = new Stylesheet(
                new Fonts(new Font()),
                new Fills(new Fill(new PatternFill { PatternType = PatternValues.None }), new Fill(new PatternFill { PatternType = PatternValues.Gray125 })),
                new Borders(new Border()),
                new CellStyleFormats(new CellFormat()),
                new CellFormats(new CellFormat()));
        }
        else
        {
            stylesPart = workbookPart.WorkbookStylesPart;
        }

        // This covers a styles part that exists but has no stylesheet yet.
        var stylesheet = stylesPart.Stylesheet ??= new Stylesheet();
        if (stylesheet.Fonts is null)
        {
            stylesheet.Fonts = new Fonts(new Font());
        }

        if (stylesheet.Fills is null)
        {
            stylesheet.Fills = new Fills(new Fill(new PatternFill { PatternType = PatternValues.None }), new Fill(new PatternFill { PatternType = PatternValues.Gray125 }));
        }

        if (stylesheet.Borders is null)
        {
            stylesheet.Borders = new Borders(new Border());
        }

        if (stylesheet.CellStyleFormats is null)
        {
            stylesheet.CellStyleFormats = new CellStyleFormats(new CellFormat());
        }

        if (stylesheet.CellFormats is null)
        {
            stylesheet.CellFormats = new CellFormats(new CellFormat());
        }

        if (stylesheet.NumberingFormats is null)
        {
            stylesheet.NumberingFormats = new NumberingFormats();
        }

        // The number formats are created before the cell formats because each cell format refers
        // to its number format by id. Custom ids start at 164, since lower ids are built-in
        // formats in SpreadsheetML.
        var oneDecimalFormatId = EnsureNumberFormat(stylesheet.NumberingFormats, "0.0", 164);
        var twoDecimalFormatId = EnsureNumberFormat(stylesheet.NumberingFormats, "0.00", 165);
        var upToTwoDecimalFormatId = EnsureNumberFormat(stylesheet.NumberingFormats, "0.##", 166);
        var oneDecimalStyleIndex = EnsureNumberCellFormat(stylesheet.CellFormats, oneDecimalFormatId);
        var twoDecimalStyleIndex = EnsureNumberCellFormat(stylesheet.CellFormats, twoDecimalFormatId);
        var upToTwoDecimalStyleIndex = EnsureNumberCellFormat(stylesheet.CellFormats, upToTwoDecimalFormatId);
        stylesPart.Stylesheet.Save();
        return new NumberStyles(oneDecimalStyleIndex, twoDecimalStyleIndex, upToTwoDecimalStyleIndex);
    }

    /// <summary>
    /// Reuses a format whose code matches exactly. Otherwise it takes the first free id starting at
    /// preferredId: if 164 and 165 are used by other codes, a request for 164 gets 165 if free, or
    /// 166 if not. A matching format with no id returns preferredId.
    /// </summary>
    private static uint EnsureNumberFormat(NumberingFormats numberingFormats, string formatCode, uint preferredId)
    {
        foreach (var format in numberingFormats.Elements<NumberingFormat>())
        {
            if (string.Equals(format.FormatCode?.Value, formatCode, StringComparison.Ordinal))
            {
                return format.NumberFormatId?.Value ?? preferredId;
            }
        }

        var existingIds = numberingFormats
            .Elements<NumberingFormat>()
            .Select(format => format.NumberFormatId?.Value ?? 0U)
            .ToHashSet();

        var numberFormatId = preferredId;
        while (existingIds.Contains(numberFormatId))
        {
            numberFormatId++;
        }

        numberingFormats.Append(new NumberingFormat
        {
            NumberFormatId = numberFormatId,
            FormatCode = formatCode
        });
        // The Count attribute is kept equal to the number of child elements after every append.
        numberingFormats.Count = (uint)numberingFormats.ChildElements.Count;
        return numberFormatId;
    }

    /// <summary>
    /// The returned value is the format's position in CellFormats, which is what Cell.StyleIndex
    /// refers to. An existing entry is reused only if it sets ApplyNumberFormat to true; otherwise
    /// a new entry is appended and its index is count minus one.
    /// </summary>
    private static uint EnsureNumberCellFormat(CellFormats cellFormats, uint numberFormatId)
    {
        uint index = 0;
        foreach (var format in cellFormats.Elements<CellFormat>())
        {
            if ((format.NumberFormatId?.Value ?? 0U) == numberFormatId && (format.ApplyNumberFormat?.Value ?? false))
            {
                return index;
            }

            index++;
        }

        cellFormats.Append(new CellFormat
        {
            NumberFormatId = numberFormatId,
            ApplyNumberFormat = true
        });
        cellFormats.Count = (uint)cellFormats.ChildElements.Count;
        return (uint)(cellFormats.ChildElements.Count - 1);
    }

    /// <summary>
    /// Sets up the stylesheet in the same way as EnsureNumberStyles. It then reuses the first cell
    /// format with left horizontal alignment and ApplyAlignment set to true, or appends one. Either
    /// method can run first, because each searches the existing formats before adding.
    /// </summary>
    private static uint EnsureLeftAlignStyle(WorkbookPart workbookPart)
    {
        WorkbookStylesPart stylesPart;
        if (workbookPart.WorkbookStylesPart is null)
        {
            stylesPart = workbookPart.AddNewPart<WorkbookStylesPart>();
            stylesPart.Stylesheet = new Stylesheet(
                new Fonts(new Font()),
                new Fills(new Fill(new PatternFill { PatternType = PatternValues.None }), new Fill(new PatternFill { PatternType = PatternValues.Gray125 })),
                new Borders(new Border()),
                new CellStyleFormats(new CellFormat()),
                new CellFormats(new CellFormat()));
        }
        else
        {
            stylesPart = workbookPart.WorkbookStylesPart;
        }

        var stylesheet = stylesPart.Stylesheet ??= new Stylesheet();
        if (stylesheet.Fonts is null)
        {
            stylesheet.Fonts = new Fonts(new Font());
        }

        if (stylesheet.Fills is null)
        {
            stylesheet.Fills = new Fills(new Fill(new PatternFill { PatternType = PatternValues.None }), new Fill(new PatternFill { PatternType = PatternValues.Gray125 }));
        }

        if (stylesheet.Borders is null)
        {
            stylesheet.Borders = new Borders(new Border());
        }

        if (stylesheet.CellStyleFormats is null)
        {
            stylesheet.CellStyleFormats = new CellStyleFormats(new CellFormat());
        }

        if (stylesheet.CellFormats is null)
        {
            stylesheet.CellFormats = new CellFormats(new CellFormat());
        }

        uint styleIndex = 0;
        foreach (var format in stylesheet.CellFormats.Elements<CellFormat>())
        {
            var alignment = format.Alignment;
            if (alignment is not null && alignment.Horizontal?.Value == HorizontalAlignmentValues.Left && (format.ApplyAlignment?.Value ?? false))
            {
                return styleIndex;
            }

            styleIndex++;
        }

        stylesheet.CellFormats.Append(new CellFormat
        {
            Alignment = new Alignment { Horizontal = HorizontalAlignmentValues.Left },
            ApplyAlignment = true
        });
        stylesheet.CellFormats.Count = (uint)stylesheet.CellFormats.ChildElements.Count;
        stylesPart.Stylesheet.Save();

        return (uint)(stylesheet.CellFormats.ChildElements.Count - 1);
    }

    /// <summary>
    /// Turns a 1-based column number into letters. For 28: (27 % 26) = 1 gives 'B' and the value
    /// becomes 1; then 0 gives 'A'; the result is "AB". Zero or a negative number returns an empty
    /// string.
    /// </summary>
    private static string GetColumnName(int columnIndex)
    {
        var value = columnIndex;
        var columnName = string.Empty;
        while (value > 0)
        {
            var remainder = (value - 1) % 26;
            columnName = Convert.ToChar('A' + remainder) + columnName;
            value = (value - remainder) / 26;
        }

        return columnName;
    }

    /// <summary>
    /// Removes the characters Excel forbids in sheet names and cuts the name to 31 characters. A
    /// name that is blank at the start or after cleaning becomes "Sheet{sheetId}". Duplicates are
    /// found by comparing against earlier sheets without regard to case, and get numbered suffixes:
    /// if "Datos" exists, the name becomes "Datos_1", then "Datos_2".
    /// </summary>
    private static string SanitizeSheetName(string name, Sheets sheets, uint sheetId)
    {
        var candidate = string.IsNullOrWhiteSpace(name) ? $"Sheet{sheetId}" : name.Trim();
        var invalid = new[] { '[', ']', '*', '?', '/', '\\', ':' };
        var cleaned = new string(candidate.Where(ch => !invalid.Contains(ch)).ToArray());

        if (cleaned.Length > 31)
        {
            cleaned = cleaned[..31];
        }

        if (string.IsNullOrWhiteSpace(cleaned))
        {
            cleaned = $"Sheet{sheetId}";
        }

        var existing = sheets
            .Cast<Sheet>()
            .Select(s => s.Name?.Value ?? string.Empty)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (!existing.Contains(cleaned))
        {
            return cleaned;
        }

        var suffix = 1;
        // The base is cut to 28 characters so a suffix such as "_1" still fits within 31.
        var baseName = cleaned.Length > 28 ? cleaned[..28] : cleaned;
        var next = $"{baseName}_{suffix}";
        while (existing.Contains(next))
        {
            suffix++;
            next = $"{baseName}_{suffix}";
        }

        return next;
    }

    /// <summary>
    /// Quotes a CSV field only when it contains a quote, a comma or a line break, and doubles any
    /// quotes inside it, so a"b becomes "a""b".
    /// </summary>
    private static string Escape(string value)
    {
        if (value.Contains('"') || value.Contains(',') || value.Contains('\n') || value.Contains('\r'))
        {
            var escaped = value.Replace("\"", "\"\"");
            return $"\"{escaped}\"";
        }

        return value;
    }

    /// <summary>
    /// Every value is written as a string cell; AppendRow is used for header rows and for the
    /// WriteXlsx rows.
    /// </summary>
    private static void AppendRow(SheetData sheetData, params string[] values)
    {
        var row = new Row();
        foreach (var value in values)
        {
            row.Append(CreateCell(value, typeof(string)));
        }

        sheetData.Append(row);
    }

    /// <summary>
    /// The cell type is chosen from the column's declared type, not from the runtime type of the
    /// value. Null and DBNull become empty string cells. The listed numeric types are written with
    /// the invariant culture, so 1.5 is stored as "1.5" as SpreadsheetML expects. Booleans become
    /// "1" or "0". Any other type, including byte or DateTime, becomes text in the current culture.
    /// </summary>
    private static Cell CreateCell(object? value, Type dataType)
    {
        if (value is null || value == DBNull.Value)
        {
            return new Cell { DataType = CellValues.String, CellValue = new CellValue(string.Empty) };
        }

        if (dataType == typeof(double) ||
            dataType == typeof(float) ||
            dataType == typeof(decimal) ||
            dataType == typeof(int) ||
            dataType == typeof(long) ||
            dataType == typeof(short) ||
            dataType == typeof(uint) ||
            dataType == typeof(ulong) ||
            dataType == typeof(ushort))
        {
            var invariantValue = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
            return new Cell { DataType = CellValues.Number, CellValue = new CellValue(invariantValue) };
        }

        if (dataType == typeof(bool))
        {
            var boolValue = (bool)value ? "1" : "0";
            return new Cell { DataType = CellValues.Boolean, CellValue = new CellValue(boolValue) };
        }

        var stringValue = Convert.ToString(value, System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
        return new Cell
        {
            DataType = CellValues.String,
            CellValue = new CellValue(stringValue)
        };
    }

    /// <summary>
    /// Holds the CellFormats indices for the one-decimal, two-decimal and up-to-two-decimal
    /// formats, used as StyleIndex values on cells.
    /// </summary>
    private sealed record NumberStyles(uint OneDecimalStyleIndex, uint TwoDecimalStyleIndex, uint UpToTwoDecimalStyleIndex);
}
