/*
 * One product row: text fields that default to empty strings, plus a numeric PricePerKg and Value.
 */
namespace NorviLin.Core.Services.Products;

public sealed class UserProductRow
{
    public string Name { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Diameter { get; set; } = string.Empty;
    public string Length { get; set; } = string.Empty;
    public string Weight { get; set; } = string.Empty;
    public string KgPerMl { get; set; } = string.Empty;
    public double PricePerKg { get; set; }
    public double Value { get; set; }
}
