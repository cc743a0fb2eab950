/*
 * Holds one labor line and prices it: Total turns Quantity into days by dividing by RendUndDia,
 * multiplies by Jornal raised by LsPct percent, and rounds to a whole number. The display
 * properties format Jornal and Total with two decimals in the current culture.
 */
#nullable disable
using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace NorviLin.UI.Windows;

public sealed class LaborSelectionItem
{
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description => Name;
    public string Unit { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public double Quantity { get; set; } = 1d;
    public double RendUndDia { get; set; } = 1d;
    public double Jornal { get; set; }
    public double LsPct { get; set; }
    public double Total
    {
        get
        {
            // A RendUndDia of zero, a negative value or NaN gives 0 instead of dividing by it.
            if (!(RendUndDia > 0d))
                return 0d;

            // For example, Quantity 10, RendUndDia 5, Jornal 100 and LsPct 20 give 2 days × 120 =
            // 240. Math.Round rounds halves to the even neighbour.
            return Math.Round((Quantity / RendUndDia) * (Jornal + (Jornal * LsPct / 100d)));
        }
    }
    public string JornalDisplay => Jornal.ToString("N2", CultureInfo.CurrentCulture);
    public string TotalDisplay => Total.ToString("N2", CultureInfo.CurrentCulture);
    public string ValueDisplay => Jornal.ToString("N2", CultureInfo.CurrentCulture);
}
