/*
 * Checks UI rules without opening any window: keys for product API rows, which ignore case and
 * spaces, the text a budget table preview row shows, and translation of UI text in both
 * directions.
 */
using NorviLin.Core.Services;
using NorviLin.Core.Services.Ui;
using NorviLin.UI.Windows;

namespace NorviLin.Tests;

public sealed class WindowRulesTests
{
    [Fact]
    public void ProductApiWindow_keeps_one_row_per_product_whatever_the_case_and_spaces()
    {
        // Keys ignore letter case and surrounding spaces in name, unit and category, but a
        // different diameter gives a different key.
        var fromApi = new ProductApiRowVm { Name = "Barra A63 ", Unit = "KG", Category = "Acero", Diameter = "12" };
        var again = new ProductApiRowVm { Name = "barra a63", Unit = "kg", Category = " acero", Diameter = "12" };
        var other = new ProductApiRowVm { Name = "barra a63", Unit = "kg", Category = "acero", Diameter = "16" };

        Assert.Equal(fromApi.Key, again.Key);
        Assert.NotEqual(fromApi.Key, other.Key);
        // The selection item built from a row keeps the same key.
        Assert.Equal(fromApi.Key, fromApi.ToSelectionItem().Key);
    }

    [Fact]
    public void BudgetNTablePreview_row_shows_a_dash_price_and_falls_back_to_the_element()
    {
        // BudgetUnitPriceAsDash shows the unit price as "-" while the total is still printed.
        var row = BudgetNTablePreviewRow.From(new CosteoNarrationRow(3, "Viga V1", 0.3, 0.5, 6, 4, 3.6, "1.0",
            BudgetSource: "APU", BudgetUnitPrice: 125000, BudgetTotal: 500000, BudgetUnitPriceAsDash: true));

        // With no BudgetPiece given, the piece falls back to the element name.
        Assert.Equal("Viga V1", row.Piece);
        Assert.Equal("-", row.UnitPrice);
        // The expected total is built with the same N0 format in es-CL culture, so the test does
        // not hard-code the group separator.
        Assert.Equal(500000d.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("es-CL")), row.Total);
        Assert.Equal("4", row.Quantity);
    }

    [Fact]
    public void UiLocalization_translates_both_ways_and_keeps_unknown_text()
    {
        Assert.Equal("Panel settings", UiLocalizationService.Translate("Configuración del panel", UiLanguage.English));
        // Translating back into Spanish gives the text without the accent.
        Assert.Equal("Configuracion del panel", UiLocalizationService.Translate("Panel settings", UiLanguage.Spanish));
        Assert.Equal("Could not open dashboard: sin red",
            UiLocalizationService.TranslateFormat(UiLanguage.English, "No se pudo abrir dashboard: {0}", "sin red"));
        // Text with no known translation is returned unchanged.
        Assert.Equal("Texto libre", UiLocalizationService.Translate("Texto libre", UiLanguage.English));
    }
}
