/*
 * Gathers the panel's budget-N blocks, form fields and narration into one render context that
 * CosteoPdfExportService uses both for preview images and for PDF export. It also adds and
 * reorders blocks in _budgetNBlocks, and builds a cloud export payload with a versioned workspace
 * JSON drawn from the APU catalog, takeoff rows, piece budget and budget lines. Preview and export
 * share BuildBudgetNPdfRenderContext; only export passes updateUi true, so only export writes a
 * generated narration back into its text box. Each block mutation here changes _budgetNBlocks
 * first, then calls UpdateBudgetNHeader and then SaveToDocument.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Rhino;
using NorviLin.Core.Dto;
using NorviLin.Core.Services;
using NorviLin.Core.Services.Cloud;
using Microsoft.Win32;
using System.IO;
using NorviLin.UI.Windows;

namespace NorviLin.UI.Panels;

public partial class ApuPanel : UserControl
{
    /// <summary>
    /// Rendering is done in memory and the pages are shown in a modal window owned by the panel's
    /// window; any exception from building or rendering ends up in the status text instead of
    /// propagating.
    /// </summary>
    private void OnPreviewBudgetNPdfClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // updateUi false means a generated default narration is used for the images but the
            // narration text box stays blank.
            var context = BuildBudgetNPdfRenderContext(updateUi: false);
            var images = CosteoPdfExportService.GenerateStructuredPreviewImages(
                context.Form,
                context.Rows,
                context.Narration,
                context.ModelName,
                context.Sections,
                context.Document.Style,
                context.Document.Header,
                context.Document.Footer);
            // With no pages there is nothing to show, so the status explains this and no empty
            // preview window is opened.
            if (images.Count == 0)
            {
                BudgetNPdfStatusTextBlock.Text = "No se generaron páginas para previsualizar.";
                return;
            }

            var window = new BudgetNPdfPreviewWindow(images)
            {
                Owner = Window.GetWindow(this)
            };
            window.ShowDialog();
        }
        catch (Exception ex)
        {
            BudgetNPdfStatusTextBlock.Text = "Error al abrir Preview PDF: " + ex.Message;
        }
    }

    /// <summary>
    /// Proposes a file name from the quote number, else the project name, then renders with
    /// updateUi true so a generated narration becomes visible in the panel.
    /// </summary>
    private void OnExportBudgetNPdfClick(object sender, RoutedEventArgs e)
    {
        // A blank quote number falls back to the project name, or to "Presupuesto" when
        // ProjectNameTextBox is null.
        var initial = (QuoteNumberTextBox?.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(initial))
        {
            initial = (ProjectNameTextBox?.Text ?? "Presupuesto").Trim();
        }

        // Splitting on every invalid file-name character and re-joining the pieces removes those
        // characters, e.g. "Q/12:3" becomes "Q123" and the dialog suggests "Q123_N.pdf"; if
        // nothing usable is left, "PresupuestoN" is used.
        initial = string.Concat(initial.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries)).Trim();
        if (string.IsNullOrWhiteSpace(initial))
        {
            initial = "PresupuestoN";
        }

        var dialog = new SaveFileDialog
        {
            Title = "Exportar PDF PresupuestoN",
            Filter = "PDF (*.pdf)|*.pdf",
            DefaultExt = "pdf",
            FileName = $"{initial}_N.pdf",
            OverwritePrompt = true
        };

        // ShowDialog returns a nullable bool, so cancel and close both end here without touching
        // the status text.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // The success message depends on the file existing after rendering; a render that
            // writes nothing without throwing leaves the previous status in place.
            if (RenderBudgetNPdfToFile(dialog.FileName, updateUi: true))
            {
                BudgetNPdfStatusTextBlock.Text = $"PDF exportado: {dialog.FileName}";
            }
        }
        catch (Exception ex)
        {
            BudgetNPdfStatusTextBlock.Text = "Error al exportar PDF: " + ex.Message;
        }
    }

    /// <summary>
    /// The result is a File.Exists check on the target path, not a value returned by the export
    /// service.
    /// </summary>
    private bool RenderBudgetNPdfToFile(string filePath, bool updateUi)
    {
        var context = BuildBudgetNPdfRenderContext(updateUi: updateUi);
        CosteoPdfExportService.ExportStructured(
            filePath,
            context.Form,
            context.Rows,
            context.Narration,
            context.ModelName,
            context.Sections,
            context.Document.Style,
            context.Document.Header,
            context.Document.Footer);
        return File.Exists(filePath);
    }

    /// <summary>
    /// Collects everything the renderer needs into one record, so preview and export render
    /// identical inputs from the same steps.
    /// </summary>
    private BudgetNPdfRenderContext BuildBudgetNPdfRenderContext(bool updateUi)
    {
        var rows = BuildBudgetNarrationRows();
        var narration = (NarrationTextBox?.Text ?? string.Empty).Trim();
        // A blank narration is replaced by BuildBudgetDefaultNarration; it is written back only
        // when updateUi is true and the text box exists.
        if (string.IsNullOrWhiteSpace(narration))
        {
            narration = BuildBudgetDefaultNarration();
            if (updateUi && NarrationTextBox != null)
            {
                NarrationTextBox.Text = narration;
            }
        }

        // The form is built from the panel first and then overwritten by block values, so any
        // non-blank block value takes precedence over the panel field with the same binding.
        var form = BuildBudgetFormData();
        ApplyBudgetNFormWidgetValues(form);
        var document = BuildBudgetNDocumentState();
        // Uses the last model name stored for budget PDFs, or the configured OpenAI model when
        // none is stored.
        var modelName = string.IsNullOrWhiteSpace(_budgetPdfLastModelName)
            ? OpenAiSettingsService.GetModel()
            : _budgetPdfLastModelName;
        return new BudgetNPdfRenderContext(form, rows, narration, modelName, BuildBudgetNSectionDefinitions(), document);
    }

    /// <summary>
    /// Applies two layers in order: the DocumentOverrides of every Encabezado block in list order,
    /// so a later header block wins on the same key, and then the widgets of the first Formulario
    /// block only, which therefore override header values for the same binding.
    /// </summary>
    private void ApplyBudgetNFormWidgetValues(CosteoBudgetFormData form)
    {
        foreach (var block in _budgetNBlocks.Where(x => x.Kind == CosteoPdfSectionKind.Encabezado))
        {
            foreach (var property in block.DocumentOverrides)
            {
                ApplyBudgetNFormValue(form, property.Key, property.Value);
            }
        }

        var formBlock = _budgetNBlocks.FirstOrDefault(x => x.Kind == CosteoPdfSectionKind.Formulario);
        if (formBlock == null)
        {
            return;
        }

        foreach (var widget in formBlock.FormLayout.Widgets)
        {
            // Widgets without a "Binding" setting are not tied to a form field and are skipped.
            if (!widget.Settings.TryGetValue("Binding", out var binding))
            {
                continue;
            }

            // A value from the layout's DocumentOverrides, keyed by the binding name, wins over
            // the widget's own "Value": binding "QuoteNumber" with override "Q-7" and Value "Q-1"
            // gives "Q-7". Because of the short-circuit, an override that exists but is blank
            // hides Value, and the widget is then skipped.
            if (!(formBlock.FormLayout.DocumentOverrides.TryGetValue(binding, out var value) || widget.Settings.TryGetValue("Value", out value)))
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            ApplyBudgetNFormValue(form, binding, value);
        }
    }

    /// <summary>
    /// Maps a binding name to one CosteoBudgetFormData property; the string switch matches names
    /// exactly and case-sensitively, unknown names are ignored, and a blank value never clears a
    /// field that is already set.
    /// </summary>
    private static void ApplyBudgetNFormValue(CosteoBudgetFormData form, string binding, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        switch (binding)
        {
            case "CompanyName": form.CompanyName = value; break;
            case "CompanyRut": form.CompanyRut = value; break;
            case "CompanyAddress": form.CompanyAddress = value; break;
            case "CompanyContact": form.CompanyContact = value; break;
            case "CompanyWebsite": form.CompanyWebsite = value; break;
            case "QuoteTitle": form.QuoteTitle = value; break;
            case "QuoteNumber": form.QuoteNumber = value; break;
            case "EmissionDate": form.EmissionDate = value; break;
            case "ProjectName": form.ProjectName = value; break;
            case "ExecutiveName": form.ExecutiveName = value; break;
            case "ExecutiveEmail": form.ExecutiveEmail = value; break;
            case "ExecutivePhone": form.ExecutivePhone = value; break;
            case "CustomerCompany": form.CustomerCompany = value; break;
            case "CustomerRut": form.CustomerRut = value; break;
            case "CustomerBusiness": form.CustomerBusiness = value; break;
            case "CustomerContact": form.CustomerContact = value; break;
            case "CustomerAddress": form.CustomerAddress = value; break;
            case "CustomerEmail": form.CustomerEmail = value; break;
            case "CustomerPhone": form.CustomerPhone = value; break;
            case "UfValueText": form.UfValueText = value; break;
            case "SubtotalText": form.SubtotalText = value; break;
            case "IvaText": form.IvaText = value; break;
            case "TotalText": form.TotalText = value; break;
            case "ValidityText": form.ValidityText = value; break;
            case "DeliveriesText": form.DeliveriesText = value; break;
            case "AdditionalNotesText": form.AdditionalNotesText = value; break;
            case "PaymentTermsText": form.PaymentTermsText = value; break;
            case "BankCompany": form.BankCompany = value; break;
            case "BankRut": form.BankRut = value; break;
            case "BankAccountType": form.BankAccountType = value; break;
            case "BankName": form.BankName = value; break;
            case "BankAccountNumber": form.BankAccountNumber = value; break;
            case "SignatureName": form.SignatureName = value; break;
            case "SignatureTitle": form.SignatureTitle = value; break;
            case "SignatureCompany": form.SignatureCompany = value; break;
        }
    }

    /// <summary>
    /// Writes the draft editor back into the selected catalog APU only when the typed code equals
    /// the selected code, ignoring case; an emptied or changed code returns without touching the
    /// catalog.
    /// </summary>
    private void CommitCurrentApuDraftToCatalog()
    {
        var typedCode = (ApuCodeTextBox.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(typedCode) ||
            string.IsNullOrWhiteSpace(_selectedApuCode) ||
            !string.Equals(typedCode, _selectedApuCode, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Looks the APU up by code, ignoring case; if the selected code is no longer in _apus,
        // nothing is written and the grid is not refreshed.
        var target = _apus.FirstOrDefault(a => string.Equals(a.Codigo, _selectedApuCode, StringComparison.OrdinalIgnoreCase));
        if (target == null)
        {
            return;
        }

        ApplyDraftToTarget(target, typedCode);
        RefreshApuCatalogGrid();
    }

    private void AddBudgetNBlock(CosteoPdfSectionKind kind)
    {
        var block = new BudgetNBlockVm(kind);
        // The page-level kinds Formulario, Encabezado and PiePagina always start at the root; any
        // other kind goes inside the currently selected container when one is selected.
        if (kind != CosteoPdfSectionKind.Formulario &&
            kind != CosteoPdfSectionKind.Encabezado &&
            kind != CosteoPdfSectionKind.PiePagina &&
            !string.IsNullOrWhiteSpace(_budgetNSelectedContainerId))
        {
            block.ContainerId = _budgetNSelectedContainerId;
        }

        _budgetNBlocks.Add(block);
        UpdateBudgetNHeader();
        SaveToDocument();
        BudgetNPdfStatusTextBlock.Text = string.IsNullOrWhiteSpace(block.ContainerId)
            ? $"Bloque {kind} añadido."
            : $"Bloque {kind} añadido dentro de la sección seleccionada.";
    }

    /// <summary>
    /// Produces a flat list in render order: root containers sorted by LayoutOrder, each followed
    /// at once by its non-container children sorted by LayoutOrder, then root non-container blocks.
    /// A block with a ContainerId is emitted only through its container's pass.
    /// </summary>
    private IReadOnlyList<CosteoPdfSectionDefinition> BuildBudgetNSectionDefinitions()
    {
        var sections = new List<CosteoPdfSectionDefinition>();
        var emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var root in _budgetNBlocks
                     .Where(x => CosteoPdfSectionRegistry.IsContainer(x.Kind) && string.IsNullOrWhiteSpace(x.ContainerId))
                     .OrderBy(x => x.LayoutOrder))
        {
            EmitBudgetNSection(root);
        }

        // Root non-container blocks keep their order in _budgetNBlocks; they are not sorted by
        // LayoutOrder.
        foreach (var child in _budgetNBlocks.Where(x => !CosteoPdfSectionRegistry.IsContainer(x.Kind) && string.IsNullOrWhiteSpace(x.ContainerId)))
        {
            EmitBudgetNSection(child);
        }

        return sections;

        void EmitBudgetNSection(BudgetNBlockVm block)
        {
            // HashSet.Add returns false for an Id already emitted (compared ignoring case), so no
            // block appears twice even if reached by both loops.
            if (!emitted.Add(block.Id))
            {
                return;
            }

            sections.Add(new CosteoPdfSectionDefinition
            {
                Id = string.IsNullOrWhiteSpace(block.Id) ? Guid.NewGuid().ToString("N") : block.Id,
                Kind = block.Kind,
                Title = CosteoPdfSectionRegistry.GetPdfSectionTitle(block.Kind, block.DisplayTitle),
                Body = block.Body,
                RichTitleHtml = block.RichTitleHtml,
                RichBodyHtml = block.RichBodyHtml,
                ParentId = block.ParentId,
                ContainerId = block.ContainerId ?? string.Empty,
                Geometry = new CosteoPdfSectionGeometry
                {
                    X = block.X,
                    Y = block.Y,
                    Width = block.Width,
                    Height = block.Height,
                    ContentOffsetY = block.ContentOffsetY,
                    AutoSize = block.AutoSize
                },
                Settings = block.ToSettingsDictionary()
            });

            // Only containers recurse. Their children are non-containers matched on ContainerId
            // ignoring case, so the recursion is one level deep.
            if (!CosteoPdfSectionRegistry.IsContainer(block.Kind))
            {
                return;
            }

            foreach (var child in _budgetNBlocks.Where(x =>
                         !CosteoPdfSectionRegistry.IsContainer(x.Kind) &&
                         string.Equals(x.ContainerId, block.Id, StringComparison.OrdinalIgnoreCase))
                         .OrderBy(x => x.LayoutOrder))
            {
                EmitBudgetNSection(child);
            }
        }
    }

    /// <summary>
    /// Recalculates the piece budget first so the prices are current. A, B, H and Ratio are left
    /// empty because piece rows carry no dimensions, and Item is 1-based.
    /// </summary>
    private IReadOnlyList<CosteoNarrationRow> BuildItemizadoTableRows()
    {
        RecalculatePieceBudgetRows();
        return _pieceBudget
            .Select((row, index) => new CosteoNarrationRow(
                Item: index + 1,
                Elemento: row.Pieza,
                A: 0,
                B: 0,
                H: 0,
                Cantidad: Math.Max(0, (int)Math.Round(row.CantidadPiezas)),
                VolumenM3: Math.Max(0, row.VolumenTotal),
                Ratio: string.Empty,
                BudgetSource: "Itemizado",
                BudgetPiece: row.Pieza,
                BudgetUnitPrice: row.PrecioUnitarioItem,
                BudgetTotal: row.PrecioTotalItem,
                BudgetUnitPriceAsDash: false,
                BudgetWeightKg: row.SimulatedWeightKg,
                BudgetVolumeM3: row.VolumenTotal,
                BudgetDiscount: null))
            .ToList();
    }

    /// <summary>
    /// Positive offsets add 1 because MoveBudgetNBlockToIndex takes an insertion point counted
    /// before removal and decrements it afterwards. For [A,B,C], A by +1 gives target 2; after
    /// removal [B,C] it becomes 1, giving [B,A,C]. C by -1 gives target 1, giving [A,C,B].
    /// </summary>
    private void MoveBudgetNBlock(BudgetNBlockVm block, int offset)
    {
        var currentIndex = _budgetNBlocks.IndexOf(block);
        if (currentIndex < 0)
        {
            return;
        }

        var targetIndex = offset > 0 ? currentIndex + offset + 1 : currentIndex + offset;
        MoveBudgetNBlockToIndex(block, targetIndex);
    }

    /// <summary>
    /// Drops the block before the target's position. For [A,B,C], A onto C gives 2 → 1, giving
    /// [B,A,C]. A null target uses Count-1, the same index, and a target not in the list gives -1,
    /// which is clamped to the front.
    /// </summary>
    private void MoveBudgetNBlock(BudgetNBlockVm block, BudgetNBlockVm? target)
    {
        var targetIndex = target == null ? _budgetNBlocks.Count - 1 : _budgetNBlocks.IndexOf(target);
        MoveBudgetNBlockToIndex(block, targetIndex);
    }

    private void MoveBudgetNBlockToIndex(BudgetNBlockVm block, int targetIndex)
    {
        var currentIndex = _budgetNBlocks.IndexOf(block);
        if (currentIndex < 0)
        {
            return;
        }

        // Clamps the insertion point to the range 0 to Count, which stands for "after the last
        // item".
        if (targetIndex < 0)
        {
            targetIndex = 0;
        }

        if (targetIndex > _budgetNBlocks.Count)
        {
            targetIndex = _budgetNBlocks.Count;
        }

        // A move onto its own index changes nothing, so it returns without saving.
        if (currentIndex == targetIndex)
        {
            return;
        }

        _budgetNBlocks.RemoveAt(currentIndex);
        if (targetIndex > currentIndex)
        {
            // Removal shifts every later item down by one, so an insertion point after the old
            // position must move back by one.
            targetIndex--;
        }

        // Keeps Insert within the shortened list.
        if (targetIndex > _budgetNBlocks.Count)
        {
            targetIndex = _budgetNBlocks.Count;
        }

        _budgetNBlocks.Insert(targetIndex, block);
        UpdateBudgetNHeader();
        SaveToDocument();
    }

    /// <summary>
    /// Walks up the visual tree from the input source to the nearest ListBoxItem whose DataContext
    /// is a block. A ListBoxItem with another DataContext does not stop the walk; null means no
    /// block is under the input.
    /// </summary>
    private static BudgetNBlockVm? GetBudgetNBlockFromInput(DependencyObject source)
    {
        while (source != null)
        {
            if (source is ListBoxItem item && item.DataContext is BudgetNBlockVm block)
            {
                return block;
            }

            source = VisualTreeHelper.GetParent(source);
        }

        return null;
    }

    /// <summary>
    /// Returns the source itself or its nearest visual ancestor of type T, or null when none
    /// exists.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject source) where T : DependencyObject
    {
        while (source != null)
        {
            if (source is T typed)
            {
                return typed;
            }

            source = VisualTreeHelper.GetParent(source);
        }

        return null;
    }

    private void OnApuMainTabSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Updates the footer for the newly selected tab, then sends a presence heartbeat.
        UpdateProjectFooterVisibility();
        PublishCloudPresenceHeartbeatAsync();
    }

    /// <summary>
    /// Net is the sum of the budget line totals, IVA is net times GetBudgetIvaRate, and total is
    /// their sum; with net 1000 and a rate of 0.19 that gives IVA 190 and total 1190. A blank
    /// currency becomes "CLP".
    /// </summary>
    private CalsavexCloudProjectExportPayload BuildCalsavexCloudExportPayload(string? projectUid, string organizationId)
    {
        var projectName = (ProjectNameTextBox.Text ?? string.Empty).Trim();
        var clientName = (ClientTextBox.Text ?? string.Empty).Trim();
        var currency = string.IsNullOrWhiteSpace(CurrencyTextBox.Text) ? "CLP" : CurrencyTextBox.Text.Trim();
        var notes = (ObsTextBox.Text ?? string.Empty).Trim();
        var m3Hormigon = ParseFlexibleNumber(M3TextBox.Text);
        var net = _budget.Sum(b => b.Total);
        var iva = net * GetBudgetIvaRate();
        var total = net + iva;
        // A given project UID is used trimmed; otherwise an id is derived from the organization,
        // project name and client name. Passing this resolved id to the workspace builder makes
        // the workspace projectId match Project.ExternalId.
        var externalId = string.IsNullOrWhiteSpace(projectUid)
            ? BuildExternalId("project", organizationId, projectName, clientName)
            : projectUid.Trim();
        var workspaceJson = BuildCalsavexCloudWorkspaceJson(externalId, organizationId);

        // Each line id is derived from the organization, project name, 1-based line number,
        // description, APU code and piece key. Null strings become empty and the unit defaults to
        // "und".
        var lines = _budget.Select((row, idx) => new CalsavexCloudProjectExportLine
        {
            ExternalId = BuildExternalId("line", organizationId, projectName, (idx + 1).ToString(CultureInfo.InvariantCulture), row.Descripcion, row.ApuCodigo, row.PieceKey),
            LineNumber = idx + 1,
            SourceType = row.SourceType ?? string.Empty,
            SourceRef = row.Origen ?? string.Empty,
            ApuCode = row.ApuCodigo ?? string.Empty,
            PieceKey = row.PieceKey ?? string.Empty,
            Description = row.Descripcion ?? string.Empty,
            Unit = row.Unidad ?? "und",
            Quantity = row.Cantidad,
            UnitPrice = row.PrecioUnitario,
            DiscountPct = row.Discount,
            LineTotal = row.Total
        }).ToList();

        return new CalsavexCloudProjectExportPayload
        {
            Kind = CalsavexCloudPayloadKind,
            SchemaVersion = 1,
            ExportedAtUtc = DateTime.UtcNow,
            Source = "norvilin-rhino",
            OrganizationId = organizationId,
            Project = new CalsavexCloudProjectExportProject
            {
                ExternalId = externalId,
                Name = projectName,
                ClientName = clientName,
                Currency = currency,
                Notes = notes,
                M3Hormigon = m3Hormigon,
                WorkspaceJson = workspaceJson
            },
            Budget = new CalsavexCloudProjectExportBudget
            {
                ExternalId = BuildExternalId("budget", projectName),
                Currency = currency,
                Net = net,
                Iva = iva,
                Total = total,
                Lines = lines
            }
        };
    }

    /// <summary>
    /// Wraps the payload for the license service, which receives the project fields and the three
    /// totals; lines, currency and M3 are not passed, and Code is sent empty.
    /// </summary>
    private CalsavexCloudLicenseService.CalsavexCloudProjectExportRequest BuildCalsavexCloudServiceExportRequest(string? projectUid, string organizationId)
    {
        var payload = BuildCalsavexCloudExportPayload(projectUid, organizationId);
        return new CalsavexCloudLicenseService.CalsavexCloudProjectExportRequest(
            OrganizationId: payload.OrganizationId,
            ProjectUid: payload.Project.ExternalId,
            Project: new CalsavexCloudLicenseService.CalsavexCloudProjectExportProject(
                Name: payload.Project.Name,
                Code: string.Empty,
                Client: payload.Project.ClientName,
                Notes: payload.Project.Notes,
                WorkspaceJson: payload.Project.WorkspaceJson),
            Budget: new CalsavexCloudLicenseService.CalsavexCloudProjectExportBudget(
                Net: Convert.ToDecimal(payload.Budget.Net, CultureInfo.InvariantCulture),
                Iva: Convert.ToDecimal(payload.Budget.Iva, CultureInfo.InvariantCulture),
                Total: Convert.ToDecimal(payload.Budget.Total, CultureInfo.InvariantCulture)),
            null,
            "rhino");
    }

    /// <summary>
    /// Serializes a version-3 workspace document. Without a project UID, the id is derived from the
    /// organization and project name only.
    /// </summary>
    private string BuildCalsavexCloudWorkspaceJson(string? projectUid, string organizationId)
    {
        var normalizedProjectUid = string.IsNullOrWhiteSpace(projectUid)
            ? BuildExternalId("project", organizationId, (ProjectNameTextBox.Text ?? string.Empty).Trim())
            : projectUid.Trim();
        var obs = (ObsTextBox.Text ?? string.Empty).Trim();
        var apuRows = BuildWorkspaceApuRows(normalizedProjectUid).ToList();
        // The active APU is the selected code, else the first catalog APU with a non-blank code
        // (trimmed), else empty.
        var activeApuId = string.IsNullOrWhiteSpace(_selectedApuCode)
            ? _apus.FirstOrDefault(apu => !string.IsNullOrWhiteSpace(apu.Codigo))?.Codigo?.Trim() ?? string.Empty
            : _selectedApuCode!;
        // Each row list is materialized once, so row-building side effects such as
        // ComputeUnitPrice run a single time per build.
        var cubicacionRows = BuildWorkspaceCubicacionRows(normalizedProjectUid).ToList();
        var itemizadoRows = BuildWorkspaceItemizadoRows(normalizedProjectUid).ToList();
        var presupuestoRows = BuildWorkspacePresupuestoRows(normalizedProjectUid).ToList();
        var costeoRows = BuildWorkspaceCosteoRows(normalizedProjectUid).ToList();
        var productoRows = BuildWorkspaceProductoRows(normalizedProjectUid).ToList();

        // Anonymous property names are serialized as written: "A", "B" and "H" stay uppercase. APU
        // rows and activeApuId appear both directly under workspace and under workspace.apu.
        return JsonSerializer.Serialize(new
        {
            version = 3,
            projectId = normalizedProjectUid,
            organizationId,
            workspace = new
            {
                obs,
                apuRows,
                cubicacionRows,
                itemizadoRows,
                presupuestoRows,
                productoRows,
                costeoRows,
                activeApuId,
                apu = new
                {
                    activeApuId,
                    apus = apuRows
                }
            }
        });
    }

    private IEnumerable<object> BuildWorkspaceApuRows(string projectUid)
    {
        return _apus.Select((apu, index) =>
        {
            var apuCode = (apu.Codigo ?? string.Empty).Trim();
            // An APU with a blank code gets a key from its 1-based position, "apu-N"; a null
            // resource list becomes an empty list, so every APU row carries all three arrays.
            var apuKey = BuildWorkspaceKey(string.IsNullOrWhiteSpace(apuCode) ? $"apu-{index + 1}" : apuCode);
            var apuId = $"{projectUid}-apu-{apuKey}";

            return new
            {
                id = apuId,
                apuCode,
                name = (apu.Nombre ?? string.Empty).Trim(),
                unidadRendimiento = string.IsNullOrWhiteSpace(apu.Unidad) ? "und" : apu.Unidad.Trim(),
                gastosGeneralesPct = RoundMeasure(apu.GastosGeneralesPct),
                utilidadPct = RoundMeasure(apu.UtilidadPct),
                materiales = BuildWorkspaceResourceRows(projectUid, apuId, "materiales", apu.Materiales ?? new List<ApuResourceItem>()),
                equipos = BuildWorkspaceResourceRows(projectUid, apuId, "equipos", apu.Equipos ?? new List<ApuResourceItem>()),
                manoDeObra = BuildWorkspaceResourceRows(projectUid, apuId, "mano_obra", apu.ManoDeObra ?? new List<ApuResourceItem>())
            };
        });
    }

    /// <summary>
    /// The row shape depends on kind, which is compared ignoring case. For materiales, FactorB is
    /// unitCost and FactorA is mermaPct; for equipos, Extra is unitCost. Any other kind takes the
    /// labour shape, with FactorB as both salary and unitCost and "hd" as the default unit.
    /// </summary>
    private static IEnumerable<object> BuildWorkspaceResourceRows(string projectUid, string apuId, string kind, IEnumerable<ApuResourceItem> rows)
    {
        // The explicit type arguments are needed because the branches return different anonymous
        // types, which only unify as object.
        return rows.Select<ApuResourceItem, object>((row, index) =>
        {
            // apuId already begins with projectUid, so the project id appears twice: project "p1"
            // and apuId "p1-apu-K" give "p1-p1-apu-K-materiales-1".
            var id = $"{projectUid}-{apuId}-{kind}-{index + 1}";
            if (string.Equals(kind, "materiales", StringComparison.OrdinalIgnoreCase))
            {
                return new
                {
                    id,
                    descripcion = (row.Descripcion ?? string.Empty).Trim(),
                    unidad = string.IsNullOrWhiteSpace(row.Unidad) ? "und" : row.Unidad.Trim(),
                    quantity = RoundMeasure(row.Cantidad),
                    unitCost = RoundMoney(row.FactorB),
                    mermaPct = RoundMeasure(row.FactorA)
                };
            }

            if (string.Equals(kind, "equipos", StringComparison.OrdinalIgnoreCase))
            {
                return new
                {
                    id,
                    descripcion = (row.Descripcion ?? string.Empty).Trim(),
                    unidad = string.IsNullOrWhiteSpace(row.Unidad) ? "und" : row.Unidad.Trim(),
                    quantity = RoundMeasure(row.Cantidad),
                    factorA = RoundMeasure(row.FactorA),
                    factorB = RoundMeasure(row.FactorB),
                    unitCost = RoundMoney(row.Extra)
                };
            }

            return new
            {
                id,
                descripcion = (row.Descripcion ?? string.Empty).Trim(),
                unidad = string.IsNullOrWhiteSpace(row.Unidad) ? "hd" : row.Unidad.Trim(),
                quantity = RoundMeasure(row.Cantidad),
                factorA = RoundMeasure(row.FactorA),
                salary = RoundMoney(row.FactorB),
                unitCost = RoundMoney(row.FactorB),
                extra = RoundMeasure(row.Extra)
            };
        });
    }

    /// <summary>
    /// Rows come from the current takeoff contract. salTo falls back to a 1-based three-digit tag
    /// such as "G-001", and description and quantity repeat elemento and qty under second names.
    /// </summary>
    private IEnumerable<object> BuildWorkspaceCubicacionRows(string projectUid)
    {
        return GetCurrentTakeoffContractRows().Select((row, index) => new
        {
            id = $"{projectUid}-cub-{index + 1}",
            item = row.Item,
            salTo = string.IsNullOrWhiteSpace(row.SourceObjectId) ? $"G-{index + 1:000}" : row.SourceObjectId,
            elemento = row.Elemento ?? string.Empty,
            A = RoundMeasure(row.A),
            B = RoundMeasure(row.B),
            H = RoundMeasure(row.H),
            qty = RoundMeasure(row.Cantidad),
            volUnit = RoundMeasure(row.VolumenUnitario),
            feUnit = RoundMeasure(row.FeUnitario),
            ratioKgM3 = RoundMeasure(row.RatioKgM3),
            moldeUnit = RoundMeasure(row.MoldeUnitario),
            volTotal = RoundMeasure(row.VolumenTotal),
            feTotal = RoundMeasure(row.FeTotal),
            moldeTotal = RoundMeasure(row.MoldeTotal),
            sourceRowId = row.Id ?? string.Empty,
            description = row.Elemento ?? string.Empty,
            quantity = RoundMeasure(row.Cantidad),
            unit = "und"
        });
    }

    /// <summary>
    /// ComputeUnitPrice runs on each piece row during enumeration and updates the row, so
    /// precioTotalItem reflects the current catalog prices.
    /// </summary>
    private IEnumerable<object> BuildWorkspaceItemizadoRows(string projectUid)
    {
        return _pieceBudget.Select((row, index) =>
        {
            row.ComputeUnitPrice(_apus);
            // Only the first extra is exported; a row without extras gets empty strings, unit
            // "und" and quantity 0.
            var extra = row.Extras.FirstOrDefault();

            return new
            {
                id = $"{projectUid}-item-{index + 1}",
                piece = row.Pieza ?? string.Empty,
                qty = RoundMeasure(row.CantidadPiezas),
                volUnit = RoundMeasure(row.VolumenUnitario),
                volApu = row.ApuVolumenCodigo ?? string.Empty,
                feUnit = RoundMeasure(row.FeUnitario),
                feApu = row.ApuFeCodigo ?? string.Empty,
                moldeUnit = RoundMeasure(row.MoldeUnitario),
                moldeApu = row.ApuMoldeCodigo ?? string.Empty,
                extraDescripcion = extra?.Nombre ?? string.Empty,
                extraUnidad = extra?.Unidad ?? "und",
                extraCantidad = RoundMeasure(extra?.CantidadUnitaria ?? 0),
                extraApuCodigo = extra?.ApuCodigo ?? string.Empty,
                precioTotalItem = RoundMoney(row.PrecioTotalItem)
            };
        });
    }
}
