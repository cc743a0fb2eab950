/*
 * Builds a quotation document with QuestPDF and either writes it to a PDF file or renders each
 * page to an image for preview. Both public entry points go through CreateStructuredDocument,
 * which sets up the page, footer and margins and then walks a tree of section nodes.
 * RenderSectionNode recurses through container nodes in grid, column or row layouts and hands each
 * leaf to RenderLeafSection. RenderLeafSection dispatches on the section kind to one renderer per
 * block: header, form, item table, text, totals, deliveries, payment, bank data and signature.
 * Text values are resolved from per-section override dictionaries before falling back to the form
 * data. Colours and font sizes pass through SafeColor, BodyFontSize and TitleFontSize, so a
 * malformed setting falls back to a fixed default rather than reaching the renderer.
 */
using NorviLin.Core.Dto;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace NorviLin.Core.Services;

/// <summary>
/// Stateless renderer: every method is static and takes all its inputs as parameters, so concurrent
/// exports share nothing except the read-only PdfCulture field.
/// </summary>
internal static class CosteoPdfExportService
{
    /// <summary>
    /// Writes the fixed three-block layout (form, then item table, then text) to filePath. It uses
    /// the default style, header and footer because it passes no state objects. The sections carry
    /// no Id, so the structured validator is skipped for this layout.
    /// </summary>
    public static void Export(
        string filePath,
        CosteoBudgetFormData form,
        IReadOnlyList<CosteoNarrationRow> rows,
        string narration,
        string modelName)
    {
        // Only the table and text sections set LayoutOrder (1 and 2); the form keeps the type's
        // default order and appears before them.
        ExportStructured(
            filePath,
            form,
            rows,
            narration,
            modelName,
            new List<CosteoPdfSectionDefinition>
            {
                new() { Kind = CosteoPdfSectionKind.Formulario },
                new() { Kind = CosteoPdfSectionKind.Tabla, LayoutOrder = 1 },
                new() { Kind = CosteoPdfSectionKind.Texto, LayoutOrder = 2 }
            });
    }

    /// <summary>
    /// Same pipeline as the preview, but the finished document is written to disk. Any validation
    /// error raised while the document is being built surfaces here as InvalidDataException before
    /// the file is written.
    /// </summary>
    public static void ExportStructured(
        string filePath,
        CosteoBudgetFormData form,
        IReadOnlyList<CosteoNarrationRow> rows,
        string narration,
        string modelName,
        IReadOnlyList<CosteoPdfSectionDefinition> sectionOrder,
        BudgetNDocumentStyleState? style = null,
        BudgetNHeaderState? header = null,
        BudgetNFooterState? footer = null)
    {
        // Building and generating are separate steps so the preview and the export share exactly
        // the same document construction.
        var document = CreateStructuredDocument(form, rows, narration, modelName, sectionOrder, style, header, footer);
        // QuestPDF lays the document out and writes the PDF to the given path in this call.
        document.GeneratePdf(filePath);
    }

    /// <summary>
    /// Returns one PNG-style byte array per rendered page, in page order, for an on-screen preview
    /// of the same document the export would produce.
    /// </summary>
    public static IReadOnlyList<byte[]> GenerateStructuredPreviewImages(
        CosteoBudgetFormData form,
        IReadOnlyList<CosteoNarrationRow> rows,
        string narration,
        string modelName,
        IReadOnlyList<CosteoPdfSectionDefinition> sectionOrder,
        BudgetNDocumentStyleState? style = null,
        BudgetNHeaderState? header = null,
        BudgetNFooterState? footer = null)
    {
        var document = CreateStructuredDocument(form, rows, narration, modelName, sectionOrder, style, header, footer);
        // At 120 DPI an A4 portrait page comes out at about 992 by 1403 pixels (8.27 by 11.69
        // inches times 120). Raising the value grows every preview image quadratically.
        return document.GenerateImages(new ImageGenerationSettings
        {
            RasterDpi = 120
        }).ToList();
    }

    /// <summary>
    /// Central builder used by both export and preview. It normalises the optional state objects,
    /// validates structured section lists, picks a logo, and composes one page template whose
    /// content column holds the section tree and whose footer is driven by the footer state.
    /// </summary>
    private static IDocument CreateStructuredDocument(
        CosteoBudgetFormData form,
        IReadOnlyList<CosteoNarrationRow> rows,
        string narration,
        string modelName,
        IReadOnlyList<CosteoPdfSectionDefinition> sectionOrder,
        BudgetNDocumentStyleState? style,
        BudgetNHeaderState? header,
        BudgetNFooterState? footer)
    {
        // Missing style, header and footer states are replaced by fresh defaults, so everything
        // below can dereference them without null checks.
        style ??= new BudgetNDocumentStyleState();
        header ??= new BudgetNHeaderState();
        footer ??= new BudgetNFooterState();
        // Validation only runs when at least one section carries a non-blank Id. Id-less lists,
        // such as the one Export builds, skip it entirely.
        if (sectionOrder.Any(section => !string.IsNullOrWhiteSpace(section.Id)))
        {
            // Only Error-severity issues block the build; warnings and other severities are
            // discarded here.
            var errors = BudgetNDocumentValidator.Validate(sectionOrder)
                .Where(issue => issue.Severity == BudgetNValidationSeverity.Error)
                .ToList();
            // At most four messages are joined with spaces into the exception text. With six
            // errors, for example, the last two are dropped from the message.
            if (errors.Count > 0)
                throw new InvalidDataException(string.Join(" ", errors.Take(4).Select(error => error.Message)));
        }
        _ = rows.Sum(row => Math.Max(row.Cantidad, 0));
        _ = rows.Sum(row => Math.Max(row.VolumenM3, 0d));
        // A logo file named by the header takes priority. When that path is blank, missing or
        // unreadable, the built-in logo is tried, and the result may still be null. Renderers
        // check for null before drawing it.
        var logoBytes = TryLoadLogo(header.LogoPath) ?? TryLoadDefaultLogo();

        return Document.Create(container =>
        {
            container.Page(page =>
            {
                // Any value other than "Letter" (case-insensitive), including null, selects A4.
                var pageSize = string.Equals(style.PageSize, "Letter", StringComparison.OrdinalIgnoreCase)
                    ? PageSizes.Letter
                    : PageSizes.A4;
                // Only the exact word "Landscape" (ignoring case) rotates the page; any other
                // orientation stays portrait.
                page.Size(string.Equals(style.Orientation, "Landscape", StringComparison.OrdinalIgnoreCase)
                    ? pageSize.Landscape()
                    : pageSize);
                // Negative margins are clamped to zero, since the page layout cannot take a
                // negative margin.
                page.MarginLeft((float)Math.Max(0, style.MarginLeft));
                page.MarginRight((float)Math.Max(0, style.MarginRight));
                page.MarginTop((float)Math.Max(0, style.MarginTop));
                page.MarginBottom((float)Math.Max(0, style.MarginBottom));
                // The body font size is held at 1 or more so a zero or negative style value cannot
                // produce invisible text. The grey colour is the base for all text that sets no
                // colour of its own.
                page.DefaultTextStyle(x => x
                    .FontSize((float)Math.Max(1, style.BaseFontSize))
                    .FontColor("#6C6C6C")
                    .FontFamily(style.FontFamily ?? "Arial"));

                page.Content().Column(column =>
                {
                    // Nine points of vertical space separate each top-level section.
                    column.Spacing(9);
                    // Footer sections are removed before the layout tree is built because the
                    // footer is drawn from the footer state in the page footer slot, not as part
                    // of the content flow.
                    var layout = BudgetNRenderModelBuilder.Build(sectionOrder.Where(section => section.Kind != CosteoPdfSectionKind.PiePagina));
                    foreach (var node in layout.Roots)
                        RenderSectionNode(column, node, form, rows, narration, logoBytes, header);
                });

                // The footer slot repeats on every page. Its margins, border, background and
                // padding come from the footer appearance, with the same clamping and colour
                // validation as content sections.
                if (footer.Enabled)
                {
                    var footerAppearance = footer.Appearance ?? new BudgetNModuleAppearanceState();
                    var footerContainer = page.Footer()
                        .PaddingTop((float)Math.Max(0, footerAppearance.MarginTop))
                        .PaddingBottom((float)Math.Max(0, footerAppearance.MarginBottom));
                    // A top border is drawn only for a positive width, so a width of 0 means no
                    // rule above the footer.
                    if (footerAppearance.BorderWidth > 0)
                    {
                        footerContainer = footerContainer
                            .BorderTop((float)footerAppearance.BorderWidth)
                            .BorderColor(SafeColor(footerAppearance.BorderColor, "#D0D0D0"));
                    }
                    // The footer background is applied only when one is configured; an invalid
                    // colour string falls back to white instead of being passed on.
                    if (!string.IsNullOrWhiteSpace(footerAppearance.Background))
                        footerContainer = footerContainer.Background(SafeColor(footerAppearance.Background, "#FFFFFF"));
                    if (footerAppearance.Padding > 0)
                        footerContainer = footerContainer.Padding((float)footerAppearance.Padding);
                    footerContainer
                        .DefaultTextStyle(current => ApplyTextAppearance(current, footerAppearance))
                        .Row(row =>
                    {
                        // The left part shows the website and/or the footer text. When a website
                        // is set, a " | " separator precedes the footer text.
                        row.RelativeItem().AlignLeft().Text(text =>
                        {
                            if (footer.ShowWebsite)
                                text.Span(form.CompanyWebsite).FontSize(BodyFontSize(footerAppearance, 7.2f)).FontColor(SafeColor(footerAppearance.Foreground, "#7B7B7B"));
                            if (!string.IsNullOrWhiteSpace(footer.Text))
                                text.Span(string.IsNullOrWhiteSpace(form.CompanyWebsite) ? footer.Text : " | " + footer.Text).FontSize(BodyFontSize(footerAppearance, 7.2f)).FontColor(SafeColor(footerAppearance.Foreground, "#7B7B7B"));
                        });
                        // Page numbers need both the footer flag and the document style flag.
                        // Turning off either one hides them.
                        if (footer.ShowPageNumbers && style.ShowPageNumbers)
                        {
                            // A fixed 60-point slot on the right holds "Página X / Y". The current
                            // and total page numbers are filled in by QuestPDF at layout time.
                            row.ConstantItem(60).AlignRight().Text(text =>
                            {
                                var size = BodyFontSize(footerAppearance, 7.2f);
                                var color = SafeColor(footerAppearance.Foreground, "#7B7B7B");
                                text.Span("Página ").FontSize(size).FontColor(color);
                                text.CurrentPageNumber().FontSize(size).FontColor(color);
                                text.Span(" / ").FontSize(size).FontColor(color);
                                text.TotalPages().FontSize(size).FontColor(color);
                            });
                        }
                    });
                }
            });
        });
    }

