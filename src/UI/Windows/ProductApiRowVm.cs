/*
 * Represents one product row for display and converts it to and from ProductSelectionItem. Key is
 * rebuilt on each read from six trimmed, lower-cased text fields, so rows that differ only in case
 * or surrounding spaces share a key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace NorviLin.UI.Windows;

public sealed class ProductApiRowVm
{
    /// <summary>
    /// Lookups ignore case, so "Name" and "name" reach the same entry.
    /// </summary>
    public Dictionary<string, string> Fields { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public double PricePerKg { get; set; }
    public double Value { get; set; }

    public string Name { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Diameter { get; set; } = string.Empty;
    public string Length { get; set; } = string.Empty;
    public string Weight { get; set; } = string.Empty;
    public string KgPerMl { get; set; } = string.Empty;

    public string Key => BuildKey();
    /// <summary>
    /// N2 gives two decimals with group separators in the current culture, e.g. 1234.5 shows as
    /// 1,234.50 under en-US.
    /// </summary>
    public string PricePerKgDisplay => PricePerKg.ToString("N2", CultureInfo.CurrentCulture);
    public string ValueDisplay => Value.ToString("N2", CultureInfo.CurrentCulture);

    public ProductSelectionItem ToSelectionItem()
    {
        return new ProductSelectionItem
        {
            Key = Key,
            Name = Name,
            Unit = Unit,
            Category = Category,
            Diameter = Diameter,
            Length = Length,
            Weight = Weight,
            KgPerMl = KgPerMl,
            PricePerKg = PricePerKg,
            Value = Value
        };
    }

    /// <summary>
    /// The item's Key is not read; Key is recomputed from the copied fields, and Fields stays
    /// empty.
    /// </summary>
    public static ProductApiRowVm FromSelectionItem(ProductSelectionItem item)
    {
        return new ProductApiRowVm
        {
            Name = item.Name,
            Unit = item.Unit,
            Category = item.Category,
            Diameter = item.Diameter,
            Length = item.Length,
            Weight = item.Weight,
            KgPerMl = item.KgPerMl,
            PricePerKg = item.PricePerKg,
            Value = item.Value
        };
    }

    private string BuildKey()
    {
        // Null becomes empty, so a missing value and a blank one give the same key part.
        static string N(string? v) => (v ?? string.Empty).Trim().ToLowerInvariant();
        // E.g. Name " Bolt " and Unit "PCS" with the rest empty give "bolt|pcs||||"; KgPerMl,
        // PricePerKg and Value do not affect the key.
        return $"{N(Name)}|{N(Unit)}|{N(Category)}|{N(Diameter)}|{N(Length)}|{N(Weight)}";
    }
}
