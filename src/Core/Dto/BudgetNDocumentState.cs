/*
 * Serializable state of a configurable budget document. A root BudgetNDocumentState holds page
 * style, header, footer and a list of modules, and each module nests its own form, table, section
 * and appearance settings. Every class starts fully populated through property initializers, so a
 * newly constructed document needs no further setup, and nested objects are never null unless
 * assigned so. Free-form per-module options live in string dictionaries whose default instances
 * compare keys ignoring case.
 */
using System;
using System.Collections.Generic;

namespace NorviLin.Core.Dto;

public sealed class BudgetNDocumentState
{
    /// <summary>
    /// A newly built state reports version 3, while a loaded document carries whatever value was
    /// stored.
    /// </summary>
    public int SchemaVersion { get; set; } = 3;
    public string TemplateId { get; set; } = "legacy-budget";
    public string TemplateName { get; set; } = "Presupuesto base";
    public BudgetNDocumentStyleState Style { get; set; } = new();
    public BudgetNHeaderState Header { get; set; } = new();
    public BudgetNFooterState Footer { get; set; } = new();
    /// <summary>
    /// Modules starts empty. The position within this list and each module's LayoutOrder are
    /// separate values, and nothing here keeps them in step.
    /// </summary>
    public List<BudgetNModuleState> Modules { get; set; } = new();
}

public sealed class BudgetNDocumentStyleState
{
    public string PageSize { get; set; } = "A4";
    public string Orientation { get; set; } = "Portrait";
    public double MarginLeft { get; set; } = 42;
    public double MarginRight { get; set; } = 42;
    public double MarginTop { get; set; } = 34;
    public double MarginBottom { get; set; } = 30;
    public string FontFamily { get; set; } = "Arial";
    public double BaseFontSize { get; set; } = 8.15;
    public string AccentColor { get; set; } = "#FF3B30";
    /// <summary>
    /// ShowPageNumbers exists both here and on the footer state, each with its own default of true,
    /// and nothing here links the two.
    /// </summary>
    public bool ShowPageNumbers { get; set; } = true;
}

public sealed class BudgetNHeaderState
{
    public bool Enabled { get; set; } = true;
    public string LogoAssetId { get; set; } = string.Empty;
    public string LogoPath { get; set; } = string.Empty;
    public bool ShowCompanyInfo { get; set; } = true;
    public bool ShowQuoteBox { get; set; } = true;
    public bool ShowEmissionDate { get; set; } = true;
    public string QrValue { get; set; } = string.Empty;
}

public sealed class BudgetNFooterState
{
    public bool Enabled { get; set; } = true;
    public string LogoAssetId { get; set; } = string.Empty;
    public bool ShowWebsite { get; set; } = true;
    public bool ShowPageNumbers { get; set; } = true;
    public string Text { get; set; } = string.Empty;
    public string LogoPath { get; set; } = string.Empty;
    /// <summary>
    /// The footer reuses the module appearance type, so it gets the same defaults as a module,
    /// including zero border width and padding.
    /// </summary>
    public BudgetNModuleAppearanceState Appearance { get; set; } = new();
}

