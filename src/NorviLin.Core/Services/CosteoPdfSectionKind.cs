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
    Section,
    SimpleSection,
    Contenedor,
    Header,
    Lista,
    Kpi,
    Card
}
