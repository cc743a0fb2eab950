/*
 * Turns a form widget into the text and label it displays, reading the widget's Settings
 * dictionary. Resolve takes a document override stored under GetOverrideKey first. Next comes a
 * non-blank static Value setting, then the form property named by the Binding setting; a blank
 * result becomes an empty string. Label and HideWhenEmpty read further settings, and
 * BudgetNFormStyleFactory returns the Cymeria recipient grid from BudgetNCymeriaDocumentFactory.
 */
using NorviLin.Core.Dto;

namespace NorviLin.Core.Services;

internal static class BudgetNFormBindingResolver
{
    public static string Resolve(
        CosteoBudgetFormData form,
        BudgetNFormWidgetState widget,
        IReadOnlyDictionary<string, string>? documentOverrides = null)
    {
        // An entry under this key wins even when its value is empty or null, giving an empty
        // string; overrides {"CustomerRut": ""} blank the Rut field whatever the form holds.
        var overrideKey = GetOverrideKey(widget);
        if (documentOverrides != null &&
            documentOverrides.TryGetValue(overrideKey, out var overriddenValue))
        {
            return overriddenValue ?? string.Empty;
        }

        var binding = widget.Settings.TryGetValue("Binding", out var value)
            ? value
            : string.Empty;
        // Each binding name matches a CosteoBudgetFormData property; an unknown or missing binding
        // gives an empty string. This switch compares case-sensitively.
        string fromForm = binding switch
        {
            "CompanyName" => form.CompanyName,
            "CompanyRut" => form.CompanyRut,
            "CompanyAddress" => form.CompanyAddress,
            "CompanyContact" => form.CompanyContact,
            "CompanyWebsite" => form.CompanyWebsite,
            "QuoteTitle" => form.QuoteTitle,
            "QuoteNumber" => form.QuoteNumber,
            "EmissionDate" => form.EmissionDate,
            "ProjectName" => form.ProjectName,
            "ExecutiveName" => form.ExecutiveName,
            "ExecutiveEmail" => form.ExecutiveEmail,
            "ExecutivePhone" => form.ExecutivePhone,
            "CustomerCompany" => form.CustomerCompany,
            "CustomerRut" => form.CustomerRut,
            "CustomerBusiness" => form.CustomerBusiness,
            "CustomerContact" => form.CustomerContact,
            "CustomerAddress" => form.CustomerAddress,
            "CustomerEmail" => form.CustomerEmail,
            "CustomerPhone" => form.CustomerPhone,
            "UfValueText" => form.UfValueText,
            "SubtotalText" => form.SubtotalText,
            "IvaText" => form.IvaText,
            "TotalText" => form.TotalText,
            "ValidityText" => form.ValidityText,
            "BankCompany" => form.BankCompany,
            "BankRut" => form.BankRut,
            "BankAccountType" => form.BankAccountType,
            "BankName" => form.BankName,
            "BankAccountNumber" => form.BankAccountNumber,
            "SignatureName" => form.SignatureName,
            "SignatureTitle" => form.SignatureTitle,
            "SignatureCompany" => form.SignatureCompany,
            _ => string.Empty
        };

        // A non-blank static Value takes precedence over the bound form value looked up above.
        if (widget.Settings.TryGetValue("Value", out var staticValue) &&
            !string.IsNullOrWhiteSpace(staticValue))
        {
            return staticValue;
        }

        return string.IsNullOrWhiteSpace(fromForm)
            ? string.Empty
            : fromForm;
    }

    /// <summary>
    /// Without a Binding the key falls back to the widget Id, e.g. Id "w7" gives "widget:w7", so
    /// unbound widgets can still be overridden one by one.
    /// </summary>
    public static string GetOverrideKey(BudgetNFormWidgetState widget)
        => widget.Settings.TryGetValue("Binding", out var binding) &&
           !string.IsNullOrWhiteSpace(binding)
            ? binding
            : $"widget:{widget.Id}";

    /// <summary>
    /// A non-blank Label setting comes first; otherwise a default by widget Type, or an empty
    /// string for any other type.
    /// </summary>
    public static string Label(BudgetNFormWidgetState widget)
    {
        if (widget.Settings.TryGetValue("Label", out var configuredLabel) &&
            !string.IsNullOrWhiteSpace(configuredLabel))
        {
            return configuredLabel;
        }

        return widget.Type switch
        {
            "Company" => "Empresa:",
            "Customer" => "Cliente:",
            "Project" => "Proyecto:",
            "QuoteNumber" => "Nº cotización:",
            "Date" => "Fecha de emisión:",
            _ => string.Empty
        };
    }

    /// <summary>
    /// True only when the setting parses as true with bool.TryParse, which ignores case; a missing
    /// or unparsable value gives false.
    /// </summary>
    public static bool HideWhenEmpty(BudgetNFormWidgetState widget)
        => widget.Settings.TryGetValue("HideWhenEmpty", out var value) &&
           bool.TryParse(value, out var parsed) &&
           parsed;
}

internal static class BudgetNFormStyleFactory
{
    /// <summary>
    /// Returns a new layout on each call, because CreateRecipientLayout builds one afresh.
    /// </summary>
    public static BudgetNFormLayoutState CreateCymeriaLayout()
        => BudgetNCymeriaDocumentFactory.CreateRecipientLayout();
}