    /// <summary>
    /// Recursive renderer for one layout node. Footer nodes are ignored, container nodes lay out
    /// their children and recurse, and any other kind is treated as a leaf: it is wrapped in its
    /// appearance box and passed to RenderLeafSection.
    /// </summary>
    private static void RenderSectionNode(
        ColumnDescriptor column,
        BudgetNRenderNode node,
        CosteoBudgetFormData form,
        IReadOnlyList<CosteoNarrationRow> rows,
        string narration,
        byte[]? logoBytes,
        BudgetNHeaderState header)
    {
        var section = node.Definition;
        // Footer sections are already filtered at the top level. This check also drops any that
        // appear nested inside containers.
        if (section.Kind == CosteoPdfSectionKind.PiePagina)
            return;

        // Container branch: it draws its own frame and title, then places its children by the
        // chosen layout mode and returns without reaching the leaf path below.
        if (section.Kind == CosteoPdfSectionKind.Contenedor)
        {
            var options = section.Simple ?? new CosteoPdfSimpleOptions();
            var appearance = section.Appearance ?? new BudgetNModuleAppearanceState();
            // The page break is emitted as a separate item before the framed container, so the
            // frame starts at the top of a new page.
            if (options.PageBreakBefore)
                column.Item().PageBreak();

            var container = column.Item()
                .PaddingTop((float)Math.Max(0, appearance.MarginTop))
                .PaddingBottom((float)Math.Max(0, appearance.MarginBottom));
            // ShowEntire asks QuestPDF to place the whole container on a single page instead of
            // splitting it.
            if (options.KeepTogether)
                container = container.ShowEntire();
            // The appearance border colour is validated. If it is invalid, the container's own
            // BorderColor option is used as the fallback.
            if (appearance.BorderWidth > 0)
                container = container.Border((float)appearance.BorderWidth).BorderColor(SafeColor(appearance.BorderColor, options.BorderColor));
            // The background falls through three levels: the appearance colour, then the options
            // colour, then white. Padding prefers a positive appearance value and otherwise uses
            // the options padding clamped at zero.
            container = container
                .Background(SafeColor(appearance.Background, SafeColor(options.Background, "#FFFFFF")))
                .Padding((float)Math.Max(0, appearance.Padding > 0 ? appearance.Padding : options.Padding))
                .DefaultTextStyle(current => ApplyTextAppearance(current, appearance));
            container.Column(content =>
            {
                // The title needs both ShowTitle and a non-blank Title, and it is drawn even when
                // the container has no children.
                if (options.ShowTitle && !string.IsNullOrWhiteSpace(options.Title))
                {
                    content.Item()
                        .PaddingBottom(4)
                        .Text(options.Title)
                        .FontSize(TitleFontSize(appearance, 9.4f))
                        .SemiBold()
                        .FontColor(SafeColor(appearance.TitleForeground, "#555555"));
                }

                // An empty container stops after its frame and title, so no empty table or row is
                // emitted.
                if (node.Children.Count == 0)
                    return;

                // A missing section layout means Grid. Layout names are compared
                // case-insensitively, and any unrecognised name falls through to the row layout at
                // the end.
                var layoutMode = section.SectionLayout?.LayoutMode ?? "Grid";
                if (string.Equals(layoutMode, "Grid", StringComparison.OrdinalIgnoreCase))
                {
                    // The grid gets at least one equal-width column, even if Columns is zero or
                    // negative.
                    var gridColumns = Math.Max(1, options.Columns);
                    content.Item().Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            for (var index = 0; index < gridColumns; index++)
                                columns.RelativeColumn();
                        });

                        foreach (var child in node.Children)
                        {
                            // Stored positions are zero-based while QuestPDF table cells are
                            // one-based, hence the +1. Negative rows clamp to row 1, and a column
                            // past the grid is pulled into the last column.
                            var cellRow = (uint)Math.Max(1, child.Definition.LayoutRow + 1);
                            var cellColumn = (uint)Math.Max(1, Math.Min(gridColumns, child.Definition.LayoutColumn + 1));
                            // The span is capped so the cell cannot run past the right edge. With
                            // 3 columns and LayoutColumn 1, cellColumn is 2 and the span can be at
                            // most 3 - 2 + 1 = 2.
                            var columnSpan = (uint)Math.Clamp(child.Definition.LayoutColumnSpan, 1, gridColumns - (int)cellColumn + 1);
                            var rowSpan = (uint)Math.Max(1, child.Definition.LayoutRowSpan);

                            // Each cell is padded by half the gap on every side, so two
                            // neighbouring cells end up a full Gap apart. Each child is then
                            // rendered recursively inside the cell.
                            table.Cell()
                                .Row(cellRow)
                                .Column(cellColumn)
                                .ColumnSpan(columnSpan)
                                .RowSpan(rowSpan)
                                .Padding((float)Math.Max(0, options.Gap / 2))
                                .Column(childColumn => RenderSectionNode(childColumn, child, form, rows, narration, logoBytes, header));
                        }
                    });
                    return;
                }

