/*
 * Converts takeoff and budget rows into string-only DataTables for export and reads takeoff rows
 * back from the first worksheet of an Excel file using the OpenXML SDK. It also merges APU
 * resource lines into usage rows, and it drives the APU catalog grid and the quick-search box with
 * its suggestion list. Quick search relies on shared flags. _loading and
 * _suppressApuQuickSearchLookup stop text changes from triggering lookups while the panel writes
 * the grid or the box itself. _suppressApuQuickSearchCommit lets arrow keys move the suggestion
 * selection without loading an APU. Each catalog button handler reads the APU code from the
 * clicked element's Tag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using NorviLin.Core.Dto;
using NorviLin.Core.Services.Apu;
namespace NorviLin.UI.Panels;

public partial class ApuPanel
{
        /// <summary>
        /// Every column is a string, and numbers are formatted with the invariant culture, so the
        /// decimal point is always '.'. "0.###" drops trailing zeros: 12.50 becomes "12.5" and
        /// 3.14159 becomes "3.142". The headers ID, Elemento, A/B/H, Cant, fe, Ratio and Vinculada
        /// are the same names ReadTakeoffRowsFromExcel looks up.
        /// </summary>
        private DataTable BuildTakeoffExportTable()
        {
            var table = new DataTable();
            table.Columns.Add("Item", typeof(string));
            table.Columns.Add("ID", typeof(string));
            table.Columns.Add("Elemento", typeof(string));
            table.Columns.Add("A [cm]", typeof(string));
            table.Columns.Add("B [cm]", typeof(string));
            table.Columns.Add("H [cm]", typeof(string));
            table.Columns.Add("Cant [und]", typeof(string));
            table.Columns.Add("Volumen [m3]", typeof(string));
            table.Columns.Add("fe [kg]", typeof(string));
            table.Columns.Add("Ratio [kg/m3]", typeof(string));
            table.Columns.Add("Area molde [m2]", typeof(string));
            table.Columns.Add("Volumen total [m3]", typeof(string));
            table.Columns.Add("fe total [kg]", typeof(string));
            table.Columns.Add("Molde total [m2]", typeof(string));
            table.Columns.Add("Vinculada", typeof(string));

            // Adds one table row per row returned by GetCurrentTakeoffContractRows, in the same
            // order.
            foreach (var row in GetCurrentTakeoffContractRows())
            {
                var r = table.NewRow();
                r["Item"] = row.Item.ToString(CultureInfo.InvariantCulture);
                r["ID"] = row.Id;
                r["Elemento"] = row.Elemento;
                r["A [cm]"] = row.A.ToString("0.###", CultureInfo.InvariantCulture);
                r["B [cm]"] = row.B.ToString("0.###", CultureInfo.InvariantCulture);
                r["H [cm]"] = row.H.ToString("0.###", CultureInfo.InvariantCulture);
                r["Cant [und]"] = row.Cantidad.ToString("0.###", CultureInfo.InvariantCulture);
                // Volumes, steel, ratio and mold areas keep up to six decimals, while dimensions
                // and quantity keep three.
                r["Volumen [m3]"] = row.VolumenUnitario.ToString("0.######", CultureInfo.InvariantCulture);
                r["fe [kg]"] = row.FeUnitario.ToString("0.######", CultureInfo.InvariantCulture);
                r["Ratio [kg/m3]"] = row.RatioKgM3.ToString("0.######", CultureInfo.InvariantCulture);
                r["Area molde [m2]"] = row.MoldeUnitario.ToString("0.######", CultureInfo.InvariantCulture);
                r["Volumen total [m3]"] = row.VolumenTotal.ToString("0.######", CultureInfo.InvariantCulture);
                r["fe total [kg]"] = row.FeTotal.ToString("0.######", CultureInfo.InvariantCulture);
                r["Molde total [m2]"] = row.MoldeTotal.ToString("0.######", CultureInfo.InvariantCulture);
                // The link flag is written as "1" or "0". The reader passes this column to
                // ParseBool.
                r["Vinculada"] = row.IsLinkedToCosteo ? "1" : "0";
                table.Rows.Add(r);
            }

            return table;
        }

        /// <summary>
        /// Exports _budget in its current order. Null source type or piece key become empty
        /// strings, and all numbers use three decimals with the invariant culture.
        /// </summary>
        private DataTable BuildBudgetExportTable()
        {
            var table = new DataTable();
            table.Columns.Add("Item", typeof(string));
            table.Columns.Add("Origen", typeof(string));
            table.Columns.Add("Pieza", typeof(string));
            table.Columns.Add("Cant.", typeof(string));
            table.Columns.Add("Desc.", typeof(string));
            table.Columns.Add("P.U.", typeof(string));
            table.Columns.Add("Total", typeof(string));

            foreach (var row in _budget)
            {
                var r = table.NewRow();
                r["Item"] = row.Item.ToString(CultureInfo.InvariantCulture);
                r["Origen"] = row.SourceType ?? string.Empty;
                r["Pieza"] = row.PieceKey ?? string.Empty;
                r["Cant."] = row.Cantidad.ToString("0.###", CultureInfo.InvariantCulture);
                r["Desc."] = row.Discount.ToString("0.###", CultureInfo.InvariantCulture);
                r["P.U."] = row.PrecioUnitario.ToString("0.###", CultureInfo.InvariantCulture);
                r["Total"] = row.Total.ToString("0.###", CultureInfo.InvariantCulture);
                table.Rows.Add(r);
            }

            return table;
        }

        /// <summary>
        /// Opens the file read-only and reads only the first sheet, taking its first row as the
        /// header. An empty list comes back when the workbook has no sheets, no worksheet part for
        /// the first sheet, no SheetData, or no rows.
        /// </summary>
        private List<TakeoffRowVm> ReadTakeoffRowsFromExcel(string filePath)
        {
            var rows = new List<TakeoffRowVm>();
            using var doc = SpreadsheetDocument.Open(filePath, false);
            var wbPart = doc.WorkbookPart;
            if (wbPart?.Workbook?.Sheets == null)
                return rows;

            var sheet = wbPart.Workbook.Sheets.Elements<Sheet>().FirstOrDefault();
            if (sheet == null)
                return rows;

            if (wbPart.GetPartById(sheet.Id!) is not WorksheetPart wsPart)
                return rows;

            var sheetData = wsPart.Worksheet.Elements<SheetData>().FirstOrDefault();
            if (sheetData == null)
                return rows;

            var excelRows = sheetData.Elements<Row>().ToList();
            if (excelRows.Count == 0)
                return rows;

            var headerValues = ReadExcelRowValues(wbPart, excelRows[0]);
            // Maps each trimmed, non-blank header to its zero-based column index, ignoring case.
            // Two headers that match after trimming make ToDictionary throw.
            var map = headerValues
                .Select((h, idx) => new { h, idx })
                .Where(x => !string.IsNullOrWhiteSpace(x.h))
                .ToDictionary(x => x.h.Trim(), x => x.idx, StringComparer.OrdinalIgnoreCase);

            // Returns -1 for a missing header, and get turns -1 into an empty string, so a missing
            // column reads as blank.
            int col(string name) => map.TryGetValue(name, out var c) ? c : -1;

            // Computed columns such as volumes, mold areas and totals are not read back. Each row
            // sets UseImportedComputed to false and is recalculated instead.
            int iId = col("ID");
            int iElemento = col("Elemento");
            int iA = col("A [cm]");
            int iB = col("B [cm]");
            int iH = col("H [cm]");
            int iCant = col("Cant [und]");
            int iFe = col("fe [kg]");
            int iRatio = col("Ratio [kg/m3]");
            int iVinc = col("Vinculada");

            foreach (var excelRow in excelRows.Skip(1))
            {
                var values = ReadExcelRowValues(wbPart, excelRow);

                // Guards against rows shorter than the header, since trailing empty cells may be
                // absent from the file.
                string get(int idx) => idx >= 0 && idx < values.Count ? values[idx] : string.Empty;

                var elemento = get(iElemento).Trim();
                // A blank element name falls back to "Elemento" so that every imported row has a
                // label.
                if (string.IsNullOrWhiteSpace(elemento))
                    elemento = "Elemento";

                // Quantity is clamped at zero, so "-3" imports as 0.
                var row = new TakeoffRowVm
                {
                    Id = get(iId).Trim(),
                    Elemento = elemento,
                    A = ParseDouble(get(iA)),
                    B = ParseDouble(get(iB)),
                    H = ParseDouble(get(iH)),
                    Cantidad = Math.Max(0d, ParseDouble(get(iCant))),
                    IsLinkedToCosteo = ParseBool(get(iVinc)),
                    UseImportedComputed = false
                };

                // Ratio wins over a manual weight. For example, ratio 80 with fe 120 gives Ratio
                // mode at 80, ratio 0 with fe 120 gives Manual mode at 120, and both zero give
                // Ratio mode at 0. An exported row with a positive ratio therefore comes back in
                // Ratio mode.
                var ratio = ParseDouble(get(iRatio));
                var fe = ParseDouble(get(iFe));
                if (ratio > 0d)
                {
                    row.FeMode = "Ratio";
                    row.RatioKgM3 = ratio;
                }
                else if (fe > 0d)
                {
                    row.FeMode = "Manual";
                    row.FeKgUnit = fe;
                }
                else
                {
                    row.FeMode = "Ratio";
                    row.RatioKgM3 = 0d;
                }

                // Recalculates only after FeMode and its value are set, so derived values use the
                // chosen mode.
                row.Recalculate();
                rows.Add(row);
            }

            return rows;
        }

        /// <summary>
        /// Empty cells may be absent from a row, so each cell's reference letters are turned into a
        /// 1-based column number and the list is padded with empty strings. This keeps a value's
        /// index equal to its column index. For "C5", colIndex is 3, two blanks are added first,
        /// and the value lands at index 2. For "AB7", the count is 1, then 1*26+2 = 28. A cell with
        /// no reference is simply appended.
        /// </summary>
        private static List<string> ReadExcelRowValues(WorkbookPart workbookPart, Row row)
        {
            var values = new List<string>();
            foreach (var cell in row.Elements<Cell>())
            {
                var reference = cell.CellReference?.Value;
                if (!string.IsNullOrEmpty(reference))
                {
                    var colIndex = 0;
                    foreach (var ch in reference)
                    {
                        if (!char.IsLetter(ch))
                            break;
                        colIndex = colIndex * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
                    }
                    while (values.Count < colIndex - 1)
                        values.Add(string.Empty);
                }
                values.Add(ReadExcelCellText(workbookPart, cell));
            }
            return values;
        }

        /// <summary>
        /// Shared-string cells store an index into the workbook's string table. A non-numeric index
        /// is returned as-is, and a missing table or out-of-range index gives an empty string. Any
        /// other type returns the stored text, not the formatted display value.
        /// </summary>
        private static string ReadExcelCellText(WorkbookPart workbookPart, Cell cell)
        {
            var raw = cell.CellValue?.Text ?? string.Empty;
            var type = cell.DataType?.Value;

            if (type == CellValues.SharedString)
            {
                if (!int.TryParse(raw, out var idx))
                    return raw;

                var sst = workbookPart.SharedStringTablePart?.SharedStringTable;
                // ElementAtOrDefault walks the table items from the start for each shared-string
                // cell.
                return sst?.Elements<SharedStringItem>().ElementAtOrDefault(idx)?.InnerText ?? string.Empty;
            }

            return raw;
        }

        private static double UnitScaleToCentimeters(RhinoDoc doc, double valueInDocUnits)
        {
            // UnitScale(from, to) => factor from source unit to target unit.
            var factorToCm = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Centimeters);
            // For example, a model in meters gives a factor of 100, so 2.5 becomes 250 cm.
            return valueInDocUnits * factorToCm;
        }

    // Shared resource formatting helper
    private static void AccumulateUsage(
        ObservableCollection<UsageRowVm> target,
        IEnumerable<ApuResourceItem> source,
        double factor,
        string usageType)
    {
        // Merges resources into target, one row per description, unit and kind (compared ignoring
        // case), scaling every quantity and cost by factor. Values are stored as text with EsCl:
        // FQty keeps three decimals, FPct two, and FInt rounds to a whole number with group
        // separators.
        string FQty(double v) => Math.Round(v, 3).ToString("0.###", EsCl);
        string FPct(double v) => Math.Round(v, 2).ToString("0.##", EsCl);
        string FInt(double v) => Math.Round(v, 0).ToString("N0", EsCl);

        foreach (var r in source)
        {
            // Negative base quantities count as zero, and a line whose scaled quantity is not
            // positive (including when factor ≤ 0) is skipped.
            var cantidadBase = Math.Max(0, r.Cantidad);
            var cantidad = cantidadBase * factor;
            if (cantidad <= 0)
                continue;
            var subtotal = CalculateResourceTotal(usageType, r) * factor;
            // Labor crew-days are quantity / FactorA; for example, 4 / 8 gives 0.5. The guard
            // returns 0 when FactorA ≤ 0 to avoid dividing by zero. The yield quantity is computed
            // for labor too but stored only for equipment.
            var manoObraCantidadRealHd = usageType == "labor" && r.FactorA > 0
                ? cantidad / r.FactorA
                : 0;
            var equipoCantidadRend = usageType != "materials" && r.FactorA > 0
                ? cantidad / r.FactorA
                : 0;
            // Equipment daily cost is FactorB × Extra.
            var equipoCostoDia = usageType == "equipment"
                ? r.FactorB * r.Extra
                : 0;
            // Labor wage total is crew-days × FactorB, and the social charge is that total × Extra
            // / 100. For example, 0.5 × 100000 = 50000, and with Extra 50 the charge is 25000.
            var manoObraTotalJornal = usageType == "labor" ? manoObraCantidadRealHd * r.FactorB : 0;
            var manoObraTotalCostoLs = usageType == "labor" ? (manoObraTotalJornal * r.Extra / 100.0) : 0;

            // Looks for a row already holding the same description, unit and kind.
            var existing = target.FirstOrDefault(x => string.Equals(x.Descripcion, r.Descripcion, StringComparison.OrdinalIgnoreCase)
                                                     && string.Equals(x.Unidad, r.Unidad, StringComparison.OrdinalIgnoreCase)
                                                     && string.Equals(x.Kind, usageType, StringComparison.OrdinalIgnoreCase));

            if (existing == null)
            {
                // The price column comes from FactorB for materials and labor, and from Extra for
                // equipment. Waste (Desp) applies only to materials, and columns that do not apply
                // to the kind show "-".
                target.Add(new UsageRowVm
                {
                    Kind = usageType,
                    Descripcion = r.Descripcion,
                    Cantidad = FQty(cantidad),
                    Unidad = r.Unidad,
                    Precio = FInt(usageType == "materials" ? r.FactorB : usageType == "equipment" ? r.Extra : r.FactorB),
                    Desp = usageType == "materials" ? FPct(r.FactorA) : "-",
                    Subtotal = FInt(subtotal),

                    // Equipment extra
                    RendUndDia = usageType == "materials" ? "-" : FPct(r.FactorA),
                    CopDep = usageType == "equipment" ? Math.Round(r.FactorB, 6).ToString("0.######", EsCl) : "-",
                    CantidadRend = usageType == "equipment" ? FQty(equipoCantidadRend) : "-",
                    CostoDia = usageType == "equipment" ? FInt(equipoCostoDia) : "-",

                    // Labor extra
                    CantidadRealHd = usageType == "labor" ? FQty(manoObraCantidadRealHd) : "-",
                    Jornal = usageType == "labor" ? FInt(r.FactorB) : "-",
                    Ls = usageType == "labor" ? FPct(r.Extra) : "-",
                    TotalJornal = usageType == "labor" ? FInt(manoObraTotalJornal) : "-",
                    TotalCostoLs = usageType == "labor" ? FInt(manoObraTotalCostoLs) : "-"
                });
                continue;
            }

            // Rows hold formatted strings, so each merge parses the stored, already rounded value
            // back, adds the new amount and formats the sum again.
            var oldQty = ParseDouble(existing.Cantidad);
            var newQty = oldQty + cantidad;
            existing.Cantidad = FQty(newQty);
            existing.Subtotal = FInt(ParseDouble(existing.Subtotal) + subtotal);

            if (usageType == "equipment")
            {
                existing.CantidadRend = FQty(ParseDouble(existing.CantidadRend) + equipoCantidadRend);
                // Daily cost is a rate, so it is replaced rather than summed.
                existing.CostoDia = FInt(equipoCostoDia);
            }

            if (usageType == "labor")
            {
                existing.CantidadRealHd = FQty(ParseDouble(existing.CantidadRealHd) + manoObraCantidadRealHd);
                existing.TotalJornal = FInt(ParseDouble(existing.TotalJornal) + manoObraTotalJornal);
                existing.TotalCostoLs = FInt(ParseDouble(existing.TotalCostoLs) + manoObraTotalCostoLs);
            }
        }
    }

    /// <summary>
    /// Takes the code as the text before the first " - " and finds the APU with that code, ignoring
    /// case. "C-101 - Muro" yields "C-101", because the hyphen inside the code has no spaces around
    /// it. Null comes back for blank text, text with no separator, or text that starts with one.
    /// </summary>
    private ApuDefinition? FindApuByBudgetDescription(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        var dash = text.IndexOf(" - ", StringComparison.Ordinal);
        if (dash <= 0)
            return null;

        var code = text.Substring(0, dash).Trim();
        return _apus.FirstOrDefault(a => string.Equals(a.Codigo, code, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// _loading is set while ItemsSource is replaced, so quick-search refresh and text-change
    /// handlers that check it do nothing during the rebuild. The selection summary, code lookup and
    /// suggestions are refreshed only after the flag is cleared.
    /// </summary>
    private void RefreshApuCatalogGrid()
    {
        _loading = true;
        ApuCatalogGrid.ItemsSource = _apuCatalogService.List(_apus)
            .Select(ToCatalogVm)
            .ToList();
        _loading = false;
        UpdateApuCatalogBulkSelectionSummary();
        RefreshApuCodeLookup();
        RefreshApuQuickSearchSuggestions();
    }

    /// <summary>
    /// Clears the old suggestions first. Terms shorter than two characters hide the list.
    /// </summary>
    private void RefreshApuQuickSearchSuggestions()
    {
        if (_loading || _suppressApuQuickSearchLookup)
            return;

        var term = (ApuQuickSearchTextBox.Text ?? string.Empty).Trim();
        _apuQuickSearchSuggestions.Clear();

        if (term.Length < 2)
        {
            ApuQuickSearchSuggestionsListBox.Visibility = Visibility.Collapsed;
            return;
        }

        // Keeps matching APUs and orders them by score, then code, then name, keeping the top
        // three.
        foreach (var suggestion in _apus
                     .Select(apu => new
                     {
                         Apu = apu,
                         Score = GetApuQuickSearchScore(apu, term)
                     })
                     .Where(x => x.Score < int.MaxValue)
                     .OrderBy(x => x.Score)
                     .ThenBy(x => x.Apu.Codigo, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(x => x.Apu.Nombre, StringComparer.OrdinalIgnoreCase)
                     .Take(3)
                     .Select(x => new ApuQuickSearchSuggestionVm
                     {
                         Codigo = x.Apu.Codigo,
                         Nombre = x.Apu.Nombre,
                         Unidad = x.Apu.Unidad
                     })
                     .ToList())
        {
            _apuQuickSearchSuggestions.Add(suggestion);
        }

        // The list shows only when at least one APU matched.
        ApuQuickSearchSuggestionsListBox.Visibility = _apuQuickSearchSuggestions.Count > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Ranks matches, ignoring case: 0 when the code starts with the term, 1 when the code contains
    /// it, 2 when the name starts with it, 3 when the name contains it. int.MaxValue means no match
    /// and is filtered out. For the term "mu", code "MU-01" scores 0, and name "Muro" under code
    /// "A1" scores 2.
    /// </summary>
    private static int GetApuQuickSearchScore(ApuDefinition apu, string term)
    {
        var code = (apu.Codigo ?? string.Empty).Trim();
        var name = (apu.Nombre ?? string.Empty).Trim();

        if (code.StartsWith(term, StringComparison.OrdinalIgnoreCase))
            return 0;

        if (code.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)
            return 1;

        if (name.StartsWith(term, StringComparison.OrdinalIgnoreCase))
            return 2;

        if (name.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)
            return 3;

        return int.MaxValue;
    }

    private void OnApuQuickSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_loading || _suppressApuQuickSearchLookup)
            return;

        // Stop followed by Start restarts the interval on each keystroke, so the timer elapses
        // only after typing pauses.
        _apuQuickSearchDebounceTimer.Stop();
        _apuQuickSearchDebounceTimer.Start();
    }

    private void OnApuQuickSearchPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        HandleApuQuickSearchKeyNavigation(e);
    }

    private void OnApuQuickSearchSuggestionSelected(object sender, SelectionChangedEventArgs e)
    {
        // Set while arrow keys move the selection, so browsing the list does not load an APU.
        if (_suppressApuQuickSearchCommit)
            return;

        if (ApuQuickSearchSuggestionsListBox.SelectedItem is not ApuQuickSearchSuggestionVm suggestion)
            return;

        CommitApuQuickSearchSuggestion(suggestion);
    }

    private void OnApuQuickSearchLostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        if (sender is not TextBox)
            return;

        // Focus moving into the text box or suggestion list (or anything inside them) keeps the
        // list open, so clicking a suggestion still works.
        if (System.Windows.Input.Keyboard.FocusedElement is DependencyObject focused && IsDescendantOfApuQuickSearchResults(focused))
            return;

        CloseApuQuickSearchSuggestions();
    }

    private void HandleApuQuickSearchKeyNavigation(System.Windows.Input.KeyEventArgs e)
    {
        // With no visible suggestions, only Escape is acted on, and the key is not marked handled.
        if (ApuQuickSearchSuggestionsListBox.Visibility != Visibility.Visible || ApuQuickSearchSuggestionsListBox.Items.Count == 0)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                CloseApuQuickSearchSuggestions();
            }
            return;
        }

        if (e.Key == System.Windows.Input.Key.Down)
        {
            // The flag stops the SelectionChanged caused by the index change from committing.
            // finally clears it even if the change throws. From no selection Down goes to 0, and
            // it stops at the last item.
            _suppressApuQuickSearchCommit = true;
            try
            {
                var nextIndex = ApuQuickSearchSuggestionsListBox.SelectedIndex < 0
                    ? 0
                    : Math.Min(ApuQuickSearchSuggestionsListBox.SelectedIndex + 1, ApuQuickSearchSuggestionsListBox.Items.Count - 1);
                ApuQuickSearchSuggestionsListBox.SelectedIndex = nextIndex;
                ApuQuickSearchSuggestionsListBox.ScrollIntoView(ApuQuickSearchSuggestionsListBox.SelectedItem);
            }
            finally
            {
                _suppressApuQuickSearchCommit = false;
            }
            e.Handled = true;
            return;
        }

        if (e.Key == System.Windows.Input.Key.Up)
        {
            _suppressApuQuickSearchCommit = true;
            try
            {
                // Up from the first item or from no selection stays at 0.
                var nextIndex = ApuQuickSearchSuggestionsListBox.SelectedIndex <= 0 ? 0 : ApuQuickSearchSuggestionsListBox.SelectedIndex - 1;
                ApuQuickSearchSuggestionsListBox.SelectedIndex = nextIndex;
                ApuQuickSearchSuggestionsListBox.ScrollIntoView(ApuQuickSearchSuggestionsListBox.SelectedItem);
            }
            finally
            {
                _suppressApuQuickSearchCommit = false;
            }
            e.Handled = true;
            return;
        }

        if (e.Key == System.Windows.Input.Key.Enter)
        {
            // Enter with nothing selected commits the first suggestion.
            var suggestion = ApuQuickSearchSuggestionsListBox.SelectedItem as ApuQuickSearchSuggestionVm
                            ?? ApuQuickSearchSuggestionsListBox.Items[0] as ApuQuickSearchSuggestionVm;
            if (suggestion != null)
            {
                CommitApuQuickSearchSuggestion(suggestion);
            }
            e.Handled = true;
            return;
        }

        if (e.Key == System.Windows.Input.Key.Escape)
        {
            CloseApuQuickSearchSuggestions();
            e.Handled = true;
        }
    }

    private void CommitApuQuickSearchSuggestion(ApuQuickSearchSuggestionVm suggestion)
    {
        // Writing the text fires TextChanged, and this flag stops that from restarting the lookup.
        // The box then shows "code | name".
        _suppressApuQuickSearchLookup = true;
        try
        {
            ApuQuickSearchTextBox.Text = $"{suggestion.Codigo} | {suggestion.Nombre}";
            ApuQuickSearchSuggestionsListBox.Visibility = Visibility.Collapsed;
            ApuQuickSearchSuggestionsListBox.SelectedItem = null;
        }
        finally
        {
            _suppressApuQuickSearchLookup = false;
        }

        // Loads with forceReload so the same APU reloads. The status message is set only when
        // loading succeeds.
        if (LoadApuForEditing(suggestion.Codigo, forceReload: true))
        {
            ApuStatusTextBlock.Text = $"APU '{suggestion.Codigo}' cargado desde el buscador.";
        }
    }

    private void CloseApuQuickSearchSuggestions()
    {
        // Clears the collection as well as hiding the list, so stale suggestions do not come back.
        _apuQuickSearchSuggestions.Clear();
        ApuQuickSearchSuggestionsListBox.Visibility = Visibility.Collapsed;
        ApuQuickSearchSuggestionsListBox.SelectedItem = null;
    }

    private bool IsDescendantOfApuQuickSearchResults(DependencyObject current)
    {
        // Walks up the visual tree until it reaches the text box, the list box or the root.
        while (current != null)
        {
            if (ReferenceEquals(current, ApuQuickSearchTextBox) || ReferenceEquals(current, ApuQuickSearchSuggestionsListBox))
                return true;

            current = VisualTreeHelper.GetParent(current);
        }

        return false;
    }

    /// <summary>
    /// Returns false for a blank code, an unknown code, or the APU already selected (ignoring case)
    /// unless forceReload is true. Only a true result means the editor was loaded.
    /// </summary>
    private bool LoadApuByCode(string? code, bool forceReload = false)
    {
        var trimmedCode = (code ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmedCode))
            return false;

        var apu = _apuCatalogService.GetByCode(_apus, trimmedCode);
        if (apu == null)
            return false;
        if (!forceReload && string.Equals(_selectedApuCode, apu.Codigo, StringComparison.OrdinalIgnoreCase))
            return false;

        LoadApuIntoEditor(apu.Codigo);
        return true;
    }

    public bool LoadApuForEditing(string? code, bool forceReload = true)
    {
        // Switches the surface to APU mode only when the load succeeded.
        var loaded = LoadApuByCode(code, forceReload);
        if (loaded)
        {
            SelectSurfaceMode(SurfaceMode.Apu);
        }
        return loaded;
    }

    private void OnOpenApuCatalogBrowserClick(object sender, RoutedEventArgs e)
    {
        // Switches to the catalog tab and selects the current APU's row.
        ApuMainTabControl.SelectedItem = ApuCatalogTabItem;
        SelectApuCatalogRow(_selectedApuCode);
        ApuStatusTextBlock.Text = "Cat\u00e1logo APUs abierto.";
    }

    private void OnApuCatalogEditClick(object sender, RoutedEventArgs e)
    {
        // Catalog row buttons carry the APU code in Tag, and a click whose Tag is not a string is
        // ignored.
        if ((sender as FrameworkElement)?.Tag is not string code)
            return;

        OpenApuEditorWindow(code);
    }

    private void OnApuCatalogCopyClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not string code)
            return;

        // Selects the copy only when a non-blank code comes back.
        var copiedCode = DuplicateApuInCatalog(code, false);
        if (!string.IsNullOrWhiteSpace(copiedCode))
            SelectApuCatalogRow(copiedCode);
    }

    private void OnApuCatalogAddBudgetClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not string code)
            return;

        AddApuToBudgetByCode(code);
    }

    private void OnApuCatalogDeleteClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not string code)
            return;

        DeleteApuByCode(code);
        // Reselects whatever _selectedApuCode holds after the deletion.
        SelectApuCatalogRow(_selectedApuCode);
    }

    private void OnApuCatalogAddNewClick(object sender, RoutedEventArgs e)
    {
        // A null result means no APU was created, so nothing is selected.
        var created = CreateStandardApuInCatalog();
        if (created == null)
            return;

        SelectApuCatalogRow(created.Codigo);
    }

    private void OnApuCatalogSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only the bulk-selection summary depends on the grid selection.
        UpdateApuCatalogBulkSelectionSummary();
    }
}
