/*
 * Computes APU cost totals from three resource lists. CalculateResourceTotal prices one item by
 * kind, SumResource adds the items of a list, and RecalculateResources writes each item's price
 * back into its Total. ComputeTotals adds the three sums into a direct cost. It then adds overhead
 * as a percent of that cost and profit as a percent of cost plus overhead, rounding both and the
 * sale value to whole units.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorviLin.Core.Dto;

namespace NorviLin.Core.Services.Apu
{
    public static class ApuCalculationService
    {
        public static ApuTotals ComputeTotals(ApuDefinition apu)
        {
            // A null definition or a null list gives zero for that part, so an absent APU yields
            // all-zero totals.
            var materials = SumResource(apu?.Materiales, "materials");
            var equipment = SumResource(apu?.Equipos, "equipment");
            var labor = SumResource(apu?.ManoDeObra, "labor");
            var grand = materials + equipment + labor;
            var overheadPct = apu?.GastosGeneralesPct ?? 0d;
            var profitPct = apu?.UtilidadPct ?? 0d;
            // Example: grand 1000 with 10% overhead gives 100; 5% profit then applies to 1100,
            // giving 55, and the sale value is 1155. Math.Round rounds halves to the even
            // neighbour.
            var overheadAmount = Math.Round(grand * (overheadPct / 100.0));
            var profitAmount = Math.Round((grand + overheadAmount) * (profitPct / 100.0));
            var saleValue = Math.Round(grand + overheadAmount + profitAmount);

            // Sale percentages set the rounded amounts against the sale value, e.g. 100 / 1155
            // gives about 8.66%; a sale value of zero or less gives 0 for both.
            return new ApuTotals
            {
                Materials = materials,
                Equipment = equipment,
                Labor = labor,
                Grand = grand,
                NetCost = grand,
                OverheadCostPct = overheadPct,
                OverheadCostAmount = overheadAmount,
                ProfitCostPct = profitPct,
                ProfitCostAmount = profitAmount,
                SaleValue = saleValue,
                OverheadSalePct = saleValue > 0 ? overheadAmount / saleValue * 100.0 : 0d,
                ProfitSalePct = saleValue > 0 ? profitAmount / saleValue * 100.0 : 0d
            };
        }

        public static double SumResource(IEnumerable<ApuResourceItem> items, string kind)
            => (items ?? Enumerable.Empty<ApuResourceItem>()).Where(item => item != null).Sum(item => CalculateResourceTotal(kind, item));

        public static void RecalculateResources(string kind, IEnumerable<ApuResourceItem> items)
        {
            foreach (var item in (items ?? Enumerable.Empty<ApuResourceItem>()).Where(item => item != null))
            {
                item.Total = CalculateResourceTotal(kind, item);
            }
        }

        // Materiales: cantidad x precio (FactorB) con la merma (FactorA %).
        // Equipos: cantidad / rendimiento diario (FactorA) x precio diario (Extra) x coef. COP/DEP (FactorB).
        // Mano de obra: cantidad / rendimiento diario (FactorA) x jornal (FactorB) con leyes sociales (Extra %), como LaborSelectionItem.Total.
        public static double CalculateResourceTotal(string kind, ApuResourceItem item)
        {
            if (item == null)
            {
                return 0d;
            }

            // Kind is trimmed and lower-cased. Any value other than equipment or labor, including
            // null and materials, uses the materials formula.
            switch ((kind ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "equipment":
                    // A zero or negative daily yield gives 0 instead of dividing by it; equipment
                    // totals are not rounded.
                    return item.FactorA > 0 ? item.Cantidad / item.FactorA * item.Extra * item.FactorB : 0d;
                case "labor":
                    // Example: quantity 10, yield 5, wage 20000 and social charges 50% give 10 / 5
                    // x 30000 = 60000, rounded to a whole unit.
                    return item.FactorA > 0 ? Math.Round(item.Cantidad / item.FactorA * (item.FactorB + item.FactorB * item.Extra / 100d)) : 0d;
                default:
                    // Example: quantity 2, price 100 and 5% waste give 2 x 100 x 1.05 = 210.
                    return item.Cantidad * item.FactorB * (1d + item.FactorA / 100d);
            }
        }
    }
}
