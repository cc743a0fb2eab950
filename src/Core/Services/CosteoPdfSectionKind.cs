/*
 * PDF section kinds. Section, SimpleSection and Contenedor share Seccion's value, so at run time
 * they cannot be told apart.
 */
namespace NorviLin.Core.Services;

public enum CosteoPdfSectionKind
{
    Formulario,
    Encabezado,
    Texto,
    Tabla,
    Totales,
    FormaPago,
    Entregas,
    DatosBancarios,
    Firma,
    PiePagina,
    Seccion,
    Section = Seccion,
    SimpleSection = Seccion,
    Contenedor = Seccion,
    Header,
    Lista,
    Kpi,
    Card
}
