/*
 * Tests the unit-price cost analysis on one definition. It checks the total for each resource
 * group, their sum, the overhead, the profit and the sale value, and then the per-item
 * recalculation.
 */
using NorviLin.Core.Dto;
using NorviLin.Core.Services.Apu;

namespace NorviLin.Tests;

public class ApuServicesTests
{
    [Fact]
    public void ApuCalculationService_totals_materials_equipment_and_labour_with_overhead_and_profit()
    {
        var apu = new ApuDefinition
        {
            GastosGeneralesPct = 10,
            UtilidadPct = 20,
            Materiales = [new ApuResourceItem { Cantidad = 2, FactorB = 1000, FactorA = 5 }],
            Equipos = [new ApuResourceItem { Cantidad = 4, FactorA = 2, FactorB = 0.5, Extra = 300 }],
            ManoDeObra = [new ApuResourceItem { Cantidad = 3, FactorA = 1.5, FactorB = 40000, Extra = 25 }]
        };

        var totals = ApuCalculationService.ComputeTotals(apu);

        Assert.Equal(2100, totals.Materials, 6);
        Assert.Equal(300, totals.Equipment, 6);
        Assert.Equal(100000, totals.Labor, 6);
        // The grand total is the three group totals added together: 2100 + 300 + 100000 = 102400.
        // Overhead at 10% of that is 10240.
        Assert.Equal(102400, totals.Grand, 6);
        Assert.Equal(10240, totals.OverheadCostAmount);
        // Profit is 20% of cost plus overhead: (102400 + 10240) × 0.2 = 22528. The sale value adds
        // all three: 102400 + 10240 + 22528 = 135168.
        Assert.Equal(22528, totals.ProfitCostAmount);
        Assert.Equal(135168, totals.SaleValue);
        Assert.Equal(0d, ApuCalculationService.CalculateResourceTotal("labor", new ApuResourceItem { Cantidad = 1, FactorB = 100 }));

        // RecalculateResources writes each item's total back onto the item, and that total equals
        // the 2100 ComputeTotals gave for materials.
        ApuCalculationService.RecalculateResources("materials", apu.Materiales);
        Assert.Equal(2100, apu.Materiales[0].Total, 6);
    }
}
