/*
 * Turns two kinds of source row into the same set of display strings for a preview table. The
 * budget-row overload copies text the row already formats and keeps a reference to that row. The
 * narration-row overload formats the numbers itself and leaves BudgetRow null.
 */
using NorviLin.Core.Services;

namespace NorviLin.UI.Windows;

internal sealed class BudgetNTablePreviewRow
{
    public int Item { get; init; }
    public string Origin { get; init; } = string.Empty;
    public string Piece { get; init; } = string.Empty;
    public string Quantity { get; init; } = string.Empty;
    public string UnitPrice { get; init; } = string.Empty;
    public string Total { get; init; } = string.Empty;
    public string Weight { get; init; } = string.Empty;
    public string Volume { get; init; } = string.Empty;
    public NorviLin.UI.Panels.ApuPanel.BudgetRowVm? BudgetRow { get; init; }

    /// <summary>
    /// Null origin or description become empty; Weight and Volume stay empty because this row type
    /// supplies neither.
    /// </summary>
    public static BudgetNTablePreviewRow From(NorviLin.UI.Panels.ApuPanel.BudgetRowVm row) => new()
    {
        Item = row.Item,
        Origin = row.Origen ?? string.Empty,
        Piece = row.Descripcion ?? string.Empty,
        Quantity = row.CantidadText,
        UnitPrice = row.PrecioUnitarioText,
        Total = row.TotalText,
        BudgetRow = row
    };

    /// <summary>
    /// Missing price, total or weight become empty text, and BudgetUnitPriceAsDash forces the price
    /// to "-". Piece falls back to Elemento when BudgetPiece is null. Volume always has text, taken
    /// from VolumenM3 when BudgetVolumeM3 is null.
    /// </summary>
    public static BudgetNTablePreviewRow From(CosteoNarrationRow row)
    {
        double? unitPrice = row.BudgetUnitPrice;
        double? total = row.BudgetTotal;
        double? weight = row.BudgetWeightKg;
        double? volume = row.BudgetVolumeM3;
        // Quantity uses the invariant culture, so any decimal mark is a dot. The other numbers use
        // es-CL, with a dot for grouping and a comma for decimals. For example, N0 turns 1234567.6
        // into "1.234.568", N1 turns 12.34 into "12,3", and N3 shows three decimals.
        return new BudgetNTablePreviewRow
        {
            Item = row.Item,
            Origin = row.BudgetSource ?? string.Empty,
            Piece = row.BudgetPiece ?? row.Elemento,
            Quantity = row.Cantidad.ToString(System.Globalization.CultureInfo.InvariantCulture),
            UnitPrice = row.BudgetUnitPriceAsDash
                ? "-"
                : unitPrice?.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("es-CL")) ?? string.Empty,
            Total = total?.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("es-CL")) ?? string.Empty,
            Weight = weight?.ToString("N1", System.Globalization.CultureInfo.GetCultureInfo("es-CL")) ?? string.Empty,
            Volume = (volume ?? row.VolumenM3).ToString(
                "N3",
                System.Globalization.CultureInfo.GetCultureInfo("es-CL"))
        };
    }
}
