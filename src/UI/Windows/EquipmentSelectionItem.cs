namespace NorviLin.UI.Windows;

// Equipo elegido de los productos del usuario para una fila de equipos del APU (precio diario, rendimiento y coef. COP/DEP).
public sealed class EquipmentSelectionItem
{
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    /// <summary>
    /// Quantity, RendUndDia and CopDep start at 1, not 0; Price alone starts at 0.
    /// </summary>
    public double Quantity { get; set; } = 1d;
    public double RendUndDia { get; set; } = 1d;
    public double CopDep { get; set; } = 1d;
    public double Price { get; set; }
}
