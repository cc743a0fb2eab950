/*
 * Fills the structure cost fields and a proportional bar chart, parses loosely formatted money
 * strings, and converts takeoff rows and piece-budget rows into one TakeoffContractRow shape. When
 * _takeoff holds rows, it is the source for lookups and persistence. When it is empty, rows are
 * derived from _pieceBudget with item numbers assigned by position. Summarize and expand
 * operations group rows by their trimmed Elemento name. They use a snapshot of earlier rows to
 * rebuild detail and always return freshly cloned rows. TryParseFlexibleNumber is the shared
 * parser behind the summary subtotals and the IVA rate.
 */
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Win32;
using NorviLin.Core.Dto;

using System;

using System.Linq;
using System.Windows.Input;
using NorviLin.Core.Services;

namespace NorviLin.UI.Panels
{
    public partial class ApuPanel : UserControl
    {
        /// <summary>
        /// Writes the seven totals into the reserved text boxes and sizes five chart columns.
        /// Direct is only shown as text, and sale is only the denominator for the percentages.
        /// Every control is null-checked, so calling this before the controls exist simply skips
        /// them.
        /// </summary>
        private void UpdateStructureReservedFields(
            double mat, double eq, double lab, double direct,
            double gg, double util, double sale)
        {
            // N0 rounds to whole units and inserts the group separators of the EsCl culture.
            string money(double v) => $"${v.ToString("N0", EsCl)}";

            if (ReservedMaterialsTextBox != null) ReservedMaterialsTextBox.Text = money(mat);
            if (ReservedEquipmentTextBox != null) ReservedEquipmentTextBox.Text = money(eq);
            if (ReservedLaborTextBox != null) ReservedLaborTextBox.Text = money(lab);
            if (ReservedDirectTextBox != null) ReservedDirectTextBox.Text = money(direct);
            if (ReservedGgTextBox != null) ReservedGgTextBox.Text = money(gg);
            if (ReservedUtilTextBox != null) ReservedUtilTextBox.Text = money(util);
            if (ReservedSaleTextBox != null) ReservedSaleTextBox.Text = money(sale);

            // Porcentajes para etiqueta interna.
            double denom = sale <= 0 ? 1.0 : sale;
            // Percentages are taken against sale, not against the sum of the five parts, so they
            // need not add up to 100. For example, mat 400 with sale 1000 gives 40%. A
            // non-positive sale uses a denominator of 1 to avoid dividing by zero.
            double matPct = Math.Round((mat / denom) * 100.0, 0);
            double eqPct = Math.Round((eq / denom) * 100.0, 0);
            double labPct = Math.Round((lab / denom) * 100.0, 0);
            double ggPct = Math.Round((gg / denom) * 100.0, 0);
            double utilPct = Math.Round((util / denom) * 100.0, 0);

            Brush FromHex(string hex) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));

            // With no sale, the chart shows a single full-width grey bar and collapses the other
            // four columns to zero width.
            if (sale <= 0)
            {
                if (ChartMatCol != null) ChartMatCol.Width = new GridLength(1.0, GridUnitType.Star);
                if (ChartEqCol != null) ChartEqCol.Width = new GridLength(0, GridUnitType.Star);
                if (ChartLabCol != null) ChartLabCol.Width = new GridLength(0, GridUnitType.Star);
                if (ChartGgCol != null) ChartGgCol.Width = new GridLength(0, GridUnitType.Star);
                if (ChartUtilCol != null) ChartUtilCol.Width = new GridLength(0, GridUnitType.Star);

                if (ChartMatBar != null) ChartMatBar.Background = FromHex("#5E636B");
                if (ChartEqBar != null) ChartEqBar.Background = Brushes.Transparent;
                if (ChartLabBar != null) ChartLabBar.Background = Brushes.Transparent;
                if (ChartGgBar != null) ChartGgBar.Background = Brushes.Transparent;
                if (ChartUtilBar != null) ChartUtilBar.Background = Brushes.Transparent;
            }
            else
            {
                // Star widths use the raw amounts, so the Grid splits space in proportion to them.
                // For example, amounts of 300 and 100 give a 3:1 split. The 0.1 floor keeps each
                // column visible and stops a zero or negative amount from reaching GridLength,
                // which does not accept negatives.
                if (ChartMatCol != null) ChartMatCol.Width = new GridLength(Math.Max(0.1, mat), GridUnitType.Star);
                if (ChartEqCol != null) ChartEqCol.Width = new GridLength(Math.Max(0.1, eq), GridUnitType.Star);
                if (ChartLabCol != null) ChartLabCol.Width = new GridLength(Math.Max(0.1, lab), GridUnitType.Star);
                if (ChartGgCol != null) ChartGgCol.Width = new GridLength(Math.Max(0.1, gg), GridUnitType.Star);
                if (ChartUtilCol != null) ChartUtilCol.Width = new GridLength(Math.Max(0.1, util), GridUnitType.Star);

                if (ChartMatBar != null) ChartMatBar.Background = FromHex("#4F81BD");
                if (ChartEqBar != null) ChartEqBar.Background = FromHex("#9BBB59");
                if (ChartLabBar != null) ChartLabBar.Background = FromHex("#8064A2");
                if (ChartGgBar != null) ChartGgBar.Background = FromHex("#F39C12");
                if (ChartUtilBar != null) ChartUtilBar.Background = FromHex("#C0504D");
            }

