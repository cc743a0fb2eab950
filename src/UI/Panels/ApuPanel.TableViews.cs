/*
 * Manages the panel's APU catalog and budget tables. It creates, duplicates and deletes APUs and
 * adds them to the budget, and most of these actions then persist with SaveToDocument(null) and
 * recalculate. It keeps the combo-column sources (APU codes, budget source types, piece keys) in
 * step with _apus and _pieceBudget. It filters and counts the piece budget card view, and derives
 * the compact rows shown in the non-detailed budget table modes from _budget. APU totals are taken
 * from stored Totals when any component is nonzero and are otherwise recomputed through
 * ApuCalculationService and written back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using NorviLin.Core.Dto;
using NorviLin.Core.Services.Apu;
using Rhino;
using Rhino.DocObjects;
using Brushes = System.Windows.Media.Brushes;
using UserControl = System.Windows.Controls.UserControl;
using Cursors = System.Windows.Input.Cursors;
using Keyboard = System.Windows.Input.Keyboard;
using Key = System.Windows.Input.Key;
using TextBox = System.Windows.Controls.TextBox;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using ComboBox = System.Windows.Controls.ComboBox;
using Panel = System.Windows.Controls.Panel;
using RowDefinition = System.Windows.Controls.RowDefinition;
using GridLength = System.Windows.GridLength;
using Style = System.Windows.Style;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using StringAlignment = System.Drawing.StringAlignment;

namespace NorviLin.UI.Panels
{
    public partial class ApuPanel : UserControl
    {
        /// <summary>
        /// Picks the lowest free code of the form APU plus three digits, compared ignoring case;
        /// with APU001 and APU002 taken, the loop stops at next = 3 and yields APU003, and past 999
        /// the format simply widens to more digits.
        /// </summary>
        private ApuDefinition CreateStandardApuInCatalog()
        {
            var next = 1;
            while (_apus.Any(a => string.Equals(a.Codigo, $"APU{next:000}", StringComparison.OrdinalIgnoreCase)))
            {
                next++;
            }

            var apu = new ApuDefinition
            {
                Codigo = $"APU{next:000}",
                Nombre = "Nuevo APU",
                Unidad = "und",
                Version = 1,
                UpdatedAtUtc = DateTime.UtcNow,
                GastosGeneralesPct = 0,
                UtilidadPct = 0,
                Materiales = new List<ApuResourceItem>(),
                Equipos = new List<ApuResourceItem>(),
                ManoDeObra = new List<ApuResourceItem>()
            };

            // Totals are computed before the APU enters _apus, so catalog rows and budget prices
            // read real totals from the start.
            apu.Totals = ComputeApuTotals(apu);
            _apus.Add(apu);

            // The new APU becomes the selected code before the grid is rebuilt, then the catalog
            // is persisted and dependent totals recalculated, in that order.
            _selectedApuCode = apu.Codigo;
            RefreshApuCatalogGrid();
            SaveToDocument(null);
            Recalculate();
            return apu;
        }

        private void DeleteApuByCode(string code)
        {
            // Removal from _apus is delegated to the catalog service; on a false result nothing
            // else runs, so there is no save, recalculation or status message.
            if (!_apuCatalogService.DeleteByCode(_apus, code))
            {
                return;
            }

            // The selection is cleared only when the deleted code is the selected one, compared
            // ignoring case like every other code lookup here.
            if (string.Equals(_selectedApuCode, code, StringComparison.OrdinalIgnoreCase))
            {
                _selectedApuCode = string.Empty;
            }

            RefreshApuCatalogGrid();
            SaveToDocument(null);
            Recalculate();
            ApuStatusTextBlock.Text = $"APU '{code}' eliminado.";
        }

        private void AddApuToBudgetByCode(string code)
        {
            // Lookup ignores case; an unknown code returns silently without touching the budget.
            var apu = _apus.FirstOrDefault(a => string.Equals(a.Codigo, code, StringComparison.OrdinalIgnoreCase));
            if (apu == null)
            {
                return;
            }

            // The new line starts at quantity 1, priced at the APU sale value (stored totals if
            // usable), and keeps ApuCodigo so it stays tied to its source APU.
            _budget.Add(new BudgetRowVm(new ApuBudgetLine
            {
                Descripcion = $"{apu.Codigo} - {apu.Nombre}",
                Unidad = apu.Unidad,
                Cantidad = 1,
                CantidadBase = 1,
                PrecioUnitario = ComputeApuSaleValue(apu),
                Origen = "APU",
                ApuCodigo = apu.Codigo
            }));
            // Runs once the row is already in _budget and before recalculation, so the
            // recalculated totals see the normalized rows.
            NormalizeBudgetIdentity();

            // The catalog grid is not refreshed here because _apus is unchanged; only budget
            // totals and the saved document change.
            Recalculate();
            SaveToDocument(null);
            ApuStatusTextBlock.Text = $"APU '{apu.Codigo}' agregado al presupuesto.";
        }

        /// <summary>
        /// Builds a code not yet in _apus from the trimmed base, falling back to "APU" when null or
        /// blank; for base APU003 with APU003-COP and APU003-COP-2 taken, the loop returns
        /// APU003-COP-3.
        /// </summary>
        private string BuildCopyCode(string baseCode)
        {
            var root = (baseCode ?? "APU").Trim();
            if (string.IsNullOrWhiteSpace(root))
            {
                root = "APU";
            }

            var candidate = $"{root}-COP";
            var suffix = 2;
            while (_apus.Any(a => string.Equals(a.Codigo, candidate, StringComparison.OrdinalIgnoreCase)))
            {
                candidate = $"{root}-COP-{suffix}";
                suffix++;
            }

            return candidate;
        }

        private string DuplicateApuInCatalog(string sourceCode, bool loadForEdit)
        {
            // The service returns null when nothing was copied; the empty string returned then
            // tells callers no copy exists.
            var copy = _apuCatalogService.Duplicate(_apus, sourceCode);
            if (copy == null)
            {
                return string.Empty;
            }

            RefreshApuCatalogGrid();
            SaveToDocument(null);
            Recalculate();

            // The copy is opened for editing only after it has been saved and totals recalculated.
            if (loadForEdit)
            {
                LoadApuByCode(copy.Codigo);
            }

            return copy.Codigo;
        }

        /// <summary>
        /// Rebuilds the shared list of APU codes used by every combo column, keeping the codes
        /// already chosen in piece rows and their extras.
        /// </summary>
        private void RefreshApuCodeLookup()
        {
            // Snapshots each piece row's chosen codes, including those of its extras, before
            // _apuCodes is cleared, so that any value lost while the combo item list is rebuilt
            // can be put back afterwards, with null stored as an empty string.
            var extraCodesByRow = _pieceBudget
                .Select(p => new
                {
                    Row = p,
                    Vol = p.ApuVolumenCodigo,
                    Fe = p.ApuFeCodigo,
                    Molde = p.ApuMoldeCodigo,
                    Extras = (p.Extras ?? new List<ApuPieceBudgetExtra>()).Select(ex => new { Ref = ex, Code = ex.ApuCodigo }).ToList()
                })
                .ToList();

            // The _loading flag covers only the rebuild and is lowered in finally even if
            // configuring the combos throws; recalculation and view refreshes run after it is
            // cleared.
            _loading = true;
            try
            {
                _apuCodes.Clear();
                // Codes are trimmed, blanks dropped, case-only duplicates collapsed to the first
                // seen, and the result sorted ignoring case.
                foreach (var code in _apus
                             .Select(a => (a.Codigo ?? string.Empty).Trim())
                             .Where(c => !string.IsNullOrWhiteSpace(c))
                             .Distinct(StringComparer.OrdinalIgnoreCase)
                             .OrderBy(c => c, StringComparer.OrdinalIgnoreCase))
                {
                    _apuCodes.Add(code);
                }

                foreach (var item in extraCodesByRow)
                {
                    // Restores the snapshot so rows keep their selections.
                    item.Row.ApuVolumenCodigo = item.Vol ?? string.Empty;
                    item.Row.ApuFeCodigo = item.Fe ?? string.Empty;
                    item.Row.ApuMoldeCodigo = item.Molde ?? string.Empty;
                    foreach (var extra in item.Extras)
                    {
                        extra.Ref.ApuCodigo = extra.Code ?? string.Empty;
                    }
                }

                ConfigurePieceBudgetApuCombos();
                ConfigureBudgetCombos();
            }
            finally
            {
                _loading = false;
            }

            // Row totals are recomputed before the piece views and budget grid are redrawn, so the
            // grids show updated values.
            RecalculatePieceBudgetRows();
            RefreshPieceBudgetViews();
            BudgetGrid.Items.Refresh();
        }

        /// <summary>
        /// Redraws every view over _pieceBudget; the cards view may still be null before
        /// ConfigurePieceBudgetCardsView has run.
        /// </summary>
        private void RefreshPieceBudgetViews()
        {
            PieceBudgetGrid.Items.Refresh();
            PieceExtrasGrid.Items.Refresh();
            _pieceBudgetCardsView?.Refresh();
            UpdatePieceBudgetCardsFilterSummary();
            UpdateItemizedToggleAllButtonState();
        }


        /// <summary>
        /// Wraps _pieceBudget in a filterable view for the cards list, and seeds both the pending
        /// and the active filter text from the search box, using an empty string when the box is
        /// absent.
        /// </summary>
        private void ConfigurePieceBudgetCardsView()
        {
            _pieceBudgetCardsView = new ListCollectionView(_pieceBudget);
            if (_pieceBudgetCardsView != null)
            {
                _pieceBudgetCardsView.Filter = FilterPieceBudgetCard;
            }

            PieceBudgetCardsItemsControl.ItemsSource = _pieceBudgetCardsView;
            _pendingPieceBudgetCardFilterText = PieceBudgetSearchTextBox?.Text ?? string.Empty;
            ApplyPieceBudgetCardFilter(PieceBudgetSearchTextBox?.Text);
        }

        /// <summary>
        /// The text is trimmed and null becomes empty, which shows every card; the count label is
        /// refreshed after the view.
        /// </summary>
        private void ApplyPieceBudgetCardFilter(string? text)
        {
            _pieceBudgetCardFilterText = text?.Trim() ?? string.Empty;
            _pieceBudgetCardsView?.Refresh();
            UpdatePieceBudgetCardsFilterSummary();
        }

        /// <summary>
        /// Non-row items are hidden and an empty filter shows all; otherwise a card matches when
        /// Pieza or ItemDisplay contains the text ignoring case, so "vig" matches a piece named
        /// "Viga-01".
        /// </summary>
        private bool FilterPieceBudgetCard(object obj)
        {
            if (obj is not PieceBudgetRowVm row)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(_pieceBudgetCardFilterText))
            {
                return true;
            }

            var filter = _pieceBudgetCardFilterText.Trim();
            return ContainsIgnoreCase(row.Pieza, filter)
                || ContainsIgnoreCase(row.ItemDisplay, filter);
        }

        /// <summary>
        /// A blank source or needle yields false, so this never reports a match for blank text;
        /// callers handle the empty-filter case themselves.
        /// </summary>
        private static bool ContainsIgnoreCase(string? source, string? needle)
        {
            if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(needle))
            {
                return false;
            }

            return source.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Visible cards are counted by enumerating the filtered view, falling back to the total
        /// without a view; 4 of 10 visible gives "4 de 10 tarjetas", all visible gives "10
        /// tarjetas".
        /// </summary>
        private void UpdatePieceBudgetCardsFilterSummary()
        {
            if (PieceBudgetSearchCountTextBlock == null)
            {
                return;
            }

            var total = _pieceBudget.Count;
            var visible = _pieceBudgetCardsView?.Cast<object>().Count() ?? total;
            PieceBudgetSearchCountTextBlock.Text = total == 0
                ? "0 tarjetas"
                : visible == total
                    ? $"{total} tarjetas"
                    : $"{visible} de {total} tarjetas";
        }

        /// <summary>
        /// Applies to every row, including cards hidden by the filter.
        /// </summary>
        private void SetAllPieceBudgetCardsExpanded(bool isExpanded)
        {
            foreach (var row in _pieceBudget)
            {
                row.IsDetailsExpanded = isExpanded;
            }
        }

        /// <summary>
        /// Shows ▾ when every card is expanded (the button then collapses them all) and ▴
        /// otherwise; with no cards it is disabled. Both paths also update the selection button.
        /// </summary>
        private void UpdateItemizedToggleAllButtonState()
        {
            if (ToggleAllPieceBudgetCardsButton == null)
            {
                return;
            }

            if (_pieceBudget.Count == 0)
            {
                ToggleAllPieceBudgetCardsButton.IsEnabled = false;
                ToggleAllPieceBudgetCardsButton.Content = "▾";
                ToggleAllPieceBudgetCardsButton.ToolTip = "Sin tarjetas para contraer";
                UpdateItemizedSelectionButtonState();
                return;
            }

            ToggleAllPieceBudgetCardsButton.IsEnabled = true;
            var allExpanded = _pieceBudget.All(row => row.IsDetailsExpanded);
            ToggleAllPieceBudgetCardsButton.Content = allExpanded ? "▾" : "▴";
            ToggleAllPieceBudgetCardsButton.ToolTip = allExpanded
                ? "Contraer todas las tarjetas"
                : "Expandir todas las tarjetas";

            UpdateItemizedSelectionButtonState();
        }

        private void UpdateItemizedSelectionButtonState()
        {
            if (SelectAllPieceBudgetCardsButton == null)
            {
                return;
            }

            var hasCards = _pieceBudget.Count > 0;
            var allSelected = hasCards && _pieceBudget.All(row => row.IsSelected);
            SelectAllPieceBudgetCardsButton.IsEnabled = hasCards;
            SelectAllPieceBudgetCardsButton.Content = allSelected ? "Deseleccionar todo" : "Seleccionar todo";
            SelectAllPieceBudgetCardsButton.ToolTip = allSelected
                ? "Quitar la selección de todas las tarjetas"
                : "Seleccionar todas las tarjetas";
        }

        /// <summary>
        /// Detallado binds the grid straight to _budget so edits reach the rows; the other modes
        /// bind the derived _budgetTableRows, and only Compacto is read-only.
        /// </summary>
        private void ConfigureBudgetGridMode()
        {
            if (BudgetGrid == null)
            {
                return;
            }

            BudgetGrid.IsReadOnly = BudgetTableMode == BudgetTableViewMode.Compacto;
            BudgetGrid.CanUserSortColumns = true;
            BudgetGrid.ItemsSource = BudgetTableMode != BudgetTableViewMode.Detallado ? _budgetTableRows : _budget;
            BudgetGrid.Items.Refresh();
            QueueBudgetGridColumnAdjustment();
        }

        /// <summary>
        /// Rebuilds the derived rows from _budget; in Detallado the list is left empty because the
        /// grid shows _budget itself.
        /// </summary>
        private void RefreshBudgetTableView()
        {
            _budgetTableRows.Clear();
            if (BudgetTableMode == BudgetTableViewMode.Detallado)
            {
                return;
            }

            // Rows sharing a BudgetGroupId (ignoring case) become one compact row per group,
            // ordered by the group's lowest Item; groupedRowSet keeps those rows out of the later
            // passes.
            var groupedRows = _budget
                .Where(r => !string.IsNullOrWhiteSpace(r.BudgetGroupId))
                .GroupBy(r => r.BudgetGroupId!, StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Min(r => r.Item))
                .ToList();
            var groupedRowSet = new HashSet<BudgetRowVm>(groupedRows.SelectMany(g => g));

            foreach (var group in groupedRows)
            {
                _budgetTableRows.Add(CreateCompactRow(group.ToList()));
            }

            // Libre lists each ungrouped row on its own, in _budget order, after the groups.
            if (BudgetTableMode == BudgetTableViewMode.Libre)
            {
                foreach (var row in _budget.Where(r => !groupedRowSet.Contains(r)))
                {
                    _budgetTableRows.Add(CreateCompactSingleRow(row));
                }

                ReindexBudgetTableRows();
                return;
            }

            // Other modes collapse ungrouped Piezas rows into one aggregate, then Traslado rows
            // into another, then list the rest singly; with one group, 3 piece rows, 1 transport
            // row and 2 others this gives 1 + 1 + 1 + 2 = 5 rows.
            var pieceRows = _budget
                .Where(r => !groupedRowSet.Contains(r) && string.Equals(r.SourceType, "Piezas", StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (pieceRows.Count > 0)
            {
                _budgetTableRows.Add(CreateCompactAggregateRow(pieceRows, "Piezas", "Piezas"));
            }

            var transportRows = _budget
                .Where(r => !groupedRowSet.Contains(r) && string.Equals(r.SourceType, "Traslado", StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (transportRows.Count > 0)
            {
                _budgetTableRows.Add(CreateCompactAggregateRow(transportRows, "Traslado", "Traslado"));
            }

            foreach (var row in _budget.Where(r => !groupedRowSet.Contains(r)
                                                    && !string.Equals(r.SourceType, "Piezas", StringComparison.OrdinalIgnoreCase)
                                                    && !string.Equals(r.SourceType, "Traslado", StringComparison.OrdinalIgnoreCase)))
            {
                _budgetTableRows.Add(CreateCompactSingleRow(row));
            }

            ReindexBudgetTableRows();
        }

        /// <summary>
        /// Keeps SourceType when all rows agree and uses "Agrupado" otherwise; a single row keeps
        /// its description, unit and price texts. Negative quantities and totals count as 0, so
        /// totals 100, -20 and 50 sum to 150. Multi-row price and discount cells show
        /// TransportBudgetPieceKey.
        /// </summary>
        private static BudgetTableRowVm CreateCompactRow(IReadOnlyList<BudgetRowVm> rows)
        {
            var first = rows.First();
            var normalizedSourceType = rows.All(r => string.Equals(r.SourceType, first.SourceType, StringComparison.OrdinalIgnoreCase))
                ? first.SourceType
                : "Agrupado";
            var label = rows.Count == 1
                ? first.Descripcion
                : normalizedSourceType.Equals("Piezas", StringComparison.OrdinalIgnoreCase)
                    ? "Piezas"
                    : normalizedSourceType.Equals("Traslado", StringComparison.OrdinalIgnoreCase)
                        ? "Traslado"
                        : "Agrupado";
            var quantity = rows.Sum(r => Math.Max(0, r.Cantidad));
            var total = rows.Sum(r => Math.Max(0, r.Total));
            // "#,0.###" with the EsCl culture gives group separators and at most three decimals.
            var quantityText = quantity.ToString("#,0.###", EsCl);
            var discountText = rows.Count == 1 ? first.DiscountText : TransportBudgetPieceKey;
            var priceText = rows.Count == 1 ? first.PrecioUnitarioText : TransportBudgetPieceKey;
            var totalText = total.ToString("#,0.###", EsCl);
            var unit = rows.Count == 1 ? first.Unidad : "und";
            var groupId = first.BudgetGroupId;

            return new BudgetTableRowVm(rows, normalizedSourceType, label, unit, quantity, quantityText, discountText, priceText, total, totalText, groupId);
        }

        /// <summary>
        /// Same clamped sums as CreateCompactRow, but with the caller's type and label, unit fixed
        /// to "und" and no group id.
        /// </summary>
        private static BudgetTableRowVm CreateCompactAggregateRow(IReadOnlyList<BudgetRowVm> rows, string sourceType, string label)
        {
            var qty = rows.Sum(r => Math.Max(0, r.Cantidad));
            var tot = rows.Sum(r => Math.Max(0, r.Total));
            var qtyText = qty.ToString("#,0.###", EsCl);
            var totText = tot.ToString("#,0.###", EsCl);
            var discountText = rows.Count == 1 ? rows[0].DiscountText : TransportBudgetPieceKey;
            var priceText = rows.Count == 1 ? rows[0].PrecioUnitarioText : TransportBudgetPieceKey;

            return new BudgetTableRowVm(rows, sourceType, label, "und", qty, qtyText, discountText, priceText, tot, totText, null);
        }


        /// <summary>
        /// Copies one row's values and texts unchanged, without the clamping to zero used for
        /// combined rows.
        /// </summary>
        private static BudgetTableRowVm CreateCompactSingleRow(BudgetRowVm row)
        {
            return new BudgetTableRowVm(
                new[] { row },
                row.SourceType,
                row.Descripcion,
                row.Unidad,
                row.Cantidad,
                row.CantidadText,
                row.DiscountText,
                row.PrecioUnitarioText,
                row.Total,
                row.TotalText,
                row.BudgetGroupId);
        }

        private void ReindexBudgetTableRows()
        {
            // Table Consolidado/Vista libre no debe mutar numeracion del Detallado.
        }

        /// <summary>
        /// Maps any grid item, in any table mode, to the budget rows behind it; unknown items map
        /// to an empty sequence.
        /// </summary>
        private static IEnumerable<BudgetRowVm> GetUnderlyingBudgetRows(object? item)
        {
            return item switch
            {
                BudgetRowVm row => new[] { row },
                BudgetTableRowVm compact => compact.UnderlyingRows,
                _ => Array.Empty<BudgetRowVm>()
            };
        }

        /// <summary>
        /// All combo columns in both piece grids share the same _apuCodes instance, so one rebuild
        /// updates them all.
        /// </summary>
        private void ConfigurePieceBudgetApuCombos()
        {
            foreach (var comboColumn in PieceBudgetGrid.Columns.OfType<DataGridComboBoxColumn>())
            {
                comboColumn.ItemsSource = _apuCodes;
            }

            foreach (var comboColumn in PieceExtrasGrid.Columns.OfType<DataGridComboBoxColumn>())
            {
                comboColumn.ItemsSource = _apuCodes;
            }
        }
        /// <summary>
        /// The transport key is always first; other piece names follow, deduplicated
        /// case-sensitively and sorted, with any name equal to the transport key (ignoring case)
        /// skipped.
        /// </summary>
        private void RefreshBudgetPieceKeys()
        {
            _budgetPieceKeys.Clear();
            _budgetPieceKeys.Add(TransportBudgetPieceKey);
            foreach (var key in _pieceBudget
                         .Select(p => p.Pieza)
                         .Where(k => !string.IsNullOrWhiteSpace(k))
                         .Distinct()
                         .OrderBy(k => k))
            {
                if (!string.Equals(key, TransportBudgetPieceKey, StringComparison.OrdinalIgnoreCase))
                {
                    _budgetPieceKeys.Add(key);
                }
            }
        }

        /// <summary>
        /// Columns are found by position: index 1 takes source types and index 2 piece keys. With
        /// fewer than three columns the keys are still rebuilt but not attached.
        /// </summary>
        private void ConfigureBudgetCombos()
        {
            RefreshBudgetPieceKeys();

            if (BudgetGrid.Columns.Count < 3)
            {
                return;
            }

            if (BudgetGrid.Columns[1] is DataGridComboBoxColumn sourceTypeColumn)
            {
                sourceTypeColumn.ItemsSource = _budgetSourceTypes;
            }

            if (BudgetGrid.Columns[2] is DataGridComboBoxColumn pieceColumn)
            {
                pieceColumn.ItemsSource = _budgetPieceKeys;
            }
        }

        /// <summary>
        /// Costs are rounded to whole numbers and formatted with N0 in the EsCl culture.
        /// </summary>
        private static ApuCatalogVm ToCatalogVm(ApuDefinition apu)
        {
            var netCost = ComputeApuNetCost(apu);
            var saleValue = ComputeApuSaleValue(apu);
            return new ApuCatalogVm
            {
                Codigo = apu.Codigo,
                Nombre = apu.Nombre,
                Unidad = apu.Unidad,
                CostoNeto = Math.Round(netCost).ToString("N0", EsCl),
                ValorVenta = Math.Round(saleValue).ToString("N0", EsCl)
            };
        }

        private static double ComputeApuNetCost(ApuDefinition apu)
        {
            return EnsureApuTotals(apu, preferStored: true).NetCost;
        }

        private static double ComputeApuSaleValue(ApuDefinition apu)
        {
            return EnsureApuTotals(apu, preferStored: true).SaleValue;
        }

        /// <summary>
        /// Returns stored totals when preferred and usable; otherwise recomputes them and writes
        /// them onto apu.Totals, so callers reading values also update the definition.
        /// </summary>
        private static ApuTotals EnsureApuTotals(ApuDefinition apu, bool preferStored)
        {
            if (preferStored && HasUsableTotals(apu.Totals))
            {
                return apu.Totals;
            }

            apu.Totals = ComputeApuTotals(apu);
            return apu.Totals;
        }

        /// <summary>
        /// Totals count as usable when any of the five checked fields exceeds 0.0001 in magnitude;
        /// all-zero totals, as on an APU without resources, are recomputed on every read.
        /// </summary>
        private static bool HasUsableTotals(ApuTotals totals)
        {
            if (totals == null)
            {
                return false;
            }

            return Math.Abs(totals.Materials) > 0.0001
                   || Math.Abs(totals.Equipment) > 0.0001
                   || Math.Abs(totals.Labor) > 0.0001
                   || Math.Abs(totals.Grand) > 0.0001
                   || Math.Abs(totals.SaleValue) > 0.0001;
        }

        private static ApuTotals ComputeApuTotals(ApuDefinition apu)
        {
            return ApuCalculationService.ComputeTotals(apu);
        }

        /// <summary>
        /// These wrappers forward directly to ApuCalculationService so the panel's callers keep one
        /// local entry point.
        /// </summary>
        private static double SumResource(IEnumerable<ApuResourceItem> items, string kind)
        {
            return ApuCalculationService.SumResource(items, kind);
        }

        private static void RecalculateResources(string kind, IEnumerable<ApuResourceItem> items)
        {
            ApuCalculationService.RecalculateResources(kind, items);
        }

        private static double CalculateResourceTotal(string kind, ApuResourceItem item)
        {
            return ApuCalculationService.CalculateResourceTotal(kind, item);
        }

        /// <summary>
        /// Without a source product key every override flag is cleared. Otherwise description and
        /// unit are compared trimmed and ignoring case against their defaults, and price counts as
        /// overridden only when a default factor exists and differs by more than 0.0001, so 12.5
        /// against 12.5 is false and 12.6 is true.
        /// </summary>
        private static void UpdateMaterialOverrideFlags(ApuResourceItem row)
        {
            if (string.IsNullOrWhiteSpace(row.SourceProductKey))
            {
                row.DescripcionOverridden = false;
                row.UnidadOverridden = false;
                row.PrecioOverridden = false;
                return;
            }

            row.DescripcionOverridden = !string.Equals((row.Descripcion ?? string.Empty).Trim(), (row.DefaultDescripcion ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
            row.UnidadOverridden = !string.Equals((row.Unidad ?? string.Empty).Trim(), (row.DefaultUnidad ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
            row.PrecioOverridden = row.DefaultFactorB.HasValue && Math.Abs(row.FactorB - row.DefaultFactorB.Value) > 0.0001;
        }
    }
}
