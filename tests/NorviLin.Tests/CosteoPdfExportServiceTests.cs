/*
 * Renders budget PDFs with CosteoPdfExportService and reads them back with PdfPig to check their
 * text and page layout. A shared form and two priced rows feed the structured export, and Budget()
 * supplies the section layout: header, form, table and totals, with the totals forced onto a new
 * page. PdfPages joins each page's words with spaces and then deletes the file, so each temporary
 * PDF is removed once it has been read.
 */
using NorviLin.Core.Dto;
using NorviLin.Core.Services;
using UglyToad.PdfPig;
using Xunit;

namespace NorviLin.Tests;

public class CosteoPdfExportServiceTests
{
    /// <summary>
    /// Shared by all tests; the static constructor sets the customer and total text once.
    /// </summary>
    private static readonly CosteoBudgetFormData Form = CosteoBudgetFormData.CreateDefault("Edificio Norte");

    static CosteoPdfExportServiceTests()
    {
        Form.CustomerCompany = "Constructora Andes";
        Form.TotalText = "$ 3.570.000";
    }

    /// <summary>
    /// Quantity 2 and a unit price of total / 2 make quantity times unit price equal the row total.
    /// </summary>
    private static CosteoNarrationRow Piece(int item, string piece, double total)
        => new(item, piece, 0, 0, 0, 2, 0, "", BudgetSource: "Catálogo", BudgetPiece: piece, BudgetUnitPrice: total / 2, BudgetTotal: total);

    private static List<CosteoPdfSectionDefinition> Budget() =>
    [
        new() { Kind = CosteoPdfSectionKind.Encabezado, LayoutOrder = 0 },
        new() { Kind = CosteoPdfSectionKind.Formulario, LayoutOrder = 1, Formulario = new CosteoPdfFormularioOptions { ShowQuoteBox = false } },
        new() { Kind = CosteoPdfSectionKind.Tabla, LayoutOrder = 2, Tabla = new CosteoPdfTablaOptions { ShowSummary = false } },
        new() { Kind = CosteoPdfSectionKind.Totales, LayoutOrder = 3, Simple = new CosteoPdfSimpleOptions { PageBreakBefore = true } }
    ];

    /// <summary>
    /// The row totals 1,200,000 and 2,370,000 add up to the 3,570,000 in Form.TotalText.
    /// </summary>
    private static readonly List<CosteoNarrationRow> Rows = [Piece(1, "Losa alveolar L-12", 1_200_000), Piece(2, "Viga pretensada V-40", 2_370_000)];

    private static List<string> PdfPages(string path)
    {
        List<string> pages;
        using (var pdf = PdfDocument.Open(path))
            pages = pdf.GetPages().Select(page => string.Join(" ", page.GetWords().Select(word => word.Text))).ToList();
        File.Delete(path);
        return pages;
    }

    private static string TempPdf() => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pdf");

    [Fact]
    public void ExportStructured_writes_the_client_each_row_and_the_total()
    {
        var path = TempPdf();
        // A header with a QR value is passed so that the export runs with a QR code in the header.
        CosteoPdfExportService.ExportStructured(path, Form, Rows, "", "modelo", Budget(), header: new BudgetNHeaderState { QrValue = "WEB 20243870" });

        var text = string.Join(" ", PdfPages(path));
        Assert.Contains("Constructora Andes", text);
        Assert.Contains("Losa alveolar L-12", text);
        Assert.Contains("Viga pretensada V-40", text);
        Assert.Contains("Total: $ 3.570.000", text);
    }

    [Fact]
    public void Preview_has_one_png_per_pdf_page()
    {
        var path = TempPdf();
        CosteoPdfExportService.ExportStructured(path, Form, Rows, "", "modelo", Budget());

        // The preview is built from the same inputs, so it must produce one image per PDF page.
        var images = CosteoPdfExportService.GenerateStructuredPreviewImages(Form, Rows, "", "modelo", Budget());

        Assert.Equal(PdfPages(path).Count, images.Count);
        Assert.All(images, png => Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, png.Take(4)));
    }

    [Fact]
    public void Long_table_repeats_its_header_on_the_next_page()
    {
        var path = TempPdf();
        // Ninety rows, with totals from 10,000 to 900,000, are enough to overflow the first page.
        var rows = Enumerable.Range(1, 90).Select(i => Piece(i, $"Pilar P-{i:000}", 10_000 * i)).ToList();
        CosteoPdfExportService.ExportStructured(path, Form, rows, "", "modelo", Budget());

        var pages = PdfPages(path);
        Assert.True(pages.Count >= 2);
        // The second page must repeat the table's column header row.
        Assert.Contains("Origen Pieza Cant. P.U. Total", pages[1]);
        Assert.Contains("Pilar P-090", string.Join(" ", pages));
        // Page numbering on the second page shows the total page count.
        Assert.Contains($"Página 2 / {pages.Count}", pages[1]);
    }

    [Fact]
    public void Costeo_ia_export_writes_the_narration()
    {
        var path = TempPdf();
        var rows = new List<CosteoNarrationRow> { new(1, "Muro M-1", 300, 20, 250, 4, 6, "X") };
        // The narration string passed to Export must appear in the PDF text.
        CosteoPdfExportService.Export(path, Form, rows, "Los muros se fabrican en hormigón H-30 con curado al vapor.", "modelo");

        Assert.Contains("Los muros se fabrican en hormigón H-30 con curado al vapor.", string.Join(" ", PdfPages(path)));
    }
}
