/*
 * Keeps the panel's piece budget, general budget and cost summary in step with the APU catalog.
 * Variable rows are subscribed so that a change of APU code recalculates and saves. Automatic
 * budget rows are refreshed from their APU or piece source. RefreshSummary walks every budget row:
 * piece rows expand into their volume, Fe, mold and extra APUs, and APU rows use their own APU.
 * Each resource is merged through AccumulateFromApu and AccumulateResourceGroup into material,
 * equipment and labor tables and a cost structure. Amounts are rounded to whole units and
 * quantities to three decimals, and text is formatted with EsCl.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using NorviLin.Core.Dto;
using NorviLin.Core.Services;

namespace NorviLin.UI.Panels
{
    public partial class ApuPanel : UserControl
    {
        /// <summary>
        /// Each variable row is subscribed at most once, because Add on the tracking set returns
        /// false for a row already tracked. Calling this again for the same piece row therefore
        /// attaches no second handler, so one edit still triggers one recalculation.
        /// </summary>
        private void TrackPieceBudgetRowVariables(PieceBudgetRowVm row)
        {
            foreach (var variable in row.VariableRows)
            {
                if (_trackedPieceVariableRows.Add(variable))
                    variable.PropertyChanged += OnPieceVariableRowPropertyChanged;
            }
        }

        /// <summary>
        /// Only a tracked row is unsubscribed, so the set and the attached handlers stay matched. A
        /// row that was never tracked is ignored.
        /// </summary>
        private void UntrackPieceVariableRow(PieceVariableRowVm variable)
        {
            if (_trackedPieceVariableRows.Remove(variable))
                variable.PropertyChanged -= OnPieceVariableRowPropertyChanged;
        }

        private void OnPieceVariableRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Changes made while _loading is set are ignored, and so are changes to any property
            // other than ApuCodigo.
            if (_loading || sender is not PieceVariableRowVm variable) return;
            if (!string.Equals(e.PropertyName, "ApuCodigo", StringComparison.Ordinal)) return;

            // The owning piece row is found by scanning every piece row. If no piece row still
            // holds this variable row, nothing is recalculated or saved.
            var pieceRow = _pieceBudget.FirstOrDefault(r => r.VariableRows.Contains(variable));
            if (pieceRow == null) return;

            // The active piece row is set before Recalculate so that the recalculation works on
            // the row that changed. The result is then saved.
            _activePieceBudgetRow = pieceRow;
            Recalculate();
            SaveToDocument(null);
        }

        /// <summary>
        /// An extra counts as empty only when its name, unit and APU code are all blank or
        /// whitespace and its unit quantity is within 1e-7 of zero. A quantity of 1e-9 still counts
        /// as empty, while 0.001 with blank text does not.
        /// </summary>
        private static bool IsEmptyExtra(ApuPieceBudgetExtra extra)
        {
            return string.IsNullOrWhiteSpace(extra.Nombre)
                && string.IsNullOrWhiteSpace(extra.Unidad)
                && string.IsNullOrWhiteSpace(extra.ApuCodigo)
                && Math.Abs(extra.CantidadUnitaria) < 1e-7;
        }

        /// <summary>
        /// Each row is clamped at zero before summing. For example, rows with PrecioTotalItem 1000
        /// and -200 give a net of 1000, and an IVA rate of 0.19 then gives an IVA of 190 and a
        /// total of 1190. Weight is volume times density plus Fe per row, so 2 m3 and 150 Fe at the
        /// default density give 2*2500+150 = 5150 kg.
        /// </summary>
        private void UpdatePieceBudgetSummaryUi()
        {
            double net = _pieceBudget.Sum(r => Math.Max(0d, r.PrecioTotalItem));
            double iva = net * GetBudgetIvaRate();
            double grand = net + iva;

            // Densidad del hormigón en kg/m3 (2500 por defecto)
            double concreteDensityKgM3 = ParseFlexibleNumber(PieceConcreteDensityTextBox?.Text);
            // A density that parses to zero or below falls back to 2500.
            if (concreteDensityKgM3 <= 0d)
                concreteDensityKgM3 = 2500d;

            double weight = _pieceBudget.Sum(r =>
                Math.Max(0d, r.VolumenTotal) * concreteDensityKgM3 + Math.Max(0d, r.FeTotal));
            double pieces = _pieceBudget.Sum(r => Math.Max(0d, r.CantidadPiezas));

            // Each value is rounded to a whole number before N0 formatting. A label whose control
            // is null is skipped.
            if (PieceBudgetNetTextBlock != null)
                PieceBudgetNetTextBlock.Text = Math.Round(net, 0).ToString("N0", EsCl);
            if (PieceBudgetIvaTextBlock != null)
                PieceBudgetIvaTextBlock.Text = Math.Round(iva, 0).ToString("N0", EsCl);
            if (PieceBudgetGrandTextBlock != null)
                PieceBudgetGrandTextBlock.Text = Math.Round(grand, 0).ToString("N0", EsCl);
            if (PieceBudgetWeightTextBlock != null)
                PieceBudgetWeightTextBlock.Text = Math.Round(weight, 0).ToString("N0", EsCl) + " kg";
            if (PieceBudgetCountTextBlock != null)
                PieceBudgetCountTextBlock.Text = Math.Round(pieces, 0).ToString("N0", EsCl);
        }

        /// <summary>
        /// A density edit only refreshes these labels, without recalculating or saving. It also
        /// runs while loading.
        /// </summary>
        private void OnPieceConcreteDensityTextChanged(object sender, TextChangedEventArgs e)
        {
            UpdatePieceBudgetSummaryUi();
        }

        /// <summary>
        /// An IVA rate edit queues a recalculation instead of running it directly, and is ignored
        /// while loading.
        /// </summary>
        private void OnBudgetIvaRateTextChanged(object sender, TextChangedEventArgs e)
        {
            if (_loading) return;
            QueueSafeUiRecalculate();
        }

        /// <summary>
        /// Items are renumbered from 1 in collection order, so removing or reordering rows leaves
        /// no gaps. Rows with a blank source type become Manual.
        /// </summary>
        private void NormalizeBudgetIdentity()
        {
            int item = 1;
            foreach (var row in _budget)
            {
                row.Item = item++;
                if (string.IsNullOrWhiteSpace(row.SourceType))
                    row.SourceType = "Manual";
            }
        }

        /// <summary>
        /// Piece rows are recalculated first, so that rows sourced from pieces then read current
        /// quantities and unit prices.
        /// </summary>
        private void SyncBudgetRowSources()
        {
            RecalculatePieceBudgetRows();
            RefreshAutomaticBudgetRows();
        }

        /// <summary>
        /// Every row's source type is normalized and copied to Origen. Manual rows keep their own
        /// data. APU and Piezas rows whose code or key is blank or unmatched keep their previous
        /// values.
        /// </summary>
        private void RefreshAutomaticBudgetRows()
        {
            foreach (var row in _budget)
            {
                row.SourceType = NormalizeBudgetSourceType(row.SourceType);
                row.Origen = row.SourceType;

                if (string.Equals(row.SourceType, "Manual", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (string.Equals(row.SourceType, "APU", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.IsNullOrWhiteSpace(row.ApuCodigo)) continue;

                    // Codes are matched ignoring case, and the first matching APU wins.
                    var apu = _apus.FirstOrDefault(a =>
                        string.Equals(a.Codigo, row.ApuCodigo, StringComparison.OrdinalIgnoreCase));
                    if (apu == null) continue;

                    row.Descripcion = apu.Codigo + " - " + apu.Nombre;
                    // A blank APU unit becomes und. A base quantity of zero or below becomes 1.
                    // Cantidad is set to 1 only when it is not overridden and not positive.
                    row.Unidad = string.IsNullOrWhiteSpace(apu.Unidad) ? "und" : apu.Unidad;
                    row.SetBasePrecioUnitario(ComputeApuSaleValue(apu));
                    row.SetCantidadBase(row.CantidadBase > 0d ? row.CantidadBase : 1d, true);
                    if (!row.IsCantidadOverridden && row.Cantidad <= 0d)
                        row.Cantidad = 1d;
                    // APU rows drop any piece key, just as piece rows drop their APU code below.
                    row.PieceKey = string.Empty;
                }
                else if (string.Equals(row.SourceType, "Piezas", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.IsNullOrWhiteSpace(row.PieceKey)) continue;

                    // The key is matched first against piece names and only then against takeoff
                    // ids. A key that equals one piece's name therefore wins over another piece's
                    // takeoff id.
                    var piece = _pieceBudget.FirstOrDefault(p =>
                                    string.Equals(p.Pieza, row.PieceKey, StringComparison.OrdinalIgnoreCase))
                                ?? _pieceBudget.FirstOrDefault(p =>
                                    string.Equals(p.TakeoffId, row.PieceKey, StringComparison.OrdinalIgnoreCase));
                    if (piece == null) continue;

                    row.Descripcion = piece.Pieza;
                    row.Unidad = "und";
                    row.SetCantidadBase(piece.CantidadPiezas, true);
                    row.SetBasePrecioUnitario(piece.PrecioUnitarioItem);
                    row.ApuCodigo = string.Empty;
                }
                else
                {
                    // Rows of any other source lose their APU code. They keep their piece key only
                    // if it equals TransportBudgetPieceKey after trimming, ignoring case.
                    row.ApuCodigo = string.Empty;
                    if (!string.Equals((row.PieceKey ?? string.Empty).Trim(), TransportBudgetPieceKey, StringComparison.OrdinalIgnoreCase))
                        row.PieceKey = string.Empty;
                }
            }
        }

        private void UpdateTakeoffSummaryUi()
        {
            // Negative values are clamped at zero before summing. The geometry count is simply the
            // number of takeoff rows.
            var takeoff = GetCurrentTakeoffContractRows().ToList();
            double volume = takeoff.Sum(t => Math.Max(0d, t.VolumenTotal));
            double fe = takeoff.Sum(t => Math.Max(0d, t.FeTotal));
            double mold = takeoff.Sum(t => Math.Max(0d, t.MoldeTotal));
            double units = takeoff.Sum(t => Math.Max(0d, t.Cantidad));

            if (TakeoffTotalVolumeTextBlock != null)
                TakeoffTotalVolumeTextBlock.Text = volume.ToString("N2", EsCl) + " m3";
            if (TakeoffTotalFeTextBlock != null)
                TakeoffTotalFeTextBlock.Text = fe.ToString("N2", EsCl) + " kg";
            if (TakeoffTotalMoldTextBlock != null)
                TakeoffTotalMoldTextBlock.Text = mold.ToString("N2", EsCl) + " m2";
            if (TakeoffGeometriesTextBlock != null)
                TakeoffGeometriesTextBlock.Text = takeoff.Count.ToString("N0", EsCl);
            if (TakeoffUnitsTextBlock != null)
                TakeoffUnitsTextBlock.Text = units.ToString("N0", EsCl);
        }

        private void OnRefreshSummaryClick(object sender, RoutedEventArgs e)
        {
            // Net is the plain sum of the row totals, with no clamping. It feeds both the cost
            // structure and the general control labels.
            double net = _budget.Sum(b => b.Total);
            RefreshSummary(net);
            UpdateSummaryControlGeneral(net);
            ApuStatusTextBlock.Text = "Resumen actualizado.";
        }

        /// <summary>
        /// Cost per m3 is net divided by the concrete volume of non-summary takeoff rows. If that
        /// volume is zero, M3TextBox is used instead. For example, a net of 10000000 over 40 m3
        /// shows 250000. If both volumes are zero, the label shows $0.
        /// </summary>
        private void UpdateSummaryControlGeneral(double net)
        {
            string Money(double value) => "$" + Math.Round(value).ToString("N0", EsCl);

            if (SummaryDateTextBlock != null)
                SummaryDateTextBlock.Text = DateTime.Now.ToString("d 'de' MMMM 'de' yyyy", EsCl);

            if (SummaryApuCountTextBlock != null)
                SummaryApuCountTextBlock.Text = _apus.Count.ToString("N0", EsCl);

            if (SummaryConcreteTextBlock != null)
            {
                double concreteM3 = Math.Max(0d, GetCurrentTakeoffContractRows()
                    .Where(t => !t.IsSummaryRow)
                    .Sum(t => Math.Max(0d, t.VolumenTotal)));
                if (concreteM3 <= 0d)
                    concreteM3 = Math.Max(0d, ParseFlexibleNumber(M3TextBox.Text));

                double perM3 = concreteM3 > 0d ? net / concreteM3 : 0d;
                SummaryConcreteTextBlock.Text = Money(perM3);
            }

            if (SummaryNetTextBlock != null)
                SummaryNetTextBlock.Text = Money(net);

            // Gross is net times one plus the IVA rate, so 1000 at 0.19 gives 1190.
            if (SummaryGrossTextBlock != null)
                SummaryGrossTextBlock.Text = Money(net * (1d + GetBudgetIvaRate()));
        }

        private void RefreshSummary(double budgetNet)
        {
            // The three tables are cleared here because PopulateUsageRows only appends to them.
            _summaryMaterials.Clear();
            _summaryEquipment.Clear();
            _summaryLabor.Clear();

            // Keys are compared ordinally, so descriptions that differ only in case stay as
            // separate entries.
            var materialsUsage = new Dictionary<string, UsageAccumulator>(StringComparer.Ordinal);
            var equipmentUsage = new Dictionary<string, UsageAccumulator>(StringComparer.Ordinal);
            var laborUsage = new Dictionary<string, UsageAccumulator>(StringComparer.Ordinal);
            double overhead = 0d;
            double profit = 0d;
            double sale = 0d;

            foreach (var row in _budget)
            {
                double factor = row.EffectiveQuantityFactor;
                // A row with an effective quantity factor of zero or below contributes nothing.
                if (factor <= 0d) continue;

                // A Piezas row whose key resolves expands into its APUs, each scaled by its unit
                // amount times the row factor. A unit volume of 0.5 with a factor of 10 adds the
                // volume APU at 5. If the key does not resolve, the row falls through to the APU
                // lookup below.
                if (string.Equals(row.SourceType, "Piezas", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(row.PieceKey))
                {
                    var piece = FindPieceBudgetByKey(row.PieceKey);
                    if (piece != null)
                    {
                        AccumulateFromApuCode(piece.ApuVolumenCodigo, Math.Max(0d, piece.VolumenUnitario) * factor,
                            materialsUsage, equipmentUsage, laborUsage, ref overhead, ref profit, ref sale);
                        AccumulateFromApuCode(piece.ApuFeCodigo, Math.Max(0d, piece.FeUnitario) * factor,
                            materialsUsage, equipmentUsage, laborUsage, ref overhead, ref profit, ref sale);
                        AccumulateFromApuCode(piece.ApuMoldeCodigo, Math.Max(0d, piece.MoldeUnitario) * factor,
                            materialsUsage, equipmentUsage, laborUsage, ref overhead, ref profit, ref sale);
                        foreach (var extra in piece.Extras)
                        {
                            double extraFactor = Math.Max(0d, extra.CantidadUnitaria) * factor;
                            AccumulateFromApuCode(extra.ApuCodigo, extraFactor,
                                materialsUsage, equipmentUsage, laborUsage, ref overhead, ref profit, ref sale);
                        }
                        continue;
                    }
                }

                // The APU is found by code when one is set, otherwise by description. It is
                // accumulated only for APU-sourced rows, so Manual rows and unresolved piece rows
                // add nothing.
                var apu = !string.IsNullOrWhiteSpace(row.ApuCodigo)
                    ? _apus.FirstOrDefault(a => string.Equals(a.Codigo, row.ApuCodigo, StringComparison.OrdinalIgnoreCase))
                    : FindApuByBudgetDescription(row.Descripcion);
                if (apu != null && string.Equals(row.SourceType, "APU", StringComparison.OrdinalIgnoreCase))
                    AccumulateFromApu(apu, factor, materialsUsage, equipmentUsage, laborUsage, ref overhead, ref profit, ref sale);
            }

            double materialsCost = SumUsageCost(materialsUsage);
            double equipmentCost = SumUsageCost(equipmentUsage);
            double laborCost = SumUsageCost(laborUsage);
            overhead = RoundAmount(overhead);
            profit = RoundAmount(profit);
            double directCost = materialsCost + equipmentCost + laborCost;
            // If the accumulated sale is zero or below, it falls back to direct cost plus overhead
            // plus profit.
            sale = RoundAmount(sale <= 0d ? directCost + overhead + profit : sale);

            PopulateUsageRows(materialsUsage, "materials", _summaryMaterials);
            PopulateUsageRows(equipmentUsage, "equipment", _summaryEquipment);
            PopulateUsageRows(laborUsage, "labor", _summaryLabor);

            _summaryStructure.Clear();
            // When sale is not positive, a base of 1 is passed in its place.
            double baseAmount = sale <= 0d ? 1d : sale;
            _summaryStructure.Add(SummaryRowVm.Create("Total materiales", materialsCost, baseAmount, "#4F81BD"));
            _summaryStructure.Add(SummaryRowVm.Create("Total equipos", equipmentCost, baseAmount, "#9BBB59"));
            _summaryStructure.Add(SummaryRowVm.Create("Total mano de obra", laborCost, baseAmount, "#8064A2"));
            _summaryStructure.Add(SummaryRowVm.Create("Total costo directo", directCost, baseAmount, "#4FB0C6"));
            _summaryStructure.Add(SummaryRowVm.Create("Gastos generales", overhead, baseAmount, "#F39C12"));
            _summaryStructure.Add(SummaryRowVm.Create("Utilidad", profit, baseAmount, "#C0504D"));
            _summaryStructure.Add(SummaryRowVm.Create("Valor total de venta", sale, baseAmount, "#216B5A"));

            SummaryHeaderTextBlock.Text = $"Resumen costos | APU: {_apus.Count} | Presupuesto: {_budget.Count}";
            UpdateStructureReservedFields(materialsCost, equipmentCost, laborCost, directCost, overhead, profit, sale);
            UpdateConsolidatedPlaceholders();
        }

        /// <summary>
        /// Rows are taken from the selected items first, then from the selected cells, then from
        /// the current item, with duplicates removed. A single grid item may map to several budget
        /// rows.
        /// </summary>
        private List<BudgetRowVm> GetSelectedBudgetRows()
        {
            var fromItems = BudgetGrid.SelectedItems
                .Cast<object>()
                .SelectMany(item => GetUnderlyingBudgetRows(item))
                .Distinct()
                .ToList();
            if (fromItems.Count > 0) return fromItems;

            var fromCells = BudgetGrid.SelectedCells
                .SelectMany(cell => GetUnderlyingBudgetRows(cell.Item))
                .OfType<BudgetRowVm>()
                .Distinct()
                .ToList();
            if (fromCells.Count > 0) return fromCells;

            return GetUnderlyingBudgetRows(BudgetGrid.CurrentItem).ToList();
        }

        private void AccumulateFromApuCode(
            string apuCode,
            double factor,
            Dictionary<string, UsageAccumulator> materialsUsage,
            Dictionary<string, UsageAccumulator> equipmentUsage,
            Dictionary<string, UsageAccumulator> laborUsage,
            ref double gg,
            ref double util,
            ref double sale)
        {
            // Blank codes, factors of zero or below, and codes missing from _apus add nothing. The
            // lookup ignores case and takes the first match.
            if (string.IsNullOrWhiteSpace(apuCode) || factor <= 0d) return;

            var apu = _apus.FirstOrDefault(a => string.Equals(a.Codigo, apuCode, StringComparison.OrdinalIgnoreCase));
            if (apu == null) return;

            AccumulateFromApu(apu, factor, materialsUsage, equipmentUsage, laborUsage, ref gg, ref util, ref sale);
        }

        private void AccumulateFromApu(
            ApuDefinition apu,
            double factor,
            Dictionary<string, UsageAccumulator> materialsUsage,
            Dictionary<string, UsageAccumulator> equipmentUsage,
            Dictionary<string, UsageAccumulator> laborUsage,
            ref double gg,
            ref double util,
            ref double sale)
        {
            // Overhead, profit and sale are clamped at zero and scaled by the factor. Sale uses
            // SaleValue when it is positive and Grand otherwise, so a Grand of 120000 at factor
            // 2.5 adds 300000.
            var totals = EnsureApuTotals(apu, true);
            double overhead = Math.Max(0d, totals.OverheadCostAmount) * factor;
            double profit = Math.Max(0d, totals.ProfitCostAmount) * factor;
            double saleValue = Math.Max(0d, totals.SaleValue > 0d ? totals.SaleValue : totals.Grand) * factor;

            AccumulateResourceGroup("materials", apu.Materiales, factor, materialsUsage);
            AccumulateResourceGroup("equipment", apu.Equipos, factor, equipmentUsage);
            AccumulateResourceGroup("labor", apu.ManoDeObra, factor, laborUsage);

            gg += overhead;
            util += profit;
            sale += saleValue;
        }

        /// <summary>
        /// Each resource's quantity and cost are scaled by the budget quantity, rounded, and merged
        /// into the bucket entry with the same key. Resources with a blank description are skipped.
        /// Descriptive fields come from the first resource that creates the entry.
        /// </summary>
        private static void AccumulateResourceGroup(
            string kind,
            IEnumerable<ApuResourceItem> rows,
            double budgetQuantity,
            Dictionary<string, UsageAccumulator> bucket)
        {
            bool isLabor = string.Equals(kind, "labor", StringComparison.OrdinalIgnoreCase);
            bool isEquipment = string.Equals(kind, "equipment", StringComparison.OrdinalIgnoreCase);

            foreach (var resource in rows)
            {
                if (string.IsNullOrWhiteSpace(resource.Descripcion)) continue;

                string key = BuildUsageKey(kind, resource);
                double quantity = RoundQuantity(Math.Max(0d, resource.Cantidad) * budgetQuantity);
                double cost = RoundAmount(Math.Max(0d, resource.Total) * budgetQuantity);
                // For labor, the real quantity is quantity divided by FactorA. A factor of zero or
                // below yields 0.
                double realQuantity = isLabor && resource.FactorA > 0d
                    ? RoundQuantity(Math.Max(0d, resource.Cantidad) * budgetQuantity / resource.FactorA)
                    : 0d;
                // The equipment day cost is FactorB times Extra, and it is stored only when the
                // entry is created.
                double unitCostDay = isEquipment ? RoundAmount(resource.FactorB * resource.Extra) : 0d;

                if (!bucket.TryGetValue(key, out var usage))
                {
                    usage = new UsageAccumulator
                    {
                        Description = resource.Descripcion ?? string.Empty,
                        Unit = resource.Unidad ?? string.Empty,
                        FactorA = resource.FactorA,
                        FactorB = resource.FactorB,
                        Extra = resource.Extra,
                        UnitCostDay = unitCostDay
                    };
                    bucket[key] = usage;
                }

                usage.Quantity = RoundQuantity(usage.Quantity + quantity);
                usage.RealQuantity = RoundQuantity(usage.RealQuantity + realQuantity);
                // Labor FactorA is recomputed as total quantity over total real quantity. For
                // example, items with quantity 2 at FactorA 4 and quantity 3 at FactorA 6 give
                // real quantities of 0.5 each, so the merged FactorA is 5/1 = 5.
                if (isLabor && usage.RealQuantity > 0d)
                    usage.FactorA = RoundQuantity(usage.Quantity / usage.RealQuantity);
                usage.Cost = RoundAmount(usage.Cost + cost);
            }
        }

        /// <summary>
        /// Labor keys leave out FactorA, so the same worker at different FactorA values merges into
        /// one entry. Other kinds keep FactorA in their key.
        /// </summary>
        private static string BuildUsageKey(string kind, ApuResourceItem row)
        {
            if (string.Equals(kind, "labor", StringComparison.OrdinalIgnoreCase))
                return $"{kind}|{row.Descripcion}|{row.Unidad}|{row.FactorB}|{row.Extra}";
            return $"{kind}|{row.Descripcion}|{row.Unidad}|{row.FactorA}|{row.FactorB}|{row.Extra}";
        }

        private static double SumUsageCost(Dictionary<string, UsageAccumulator> bucket)
        {
            // Negative costs are clamped at zero, and the sum is rounded to a whole amount.
            return RoundAmount(bucket.Values.Sum(v => Math.Max(0d, v.Cost)));
        }

        private void PopulateUsageRows(
            Dictionary<string, UsageAccumulator> source,
            string kind,
            ObservableCollection<UsageRowVm> target)
        {
            string FQty(double v) => RoundQuantity(v).ToString("0.###", EsCl);
            string FPct(double v) => Math.Round(v, 2).ToString("0.##", EsCl);
            string FInt(double v) => RoundAmount(v).ToString("N0", EsCl);

            bool isMaterials = string.Equals(kind, "materials", StringComparison.OrdinalIgnoreCase);
            bool isEquipment = string.Equals(kind, "equipment", StringComparison.OrdinalIgnoreCase);
            bool isLabor = string.Equals(kind, "labor", StringComparison.OrdinalIgnoreCase);

            // Rows are appended sorted by description, ignoring case. Columns that do not apply to
            // the kind show a dash.
            foreach (var usage in source.Values.OrderBy(v => v.Description, StringComparer.OrdinalIgnoreCase))
            {
                // For example, quantity 5, FactorA 5, FactorB 40000 and Extra 50 give a rend
                // quantity of 1, a total jornal of 40000 and a total LS of 20000.
                double rendQuantity = usage.FactorA > 0d ? RoundQuantity(usage.Quantity / usage.FactorA) : 0d;
                double totalJornal = RoundAmount(rendQuantity * usage.FactorB);
                double totalLs = RoundAmount(totalJornal * usage.Extra / 100d);
                // The price column is FactorB for materials and labor, and Extra for equipment.
                double price = isMaterials ? usage.FactorB : isEquipment ? usage.Extra : usage.FactorB;

                target.Add(new UsageRowVm
                {
                    Kind = kind,
                    Descripcion = usage.Description,
                    Cantidad = FQty(usage.Quantity),
                    Unidad = usage.Unit,
                    Precio = FInt(price),
                    Desp = isMaterials ? FPct(usage.FactorA) : "-",
                    Subtotal = FInt(usage.Cost),
                    RendUndDia = isMaterials ? "-" : FPct(usage.FactorA),
                    CopDep = isEquipment ? Math.Round(usage.FactorB, 6).ToString("0.######", EsCl) : "-",
                    CantidadRend = isEquipment ? FQty(rendQuantity) : "-",
                    CostoDia = isEquipment ? FInt(usage.UnitCostDay) : "-",
                    CantidadRealHd = isLabor ? FQty(usage.RealQuantity) : "-",
                    Jornal = isLabor ? FInt(usage.FactorB) : "-",
                    Ls = isLabor ? FPct(usage.Extra) : "-",
                    TotalJornal = isLabor ? FInt(totalJornal) : "-",
                    TotalCostoLs = isLabor ? FInt(totalLs) : "-"
                });
            }
        }

        /// <summary>
        /// Midpoints round away from zero, so 2.5 becomes 3 rather than 2.
        /// </summary>
        private static double RoundAmount(double value)
        {
            return Math.Round(value, 0, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Quantities keep three decimals with midpoints rounded away from zero, so 0.0005 becomes
        /// 0.001.
        /// </summary>
        private static double RoundQuantity(double value)
        {
            return Math.Round(value, 3, MidpointRounding.AwayFromZero);
        }
    }
}
