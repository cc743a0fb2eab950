/*
 * Holds static helpers for the APU panel. They make deep copies of APU definitions and their
 * resource items, parse numbers and flags leniently from text, and reduce budget source types to a
 * fixed set. Clone builds new totals and new resource lists, so edits to a copy do not reach the
 * source. The parsers return 0 or false instead of throwing.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

using NorviLin.Core.Dto;

namespace NorviLin.UI.Panels
{
    public partial class ApuPanel : UserControl
    {
        private void UpdateAllMaterialOverrideFlags()
        {
            foreach (var material in _materials)
                UpdateMaterialOverrideFlags(material);
        }

        private static ApuResourceItem Clone(ApuResourceItem item)
        {
            return new ApuResourceItem
            {
                Descripcion = item.Descripcion,
                Unidad = item.Unidad,
                Cantidad = item.Cantidad,
                CatalogId = item.CatalogId,
                FactorA = item.FactorA,
                FactorB = item.FactorB,
                Extra = item.Extra,
                Total = item.Total
            };
        }

        /// <summary>
        /// Version is raised to at least 1, and an unset UpdatedAtUtc becomes the current UTC time,
        /// so the copy can differ from its source. Null totals and resource lists become empty
        /// ones.
        /// </summary>
        private static ApuDefinition Clone(ApuDefinition apu)
        {
            return new ApuDefinition
            {
                Codigo = apu.Codigo,
                Nombre = apu.Nombre,
                Unidad = apu.Unidad,
                Version = Math.Max(1, apu.Version),
                UpdatedAtUtc = apu.UpdatedAtUtc == default ? DateTime.UtcNow : apu.UpdatedAtUtc,

                Rendimiento = apu.Rendimiento,
                GastosGeneralesPct = apu.GastosGeneralesPct,
                UtilidadPct = apu.UtilidadPct,

                Totals = apu.Totals == null
                    ? new ApuTotals()
                    : new ApuTotals
                    {
                        Materials = apu.Totals.Materials,
                        Equipment = apu.Totals.Equipment,
                        Labor = apu.Totals.Labor,
                        Grand = apu.Totals.Grand,

                        NetCost = apu.Totals.NetCost,
                        OverheadCostPct = apu.Totals.OverheadCostPct,
                        OverheadCostAmount = apu.Totals.OverheadCostAmount,
                        ProfitCostPct = apu.Totals.ProfitCostPct,
                        ProfitCostAmount = apu.Totals.ProfitCostAmount,

                        SaleValue = apu.Totals.SaleValue,
                        OverheadSalePct = apu.Totals.OverheadSalePct,
                        ProfitSalePct = apu.Totals.ProfitSalePct
                    },

                Materiales = (apu.Materiales ?? new()).Select(Clone).ToList(),
                Equipos = (apu.Equipos ?? new()).Select(Clone).ToList(),
                ManoDeObra = (apu.ManoDeObra ?? new()).Select(Clone).ToList()
            };
        }

        /// <summary>
        /// Accepts either decimal convention. With a comma present, dots are thousands separators
        /// and the comma is the decimal point, so "1.234,5" becomes 1234.5. Without a comma, more
        /// than one dot means grouping, so "1.234.567" becomes 1234567, while a single dot stays
        /// decimal and "1.234" is 1.234. Blank or unparseable text yields 0.
        /// </summary>
        private static double ParseDouble(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return 0;

            var normalized = text.Trim();

            if (normalized.Contains(','))
                normalized = normalized.Replace(".", "").Replace(',', '.');
            else if (normalized.Count(c => c == '.') > 1)
                normalized = normalized.Replace(".", "");

            return double.TryParse(
                normalized,
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out var value)
                ? value
                : 0;
        }

        private static bool ParseBool(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;

            // Comparison is case-insensitive, and both the accented and unaccented forms of si
            // count; anything else, including "no", is false.
            var t = text.Trim().ToLowerInvariant();
            return t == "1"
                || t == "true"
                || t == "si"
                || t == "sí"
                || t == "x";
        }

        /// <summary>
        /// Returns known types in their canonical casing, so " apu " becomes "APU"; blank or
        /// unknown values fall back to "Manual".
        /// </summary>
        private static string NormalizeBudgetSourceType(string? sourceType)
        {
            if (string.IsNullOrWhiteSpace(sourceType))
                return "Manual";

            var normalized = sourceType.Trim();

            if (normalized.Equals("APU", StringComparison.OrdinalIgnoreCase))
                return "APU";

            if (normalized.Equals("Piezas", StringComparison.OrdinalIgnoreCase))
                return "Piezas";

            if (normalized.Equals("Traslado", StringComparison.OrdinalIgnoreCase))
                return "Traslado";

            return "Manual";
        }
    }
}
