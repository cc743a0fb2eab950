/*
 * Builds the default Cymeria quote document as a BudgetNDocumentState: page style, document-level
 * header and footer flags, and a flat list of modules. Create makes three Seccion containers
 * ordered 0 to 2. It builds each content module with a Create* helper and attaches it to a
 * container through AddToContainer, which sets the container reference and the position inside it.
 * The footer module stays outside every container and is ordered after the sections. Every module
 * takes its look from CreateAppearance and carries StyleId and StyleVersion. CreateRecipientLayout
 * is also called by BudgetNFormStyleFactory, which reuses the same recipient grid.
 */
using NorviLin.Core.Dto;
using System;

namespace NorviLin.Core.Services;

internal static class BudgetNCymeriaDocumentFactory
{
    /// <summary>
    /// Copied onto every module and onto the recipient form layout; StyleId also becomes the
    /// document's TemplateName.
    /// </summary>
    public const string StyleId = "Cymeria";
    public const int StyleVersion = 1;

    /// <summary>
    /// Builds every object afresh on each call, so a caller can change the returned document
    /// without affecting documents created later.
    /// </summary>
    public static BudgetNDocumentState Create()
    {
        // Document-level defaults; the modules below still set Arial and their accent colors
        // explicitly through CreateAppearance.
        var document = new BudgetNDocumentState
        {
            TemplateId = "cymeria-v1",
            TemplateName = StyleId,
            Style = new BudgetNDocumentStyleState
            {
                PageSize = "A4",
                Orientation = "Portrait",
                MarginLeft = 34,
                MarginRight = 34,
                MarginTop = 28,
                MarginBottom = 28,
                FontFamily = "Arial",
                BaseFontSize = 8.15,
                AccentColor = "#FF3B30",
                ShowPageNumbers = true
            },
            Header = new BudgetNHeaderState
            {
                Enabled = true,
                ShowCompanyInfo = true,
                ShowQuoteBox = true,
                ShowEmissionDate = true
            },
            Footer = new BudgetNFooterState
            {
                Enabled = true,
                ShowWebsite = true,
                ShowPageNumbers = true,
                Text = string.Empty
            }
        };

        // One container for each band of the page; LayoutOrder 0, 1 and 2 puts them in sequence,
        // and the footer below takes 3.
        var recipientSection = CreateSection("Identificación y destinatario");
        var itemsSection = CreateSection("Ítems y totales");
        var conditionsSection = CreateSection("Condiciones comerciales");
        recipientSection.LayoutOrder = 0;
        itemsSection.LayoutOrder = 1;
        conditionsSection.LayoutOrder = 2;

        // AddToContainer copies the section's current Id into the child, so a section's Id must be
        // final before its children are attached. Positions inside each container: header 0 and
        // recipient 1; table 0 and totals 1; deliveries 0, text 1 and payment terms 2.
        var header = AddToContainer(CreateHeader(), recipientSection, 0);
        var recipient = AddToContainer(CreateRecipientForm(), recipientSection, 1);
        var table = AddToContainer(CreateTable(), itemsSection, 0);
        // CreateSimple parses the first argument into the section kind that picks margins and
        // overrides; the second is only the title.
        var totals = AddToContainer(CreateSimple("Totales", "Totales"), itemsSection, 1);
        var deliveries = AddToContainer(CreateSimple("Entregas", "Entregas"), conditionsSection, 0);
        var text = AddToContainer(CreateText(), conditionsSection, 1);
        var paymentTerms = AddToContainer(CreateSimple("FormaPago", "Forma de Pago"), conditionsSection, 2);
        // The footer is not attached to any section, so it stays top-level; LayoutOrder 3 places
        // it after the three sections.
        var footer = CreateFooter();
        footer.LayoutOrder = 3;

        // Modules is a flat list; nesting comes only from ContainerId, and each section is added
        // just before its own children.
        document.Modules.Add(recipientSection);
        document.Modules.Add(header);
        document.Modules.Add(recipient);
        document.Modules.Add(itemsSection);
        document.Modules.Add(table);
        document.Modules.Add(totals);
        document.Modules.Add(conditionsSection);
        document.Modules.Add(deliveries);
        document.Modules.Add(text);
        document.Modules.Add(paymentTerms);
        document.Modules.Add(footer);
        return document;
    }

