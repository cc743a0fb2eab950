/*
 * Plain data classes that describe one section of a generated PDF: where it sits in a row and
 * column grid, which kind it is, its content and its appearance. Separate option objects hold the
 * settings for logo and info blocks, item-table columns and headers, text inclusion, and simple
 * boxed styling. These classes only hold values and defaults and contain no logic of their own.
 */
using NorviLin.Core.Dto;

namespace NorviLin.Core.Services;

public sealed class CosteoPdfSectionDefinition
{
    public string Id { get; set; } = string.Empty;
    public CosteoPdfSectionKind Kind { get; set; }
    public string ContainerId { get; set; } = string.Empty;
    public int LayoutRow { get; set; }
    public int LayoutColumn { get; set; }
    public int LayoutOrder { get; set; }
    /// <summary>
    /// Spans default to 1, so a section fills a single grid cell until it is set wider or taller.
    /// </summary>
    public int LayoutRowSpan { get; set; } = 1;
    public int LayoutColumnSpan { get; set; } = 1;
    public BudgetNSectionLayoutState SectionLayout { get; set; }
    public BudgetNFormLayoutState FormLayout { get; set; }
    /// <summary>
    /// Unlike the initialized members below, this has no initializer and stays null unless a value
    /// is assigned.
    /// </summary>
    public IReadOnlyList<CosteoNarrationRow> TableRowsOverride { get; set; }
    /// <summary>
    /// Each nested options object is created fresh per instance, so editing one section's options
    /// never changes another section's.
    /// </summary>
    public BudgetNModuleAppearanceState Appearance { get; set; } = new();
    /// <summary>
    /// Both dictionaries compare keys ordinally while ignoring case, so "Color" and "color" are the
    /// same entry, and adding both throws a duplicate-key error.
    /// </summary>
    public Dictionary<string, string> DocumentOverrides { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public CosteoPdfFormularioOptions Formulario { get; set; } = new();
    public CosteoPdfTablaOptions Tabla { get; set; } = new();
    public CosteoPdfTextoOptions Texto { get; set; } = new();
    public CosteoPdfSimpleOptions Simple { get; set; } = new();
    public string Title { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public string RichTitleHtml { get; set; } = string.Empty;
    public string RichBodyHtml { get; set; } = string.Empty;
    public string ParentId { get; set; } = string.Empty;
    public CosteoPdfSectionGeometry Geometry { get; set; } = new();
    public Dictionary<string, string> Settings { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class CosteoPdfFormularioOptions
{
    /// <summary>
    /// Every flag in this class defaults to true, so a new instance shows all of these parts until
    /// some are switched off.
    /// </summary>
    public bool ShowLogo { get; set; } = true;
    public bool ShowCompanyInfo { get; set; } = true;
    public bool ShowCustomerInfo { get; set; } = true;
    public bool ShowExecutiveInfo { get; set; } = true;
    public bool ShowQuoteBox { get; set; } = true;
}

public sealed class CosteoPdfTablaOptions
{
    public bool ForceBudgetMode { get; set; } = true;
    public bool ShowItemColumn { get; set; } = true;
    public bool ShowOriginColumn { get; set; } = true;
    public bool ShowPieceColumn { get; set; } = true;
    public bool ShowQuantityColumn { get; set; } = true;
    public bool ShowUnitPriceColumn { get; set; } = true;
    public bool ShowTotalColumn { get; set; } = true;
    /// <summary>
    /// ShowWeight, ShowUnitWeight, ShowVolume and DiscountAsPercentage have no initializer and
    /// start false, like ShowDiscount below.
    /// </summary>
    public bool ShowWeight { get; set; }
    public bool ShowUnitWeight { get; set; }
    public bool ShowVolume { get; set; }
    public bool ShowDiscount { get; set; } = false;
    public bool DiscountAsPercentage { get; set; }
    public bool CompactSpacing { get; set; } = false;
    public bool ShowSummary { get; set; } = true;
    public bool RepeatHeaderOnEachPage { get; set; } = true;
    /// <summary>
    /// Colours are stored as hex strings; the defaults give a light grey header with dark grey
    /// text.
    /// </summary>
    public string HeaderBackground { get; set; } = "#F2F2F2";
    public string HeaderForeground { get; set; } = "#333333";
    /// <summary>
    /// Header labels default to short Spanish captions and can be replaced per section.
    /// </summary>
    public string DescriptionHeader { get; set; } = "Pieza";
    public string UnitWeightHeader { get; set; } = "Peso uni. kg";
    public string WeightHeader { get; set; } = "Peso kg";
    public string QuantityHeader { get; set; } = "Cant.";
    public string UnitPriceHeader { get; set; } = "P.U.";
    public string DiscountHeader { get; set; } = "Desc.";
    public string TotalHeader { get; set; } = "Total";
}

public sealed class CosteoPdfTextoOptions
{
    /// <summary>
    /// ContentOverride starts empty, and every Include flag below defaults to true.
    /// </summary>
    public string ContentOverride { get; set; } = string.Empty;
    public bool IncludeDeliveries { get; set; } = true;
    public bool IncludeAdditionalNotes { get; set; } = true;
    public bool IncludeNarration { get; set; } = true;
    public bool IncludePaymentTerms { get; set; } = true;
    public bool IncludeValidity { get; set; } = true;
}

public sealed class CosteoPdfSimpleOptions
{
    public string Title { get; set; } = string.Empty;
    public bool ShowTitle { get; set; } = true;
    /// <summary>
    /// Columns defaults to 1, and Gap and Padding are doubles that default to 8 and 10.
    /// </summary>
    public int Columns { get; set; } = 1;
    public double Gap { get; set; } = 8;
    public double Padding { get; set; } = 10;
    public string Background { get; set; } = "#FFFFFF";
    public string BorderColor { get; set; } = "#D0D0D0";
    public bool CompactSpacing { get; set; } = false;
    /// <summary>
    /// PageBreakBefore and KeepTogether both start false.
    /// </summary>
    public bool PageBreakBefore { get; set; } = false;
    public bool KeepTogether { get; set; } = false;
}
