/*
 * Answers two questions about section kinds. Only Seccion and its aliases count as containers. A
 * section's title is its trimmed display title, or a fixed Spanish label for its kind when that
 * title is blank.
 */
namespace NorviLin.Core.Services;

public static class CosteoPdfSectionRegistry
{
    public static bool IsContainer(CosteoPdfSectionKind kind)
        => kind == CosteoPdfSectionKind.Seccion;

    public static string GetPdfSectionTitle(CosteoPdfSectionKind kind, string? displayTitle)
    {
        if (!string.IsNullOrWhiteSpace(displayTitle))
            return displayTitle.Trim();

        // Kinds without a label here, such as Header, Lista, Kpi and Card, fall back to the enum
        // name, e.g. Kpi.
        return kind switch
        {
            CosteoPdfSectionKind.Encabezado => "Encabezado",
            CosteoPdfSectionKind.Formulario => "Formulario",
            CosteoPdfSectionKind.Seccion => "Contenedor",
            CosteoPdfSectionKind.Tabla => "Tabla",
            CosteoPdfSectionKind.Texto => "Texto",
            CosteoPdfSectionKind.Totales => "Totales",
            CosteoPdfSectionKind.Entregas => "Entregas",
            CosteoPdfSectionKind.FormaPago => "Forma de pago",
            CosteoPdfSectionKind.DatosBancarios => "Datos bancarios",
            CosteoPdfSectionKind.Firma => "Firma",
            CosteoPdfSectionKind.PiePagina => "Pie de página",
            _ => kind.ToString()
        };
    }
}