    /// <summary>
    /// Places child at position order in container: the same value becomes both LayoutOrder and
    /// LayoutRow, always in column 0. For example, order 2 gives row 2, column 0, the third slot of
    /// a single-column stack. Returns the same child instance so the call can be used inline.
    /// </summary>
    private static BudgetNModuleState AddToContainer(
        BudgetNModuleState child,
        BudgetNModuleState container,
        int order)
    {
        child.ContainerId = container.Id;
        child.LayoutOrder = order;
        child.LayoutRow = order;
        child.LayoutColumn = 0;
        return child;
    }

    /// <summary>
    /// Builds an 8-row by 2-column grid with 23-unit cells and 2-unit gaps. Row 0 holds a title
    /// spanning both columns. Rows 1 to 3 pair a customer field in column 0 with an executive field
    /// in column 1. Rows 4 to 7 use only column 0. Rows = 8 covers widget rows 0 to 7. Every
    /// binding passed to AddField is one of the names BudgetNFormBindingResolver.Resolve maps to
    /// form data.
    /// </summary>
    public static BudgetNFormLayoutState CreateRecipientLayout()
    {
        var layout = new BudgetNFormLayoutState
        {
            StyleId = StyleId,
            StyleVersion = StyleVersion,
            Rows = 8,
            Columns = 2,
            CellHeight = 23,
            CellGap = 2,
            Padding = 0
        };

        layout.Widgets.Add(new BudgetNFormWidgetState
        {
            Type = "Section",
            Title = "Señor/es,",
            Row = 0,
            Column = 0,
            ColumnSpan = 2
        });
        AddField(layout, 1, 0, "CustomerCompany", "Empresa:");
        AddField(layout, 1, 1, "ExecutiveName", "Ejecutivo:");
        AddField(layout, 2, 0, "CustomerRut", "Rut:");
        AddField(layout, 2, 1, "ExecutiveEmail", "Email:");
        AddField(layout, 3, 0, "CustomerBusiness", "Giro:");
        AddField(layout, 3, 1, "ExecutivePhone", "Teléfono:");
        AddField(layout, 4, 0, "CustomerContact", "Solicitante:");
        AddField(layout, 5, 0, "CustomerAddress", "Dirección:");
        AddField(layout, 6, 0, "CustomerEmail", "Email:");
        AddField(layout, 7, 0, "CustomerPhone", "Teléfono:");
        return layout;
    }

