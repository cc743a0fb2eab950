/*
 * Holds the text fields of a quotation form as strings: company, quote, project, executive,
 * customer, totals, terms, bank and signature data. The static CreateDefault factory fills most
 * fields with fixed sample text and derives the project and customer names from its argument. Bank
 * and signature fields are not set by the factory and keep the values from their property
 * initializers.
 */
namespace NorviLin.Core.Dto;

public sealed class CosteoBudgetFormData
{
    /// <summary>
    /// Every field starts as an empty string rather than null, so readers need no null checks
    /// unless a caller assigns null.
    /// </summary>
    public string CompanyName { get; set; } = string.Empty;
    public string CompanyRut { get; set; } = string.Empty;
    public string CompanyAddress { get; set; } = string.Empty;
    public string CompanyContact { get; set; } = string.Empty;
    public string CompanyWebsite { get; set; } = string.Empty;
    public string QuoteTitle { get; set; } = string.Empty;
    public string QuoteNumber { get; set; } = string.Empty;
    public string EmissionDate { get; set; } = string.Empty;

    public string ProjectName { get; set; } = string.Empty;
    public string ExecutiveName { get; set; } = string.Empty;
    public string ExecutiveEmail { get; set; } = string.Empty;
    public string ExecutivePhone { get; set; } = string.Empty;

    public string CustomerCompany { get; set; } = string.Empty;
    public string CustomerRut { get; set; } = string.Empty;
    public string CustomerBusiness { get; set; } = string.Empty;
    public string CustomerContact { get; set; } = string.Empty;
    public string CustomerAddress { get; set; } = string.Empty;
    public string CustomerEmail { get; set; } = string.Empty;
    public string CustomerPhone { get; set; } = string.Empty;

    /// <summary>
    /// Amounts are stored as already formatted text. Nothing here computes the subtotal, tax or
    /// total, or checks that they agree.
    /// </summary>
    public string UfValueText { get; set; } = string.Empty;
    public string SubtotalText { get; set; } = string.Empty;
    public string IvaText { get; set; } = string.Empty;
    public string TotalText { get; set; } = string.Empty;
    public string DeliveriesText { get; set; } = string.Empty;
    public string AdditionalNotesText { get; set; } = string.Empty;
    public string PaymentTermsText { get; set; } = string.Empty;
    public string ValidityText { get; set; } = string.Empty;

    /// <summary>
    /// These are initializer defaults, so an instance built by CreateDefault or with new keeps them
    /// until they are overwritten.
    /// </summary>
    public string BankCompany { get; set; } = "Cymeria Spa.";
    public string BankRut { get; set; } = "76.000.000-0";
    public string BankAccountType { get; set; } = "cta.cte.";
    public string BankName { get; set; } = "Banco de Chile";
    public string BankAccountNumber { get; set; } = "000-00000-00";

    public string SignatureName { get; set; } = "Carlos M. Vidal P.";
    public string SignatureTitle { get; set; } = "Gerente General";
    public string SignatureCompany { get; set; } = "Empresas CYMERIA";

    /// <summary>
    /// Returns a new instance on each call, so callers can edit the result without affecting later
    /// calls.
    /// </summary>
    public static CosteoBudgetFormData CreateDefault(string projectName)
    {
        // Null or blank input becomes "PARTICULAR", otherwise the trimmed value is used. For
        // example, "  Obra Norte " gives "Obra Norte", while "   " gives "PARTICULAR".
        var safeProjectName = string.IsNullOrWhiteSpace(projectName) ? "PARTICULAR" : projectName.Trim();
        // ProjectName takes only the trimmed argument, so null or whitespace yields an empty
        // project name while CustomerCompany still gets "PARTICULAR". The emission date and quote
        // number are fixed text, not taken from the clock or a counter.
        return new CosteoBudgetFormData
        {
            CompanyName = "Cymeria SpA",
            CompanyRut = "Rut N 76.000.000-0",
            CompanyAddress = "Calle Ejemplo N 100, Comuna Ejemplo, Santiago, Region Metropolitana.",
            CompanyContact = "(+56 2) 2000 0000 / (+56 2) 2000 0001",
            CompanyWebsite = "www.cymeria.example | info@cymeria.example",
            QuoteTitle = "COTIZACION",
            QuoteNumber = "WEB 20243870",
            EmissionDate = "28-01-2025",
            ProjectName = projectName?.Trim() ?? string.Empty,
            ExecutiveName = "Pedro Soto",
            ExecutiveEmail = "pedro.soto@cymeria.example",
            ExecutivePhone = "56900000000",
            CustomerCompany = safeProjectName,
            CustomerRut = "00",
            CustomerBusiness = string.Empty,
            CustomerContact = "Ana Torres",
            CustomerAddress = "00",
            CustomerEmail = "ana.torres@correo.example",
            CustomerPhone = "56900000001",
            UfValueText = "$38.391,84",
            SubtotalText = "UF 1.816,20",
            IvaText = "UF 345,08",
            TotalText = "UF 2.161,28",
            DeliveriesText = "Disponibilidad de entrega: La presente cotizacion contempla un plazo de fabricación estimado del 100% de elementos de hormigon prefabricado de 45 dias. El plazo del montaje se evaluara una vez que se cuente con el proyecto definitivo y se haya estudiado el grado de dificultad en terreno.",
            AdditionalNotesText = "Indicaciones adicionales: El valor total estimado de los modulos cotizados para obra gruesa en hormigon prefabricado se presenta como referencia. Se consideran prefabricados, traslados y montajes bajo supuestos de condiciones optimas de terreno, accesos, maniobras y coordinacion tecnica previa.",
            PaymentTermsText = "Forma de pago: 50% contado con orden de compra. 50% contra cada entrega (antes del retiro de las unidades).",
            ValidityText = "Esta cotizacion tiene una vigencia de 5 dias habiles."
        };
    }
}
