/*
 * Exercises core services that need no Rhino document: CSV and XLSX export of object rows,
 * validation of budget section lists, saving and loading of form and document templates, QR PNG
 * generation, the JSON stores for user APU catalogues and user products, and the in-memory APU
 * catalogue service. Most tests write into their own folder from TestEnvironment.NewFolder, so
 * they share no files. The form template store takes no path, so that test removes its template by
 * name before it ends. The shared Objects array supplies one row with weight and name-index data
 * and one row whose name contains a comma.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using NorviLin.Core.Dto;
using NorviLin.Core.Services;
using NorviLin.Core.Services.Apu;
using NorviLin.Core.Services.Products;

namespace NorviLin.Tests;

public class CoreServicesTests
{
    /// <summary>
    /// The first row fills the weight and the 1-of-2 name index; the second leaves them unset and
    /// has a comma in its name, which CSV must quote.
    /// </summary>
    private static readonly ObjectInfoDto[] Objects =
    [
        new() { Id = Guid.NewGuid(), Name = "V-101", LayerPath = "Vigas", ObjectType = "Brep", WeightKg = 1250.5, NameIndex = 1, NameTotal = 2 },
        new() { Id = Guid.NewGuid(), Name = "C, 12", LayerPath = "Columnas", ObjectType = "Extrusion" }
    ];

    [Fact]
    public void ExportService_writes_objects_to_csv_and_xlsx()
    {
        var folder = TestEnvironment.NewFolder();
        var csvPath = Path.Combine(folder, "objetos.csv");
        var xlsxPath = Path.Combine(folder, "objetos.xlsx");

        // Both formats are written from the same array so their column layouts can be compared
        // cell by cell.
        ExportService.WriteCsv(Objects, csvPath);
        ExportService.WriteXlsx(Objects, xlsxPath);

        var csv = File.ReadAllLines(csvPath);
        // One header line plus one line per object in Objects, so the writer adds no blank lines.
        Assert.Equal(3, csv.Length);
        // TrimStart drops a leading byte order mark if one is written, so the header compares the
        // same either way.
        Assert.StartsWith("Id,X/Y,Nombre,Capa,Tipo,UserText,PesoKg", csv[0].TrimStart('\uFEFF'));
        // The empty field between Brep and the weight is the first object's missing UserText; the
        // weight uses a dot as decimal separator.
        Assert.Contains("V-101,Vigas,Brep,,1250.5", csv[1]);
        // A field containing a comma is expected wrapped in double quotes, as in RFC 4180 CSV.
        Assert.Contains("\"C, 12\"", csv[2]);

        using var document = SpreadsheetDocument.Open(xlsxPath, false);
        var rows = document.WorkbookPart!.WorksheetParts.Single().Worksheet.Descendants<Row>()
            .Select(row => row.Elements<Cell>().Select(cell => cell.InnerText).ToList())
            .ToList();
        Assert.Equal(3, rows.Count);
        Assert.Equal(["Id", "X/Y", "Nombre", "Capa", "Tipo", "UserText", "PesoKg"], rows[0]);
        Assert.Equal(Objects[0].Id.ToString(), rows[1][0]);
        // The X/Y column joins NameIndex and NameTotal, so 1 and 2 become "1 | 2".
        Assert.Equal("1 | 2", rows[1][1]);
        // In the sheet the same name stays unquoted, because quoting applies only to the CSV text.
        Assert.Equal("C, 12", rows[2][2]);
    }

    [Fact]
    public void BudgetNDocumentValidator_accepts_a_good_document_and_reports_a_missing_id()
    {
        // A text nested under a section plus a top-level table form a valid tree; warnings would
        // still pass this first check.
        var good = new List<CosteoPdfSectionDefinition>
        {
            new() { Id = "seccion", Kind = CosteoPdfSectionKind.Seccion },
            new() { Id = "texto", Kind = CosteoPdfSectionKind.Texto, ContainerId = "seccion" },
            new() { Id = "tabla", Kind = CosteoPdfSectionKind.Tabla }
        };
        Assert.DoesNotContain(BudgetNDocumentValidator.Validate(good), issue => issue.Severity == BudgetNValidationSeverity.Error);

        // Assert.Single over every issue means the three earlier nodes must now raise nothing at
        // all, not even warnings, so the only issue is the empty Id.
        good.Add(new CosteoPdfSectionDefinition { Id = "", Kind = CosteoPdfSectionKind.Firma });
        var issue = Assert.Single(BudgetNDocumentValidator.Validate(good));
        Assert.Equal(BudgetNValidationSeverity.Error, issue.Severity);
        Assert.Equal("node.id.missing", issue.Code);
    }

    [Fact]
    public void BudgetNDocumentValidator_reports_invalid_parents_and_empty_tables()
    {
        var table = new CosteoPdfSectionDefinition { Id = "tabla", Kind = CosteoPdfSectionKind.Tabla };
        // Every column flag set in these three lines is turned off, leaving the table with no
        // visible column.
        table.Tabla.ShowItemColumn = table.Tabla.ShowOriginColumn = table.Tabla.ShowPieceColumn = false;
        table.Tabla.ShowQuantityColumn = table.Tabla.ShowUnitPriceColumn = table.Tabla.ShowTotalColumn = false;
        table.Tabla.ShowWeight = table.Tabla.ShowUnitWeight = table.Tabla.ShowVolume = table.Tabla.ShowDiscount = false;
        // The second "firma" repeats an Id, "texto" is placed inside a table, and the first
        // "firma" names a container that does not exist.
        var issues = BudgetNDocumentValidator.Validate(
        [
            table,
            new() { Id = "texto", Kind = CosteoPdfSectionKind.Texto, ContainerId = "tabla" },
            new() { Id = "firma", Kind = CosteoPdfSectionKind.Firma, ContainerId = "nadie" },
            new() { Id = "firma", Kind = CosteoPdfSectionKind.Firma }
        ]).Select(issue => issue.Code).ToList();

        // The order shows that the duplicate-Id check runs before the per-node checks, which then
        // follow list order: the table, then the text, then the first signature.
        Assert.Equal(["node.id.duplicate", "table.columns.empty", "node.parent.invalid", "node.parent.missing"], issues);
        // An empty list yields exactly one issue, document.empty.
        Assert.Equal("document.empty", Assert.Single(BudgetNDocumentValidator.Validate([])).Code);
    }

    [Fact]
    public void Form_and_document_templates_are_saved_and_loaded()
    {
        // The name contains a colon and an accented letter and must be listed back unchanged.
        BudgetNFormTemplateStore.Save(new BudgetNFormTemplate { Name = "Cotización: obra", ShowLogo = false });
        var saved = Assert.Single(BudgetNFormTemplateStore.List(), t => t.Name == "Cotización: obra");
        Assert.False(saved.ShowLogo);
        // Deleting by name removes the entry, so later runs do not find a leftover template.
        BudgetNFormTemplateStore.Delete("Cotización: obra");
        Assert.DoesNotContain(BudgetNFormTemplateStore.List(), t => t.Name == "Cotización: obra");

        var path = Path.Combine(TestEnvironment.NewFolder(), "plantilla.norvilin-template.json");
        var document = new BudgetNDocumentState { TemplateName = "Plantilla obra" };
        document.Style.PageSize = "Letter";
        // Unlike the form store, the document template store takes an explicit file path.
        BudgetNTemplateStore.Save(path, document);
        var loaded = BudgetNTemplateStore.Load(path);
        Assert.Equal("Plantilla obra", loaded.TemplateName);
        Assert.Equal("Letter", loaded.Style.PageSize);
        // A missing file is expected to throw FileNotFoundException rather than return a default
        // state.
        Assert.Throws<FileNotFoundException>(() => BudgetNTemplateStore.Load(path + ".no"));
    }

    [Fact]
    public void Qr_code_for_a_text_is_a_png()
    {
        var png = BudgetNQrCodeService.GeneratePng("https://norvilin.example/presupuesto/42");
        Assert.NotNull(png);
        // The result may be null, hence the ! before the slice; the first four bytes are compared
        // with the PNG signature.
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, png![..4]);
    }

    [Fact]
    public void User_apu_catalogue_and_user_products_are_saved_and_reloaded()
    {
        var folder = TestEnvironment.NewFolder();
        var apuStore = new UserApuCatalogStore(Path.Combine(folder, "user_apu_catalog_v1.json"));
        // Two codes that differ only in case: after reload one entry is expected, holding the
        // later name.
        apuStore.Save([new ApuDefinition { Codigo = "H25", Nombre = "Hormigón" }, new ApuDefinition { Codigo = "h25", Nombre = "Hormigón G25" }]);
        // Saving the loaded list plus a new entry keeps the existing entry first and appends MOL.
        apuStore.Save([.. apuStore.Load(), new ApuDefinition { Codigo = "MOL", Nombre = "Moldaje" }]);
        var apus = apuStore.Load();
        // Codes are upper-cased before comparing because the test does not fix which casing of H25
        // is kept.
        Assert.Equal(["H25", "MOL"], apus.Select(a => a.Codigo.ToUpperInvariant()));
        Assert.Equal("Hormigón G25", apus[0].Nombre);

        var productsStore = new UserProductsStore(Path.Combine(folder, "user_products_v1.json"));
        // Catalogue rows, selected keys and API profiles must each survive a save and reload.
        var state = new UserProductsState { SelectedKeys = ["fierro a63|kg"] };
        state.Catalog.Add(new UserProductRow { Name = "Fierro A63", Unit = "kg", Value = 1150 });
        state.ApiProfiles.Add(new ProductApiProfile { Id = "erp", Name = "ERP", BaseUrl = "http://127.0.0.1:5080" });
        productsStore.Save(state);
        var reloaded = productsStore.Load();
        Assert.Equal(1150, Assert.Single(reloaded.Catalog).Value);
        Assert.Equal("fierro a63|kg", Assert.Single(reloaded.SelectedKeys));
        Assert.Equal("http://127.0.0.1:5080", Assert.Single(reloaded.ApiProfiles).BaseUrl);
    }

    [Fact]
    public void An_unreadable_user_catalogue_is_reported_and_not_overwritten()
    {
        var folder = TestEnvironment.NewFolder();
        var apuPath = Path.Combine(folder, "user_apu_catalog_v1.json");
        // The JSON stops in the middle of an object, so it cannot be parsed.
        File.WriteAllText(apuPath, "{ \"Apus\": [ { \"Codigo\": \"H25\"");
        var apuStore = new UserApuCatalogStore(apuPath);
        Assert.ThrowsAny<Exception>(() => apuStore.Load());
        // Save must throw while the existing file is unreadable, and the next assertion checks
        // that the file keeps its exact text.
        Assert.ThrowsAny<Exception>(() => apuStore.Save([new ApuDefinition { Codigo = "MOL" }]));
        Assert.Equal("{ \"Apus\": [ { \"Codigo\": \"H25\"", File.ReadAllText(apuPath));

        var productsPath = Path.Combine(folder, "user_products_v1.json");
        File.WriteAllText(productsPath, "{ \"Catalog\": [");
        // The products store is expected to throw on load for a truncated file in the same way.
        Assert.ThrowsAny<Exception>(() => new UserProductsStore(productsPath).Load());
    }

    [Fact]
    public void ApuCatalogService_upserts_duplicates_and_renames()
    {
        // The service works on a list supplied by the caller, so each call changes catalog in
        // place.
        var service = new ApuCatalogService();
        var catalog = new List<ApuDefinition>();
        service.Upsert(catalog, new ApuDefinition { Codigo = "H25", Nombre = "Hormigón" });
        // Upserting an existing code replaces the entry rather than adding one, and the returned
        // entry reports Version 2.
        var updated = service.Upsert(catalog, new ApuDefinition { Codigo = "H25", Nombre = "Hormigón G25" });
        Assert.Single(catalog);
        Assert.Equal(2, updated.Version);

        // Duplicate appends "_copia1" to both the code and the name.
        var copy = service.Duplicate(catalog, "H25");
        Assert.Equal(("H25_copia1", "Hormigón G25_copia1"), (copy.Codigo, copy.Nombre));
        Assert.True(service.Rename(catalog, "H25_copia1", "Hormigón G30"));
        // "h25" matches the existing H25 when case is ignored, so the code rename is refused.
        Assert.False(service.RenameCode(catalog, "H25_copia1", "h25"));
        Assert.True(service.RenameCode(catalog, "H25_copia1", "H30"));
        // List returns the codes in order, H25 before H30.
        Assert.Equal(["H25", "H30"], service.List(catalog).Select(a => a.Codigo));
        // An entry with no code is rejected with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => service.Upsert(catalog, new ApuDefinition()));
    }
}
