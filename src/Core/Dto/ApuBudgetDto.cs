/*
 * Plain data holders for the APU budget. ApuTakeoffRow keeps one takeoff line with its dimensions,
 * mode strings, manual and imported figures and flags. ApuPieceBudgetRow pairs per-piece unit
 * quantities with their code strings and a list of ApuPieceBudgetExtra items. No logic runs here:
 * every member is a settable property with a default.
 */
using System.Collections.Generic;

namespace NorviLin.Core.Dto;

/// <summary>
/// A fresh row has a count of one, the mode strings "Auto" and "Ratio" and an Fe of 250. Every
/// other number starts at zero and every flag at false.
/// </summary>
public class ApuTakeoffRow
{
    public string Id { get; set; } = string.Empty;
    public string SourceObjectId { get; set; } = string.Empty;
    public int Item { get; set; }
    public string Elemento { get; set; } = string.Empty;
    public double Cantidad { get; set; } = 1;
    public double A { get; set; }
    public double B { get; set; }
    public double H { get; set; }
    public string VolumeMode { get; set; } = "Auto";
    public bool ManualVolumen { get; set; }
    public double VolumenManual { get; set; }
    public string FeMode { get; set; } = "Ratio";
    public double Fe { get; set; } = 250;
    public bool ManualFe { get; set; }
    public double FeManual { get; set; }
    public double FeModel3D { get; set; }
    public bool UseImportedComputed { get; set; }
    public double ImportedVolumenUnitario { get; set; }
    public double ImportedFeUnitarioKg { get; set; }
    public double ImportedMoldeUnitario { get; set; }
    public double ImportedVolumenTotal { get; set; }
    public double ImportedFeTotalKg { get; set; }
    public double ImportedMoldeTotal { get; set; }
    public bool IsLinkedToCosteo { get; set; }
    public bool IsSummaryRow { get; set; }
}

/// <summary>
/// Nombre and Unidad start with non-empty defaults, while the code string starts empty and the unit
/// quantity at zero.
/// </summary>
public class ApuPieceBudgetExtra
{
    public string Nombre { get; set; } = "Adicional";
    public string Unidad { get; set; } = "und";
    public double CantidadUnitaria { get; set; }
    public string ApuCodigo { get; set; } = string.Empty;
}

public class ApuPieceBudgetRow
{
    public string TakeoffId { get; set; } = string.Empty;
    public string SourceObjectId { get; set; } = string.Empty;
    public string Pieza { get; set; } = string.Empty;
    public double CantidadPiezas { get; set; }

    public double VolumenUnitario { get; set; }
    public string ApuVolumenCodigo { get; set; } = string.Empty;

    public double FeUnitario { get; set; }
    public string ApuFeCodigo { get; set; } = string.Empty;

    public double MoldeUnitario { get; set; }
    public string ApuMoldeCodigo { get; set; } = string.Empty;

    /// <summary>
    /// Extras starts as an empty list, so items can be added without a null check unless a caller
    /// assigns null.
    /// </summary>
    public List<ApuPieceBudgetExtra> Extras { get; set; } = new();
}