            if (ChartMatPctText != null) ChartMatPctText.Text = $"{matPct:0}%";
            if (ChartEqPctText != null) ChartEqPctText.Text = $"{eqPct:0}%";
            if (ChartLabPctText != null) ChartLabPctText.Text = $"{labPct:0}%";
            if (ChartGgPctText != null) ChartGgPctText.Text = $"{ggPct:0}%";
            if (ChartUtilPctText != null) ChartUtilPctText.Text = $"{utilPct:0}%";
        }

        /// <summary>
        /// For each of the three summary collections, shows either the grid or its empty-state text
        /// and writes a subtotal only when rows exist. Subtotal strings that cannot be parsed add 0
        /// to the sum.
        /// </summary>
        private void UpdateConsolidatedPlaceholders()
        {
            double SumSubtotal(IEnumerable<UsageRowVm> rows) =>
                rows.Sum(r => ParseFlexibleNumber(r.Subtotal));

            string Money(double v) => $"Subtotal: ${v.ToString("N0", EsCl)}";

            bool hasMaterials = _summaryMaterials.Count > 0;
            SummaryMaterialsGrid.Visibility = hasMaterials ? Visibility.Visible : Visibility.Collapsed;
            SummaryMaterialsEmptyText.Visibility = hasMaterials ? Visibility.Collapsed : Visibility.Visible;
            SummaryMaterialsSubtotalText.Text = hasMaterials ? Money(SumSubtotal(_summaryMaterials)) : string.Empty;

            bool hasEquipment = _summaryEquipment.Count > 0;
            SummaryEquipmentGrid.Visibility = hasEquipment ? Visibility.Visible : Visibility.Collapsed;
            SummaryEquipEmptyText.Visibility = hasEquipment ? Visibility.Collapsed : Visibility.Visible;
            SummaryEquipSubtotalText.Text = hasEquipment ? Money(SumSubtotal(_summaryEquipment)) : string.Empty;

            bool hasLabor = _summaryLabor.Count > 0;
            SummaryLaborGrid.Visibility = hasLabor ? Visibility.Visible : Visibility.Collapsed;
            SummaryLaborEmptyText.Visibility = hasLabor ? Visibility.Collapsed : Visibility.Visible;
            SummaryLaborSubtotalText.Text = hasLabor ? Money(SumSubtotal(_summaryLabor)) : string.Empty;
        }

        /// <summary>
        /// Normaliza un importe "humano" a double.
        /// </summary>
        private static double ParseFlexibleNumber(string text)
        {
            // A parse failure collapses to 0, so callers cannot tell "0" apart from unreadable
            // text.
            if (!TryParseFlexibleNumber(text, out var value))
                return 0;

            return value;
        }

        private static bool TryParseFlexibleNumber(string text, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text))
                return false;

            string s = text.Trim();
            // Removes "$" and "CLP" (case-insensitive), then keeps only digits, minus signs,
            // commas and dots. For example, "CLP $ 1.234,5" becomes "1.234,5".
            s = s.Replace("$", string.Empty).Replace("CLP", string.Empty, StringComparison.OrdinalIgnoreCase).Trim();
            s = new string(s.Where(ch => char.IsDigit(ch) || ch == '-' || ch == ',' || ch == '.').ToArray());
            if (string.IsNullOrWhiteSpace(s))
                return false;

            // Chooses the decimal separator by position. When both separators appear, the later
            // one is the decimal point. For example, "1.234,56" has its last comma after its last
            // dot, so dots are dropped and the result is "1234.56". "1,234.56" ends the same way.
            int lastComma = s.LastIndexOf(',');
            int lastDot = s.LastIndexOf('.');
            if (lastComma >= 0 && lastDot >= 0)
            {
                char decimalSep = lastComma > lastDot ? ',' : '.';
                char thousandSep = decimalSep == ',' ? '.' : ',';
                s = s.Replace(thousandSep.ToString(), string.Empty);
                s = s.Replace(decimalSep, '.');
            }
            else if (lastComma >= 0)
            {
                // A comma with no dot is read as a decimal comma, so "12,5" becomes "12.5".
                s = s.Replace(".", string.Empty);
                s = s.Replace(',', '.');
            }
            else if (lastDot >= 0)
            {
                s = s.Replace(",", string.Empty);
                // The leading minus is ignored here so that the leading-zero test below looks at
                // the first digit.
                var intPart = s.Substring(0, lastDot).TrimStart('-');
                // A dot with no comma is treated as a thousands separator when it repeats or when
                // exactly three digits follow a non-zero integer part. "1.234.567" becomes
                // 1234567, "-1.234" becomes -1234, while "0.234" and "1.25" keep their decimal
                // point.
                if (s.IndexOf('.') != lastDot || (s.Length - lastDot - 1 == 3 && intPart.Length > 0 && intPart[0] != '0'))
                    s = s.Replace(".", string.Empty);
            }

            // After normalization the only possible decimal mark is '.', so parsing uses the
            // invariant culture.
            return double.TryParse(
                s,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out value);
        }

        /// <summary>
        /// Reads the IVA percentage from the budget box. A missing, unparseable, zero or negative
        /// value falls back to 19, and values above 100 are capped at 100.
        /// </summary>
        private double GetBudgetIvaRatePercent()
        {
            double rate = ParseFlexibleNumber(BudgetIvaRateTextBox?.Text);
            return rate <= 0 ? 19 : Math.Clamp(rate, 0, 100);
        }

        private double GetBudgetIvaRate()
        {
            // Converts the percentage to a fraction, so 19 becomes 0.19.
            return GetBudgetIvaRatePercent() / 100.0;
        }

        /// <summary>
        /// Renumbers items from 1 in collection order and rebuilds every Id from the element and
        /// dimensions. Two rows with the same element and A/B/H therefore end up with identical
        /// Ids.
        /// </summary>
        private void NormalizeTakeoffIdentity()
        {
            var item = 1;
            foreach (var row in _takeoff)
            {
                row.Item = item++;
                row.Id = BuildTakeoffId(row);
            }
        }

        /// <summary>
        /// Matches the trimmed piece name first and only then the TakeoffId, both case-insensitive.
        /// The first match wins, and a blank key returns null.
        /// </summary>
        private PieceBudgetRowVm FindPieceBudgetByKey(string? pieceKey)
        {
            var key = (pieceKey ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(key))
                return null;

            var byName = _pieceBudget.FirstOrDefault(p =>
                string.Equals((p.Pieza ?? string.Empty).Trim(), key, StringComparison.OrdinalIgnoreCase));
            if (byName != null)
                return byName;

            return _pieceBudget.FirstOrDefault(p =>
                string.Equals((p.TakeoffId ?? string.Empty).Trim(), key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Takeoff rows take priority over the piece budget. The result is lazy, so each
        /// enumeration rebuilds the rows, and for takeoff rows this calls Recalculate on every row
        /// again.
        /// </summary>
        private IEnumerable<TakeoffContractRow> GetCurrentTakeoffContractRows()
        {
            if (_takeoff.Count > 0)
                return _takeoff.Select(BuildTakeoffContractRow);

            return _pieceBudget.Select((row, index) => BuildTakeoffContractRow(row, index + 1));
        }

        /// <summary>
        /// Compares against the already-trimmed contract Ids, so surrounding spaces in the stored
        /// Id do not block a match. Returns null for a blank key or when nothing matches.
        /// </summary>
        private TakeoffContractRow FindTakeoffContractById(string? takeoffId)
        {
            var key = (takeoffId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(key))
                return null;

            return GetCurrentTakeoffContractRows().FirstOrDefault(t =>
                string.Equals(t.Id, key, StringComparison.OrdinalIgnoreCase));
        }

        private static TakeoffContractRow BuildTakeoffContractRow(TakeoffRowVm row)
        {
            // Recalculating first ensures the totals copied below reflect the row's current
            // inputs.
            row.Recalculate();

            return new TakeoffContractRow(
                row.Item,
                (row.Id ?? string.Empty).Trim(),
                row.SourceObjectId ?? string.Empty,
                row.Elemento ?? string.Empty,
                row.A,
                row.B,
                row.H,
                row.Cantidad,
                row.VolumenUnitario,
                row.FeUnitario,
                row.RatioKgM3,
                row.MoldeUnitario,
                row.VolumenTotal,
                row.FeTotal,
                row.MoldeTotal,
                row.IsLinkedToCosteo,
                row.IsSummaryRow);
        }

        /// <summary>
        /// Piece-budget rows carry no dimensions, so A, B and H are 0 and the name falls back to
        /// the Id. The kg/m3 ratio is derived from unit steel over unit volume: 50 kg over 0.25 m3
        /// gives 200. A zero volume gives a ratio of 0. These rows are never linked or summary
        /// rows.
        /// </summary>
        private static TakeoffContractRow BuildTakeoffContractRow(PieceBudgetRowVm row, int item)
        {
            var id = (row.TakeoffId ?? string.Empty).Trim();
            var name = string.IsNullOrWhiteSpace(row.Pieza) ? id : row.Pieza.Trim();
            return new TakeoffContractRow(
                item,
                id,
                row.SourceObjectId ?? string.Empty,
                name,
                0,
                0,
                0,
                row.CantidadPiezas,
                row.VolumenUnitario,
                row.FeUnitario,
                row.VolumenUnitario > 0 ? row.FeUnitario / row.VolumenUnitario : 0,
                row.MoldeUnitario,
                row.VolumenTotal,
                row.FeTotal,
                row.MoldeTotal,
                false,
                false);
        }

        /// <summary>
        /// Persists takeoff rows through their own model when any exist. Otherwise it builds rows
        /// from the piece-budget contract rows in manual-volume, ratio mode with the imported
        /// computed values set, so the stored rows carry the budget figures directly.
        /// </summary>
        private List<ApuTakeoffRow> BuildPersistedTakeoffRows()
        {
            if (_takeoff.Count > 0)
                return _takeoff.Select(t => t.ToModel()).ToList();

            return GetCurrentTakeoffContractRows().Select(row => new ApuTakeoffRow
            {
                Item = row.Item,
                Id = row.Id,
                SourceObjectId = row.SourceObjectId,
                Elemento = row.Elemento,
                A = row.A,
                B = row.B,
                H = row.H,
                Cantidad = row.Cantidad,
                Fe = row.RatioKgM3,
                FeMode = "Ratio",
                VolumeMode = "Manual",
                ManualVolumen = true,
                VolumenManual = row.VolumenUnitario,
                UseImportedComputed = true,
                ImportedVolumenUnitario = row.VolumenUnitario,
                ImportedFeUnitarioKg = row.FeUnitario,
                ImportedMoldeUnitario = row.MoldeUnitario,
                ImportedVolumenTotal = row.VolumenTotal,
                ImportedFeTotalKg = row.FeTotal,
                ImportedMoldeTotal = row.MoldeTotal,
                IsLinkedToCosteo = row.IsLinkedToCosteo,
                IsSummaryRow = row.IsSummaryRow
            }).ToList();
        }

        /// <summary>
        /// Replaces the whole _takeoff collection with rows derived from _pieceBudget. It uses the
        /// same manual-volume, ratio and imported-value mapping as the persisted fallback, and
        /// numbers items from 1.
        /// </summary>
        private void HydrateTakeoffCacheFromPieceBudget()
        {
            _takeoff.Clear();

            var item = 1;
            foreach (var piece in _pieceBudget)
            {
                var row = new TakeoffRowVm
                {
                    Item = item++,
                    Id = (piece.TakeoffId ?? string.Empty).Trim(),
                    Elemento = piece.Pieza ?? string.Empty,
                    Cantidad = piece.CantidadPiezas,
                    VolumeMode = "Manual",
                    ManualVolumen = true,
                    VolumenManual = piece.VolumenUnitario,
                    FeMode = "Ratio",
                    Fe = piece.VolumenUnitario > 0 ? piece.FeUnitario / piece.VolumenUnitario : 0,
                    UseImportedComputed = true,
                    ImportedVolumenUnitario = piece.VolumenUnitario,
                    ImportedFeUnitarioKg = piece.FeUnitario,
                    ImportedMoldeUnitario = piece.MoldeUnitario,
                    ImportedVolumenTotal = piece.VolumenTotal,
                    ImportedFeTotalKg = piece.FeTotal,
                    ImportedMoldeTotal = piece.MoldeTotal
                };
                // Recalculating before the add means the row's derived totals are ready as soon as
                // it appears in the collection.
                row.Recalculate();
                _takeoff.Add(row);
            }
        }

        private static string BuildTakeoffId(TakeoffRowVm row)
        {
            return BuildTakeoffId(row.Elemento, row.A, row.B, row.H);
        }

        /// <summary>
        /// Builds an Id of the form ELEMENT_AxBxH. The element is upper-cased and stripped of
        /// everything but letters, digits and underscores, and "ITEM" is used when nothing remains.
        /// Negative dimensions become 0, and each is rounded to one decimal without a trailing
        /// zero. For example, "Viga 1" with 0.3, 0.6 and 3 gives "VIGA1_0.3x0.6x3".
        /// </summary>
        private static string BuildTakeoffId(string? elemento, double aValue, double bValue, double hValue)
        {
            var element = string.IsNullOrWhiteSpace(elemento) ? "ITEM" : elemento.Trim().ToUpperInvariant();
            element = new string(element.Where(ch => char.IsLetterOrDigit(ch) || ch == '_').ToArray());
            if (string.IsNullOrWhiteSpace(element))
                element = "ITEM";

            var a = Math.Round(Math.Max(0, aValue), 1).ToString("0.#", CultureInfo.InvariantCulture);
            var b = Math.Round(Math.Max(0, bValue), 1).ToString("0.#", CultureInfo.InvariantCulture);
            var h = Math.Round(Math.Max(0, hValue), 1).ToString("0.#", CultureInfo.InvariantCulture);
            return $"{element}_{a}x{b}x{h}";
        }

        private static string GetTakeoffBaseName(TakeoffRowVm row)
        {
            // The trimmed element name is the grouping key for summarizing and expanding, and rows
            // with no name share the empty key.
            if (!string.IsNullOrWhiteSpace(row.Elemento))
                return row.Elemento.Trim();

            return string.Empty;
        }

        private bool HasTakeoffSummaryRows()
        {
            // Piece-budget contract rows are never summary rows, so this can only be true while
            // takeoff rows exist.
            return GetCurrentTakeoffContractRows().Any(row => row.IsSummaryRow);
        }

        private static string NormalizeElementKey(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            // Removes every whitespace character, including inner ones, before upper-casing, so
            // "Viga  a" becomes "VIGAA".
            var normalized = new string(value.Trim().Where(ch => !char.IsWhiteSpace(ch)).ToArray());
            return normalized.ToUpperInvariant();
        }

        private HashSet<string> GetSelectedTakeoffBaseNames()
        {
            // Collects the distinct names, case-insensitive, of the selected rows and skips rows
            // with a blank name.
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var selectedRows = GetSelectedTakeoffRows();

            foreach (var row in selectedRows)
            {
                var name = GetTakeoffBaseName(row);
                if (!string.IsNullOrWhiteSpace(name))
                    result.Add(name);
            }

            return result;
        }

        private List<TakeoffRowVm> GetSelectedTakeoffRows()
        {
            // Full-row selection is used first. When there is none, the owning rows of any
            // selected cells are used, deduplicated, so cell selection also works.
            var selectedRows = TakeoffGrid.SelectedItems.OfType<TakeoffRowVm>().ToList();
            if (selectedRows.Count > 0)
                return selectedRows;

            return TakeoffGrid.SelectedCells
                .Select(cell => cell.Item)
                .OfType<TakeoffRowVm>()
                .Distinct()
                .ToList();
        }

        private static TakeoffRowVm CloneTakeoffRow(TakeoffRowVm source)
        {
            // Copies the row through its model into a new instance and sets the two flags
            // explicitly after construction, so the clone shares no object with its source.
            return new TakeoffRowVm(source.ToModel())
            {
                IsSummaryRow = source.IsSummaryRow,
                IsLinkedToCosteo = source.IsLinkedToCosteo
            };
        }

        /// <summary>
        /// Rows in current whose name is not targeted are kept as clones, while targeted names are
        /// rebuilt from snapshot. A name with no snapshot rows disappears, a name with one row
        /// keeps it unchanged, and several rows collapse into a copy of the first. That copy's
        /// quantity is the sum of the non-negative quantities and it is flagged as a summary row.
        /// For example, quantities 2, 3 and -1 give 5, with the first row's dimensions. The result
        /// is sorted by name, then by Id.
        /// </summary>
        private static List<TakeoffRowVm> BuildTakeoffSummarizedRows(
            IReadOnlyList<TakeoffRowVm> current,
            IReadOnlyList<TakeoffRowVm> snapshot,
            IReadOnlyCollection<string> namesToSummarize)
        {
            var targetNames = new HashSet<string>(namesToSummarize, StringComparer.OrdinalIgnoreCase);
            var result = new List<TakeoffRowVm>();

            foreach (var row in current)
            {
                var name = GetTakeoffBaseName(row);
                if (!targetNames.Contains(name))
                    result.Add(CloneTakeoffRow(row));
            }

            foreach (var name in targetNames.OrderBy(v => v, StringComparer.OrdinalIgnoreCase))
            {
                var items = snapshot
                    .Where(row => string.Equals(GetTakeoffBaseName(row), name, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (items.Count == 0)
                    continue;

                if (items.Count == 1)
                {
                    result.Add(CloneTakeoffRow(items[0]));
                    continue;
                }

                var summary = CloneTakeoffRow(items[0]);
                summary.Cantidad = items.Sum(r => Math.Max(0, r.Cantidad));
                summary.IsSummaryRow = true;
                // Recalculate refreshes the totals from the summed quantity, since the clone still
                // holds the first row's totals.
                summary.Recalculate();
                result.Add(summary);
            }

            return result
                .OrderBy(row => GetTakeoffBaseName(row), StringComparer.OrdinalIgnoreCase)
                .ThenBy(row => row.Id, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Walks the distinct non-blank names in snapshot order. Targeted names are replaced by all
        /// their snapshot rows, and the current rows for those names are dropped. Other names keep
        /// their current rows in that position. Current rows whose name never appears in the
        /// snapshot, including rows with a blank name, are appended at the end.
        /// </summary>
        private static List<TakeoffRowVm> BuildTakeoffUnsummarizedRows(
            IReadOnlyList<TakeoffRowVm> current,
            IReadOnlyList<TakeoffRowVm> snapshot,
            IReadOnlyCollection<string> namesToExpand)
        {
            var targetNames = new HashSet<string>(namesToExpand, StringComparer.OrdinalIgnoreCase);
            // Groups are cloned up front, so every row added from current is a copy rather than
            // the caller's instance.
            var currentByName = current
                .GroupBy(GetTakeoffBaseName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Select(CloneTakeoffRow).ToList(), StringComparer.OrdinalIgnoreCase);
            var result = new List<TakeoffRowVm>();

            foreach (var name in snapshot.Select(GetTakeoffBaseName).Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
            {
                if (targetNames.Contains(name))
                {
                    result.AddRange(snapshot
                        .Where(row => string.Equals(GetTakeoffBaseName(row), name, StringComparison.OrdinalIgnoreCase))
                        .Select(CloneTakeoffRow));
                    currentByName.Remove(name);
                    continue;
                }

                if (currentByName.TryGetValue(name, out var rows))
                {
                    result.AddRange(rows);
                    currentByName.Remove(name);
                }
            }

            foreach (var pendingRows in currentByName.Values)
                result.AddRange(pendingRows);

            return result;
        }

        private CalsavexPanel FindParentCalsavexPanel()
        {
            // Climbs the visual tree from this control and returns the first enclosing
            // CalsavexPanel, or null when the panel is not hosted inside one.
            for (DependencyObject current = this; current != null; current = VisualTreeHelper.GetParent(current))
            {
                if (current is CalsavexPanel panel)
                    return panel;
            }
            return null;
        }
    }
}