    /// <summary>
    /// Encabezado module. Its DocumentOverrides dictionary holds the header's show flags as
    /// bool.TrueString text plus default company and quote values. Keys compare case-insensitively,
    /// so a lookup of "showquotebox" finds the same entry as "ShowQuoteBox".
    /// </summary>
    private static BudgetNModuleState CreateHeader() =>
        new()
        {
            Type = CosteoPdfSectionKind.Encabezado.ToString(),
            Title = "Encabezado CYMERIA",
            StyleId = StyleId,
            StyleVersion = StyleVersion,
            Appearance = CreateAppearance(7.2, 10.9, accent: "#FF1E1E", padding: 0, marginTop: 0, marginBottom: 20, lineHeight: 1.2),
            DocumentOverrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["ShowCompanyInfo"] = bool.TrueString,
                ["ShowQuoteBox"] = bool.TrueString,
                ["ShowEmissionDate"] = bool.TrueString,
                ["DefaultCompanyName"] = "Cymeria SpA",
                ["DefaultCompanyRut"] = "Rut Nº 11.111.111-1",
                ["DefaultCompanyAddress"] = "Calle Ejemplo Nº100, Comuna Ejemplo\nCiudad Ejemplo, Región Ejemplo.",
                ["DefaultCompanyContact"] = "(+56 2) 2000 0000 / (+56 2) 2000 0001",
                ["DefaultCompanyWebsite"] = "www.cymeria.example | info@cymeria.example",
                ["DefaultQuoteTitle"] = "COTIZACIÓN",
                ["DefaultQuoteNumber"] = "WEB 20243870"
            }
        };

    /// <summary>
    /// Formulario module whose FormLayout is a fresh grid from CreateRecipientLayout, so no two
    /// documents share one layout object.
    /// </summary>
    private static BudgetNModuleState CreateRecipientForm() =>
        new()
        {
            Type = CosteoPdfSectionKind.Formulario.ToString(),
            Title = "Cliente y ejecutivo",
            StyleId = StyleId,
            StyleVersion = StyleVersion,
            FormLayout = CreateRecipientLayout(),
            Appearance = CreateAppearance(7.9, 8.8, accent: "#FF3B30", padding: 0, marginTop: 0, marginBottom: 4, lineHeight: 1.2)
        };

    /// <summary>
    /// Tabla module bound to the "Presupuesto" data source, which is set both on the module and in
    /// TableLayout. Column visibility is given twice: as string flags in Settings and as typed
    /// flags in TableLayout; the origin column is off in both. Discount is shown, with
    /// DiscountAsPercentage set.
    /// </summary>
    private static BudgetNModuleState CreateTable() =>
        new()
        {
            Type = CosteoPdfSectionKind.Tabla.ToString(),
            Title = "Ítems cotizados",
            StyleId = StyleId,
            StyleVersion = StyleVersion,
            DataSource = "Presupuesto",
            Appearance = CreateAppearance(6.95, 6.85, border: "#8A8A8A", accent: "#FF3B30", padding: 0, marginTop: 0, marginBottom: 0, lineHeight: 1.2),
            Settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["ForceBudgetMode"] = bool.TrueString,
                ["ShowItemColumn"] = bool.TrueString,
                ["ShowOriginColumn"] = bool.FalseString,
                ["ShowPieceColumn"] = bool.TrueString,
                ["ShowQuantityColumn"] = bool.TrueString,
                ["ShowUnitPriceColumn"] = bool.TrueString,
                ["ShowTotalColumn"] = bool.TrueString,
                ["CompactSpacing"] = bool.TrueString
            },
            TableLayout = new BudgetNTableLayoutState
            {
                DataSource = "Presupuesto",
                LiveSource = true,
                ShowItem = true,
                ShowOrigin = false,
                ShowPiece = true,
                ShowQuantity = true,
                ShowUnitPrice = true,
                ShowDiscount = true,
                ShowTotal = true,
                ShowSummary = false,
                ShowUnitWeight = true,
                ShowWeight = true,
                ShowVolume = false,
                RepeatHeaderOnEachPage = true,
                HeaderBackground = "#FFFFFF",
                HeaderForeground = "#666666",
                DescriptionHeader = "Descripción",
                UnitWeightHeader = "Peso Uni (Kg)",
                WeightHeader = "Peso total (Kg)",
                QuantityHeader = "Cant",
                UnitPriceHeader = "Precio Uni",
                DiscountHeader = "Desc",
                TotalHeader = "Total",
                DiscountAsPercentage = true
            }
        };

    /// <summary>
    /// Texto module that includes only the additional notes. Deliveries, narration, payment terms
    /// and validity are off here. The conditions section also has its own Entregas and FormaPago
    /// modules, and the latter sets IncludeValidity.
    /// </summary>
    private static BudgetNModuleState CreateText() =>
        new()
        {
            Type = CosteoPdfSectionKind.Texto.ToString(),
            Title = "Indicaciones adicionales",
            StyleId = StyleId,
            StyleVersion = StyleVersion,
            Appearance = CreateAppearance(8.2, 8.8, accent: "#FF3B30", padding: 0, marginTop: 10, marginBottom: 0, lineHeight: 1.2),
            Settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["IncludeDeliveries"] = bool.FalseString,
                ["IncludeAdditionalNotes"] = bool.TrueString,
                ["IncludeNarration"] = bool.FalseString,
                ["IncludePaymentTerms"] = bool.FalseString,
                ["IncludeValidity"] = bool.FalseString
            }
        };

    /// <summary>
    /// PiePagina module with grey #7B7B7B text and no margins; it exists alongside the Footer state
    /// configured in Create.
    /// </summary>
    private static BudgetNModuleState CreateFooter() =>
        new()
        {
            Type = CosteoPdfSectionKind.PiePagina.ToString(),
            Title = "Pie de página CYMERIA",
            StyleId = StyleId,
            StyleVersion = StyleVersion,
            Appearance = CreateAppearance(7.2, 7.2, foreground: "#7B7B7B", accent: "#FF3B30", padding: 0, marginTop: 0, marginBottom: 0, lineHeight: 1.2)
        };

    /// <summary>
    /// Seccion container stacking its children in one flex column with a 5-unit gap; Columns = 1
    /// lies within the 1 to 12 range BudgetNDocumentValidator checks for Seccion containers.
    /// ShowTitle is false, so the title given here names the container in the state.
    /// </summary>
    private static BudgetNModuleState CreateSection(string title) =>
        new()
        {
            Type = CosteoPdfSectionKind.Seccion.ToString(),
            Title = title,
            StyleId = StyleId,
            StyleVersion = StyleVersion,
            SectionLayout = new BudgetNSectionLayoutState
            {
                LayoutMode = "FlexColumn",
                Columns = 1,
                Gap = 5,
                Padding = 0,
                Background = "#FFFFFF",
                BorderColor = "#D5D5D5",
                ShowTitle = false,
                KeepTogether = false
            },
            Appearance = CreateAppearance(8.15, 9, accent: "#FF3B30", padding: 0, marginTop: 0, marginBottom: 0, lineHeight: 1.2)
        };

    private static BudgetNModuleState CreateSimple(string type, string title)
    {
        // Enum.TryParse ignores case, so "totales" also selects Totales. An unparsable type falls
        // back to PiePagina, which gets the default appearance with zero margins and no overrides,
        // while Type still keeps the raw string.
        var moduleType = Enum.TryParse<CosteoPdfSectionKind>(type, true, out var parsed)
            ? parsed
            : CosteoPdfSectionKind.PiePagina;
        // Only the top margin differs between kinds: Totales 3, FormaPago 8, Entregas 18, any
        // other 0; font sizes are 8.1/8.8 for Totales and 8.2/8.8 otherwise.
        var module = new BudgetNModuleState
        {
            Type = type,
            Title = title,
            StyleId = StyleId,
            StyleVersion = StyleVersion,
            Appearance = moduleType switch
            {
                CosteoPdfSectionKind.Totales => CreateAppearance(8.1, 8.8, accent: "#FF3B30", padding: 0, marginTop: 3, marginBottom: 0, lineHeight: 1.2),
                CosteoPdfSectionKind.Entregas => CreateAppearance(8.2, 8.8, accent: "#FF3B30", padding: 0, marginTop: 18, marginBottom: 0, lineHeight: 1.2),
                CosteoPdfSectionKind.FormaPago => CreateAppearance(8.2, 8.8, accent: "#FF3B30", padding: 0, marginTop: 8, marginBottom: 0, lineHeight: 1.2),
                _ => CreateAppearance(8.2, 8.8, accent: "#FF3B30", padding: 0, marginTop: 0, marginBottom: 0, lineHeight: 1.2)
            }
        };

        // Totales hides its own title and sets ShowUf, ShowSubtotal, ShowIva and ShowTotal, so it
        // ends with five override entries.
        if (moduleType == CosteoPdfSectionKind.Totales)
        {
            module.DocumentOverrides["ShowTitle"] = bool.FalseString;
            module.DocumentOverrides["ShowUf"] = bool.TrueString;
            module.DocumentOverrides["ShowSubtotal"] = bool.TrueString;
            module.DocumentOverrides["ShowIva"] = bool.TrueString;
            module.DocumentOverrides["ShowTotal"] = bool.TrueString;
        }

        // Entregas and FormaPago both show their title; FormaPago also gets IncludeValidity just
        // below, ending with two override entries.
        if (moduleType is CosteoPdfSectionKind.Entregas or CosteoPdfSectionKind.FormaPago)
        {
            module.DocumentOverrides["ShowTitle"] = bool.TrueString;
        }

        if (moduleType == CosteoPdfSectionKind.FormaPago)
        {
            module.DocumentOverrides["IncludeValidity"] = bool.TrueString;
        }

        return module;
    }

    /// <summary>
    /// Fixes Arial, a #666666 title color, a white background and a border width of 0 for every
    /// module; callers vary only sizes, colors and spacing. Every call in this factory passes
    /// padding 0 and lineHeight 1.2, the same values as the defaults.
    /// </summary>
    private static BudgetNModuleAppearanceState CreateAppearance(
        double fontSize,
        double titleFontSize,
        string foreground = "#707070",
        string border = "#D0D0D0",
        string accent = "#FF3B30",
        double padding = 0d,
        double marginTop = 0d,
        double marginBottom = 0d,
        double lineHeight = 1.2) =>
        new()
        {
            FontFamily = "Arial",
            FontSize = fontSize,
            TitleFontSize = titleFontSize,
            Foreground = foreground,
            TitleForeground = "#666666",
            Background = "#FFFFFF",
            BorderColor = border,
            BorderWidth = 0,
            Padding = padding,
            MarginTop = marginTop,
            MarginBottom = marginBottom,
            LineHeight = lineHeight,
            AccentColor = accent
        };

    /// <summary>
    /// Binding selects the form value through BudgetNFormBindingResolver and also serves as its
    /// override key; the label is stored both as Title and as the Label setting that Label() reads.
    /// FontSize is stored as text.
    /// </summary>
    private static void AddField(
        BudgetNFormLayoutState layout,
        int row,
        int column,
        string binding,
        string label)
    {
        layout.Widgets.Add(new BudgetNFormWidgetState
        {
            Type = "Field",
            Title = label,
            Row = row,
            Column = column,
            Settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Binding"] = binding,
                ["Label"] = label,
                ["FontSize"] = "8.2"
            }
        });
    }
}