public sealed class BudgetNModuleState
{
    /// <summary>
    /// Each new instance gets a fresh Guid in "N" format, 32 hex digits with no hyphens. A value
    /// assigned after construction, such as one read from storage, replaces it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Type { get; set; } = "Texto";
    public string Title { get; set; } = string.Empty;
    public bool IsEnabled { get; set; } = true;
    public string DataSource { get; set; } = "Presupuesto";
    public string ContainerId { get; set; } = string.Empty;
    public string StyleId { get; set; } = string.Empty;
    public int StyleVersion { get; set; } = 1;
    public string StyleSnapshotJson { get; set; } = string.Empty;
    /// <summary>
    /// The case-insensitive comparer belongs only to the dictionary created here. A dictionary
    /// assigned through the setter keeps whatever comparer it was built with, so "Color" and
    /// "color" collide only in the default instance.
    /// </summary>
    public Dictionary<string, string> DocumentOverrides { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Grid position starts at row 0, column 0, with spans of 1, and nothing here checks that spans
    /// are positive or fit the grid.
    /// </summary>
    public int LayoutRow { get; set; }
    public int LayoutColumn { get; set; }
    public int LayoutRowSpan { get; set; } = 1;
    public int LayoutColumnSpan { get; set; } = 1;
    public int LayoutOrder { get; set; }
    public Dictionary<string, string> Settings { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public BudgetNFormLayoutState FormLayout { get; set; } = new();
    public BudgetNTableLayoutState TableLayout { get; set; } = new();
    public BudgetNSectionLayoutState SectionLayout { get; set; } = new();
    public BudgetNModuleAppearanceState Appearance { get; set; } = new();
}

public sealed class BudgetNSectionLayoutState
{
    public string LayoutMode { get; set; } = "Grid";
    public int Columns { get; set; } = 1;
    public bool ShowTitle { get; set; } = false;
    public bool KeepTogether { get; set; } = false;
    public bool PageBreakBefore { get; set; } = false;
    /// <summary>
    /// ColumnRatios starts empty and is not tied to Columns, so its length can differ from the
    /// column count.
    /// </summary>
    public List<double> ColumnRatios { get; set; } = new();
    public double Gap { get; set; } = 8;
    public double Padding { get; set; } = 10;
    public string Background { get; set; } = "#FFFFFF";
    public string BorderColor { get; set; } = "#D0D0D0";
}

public sealed class BudgetNTableLayoutState
{
    public string DataSource { get; set; } = "Presupuesto";
    public string RowMode { get; set; } = "All";
    public bool LiveSource { get; set; } = true;
    public bool ShowItem { get; set; } = true;
    public bool ShowOrigin { get; set; } = true;
    public bool ShowPiece { get; set; } = true;
    /// <summary>
    /// Weight, unit weight, volume and discount columns start hidden, while item, origin, piece,
    /// quantity, unit price and total start shown.
    /// </summary>
    public bool ShowUnitWeight { get; set; } = false;
    public bool ShowWeight { get; set; } = false;
    public bool ShowVolume { get; set; } = false;
    public bool ShowQuantity { get; set; } = true;
    public bool ShowUnitPrice { get; set; } = true;
    public bool ShowDiscount { get; set; } = false;
    public bool DiscountAsPercentage { get; set; } = false;
    public bool ShowTotal { get; set; } = true;
    public bool ShowSummary { get; set; } = true;
    public bool RepeatHeaderOnEachPage { get; set; } = true;
    public string HeaderBackground { get; set; } = "#F2F2F2";
    public string HeaderForeground { get; set; } = "#333333";
    /// <summary>
    /// Column captions are stored text with Spanish defaults, independent of the matching Show
    /// flags.
    /// </summary>
    public string DescriptionHeader { get; set; } = "Pieza";
    public string UnitWeightHeader { get; set; } = "Peso uni. kg";
    public string WeightHeader { get; set; } = "Peso kg";
    public string QuantityHeader { get; set; } = "Cant.";
    public string UnitPriceHeader { get; set; } = "P.U.";
    public string DiscountHeader { get; set; } = "Desc.";
    public string TotalHeader { get; set; } = "Total";
}

/// <summary>
/// Unlike the module appearance, this text style starts with a concrete font family and a size of
/// 9.
/// </summary>
public sealed class BudgetNTextStyleState
{
    public string Content { get; set; } = string.Empty;
    public string DocumentContentOverride { get; set; } = string.Empty;
    public string FontFamily { get; set; } = "Arial";
    public double FontSize { get; set; } = 9;
    public bool Bold { get; set; } = false;
    public bool Italic { get; set; } = false;
    public string Alignment { get; set; } = "Left";
    public string Foreground { get; set; } = "#333333";
}

public sealed class BudgetNModuleAppearanceState
{
    /// <summary>
    /// FontFamily starts empty and FontSize at 0, while the title size starts at 8.8 and line
    /// height at 1.2.
    /// </summary>
    public string FontFamily { get; set; } = string.Empty;
    public double FontSize { get; set; }
    public double TitleFontSize { get; set; } = 8.8;
    public bool Bold { get; set; } = false;
    public bool Italic { get; set; } = false;
    public string Alignment { get; set; } = "Left";
    public string Foreground { get; set; } = "#555555";
    public string TitleForeground { get; set; } = "#666666";
    public string Background { get; set; } = "#FFFFFF";
    public string BorderColor { get; set; } = "#D0D0D0";
    public double BorderWidth { get; set; } = 0;
    public double CornerRadius { get; set; } = 0;
    public double Padding { get; set; } = 0;
    public double MarginTop { get; set; } = 0;
    public double MarginBottom { get; set; } = 0;
    public double LineHeight { get; set; } = 1.2;
    public string AccentColor { get; set; } = string.Empty;
}

public sealed class BudgetNFormLayoutState
{
    /// <summary>
    /// A fresh form is a 6-row by 4-column grid with cells 34 high and 6 apart, and its widget list
    /// starts empty.
    /// </summary>
    public int Rows { get; set; } = 6;
    public int Columns { get; set; } = 4;
    public double CellHeight { get; set; } = 34;
    public double CellGap { get; set; } = 6;
    public double Padding { get; set; } = 10;
    public string StyleId { get; set; } = string.Empty;
    public int StyleVersion { get; set; } = 1;
    public Dictionary<string, string> DocumentOverrides { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<BudgetNFormWidgetState> Widgets { get; set; } = new();
}

public sealed class BudgetNFormWidgetState
{
    /// <summary>
    /// Widget ids are generated the same way as module ids, one new Guid string per instance.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Type { get; set; } = "Texto";
    public string Title { get; set; } = "Texto";
    public int Row { get; set; }
    public int Column { get; set; }
    public int RowSpan { get; set; } = 1;
    public int ColumnSpan { get; set; } = 1;
    public Dictionary<string, string> Settings { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