                // "FlexColumn" and "Column" both stack the children vertically in node order, with
                // Gap as the spacing.
                if (string.Equals(layoutMode, "FlexColumn", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(layoutMode, "Column", StringComparison.OrdinalIgnoreCase))
                {
                    content.Item().Column(childColumn =>
                    {
                        childColumn.Spacing((float)Math.Max(0, options.Gap));
                        foreach (var child in node.Children)
                            RenderSectionNode(childColumn, child, form, rows, narration, logoBytes, header);
                    });
                    return;
                }

                // Row layout: the children are split into side-by-side columns, and each column's
                // width is a relative weight.
                var columnCount = Math.Max(1, options.Columns);
                content.Item().Row(row =>
                {
                    for (var columnIndex = 0; columnIndex < columnCount; columnIndex++)
                    {
                        // Ratios are used positionally, and any column without a ratio gets weight
                        // 1. A ratio below 0.1 is raised to 0.1, so a column never shrinks to zero
                        // width.
                        var ratio = section.SectionLayout?.ColumnRatios is { Count: > 0 } ratios
                                    && columnIndex < ratios.Count
                            ? (float)Math.Max(0.1, ratios[columnIndex])
                            : 1;
                        // The loop index is copied so the lambda filters on this iteration's
                        // column even if QuestPDF calls it after the loop has moved on.
                        var currentColumn = columnIndex;
                        row.RelativeItem(ratio).Column(childColumn =>
                        {
                            childColumn.Spacing((float)Math.Max(0, options.Gap));
                            // Children are grouped by their clamped LayoutColumn. With 2 columns,
                            // a child at column 5 lands in column 1 (the last) and one at -1 lands
                            // in column 0, so no child is dropped.
                            foreach (var child in node.Children.Where(item => Math.Clamp(item.Definition.LayoutColumn, 0, columnCount - 1) == currentColumn))
                                RenderSectionNode(childColumn, child, form, rows, narration, logoBytes, header);
                        });
                    }
                });
            });
            return;
        }

        // Leaf path: it uses the same page-break, keep-together and appearance framing as
        // containers, but a border, background or padding is drawn only when the appearance sets
        // one.
        var simpleOptions = section.Simple ?? new CosteoPdfSimpleOptions();
        if (simpleOptions.PageBreakBefore)
            column.Item().PageBreak();

        var leafAppearance = section.Appearance ?? new BudgetNModuleAppearanceState();
        var leafContainer = column.Item()
            .PaddingTop((float)Math.Max(0, leafAppearance.MarginTop))
            .PaddingBottom((float)Math.Max(0, leafAppearance.MarginBottom));
        // ShowEntire keeps the whole leaf on one page when KeepTogether is set.
        if (simpleOptions.KeepTogether)
            leafContainer = leafContainer.ShowEntire();
        // Leaves have no options-level border fallback; an invalid appearance border colour
        // becomes light grey.
        if (leafAppearance.BorderWidth > 0)
        {
            leafContainer = leafContainer
                .Border((float)leafAppearance.BorderWidth)
                .BorderColor(SafeColor(leafAppearance.BorderColor, "#D0D0D0"));
        }
        if (!string.IsNullOrWhiteSpace(leafAppearance.Background))
            leafContainer = leafContainer.Background(SafeColor(leafAppearance.Background, "#FFFFFF"));
        if (leafAppearance.Padding > 0)
            leafContainer = leafContainer.Padding((float)leafAppearance.Padding);
        // Appearance font settings become the default text style inside the box, so a renderer's
        // explicit per-span sizes and colours still override them.
        leafContainer = leafContainer.DefaultTextStyle(current => ApplyTextAppearance(current, leafAppearance));
        leafContainer.Column(inner =>
        {
            RenderLeafSection(inner, section, form, rows, narration, logoBytes, header);
        });
    }

    /// <summary>
    /// Dispatches one leaf section to its kind-specific renderer, passing the shared form data,
    /// rows, narration, logo and header state. Kinds not listed in the switch render nothing.
    /// </summary>
    private static void RenderLeafSection(
        ColumnDescriptor column,
        CosteoPdfSectionDefinition section,
        CosteoBudgetFormData form,
        IReadOnlyList<CosteoNarrationRow> rows,
        string narration,
        byte[]? logoBytes,
        BudgetNHeaderState header)
    {
        if (section.Kind == CosteoPdfSectionKind.PiePagina)
            return;

        switch (section.Kind)
        {
            case CosteoPdfSectionKind.Encabezado:
                // A header section renders only when the header state is enabled; otherwise it
                // leaves an empty framed item.
                if (header.Enabled)
                    RenderHeaderSection(column, form, logoBytes, header, section);
                break;
            case CosteoPdfSectionKind.Formulario:
                // The form renderer gets the section's optional form layout; a layout with widgets
                // replaces the fixed form design.
                RenderFormSection(column, form, logoBytes, section.Formulario, section.FormLayout, section.Appearance);
                break;
            case CosteoPdfSectionKind.Tabla:
                // A section may carry its own row list. When it does, the document-wide rows are
                // ignored for that table only.
                RenderTableSection(column, section.TableRowsOverride ?? rows, form, section.Tabla, section.Appearance);
                break;
            case CosteoPdfSectionKind.Texto:
                RenderTextSection(column, form, narration, section.Texto, section.Appearance);
                break;
            case CosteoPdfSectionKind.Totales:
                RenderTotalsSection(column, form, section);
                break;
            case CosteoPdfSectionKind.Entregas:
                // The deliveries text comes from the overrides first and from the form second, and
                // it is rendered as a titled paragraph.
                RenderSimpleTextSection(column, section.Simple?.Title ?? "Entregas", ResolveValue(section.DocumentOverrides, "DeliveriesText", "DefaultDeliveriesText", form.DeliveriesText), section);
                break;
            case CosteoPdfSectionKind.FormaPago:
                RenderPaymentSection(column, form, section);
                break;
            case CosteoPdfSectionKind.DatosBancarios:
                RenderBankSection(column, form, section);
                break;
            case CosteoPdfSectionKind.Firma:
                RenderSignatureSection(column, form, section);
                break;
        }
    }

    /// <summary>
    /// Fixed form block: the logo and company data on the left, a bordered quote box with the
    /// emission date on the right, then customer and executive details. A custom widget layout, if
    /// present, replaces all of it.
    /// </summary>
    private static void RenderFormSection(
        ColumnDescriptor column,
        CosteoBudgetFormData form,
        byte[]? logoBytes,
        CosteoPdfFormularioOptions? options,
        BudgetNFormLayoutState? layout = null,
        BudgetNModuleAppearanceState? appearance = null)
    {
        options ??= new CosteoPdfFormularioOptions();

        // Any layout with at least one widget switches to the grid-based custom form; the options
        // object is then not consulted.
        if (layout is { Widgets.Count: > 0 })
        {
            RenderCustomFormSection(column, form, logoBytes, layout, appearance);
            return;
        }

        column.Item().Row(row =>
        {
            row.Spacing(12);

            // The left and right parts share the row in a 1.15 to 0.85 ratio. If the quote box is
            // hidden, the left part takes the whole row.
            row.RelativeItem(1.15f).Column(left =>
            {
                // The logo is drawn only when both enabled and available; otherwise the company
                // lines move up to the top.
                if (options.ShowLogo && logoBytes is not null)
                    left.Item().Height(70).Image(logoBytes).FitArea();

                if (options.ShowCompanyInfo)
                {
                    left.Item().PaddingTop(10).Text(form.CompanyAddress).FontSize(7.2f);
                    left.Item().Text(form.CompanyContact).FontSize(7.2f);
                    left.Item().Text(form.CompanyWebsite).FontSize(7.2f);
                }
            });

            if (options.ShowQuoteBox)
            {
                row.RelativeItem(0.85f).Column(right =>
                {
                    right.Item()
                        .Border(1)
                        .BorderColor("#FF3B30")
                        .PaddingVertical(16)
                        .PaddingHorizontal(12)
                        .AlignCenter()
                        .Column(box =>
                        {
                            box.Spacing(4);
                            box.Item().AlignCenter().Text(form.CompanyRut).FontSize(7.8f).FontColor("#FF3B30");
                            box.Item().AlignCenter().Text(form.QuoteTitle).FontSize(10.9f).SemiBold().FontColor("#FF3B30");
                            // The quote number is prefixed with "N " and printed even when empty.
                            box.Item().AlignCenter().Text("N " + form.QuoteNumber).FontSize(10.6f).SemiBold().FontColor("#FF3B30");
                        });
                    right.Item().PaddingTop(16).AlignCenter().Text("Fecha de emisión: " + form.EmissionDate).FontSize(8.4f).SemiBold().FontColor("#6E6E6E");
                });
            }
        });

        // The greeting line appears if either the customer or the executive block is enabled. Each
        // block then takes an equal share of the row.
        if (options.ShowCustomerInfo || options.ShowExecutiveInfo)
        {
            column.Item().PaddingTop(18).Text("Señor/es,").SemiBold().FontColor("#555555");
            column.Item().Row(row =>
            {
                if (options.ShowCustomerInfo)
                {
                    row.RelativeItem().Column(left =>
                    {
                        left.Spacing(2.4f);
                        AddLabeledText(left, "Empresa:", form.CustomerCompany);
                        AddLabeledText(left, "Rut:", form.CustomerRut);
                        AddLabeledText(left, "Giro:", form.CustomerBusiness);
                        AddLabeledText(left, "Solicitante:", form.CustomerContact);
                        AddLabeledText(left, "Dirección:", form.CustomerAddress);
                        AddLabeledText(left, "Email:", form.CustomerEmail);
                        AddLabeledText(left, "Teléfono:", form.CustomerPhone);
                    });
                }

                if (options.ShowExecutiveInfo)
                {
                    // The 32-point left padding separates the executive column from the customer
                    // column when both are shown.
                    row.RelativeItem().PaddingLeft(32).Column(right =>
                    {
                        right.Spacing(2.4f);
                        AddLabeledText(right, "Ejecutivo:", form.ExecutiveName);
                        AddLabeledText(right, "Email:", form.ExecutiveEmail);
                        AddLabeledText(right, "Teléfono:", form.ExecutivePhone);
                    });
                }
            });
        }
    }

    /// <summary>
    /// Renders the page-top header section. Each text value is resolved through the section's
    /// overrides, and the colours and sizes come from the section appearance, with an accent colour
    /// for the quote box.
    /// </summary>
    private static void RenderHeaderSection(
        ColumnDescriptor column,
        CosteoBudgetFormData form,
        byte[]? logoBytes,
        BudgetNHeaderState header,
        CosteoPdfSectionDefinition section)
    {
        var overrides = section.DocumentOverrides;
        var appearance = section.Appearance ?? new BudgetNModuleAppearanceState();
        var accent = SafeColor(appearance.AccentColor, "#FF3B30");
        // Each value tries its project key, then its "Default" key, then the form field. For
        // example, a blank "CompanyName" override with a set "DefaultCompanyName" uses the
        // default.
        var companyName = ResolveValue(overrides, "CompanyName", "DefaultCompanyName", form.CompanyName);
        var companyRut = ResolveValue(overrides, "CompanyRut", "DefaultCompanyRut", form.CompanyRut);
        var companyAddress = ResolveValue(overrides, "CompanyAddress", "DefaultCompanyAddress", form.CompanyAddress);
        var companyContact = ResolveValue(overrides, "CompanyContact", "DefaultCompanyContact", form.CompanyContact);
        var companyWebsite = ResolveValue(overrides, "CompanyWebsite", "DefaultCompanyWebsite", form.CompanyWebsite);
        var quoteTitle = ResolveValue(overrides, "QuoteTitle", "DefaultQuoteTitle", form.QuoteTitle);
        var quoteNumber = ResolveValue(overrides, "QuoteNumber", "DefaultQuoteNumber", form.QuoteNumber);
        var emissionDate = ResolveValue(overrides, "EmissionDate", "DefaultEmissionDate", form.EmissionDate);
        // Fallback sizes are 7.2 for body text and 10.9 for titles when the appearance sets no
        // positive size.
        var bodySize = BodyFontSize(appearance, 7.2f);
        var titleSize = TitleFontSize(appearance, 10.9f);
        // A QR image is generated for the header's QR value with a size argument of 6. A null
        // result simply omits the QR from the quote box.
        var qrBytes = BudgetNQrCodeService.GeneratePng(header.QrValue, 6);

        column.Item().Row(row =>
        {
            row.Spacing(12);
            row.RelativeItem().Column(left =>
            {
                // The logo takes precedence. The company name is used as a text heading only when
                // there is no logo, and it is at least 14 points so it reads as a title.
                if (logoBytes is not null)
                {
                    left.Item().Height(58).Image(logoBytes).FitArea();
                }
                else if (!string.IsNullOrWhiteSpace(companyName))
                {
                    left.Item()
                        .Text(companyName)
                        .FontSize(Math.Max(titleSize, 14f))
                        .SemiBold()
                        .FontColor(SafeColor(appearance.TitleForeground, "#555555"));
                }

                if (header.ShowCompanyInfo)
                {
                    left.Item().Text(companyAddress).FontSize(bodySize);
                    left.Item().Text(companyContact).FontSize(bodySize);
                    left.Item().Text(companyWebsite).FontSize(bodySize);
                }
            });

            if (header.ShowQuoteBox)
            {
                row.RelativeItem(0.85f).Column(right =>
                {
                    // The quote box border is at least 1 point thick even when the appearance
                    // width is 0.
                    right.Item()
                        .Border(Math.Max(1, (float)appearance.BorderWidth))
                        .BorderColor(accent)
                        .Padding(12)
                        .Column(box =>
                        {
                            box.Item().AlignCenter().Text(companyRut).FontSize(Math.Max(7.3f, bodySize)).FontColor(accent);
                            box.Item().AlignCenter().Text(quoteTitle).FontSize(titleSize).SemiBold().FontColor(accent);
                            // The number line is 0.3 points smaller than the title, but never
                            // smaller than body text. For example, a 10.9 title gives 10.6.
                            box.Item().AlignCenter().Text("N " + quoteNumber).FontSize(Math.Max(titleSize - 0.3f, bodySize)).SemiBold().FontColor(accent);
                            // The QR image is held to a 44 by 44 point square inside the box.
                            if (qrBytes is not null)
                                box.Item().PaddingTop(6).AlignCenter().Width(44).Height(44).Image(qrBytes).FitArea();
                        });

                    if (header.ShowEmissionDate)
                    {
                        right.Item().PaddingTop(12).AlignCenter().Text("Fecha de emisión: " + emissionDate)
                            .FontSize(Math.Max(7.4f, bodySize))
                            .SemiBold();
                    }
                });
            }
        });
    }

    /// <summary>
    /// Lays out form widgets on a table grid of 1 to 12 columns. Each widget's value is resolved
    /// from the form and overrides, and the widget is drawn either as plain label/value text (style
    /// "Cymeria") or as a bordered box.
    /// </summary>
    private static void RenderCustomFormSection(
        ColumnDescriptor column,
        CosteoBudgetFormData form,
        byte[]? logoBytes,
        BudgetNFormLayoutState layout,
        BudgetNModuleAppearanceState? appearance)
    {
        appearance ??= new BudgetNModuleAppearanceState();
        // Out-of-range column counts are clamped, so 0 becomes 1 and 20 becomes 12.
        var columns = Math.Clamp(layout.Columns, 1, 12);
        var container = column.Item();
        if (layout.Padding > 0)
            container = container.Padding((float)layout.Padding);

        container.Table(table =>
        {
            table.ColumnsDefinition(definitions =>
            {
                for (var i = 0; i < columns; i++)
                    definitions.RelativeColumn();
            });

            // Widgets are added in row-then-column order so their visual sequence is stable
            // regardless of how they are stored.
            foreach (var widget in layout.Widgets.OrderBy(x => x.Row).ThenBy(x => x.Column))
            {
                var value = BudgetNFormBindingResolver.Resolve(form, widget, layout.DocumentOverrides);
                // Widgets flagged to hide when empty are skipped when their resolved value is
                // blank, which leaves their grid cell empty.
                if (BudgetNFormBindingResolver.HideWhenEmpty(widget) && string.IsNullOrWhiteSpace(value))
                    continue;
                // Positions are converted from zero-based to QuestPDF's one-based cells and
                // clamped like the section grid. For example, with 4 columns, a widget at Column 3
                // with ColumnSpan 5 becomes column 4, span 1.
                var rowIndex = (uint)Math.Max(1, widget.Row + 1);
                var columnIndex = (uint)Math.Max(1, Math.Min(columns, widget.Column + 1));
                var columnSpan = (uint)Math.Max(1, Math.Min(columns - (int)columnIndex + 1, widget.ColumnSpan));
                var rowSpan = (uint)Math.Max(1, widget.RowSpan);
                var label = BudgetNFormBindingResolver.Label(widget);
                // A widget's own FontSize setting wins over the appearance body size, which itself
                // falls back to 8.5.
                var fontSize = ReadFontSize(widget, BodyFontSize(appearance, 8.5f));
                var labelColor = ReadColor(widget, "LabelColor", SafeColor(appearance.TitleForeground, "#666666"));
                var valueColor = ReadColor(widget, "ValueColor", SafeColor(appearance.Foreground, "#555555"));
                var labelBold = ReadBool(widget, "LabelBold", true);

                // The "Cymeria" style id (case-insensitive) draws borderless text cells and skips
                // the boxed design below.
                if (string.Equals(layout.StyleId, "Cymeria", StringComparison.OrdinalIgnoreCase))
                {
                    // Vertical padding is a third of the cell gap, kept between 0.8 and 4. A gap
                    // of 6 gives 2, and a gap of 1 gives 0.8.
                    var rowPadding = (float)Math.Clamp(layout.CellGap / 3, 0.8, 4);
                    var cellContainer = table.Cell()
                        .Row(rowIndex)
                        .Column(columnIndex)
                        .ColumnSpan(columnSpan)
                        .RowSpan(rowSpan)
                        .PaddingVertical(rowPadding)
                        .PaddingHorizontal(1);
                    // "Section" widgets act as sub-headings. They show the widget title, never
                    // less than the widget font size, instead of a label and value.
                    if (string.Equals(widget.Type, "Section", StringComparison.OrdinalIgnoreCase))
                    {
                        cellContainer.Text(widget.Title)
                            .FontSize(Math.Max(TitleFontSize(appearance, 8.3f), fontSize))
                            .SemiBold()
                            .FontColor(SafeColor(appearance.TitleForeground, "#555555"));
                    }
                    else
                    {
                        // The label and value share one line: the label, a space, then the value.
                        // The label is bold only if LabelBold is not disabled.
                        cellContainer.Text(text =>
                        {
                            if (!string.IsNullOrWhiteSpace(label))
                            {
                                var labelSpan = text.Span(label + " ")
                                    .FontSize(fontSize)
                                    .FontColor(labelColor);
                                if (labelBold)
                                    labelSpan.SemiBold();
                            }
                            text.Span(value ?? string.Empty)
                                .FontSize(fontSize)
                                .FontColor(valueColor);
                        });
                    }
                    continue;
                }

                // Boxed design: each cell is padded by half the gap (at least 1 point) and gets
                // its own background and thin accent border from the widget settings.
                table
                    .Cell()
                    .Row(rowIndex)
                    .Column(columnIndex)
                    .ColumnSpan(columnSpan)
                    .RowSpan(rowSpan)
                    .Padding((float)Math.Max(1, layout.CellGap / 2))
                    .Element(container =>
                    {
                        var accent = ReadColor(widget, "BorderColor", "#FF7A30");
                        var background = ReadColor(widget, "Background", "#FFFFFF");
                        container
                            .Background(background)
                            .Border(0.5f)
                            .BorderColor(accent)
                            .Padding(4)
                            .Column(content =>
                            {
                                if (!string.IsNullOrWhiteSpace(label))
                                {
                                    var labelText = content.Item().Text(label).FontSize(fontSize).FontColor(labelColor);
                                    if (labelBold)
                                        labelText.SemiBold();
                                }
                                // "QuoteBox" and "Logo" are matched case-sensitively, while
                                // "RichText" ignores case. A Logo widget with no logo bytes falls
                                // through to the plain-text branch and prints its value.
                                if (widget.Type == "QuoteBox")
                                    content.Item().AlignCenter().Text(string.IsNullOrWhiteSpace(value) ? "COTIZACIÓN" : value).FontSize(fontSize + 1).SemiBold().FontColor(accent);
                                else if (widget.Type == "Logo" && logoBytes is not null)
                                    content.Item().Image(logoBytes).FitArea();
                                else if (string.Equals(widget.Type, "RichText", StringComparison.OrdinalIgnoreCase))
                                    content.Item().Text(value).FontSize(fontSize).LineHeight(1.2f).FontColor(valueColor);
                                else
                                    content.Item().Text(value).FontSize(fontSize).FontColor(valueColor);
                            });
                    });
            }
        });
    }

    /// <summary>
    /// Parses the widget's FontSize setting with the invariant culture, so "9.5" is read as 9.5 on
    /// any machine. Results are clamped to 6–48, and a missing or unparsable value returns the
    /// fallback.
    /// </summary>
    private static float ReadFontSize(BudgetNFormWidgetState widget, float fallback)
    {
        if (!widget.Settings.TryGetValue("FontSize", out var value)
            || !float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
            return fallback;
        return Math.Clamp(parsed, 6, 48);
    }

    /// <summary>
    /// Missing or blank settings return the fallback directly; anything else goes through
    /// SafeColor, so an invalid colour also yields the fallback.
    /// </summary>
    private static string ReadColor(BudgetNFormWidgetState widget, string key, string fallback)
    {
        if (widget.Settings.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
            return SafeColor(value, fallback);
        return fallback;
    }

    /// <summary>
    /// Uses bool.TryParse, which accepts "true" or "false" in any letter case. Anything else, or a
    /// missing key, yields the fallback.
    /// </summary>
    private static bool ReadBool(BudgetNFormWidgetState widget, string key, bool fallback)
    {
        if (!widget.Settings.TryGetValue(key, out var value) || !bool.TryParse(value, out var parsed))
            return fallback;
        return parsed;
    }

    /// <summary>
    /// Layers only the appearance fields that are set onto the inherited text style. Zero sizes and
    /// blank strings leave the inherited values alone, and Bold and Italic can only be switched on
    /// here, never off.
    /// </summary>
    private static TextStyle ApplyTextAppearance(TextStyle current, BudgetNModuleAppearanceState appearance)
    {
        if (!string.IsNullOrWhiteSpace(appearance.FontFamily))
            current = current.FontFamily(appearance.FontFamily);
        if (appearance.FontSize > 0)
            current = current.FontSize((float)appearance.FontSize);
        if (!string.IsNullOrWhiteSpace(appearance.Foreground))
            current = current.FontColor(SafeColor(appearance.Foreground, "#555555"));
        if (appearance.Bold)
            current = current.Bold();
        if (appearance.Italic)
            current = current.Italic();
        if (appearance.LineHeight > 0)
            current = current.LineHeight((float)appearance.LineHeight);
        return current;
    }

    /// <summary>
    /// Three-step lookup: project key, then default key, then the fallback. Whitespace-only entries
    /// count as missing, and a null fallback becomes an empty string, so callers always get a
    /// non-null string.
    /// </summary>
    private static string ResolveValue(
        IReadOnlyDictionary<string, string>? values,
        string projectKey,
        string defaultKey,
        string? fallback)
    {
        if (values is not null && values.TryGetValue(projectKey, out var projectValue) && !string.IsNullOrWhiteSpace(projectValue))
            return projectValue;

        if (values is not null && values.TryGetValue(defaultKey, out var defaultValue) && !string.IsNullOrWhiteSpace(defaultValue))
            return defaultValue;

        return fallback ?? string.Empty;
    }

    /// <summary>
    /// Reads a boolean override by key. The fallback applies when the dictionary is null, the key
    /// is absent, or the value is not "true" or "false".
    /// </summary>
    private static bool ResolveFlag(
        IReadOnlyDictionary<string, string>? values,
        string key,
        bool fallback)
    {
        return values is not null
            && values.TryGetValue(key, out var raw)
            && bool.TryParse(raw, out var value)
            ? value
            : fallback;
    }

    /// <summary>
    /// Accepts only "#RRGGBB" or "#AARRGGBB" after trimming. " #1A2B3C " passes as "#1A2B3C", while
    /// "red", "#FFF" or "#12345G" return the fallback.
    /// </summary>
    private static string SafeColor(string? candidate, string fallback)
    {
        var color = (candidate ?? string.Empty).Trim();
        return (color.Length is 7 or 9) && color[0] == '#' && color.Skip(1).All(Uri.IsHexDigit)
            ? color
            : fallback;
    }

    /// <summary>
    /// A positive appearance size is clamped to 5–72 points. A null appearance or a size of 0 or
    /// less gives the caller's fallback.
    /// </summary>
    private static float BodyFontSize(BudgetNModuleAppearanceState? appearance, float fallback)
        => appearance is not null && appearance.FontSize > 0
            ? (float)Math.Clamp(appearance.FontSize, 5, 72)
            : fallback;

    /// <summary>
    /// Same rule as BodyFontSize, applied to the title size field.
    /// </summary>
    private static float TitleFontSize(BudgetNModuleAppearanceState? appearance, float fallback)
        => appearance is not null && appearance.TitleFontSize > 0
            ? (float)Math.Clamp(appearance.TitleFontSize, 5, 72)
            : fallback;

    /// <summary>
    /// Maps an alignment name to container alignment after trimming and lowercasing. Anything other
    /// than "center" or "right", including null, aligns left.
    /// </summary>
    private static IContainer AlignByAppearance(IContainer container, string? alignment)
        => (alignment?.Trim().ToLowerInvariant()) switch
        {
            "center" => container.AlignCenter(),
            "right" => container.AlignRight(),
            _ => container.AlignLeft()
        };

    /// <summary>
    /// Text-level version of the alignment mapping that also supports "justify". The same
    /// descriptor is returned so callers can chain on it.
    /// </summary>
    private static TextBlockDescriptor ApplyTextAlignment(TextBlockDescriptor text, string? alignment)
    {
        switch (alignment?.Trim().ToLowerInvariant())
        {
            case "center":
                text.AlignCenter();
                break;
            case "right":
                text.AlignRight();
                break;
            case "justify":
                text.Justify();
                break;
            default:
                text.AlignLeft();
                break;
        }
        return text;
    }

    /// <summary>
    /// Renders the item table in one of two shapes. Budget mode builds a configurable column set
    /// with prices, weights and discounts; otherwise a fixed eight-column dimensions table is
    /// drawn. An optional UF and totals summary follows the table.
    /// </summary>
    private static void RenderTableSection(
        ColumnDescriptor column,
        IReadOnlyList<CosteoNarrationRow> rows,
        CosteoBudgetFormData form,
        CosteoPdfTablaOptions? options,
        BudgetNModuleAppearanceState? appearance)
    {
        options ??= new CosteoPdfTablaOptions();
        appearance ??= new BudgetNModuleAppearanceState();
        var bodyFontSize = BodyFontSize(appearance, 6.95f);
        var headerFontSize = TitleFontSize(appearance, 6.85f);
        var bodyColor = SafeColor(appearance.Foreground, "#6A6A6A");
        // Budget mode is forced by the options or detected when any row carries a budget field. An
        // empty row list with no forcing therefore gives the dimensions table.
        var budgetMode = options.ForceBudgetMode || rows.Any(r =>
            !string.IsNullOrWhiteSpace(r.BudgetSource)
            || !string.IsNullOrWhiteSpace(r.BudgetPiece)
            || r.BudgetUnitPrice.HasValue
            || r.BudgetTotal.HasValue
            || r.BudgetUnitPriceAsDash);
        // Compact spacing trims the body cell padding from 1.4 to 1.1 points.
        var bodyCellVerticalPadding = options.CompactSpacing ? 1.1f : 1.4f;

        column.Item().Table(table =>
        {
            if (budgetMode)
            {
                // The three lists are filled in step so that index i of each describes the same
                // column. Body cells are emitted strictly in this order, row by row.
                var columnDefinitions = new List<Action<TableColumnsDefinitionDescriptor>>();
                var headers = new List<string>();
                var values = new List<Func<CosteoNarrationRow, string>>();

                if (options.ShowItemColumn)
                {
                    columnDefinitions.Add(c => c.ConstantColumn(30));
                    headers.Add("Item");
                    values.Add(row => row.Item.ToString(CultureInfo.InvariantCulture));
                }

                if (options.ShowOriginColumn)
                {
                    columnDefinitions.Add(c => c.RelativeColumn(1.1f));
                    headers.Add("Origen");
                    values.Add(row => row.BudgetSource ?? string.Empty);
                }

                if (options.ShowPieceColumn)
                {
                    columnDefinitions.Add(c => c.RelativeColumn(1.8f));
                    headers.Add(options.DescriptionHeader);
                    // The description falls back to the element name when the row has no budget
                    // piece.
                    values.Add(row => row.BudgetPiece ?? row.Elemento);
                }

                if (options.ShowUnitWeight)
                {
                    columnDefinitions.Add(c => c.ConstantColumn(62));
                    headers.Add(options.UnitWeightHeader);
                    // Unit weight is total weight divided by quantity, with a divisor of at least
                    // 1. For example, 12.5 kg over 4 units prints "3,125" in the Spanish culture,
                    // and a quantity of 0 divides by 1.
                    values.Add(row => ((row.BudgetWeightKg ?? 0) / Math.Max(1, row.Cantidad)).ToString("N3", PdfCulture));
                }

                if (options.ShowWeight)
                {
                    columnDefinitions.Add(c => c.ConstantColumn(68));
                    headers.Add(options.WeightHeader);
                    values.Add(row => (row.BudgetWeightKg ?? 0).ToString("N1", PdfCulture));
                }

                if (options.ShowQuantityColumn)
                {
                    columnDefinitions.Add(c => c.ConstantColumn(50));
                    headers.Add(options.QuantityHeader);
                    values.Add(row => row.Cantidad.ToString(CultureInfo.InvariantCulture));
                }

                if (options.ShowUnitPriceColumn)
                {
                    columnDefinitions.Add(c => c.ConstantColumn(72));
                    headers.Add(options.UnitPriceHeader);
                    // Rows flagged to show a dash print "-" instead of a price; a missing price
                    // prints 0.
                    values.Add(row => row.BudgetUnitPriceAsDash ? "-" : (row.BudgetUnitPrice ?? 0).ToString("N0", PdfCulture));
                }

                if (options.ShowDiscount)
                {
                    columnDefinitions.Add(c => c.ConstantColumn(52));
                    headers.Add(options.DiscountHeader);
                    // The discount is stored as a price factor. As a percentage, 0.85 shows as
                    // 15%, a missing value (taken as 1) shows 0%, and any factor above 1 is
                    // floored at 0%. Otherwise the raw factor is printed with two decimals.
                    values.Add(row => options.DiscountAsPercentage
                        ? $"{Math.Max(0, (1 - (row.BudgetDiscount ?? 1)) * 100):N0}%"
                        : (row.BudgetDiscount ?? 1).ToString("N2", PdfCulture));
                }

                if (options.ShowTotalColumn)
                {
                    columnDefinitions.Add(c => c.ConstantColumn(72));
                    headers.Add(options.TotalHeader);
                    values.Add(row => (row.BudgetTotal ?? 0).ToString("N0", PdfCulture));
                }

                if (options.ShowVolume)
                {
                    columnDefinitions.Add(c => c.ConstantColumn(68));
                    headers.Add("Vol. m3");
                    values.Add(row => (row.BudgetVolumeM3 ?? row.VolumenM3).ToString("N3", PdfCulture));
                }

                // If every column is switched off, a single Item column is added so the table
                // still has a column definition and every row produces a cell.
                if (columnDefinitions.Count == 0)
                {
                    columnDefinitions.Add(c => c.ConstantColumn(30));
                    headers.Add("Item");
                    values.Add(row => row.Item.ToString(CultureInfo.InvariantCulture));
                }

                table.ColumnsDefinition(descriptor =>
                {
                    foreach (var define in columnDefinitions)
                        define(descriptor);
                });

                // A table Header repeats on every page the table spans. Otherwise the titles are
                // ordinary first cells and appear only once.
                if (options.RepeatHeaderOnEachPage)
                {
                    table.Header(header =>
                    {
                        foreach (var title in headers)
                            AddHeaderCell(header.Cell(), title, options.HeaderBackground, options.HeaderForeground, headerFontSize);
                    });
                }
                else
                {
                    foreach (var title in headers)
                        AddHeaderCell(table.Cell(), title, options.HeaderBackground, options.HeaderForeground, headerFontSize);
                }

                // Cells fill the columns left to right, so each row must add exactly one cell per
                // value getter to stay aligned.
                foreach (var row in rows)
                {
                    foreach (var getter in values)
                        AddBodyCell(table, getter(row), bodyFontSize, bodyColor, bodyCellVerticalPadding);
                }
            }
            else
            {
                // Fixed layout: one flexible description column, with seven constant-width columns
                // for item, three dimensions, quantity, volume and ratio.
                table.ColumnsDefinition(columns =>
                {
                    columns.ConstantColumn(30);
                    columns.RelativeColumn(2.85f);
                    columns.ConstantColumn(49);
                    columns.ConstantColumn(49);
                    columns.ConstantColumn(46);
                    columns.ConstantColumn(50);
                    columns.ConstantColumn(56);
                    columns.ConstantColumn(40);
                });

                table.Header(header =>
                {
                    AddHeaderCell(header.Cell(), "Item", options.HeaderBackground, options.HeaderForeground, headerFontSize);
                    AddHeaderCell(header.Cell(), "Descripción", options.HeaderBackground, options.HeaderForeground, headerFontSize);
                    AddHeaderCell(header.Cell(), "A [cm]", options.HeaderBackground, options.HeaderForeground, headerFontSize);
                    AddHeaderCell(header.Cell(), "B [cm]", options.HeaderBackground, options.HeaderForeground, headerFontSize);
                    AddHeaderCell(header.Cell(), "h [cm]", options.HeaderBackground, options.HeaderForeground, headerFontSize);
                    AddHeaderCell(header.Cell(), "Cant", options.HeaderBackground, options.HeaderForeground, headerFontSize);
                    AddHeaderCell(header.Cell(), "Vol [m3]", options.HeaderBackground, options.HeaderForeground, headerFontSize);
                    AddHeaderCell(header.Cell(), "X|Y", options.HeaderBackground, options.HeaderForeground, headerFontSize);
                });

                foreach (var row in rows)
                {
                    AddBodyCell(table, row.Item.ToString(CultureInfo.InvariantCulture), bodyFontSize, bodyColor, bodyCellVerticalPadding);
                    AddBodyCell(table, row.Elemento, bodyFontSize, bodyColor, bodyCellVerticalPadding);
                    // Dimensions use one decimal and volume up to two, all in the Spanish culture
                    // (for example, 12.5 prints "12,5").
                    AddBodyCell(table, row.A.ToString("0.0", PdfCulture), bodyFontSize, bodyColor, bodyCellVerticalPadding);
                    AddBodyCell(table, row.B.ToString("0.0", PdfCulture), bodyFontSize, bodyColor, bodyCellVerticalPadding);
                    AddBodyCell(table, row.H.ToString("0.0", PdfCulture), bodyFontSize, bodyColor, bodyCellVerticalPadding);
                    AddBodyCell(table, row.Cantidad.ToString(CultureInfo.InvariantCulture), bodyFontSize, bodyColor, bodyCellVerticalPadding);
                    AddBodyCell(table, row.VolumenM3.ToString("0.##", PdfCulture), bodyFontSize, bodyColor, bodyCellVerticalPadding);
                    AddBodyCell(table, row.Ratio, bodyFontSize, bodyColor, bodyCellVerticalPadding);
                }
            }
        });

        // The summary row shows the UF value on the left and the subtotal, IVA and total on the
        // right. These texts come straight from the form, not from overrides.
        if (options.ShowSummary)
        {
            column.Item().PaddingTop(2).Row(row =>
            {
                row.RelativeItem().AlignLeft().Text("Valor UF: " + form.UfValueText).FontSize(8.1f).FontColor("#666666");
                row.RelativeItem(0.75f).Column(right =>
                {
                    right.Spacing(2);
                    AddSummaryLine(right, "Subtotal:", form.SubtotalText);
                    AddSummaryLine(right, "IVA:", form.IvaText);
                    AddSummaryLine(right, "Total:", form.TotalText, true);
                });
            });
        }
    }

    /// <summary>
    /// Renders the narrative block. A non-blank content override replaces it entirely; otherwise
    /// the deliveries, notes, AI narration, payment terms and validity parts are added in that
    /// fixed order, each one switched by its own option.
    /// </summary>
    private static void RenderTextSection(
        ColumnDescriptor column,
        CosteoBudgetFormData form,
        string narration,
        CosteoPdfTextoOptions? options,
        BudgetNModuleAppearanceState? appearance)
    {
        options ??= new CosteoPdfTextoOptions();
        appearance ??= new BudgetNModuleAppearanceState();
        var bodySize = BodyFontSize(appearance, 8.2f);
        var titleSize = TitleFontSize(appearance, 8.8f);
        var bodyColor = SafeColor(appearance.Foreground, "#555555");
        var titleColor = SafeColor(appearance.TitleForeground, "#666666");
        // The override text is shown alone and the method returns, so none of the Include options
        // have any effect in that case.
        if (!string.IsNullOrWhiteSpace(options.ContentOverride))
        {
            var content = column.Item().Text(options.ContentOverride)
                .FontSize(bodySize)
                .LineHeight((float)appearance.LineHeight)
                .FontColor(bodyColor);
            ApplyTextAlignment(content, appearance.Alignment);
            return;
        }

        // Each included part gets a semibold heading and a paragraph, all sharing the appearance
        // line height, colour and alignment.
        if (options.IncludeDeliveries)
        {
            column.Item().PaddingTop(18).Text("Entregas:").FontSize(titleSize).SemiBold().FontColor(titleColor);
            var deliveries = column.Item().Text(form.DeliveriesText)
                .FontSize(bodySize)
                .LineHeight((float)appearance.LineHeight)
                .FontColor(bodyColor);
            ApplyTextAlignment(deliveries, appearance.Alignment);
        }

        if (options.IncludeAdditionalNotes)
        {
            column.Item().PaddingTop(6).Text("Indicaciones adicionales:").FontSize(titleSize).SemiBold().FontColor(titleColor);
            var notes = column.Item().Text(form.AdditionalNotesText)
                .FontSize(bodySize)
                .LineHeight((float)appearance.LineHeight)
                .FontColor(bodyColor);
            ApplyTextAlignment(notes, appearance.Alignment);
        }

        if (options.IncludeNarration)
        {
            column.Item().PaddingTop(6).Text("Redacción técnica IA:").FontSize(titleSize).SemiBold().FontColor(titleColor);
            var narrative = column.Item().Text(narration)
                .FontSize(bodySize)
                .LineHeight((float)appearance.LineHeight)
                .FontColor(bodyColor);
            ApplyTextAlignment(narrative, appearance.Alignment);
        }

        if (options.IncludePaymentTerms)
        {
            column.Item().PaddingTop(6).Text("Forma de Pago:").FontSize(titleSize).SemiBold().FontColor(titleColor);
            var payment = column.Item().Text(form.PaymentTermsText)
                .FontSize(bodySize)
                .LineHeight((float)appearance.LineHeight)
                .FontColor(bodyColor);
            ApplyTextAlignment(payment, appearance.Alignment);
        }

        // Validity is the one part with no heading; it sits just 4 points below the previous text.
        if (options.IncludeValidity)
        {
            var validity = column.Item().PaddingTop(4).Text(form.ValidityText)
                .FontSize(bodySize)
                .LineHeight((float)appearance.LineHeight)
                .FontColor(bodyColor);
            ApplyTextAlignment(validity, appearance.Alignment);
        }
    }

    private static void RenderContainerSection(ColumnDescriptor column, CosteoPdfSimpleOptions options)
    {
        options ??= new CosteoPdfSimpleOptions();
        if (options.PageBreakBefore)
            column.Item().PageBreak();

        var container = column.Item().Border(0.6f)
            .BorderColor(string.IsNullOrWhiteSpace(options.BorderColor) ? "#D0D0D0" : options.BorderColor)
            .Background(string.IsNullOrWhiteSpace(options.Background) ? "#FFFFFF" : options.Background)
            .Padding((float)Math.Max(0, options.Padding));

        if (options.ShowTitle && !string.IsNullOrWhiteSpace(options.Title))
        {
            container.Text(options.Title).FontSize(9.4f).SemiBold().FontColor("#555555");
        }
    }

    /// <summary>
    /// Renders the totals block: an optional title, the UF value on the left and right-aligned
    /// subtotal, IVA and total lines. Each line can be hidden through an override flag, and each
    /// value can be overridden.
    /// </summary>
    private static void RenderTotalsSection(
        ColumnDescriptor column,
        CosteoBudgetFormData form,
        CosteoPdfSectionDefinition section)
    {
        var options = section.Simple ?? new CosteoPdfSimpleOptions();
        var appearance = section.Appearance ?? new BudgetNModuleAppearanceState();
        var color = SafeColor(appearance.Foreground, "#707070");
        if (options.ShowTitle)
        {
            column.Item().PaddingTop(6)
                .Text(string.IsNullOrWhiteSpace(options.Title) ? "Totales" : options.Title)
                .FontSize(TitleFontSize(appearance, 8.8f))
                .SemiBold()
                .FontColor(SafeColor(appearance.TitleForeground, "#666666"));
        }

        column.Item().Row(summaryRow =>
        {
            // Every visibility flag defaults to true, so a missing or unparsable override keeps
            // that line.
            if (ResolveFlag(section.DocumentOverrides, "ShowUf", true))
            {
                summaryRow.RelativeItem().AlignLeft().Text(text =>
                {
                    var size = BodyFontSize(appearance, 8.1f);
                    text.Span("Valor UF: ").FontSize(size).SemiBold().FontColor(color);
                    text.Span(ResolveValue(section.DocumentOverrides, "UfValueText", "DefaultUfValueText", form.UfValueText))
                        .FontSize(size).FontColor(color);
                });
            }
            else
            {
                // An empty flexible item keeps the totals column pushed to the right when the UF
                // text is hidden.
                summaryRow.RelativeItem();
            }

            summaryRow.RelativeItem(0.72f).AlignRight().Column(right =>
            {
                right.Spacing(options.CompactSpacing ? 1 : 2);
                if (ResolveFlag(section.DocumentOverrides, "ShowSubtotal", true))
                {
                    AddSummaryLine(right, "Subtotal:", ResolveValue(section.DocumentOverrides, "SubtotalText", "DefaultSubtotalText", form.SubtotalText),
                        false, BodyFontSize(appearance, 8.1f), color);
                }

                if (ResolveFlag(section.DocumentOverrides, "ShowIva", true))
                {
                    AddSummaryLine(right, "IVA:", ResolveValue(section.DocumentOverrides, "IvaText", "DefaultIvaText", form.IvaText),
                        false, BodyFontSize(appearance, 8.1f), color);
                }

                if (ResolveFlag(section.DocumentOverrides, "ShowTotal", true))
                {
                    // Only the total line is emphasised, which makes it half a point larger than
                    // the others.
                    AddSummaryLine(right, "Total:", ResolveValue(section.DocumentOverrides, "TotalText", "DefaultTotalText", form.TotalText),
                        true, BodyFontSize(appearance, 8.1f), color);
                }
            });
        });
    }

    /// <summary>
    /// Shared title-plus-paragraph renderer. The title depends on ShowTitle, the paragraph is
    /// skipped when the body is blank, and compact spacing forces a 1.05 line height instead of the
    /// appearance value.
    /// </summary>
    private static void RenderSimpleTextSection(
        ColumnDescriptor column,
        string title,
        string body,
        CosteoPdfSectionDefinition section)
    {
        var options = section.Simple ?? new CosteoPdfSimpleOptions();
        var appearance = section.Appearance ?? new BudgetNModuleAppearanceState();
        if (options.ShowTitle)
        {
            column.Item().PaddingTop(6).Text(title)
                .FontSize(TitleFontSize(appearance, 8.8f))
                .SemiBold()
                .FontColor(SafeColor(appearance.TitleForeground, "#666666"));
        }

        if (!string.IsNullOrWhiteSpace(body))
        {
            var content = column.Item().Text(body)
                .FontSize(BodyFontSize(appearance, 8.2f))
                .LineHeight(options.CompactSpacing ? 1.05f : (float)appearance.LineHeight)
                .FontColor(SafeColor(appearance.Foreground, "#555555"));
            ApplyTextAlignment(content, appearance.Alignment);
        }
    }

    /// <summary>
    /// Payment terms are drawn as a simple text section. A validity line is added below it unless
    /// the IncludeValidity override turns it off or the resolved validity text is blank.
    /// </summary>
    private static void RenderPaymentSection(
        ColumnDescriptor column,
        CosteoBudgetFormData form,
        CosteoPdfSectionDefinition section)
    {
        var paymentTerms = ResolveValue(section.DocumentOverrides, "PaymentTermsText", "DefaultPaymentTermsText", form.PaymentTermsText);
        RenderSimpleTextSection(column, section.Simple?.Title ?? "Forma de pago", paymentTerms, section);
        var validity = ResolveValue(section.DocumentOverrides, "ValidityText", "DefaultValidityText", form.ValidityText);
        if (ResolveFlag(section.DocumentOverrides, "IncludeValidity", true) && !string.IsNullOrWhiteSpace(validity))
        {
            // The appearance may be null here. The null-aware calls fall back to a 1.2 line
            // height, default colour and left alignment.
            var appearance = section.Appearance;
            var validityText = column.Item().PaddingTop(4).Text(validity)
                .FontSize(BodyFontSize(appearance, 8.2f))
                .LineHeight((float)(appearance?.LineHeight ?? 1.2))
                .FontColor(SafeColor(appearance?.Foreground, "#555555"));
            ApplyTextAlignment(validityText, appearance?.Alignment);
        }
    }

    /// <summary>
    /// Prints four bank lines: holder, "Rut: " plus the RUT, account type and bank name joined by a
    /// space, and the account number. Each value is resolved through the overrides.
    /// </summary>
    private static void RenderBankSection(
        ColumnDescriptor column,
        CosteoBudgetFormData form,
        CosteoPdfSectionDefinition section)
    {
        var options = section.Simple ?? new CosteoPdfSimpleOptions();
        var appearance = section.Appearance ?? new BudgetNModuleAppearanceState();
        if (options.ShowTitle)
        {
            column.Item().PaddingTop(8).Text(string.IsNullOrWhiteSpace(options.Title) ? "Datos de Cuenta Bancaria" : options.Title)
                .FontSize(TitleFontSize(appearance, 8.8f))
                .SemiBold()
                .FontColor(SafeColor(appearance.TitleForeground, "#666666"));
        }

        column.Item().Column(bank =>
        {
            bank.Spacing(options.CompactSpacing ? 1 : 2);
            var size = BodyFontSize(appearance, 8.2f);
            var color = SafeColor(appearance.Foreground, "#555555");
            // Lines are printed even when their value resolves to empty, so the "Rut: " prefix
            // always appears.
            var items = new[]
            {
                ResolveValue(section.DocumentOverrides, "BankCompany", "DefaultBankCompany", form.BankCompany),
                "Rut: " + ResolveValue(section.DocumentOverrides, "BankRut", "DefaultBankRut", form.BankRut),
                ResolveValue(section.DocumentOverrides, "BankAccountType", "DefaultBankAccountType", form.BankAccountType) + " " + ResolveValue(section.DocumentOverrides, "BankName", "DefaultBankName", form.BankName),
                ResolveValue(section.DocumentOverrides, "BankAccountNumber", "DefaultBankAccountNumber", form.BankAccountNumber)
            };
            foreach (var value in items)
            {
                var text = bank.Item().Text(value).FontSize(size).FontColor(color);
                ApplyTextAlignment(text, appearance.Alignment);
            }
        });
    }

    /// <summary>
    /// Draws a signature block: a 180-point rule followed by the name, position and company lines.
    /// Lines whose value is blank are left out, and the whole block is aligned as the appearance
    /// says.
    /// </summary>
    private static void RenderSignatureSection(
        ColumnDescriptor column,
        CosteoBudgetFormData form,
        CosteoPdfSectionDefinition section)
    {
        var appearance = section.Appearance ?? new BudgetNModuleAppearanceState();
        var options = section.Simple ?? new CosteoPdfSimpleOptions();
        var color = SafeColor(appearance.Foreground, "#555555");
        var fontSize = BodyFontSize(appearance, 8.1f);
        if (options.ShowTitle)
        {
            column.Item().Text(string.IsNullOrWhiteSpace(options.Title) ? "Firma" : options.Title)
                .FontSize(TitleFontSize(appearance, 8.8f))
                .SemiBold()
                .FontColor(SafeColor(appearance.TitleForeground, "#666666"));
        }

        // Compact spacing halves the space above the signature rule, from 14 to 7 points.
        AlignByAppearance(column.Item().PaddingTop(options.CompactSpacing ? 7 : 14), appearance.Alignment).Column(signature =>
        {
            var signatureName = ResolveValue(section.DocumentOverrides, "SignatureName", "DefaultSignatureName", form.SignatureName);
            var signatureTitle = ResolveValue(section.DocumentOverrides, "SignatureTitle", "DefaultSignatureTitle", form.SignatureTitle);
            var signatureCompany = ResolveValue(section.DocumentOverrides, "SignatureCompany", "DefaultSignatureCompany", form.SignatureCompany);
            signature.Item().Width(180)
                .LineHorizontal(0.7f)
                .LineColor(SafeColor(appearance.BorderColor, "#777777"));
            if (!string.IsNullOrWhiteSpace(signatureName))
                signature.Item().Text(signatureName).FontSize(Math.Max(fontSize, TitleFontSize(appearance, 8.4f))).SemiBold().FontColor(color);
            if (!string.IsNullOrWhiteSpace(signatureTitle))
                signature.Item().Text(signatureTitle).FontSize(fontSize).FontColor(color);
            if (!string.IsNullOrWhiteSpace(signatureCompany))
                signature.Item().Text(signatureCompany).FontSize(fontSize).FontColor(color);
        });
    }

    /// <summary>
    /// Reads a logo file from a user-supplied path. A blank path, a missing file or any exception
    /// while reading returns null, so the caller can fall back to the bundled logo.
    /// </summary>
    private static byte[]? TryLoadLogo(string? path)
    {
        try
        {
            return !string.IsNullOrWhiteSpace(path) && File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Looks for a bundled logo, first among the assembly's embedded resources and then as files
    /// under the application base directory. The first match wins, and null is returned if none
    /// exist.
    /// </summary>
    private static byte[]? TryLoadDefaultLogo()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var resourceCandidates = new[]
        {
            "NorviLin.Resources.Presupuestos.WEB20243870_logo_a.png",
            "NorviLin.Resources.Presupuestos.WEB20243870_logo_b.png"
        };

        foreach (var resourceName in resourceCandidates)
        {
            // A missing resource returns a null stream, so the loop moves on to the next candidate
            // name.
            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream is not null)
            {
                // The resource stream is copied into memory because QuestPDF's Image call here
                // takes a byte array.
                using var memory = new MemoryStream();
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        var fileCandidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "Resources", "Presupuestos", "WEB20243870_logo_a.png"),
            Path.Combine(AppContext.BaseDirectory, "Resources", "Presupuestos", "WEB20243870_logo_b.png")
        };

        foreach (var candidate in fileCandidates)
        {
            if (File.Exists(candidate))
                return File.ReadAllBytes(candidate);
        }

        return null;
    }

    /// <summary>
    /// Header cell style: a background with top and bottom rules in grey and semibold text. Invalid
    /// colours fall back to white and grey.
    /// </summary>
    private static void AddHeaderCell(IContainer container, string text, string background = "#FFFFFF", string foreground = "#666666", float fontSize = 6.85f)
    {
        container
            .Background(SafeColor(background, "#FFFFFF"))
            .BorderBottom(0.8f)
            .BorderTop(0.8f)
            .BorderColor("#8A8A8A")
            .PaddingVertical(2.5f)
            .PaddingHorizontal(2)
            .Text(text)
            .FontSize(fontSize)
            .SemiBold()
            .FontColor(SafeColor(foreground, "#666666"));
    }

    /// <summary>
    /// Adds the next body cell to the table in flow order; a null text prints as empty.
    /// </summary>
    private static void AddBodyCell(TableDescriptor table, string text, float fontSize = 6.95f, string foreground = "#6A6A6A", float verticalPadding = 1.4f)
    {
        table.Cell()
            .PaddingVertical(verticalPadding)
            .PaddingHorizontal(2)
            .Text(text ?? string.Empty)
            .FontSize(fontSize)
            .FontColor(SafeColor(foreground, "#6A6A6A"));
    }

    /// <summary>
    /// Writes a bold label and its value on one 7.9-point line; a null value leaves just the label.
    /// </summary>
    private static void AddLabeledText(ColumnDescriptor column, string label, string? value)
    {
        column.Item()
            .DefaultTextStyle(style => style.FontSize(7.9f))
            .Text(text =>
            {
                text.Span(label).SemiBold().FontColor("#707070");
                text.Span(" ");
                text.Span(value ?? string.Empty).FontColor("#707070");
            });
    }

    /// <summary>
    /// Right-aligned label/value line. Emphasised lines grow by half a point, so the default 8.1
    /// becomes 8.6.
    /// </summary>
    private static void AddSummaryLine(ColumnDescriptor column, string label, string? value, bool emphasize = false, float fontSize = 8.1f, string foreground = "#707070")
    {
        column.Item().AlignRight().Text(text =>
        {
            var size = emphasize ? fontSize + 0.5f : fontSize;
            text.Span(label + " ").FontSize(size).SemiBold().FontColor(SafeColor(foreground, "#707070"));
            text.Span(value ?? string.Empty).FontSize(size).FontColor(SafeColor(foreground, "#707070"));
        });
    }

    /// <summary>
    /// Numbers in the tables use Spanish formatting, with "." grouping thousands and "," as the
    /// decimal mark, so 1234.5 with "N1" prints "1.234,5".
    /// </summary>
    private static readonly CultureInfo PdfCulture = CultureInfo.GetCultureInfo("es-ES");
}
