/*
 * Checks the editor's working blocks before the window closes with a positive result, and defines
 * the catalogue of section types offered to the user. Saving runs the validator over every block's
 * section definition. Errors select the block named by the first error and show up to six
 * messages, while warnings alone only update the status text. Each library entry pairs a name,
 * hint, section kind and category with an icon.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NorviLin.Core.Dto;
using NorviLin.Core.Services;
using static NorviLin.UI.Panels.ApuPanel;

namespace NorviLin.UI.Windows;

public partial class BudgetNDocumentEditorWindow
{
    private bool ValidateWorkingDocument()
    {
        // The validator receives section definitions built from the blocks in their current order.
        var issues = BudgetNDocumentValidator.Validate(_blocks.Select(block => block.ToSectionDefinition()));
        var errors = issues.Where(issue => issue.Severity == BudgetNValidationSeverity.Error).ToList();
        if (errors.Count == 0)
        {
            // Warnings never block saving; the status text changes only when at least one exists,
            // otherwise it keeps its previous value.
            var warningCount = issues.Count(issue => issue.Severity == BudgetNValidationSeverity.Warning);
            if (warningCount > 0)
            {
                StatusTextBlock.Text = $"Documento válido con {warningCount} advertencia(s).";
            }

            return true;
        }

        var first = errors[0];
        // The id match ignores case; if no block matches, the selection becomes null and the
        // refresh is skipped.
        _selected = _blocks.FirstOrDefault(block =>
            string.Equals(block.Id, first.NodeId, StringComparison.OrdinalIgnoreCase));
        if (_selected is not null)
        {
            RefreshAll();
        }

        StatusTextBlock.Text = first.Message;
        // With ten errors, for example, only the first six are listed, each on its own line with a
        // bullet.
        MessageBox.Show(
            string.Join(Environment.NewLine, errors.Take(6).Select(error => "• " + error.Message)),
            "Revisar documento",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        return false;
    }
    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        if (!ValidateWorkingDocument())
        {
            return;
        }

        // DialogResult becomes true only after validation passes, so callers can read it as a
        // valid document.
        DialogResult = true;
        Close();
    }
    private void OnCancelClick(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

    private static readonly LibraryItem[] Library =
    {
        new("▦", "Sección", "Contenedor configurable para la página.", CosteoPdfSectionKind.Seccion, "Estructura"),
        new("Encabezado", "Logo, correlativo, título y QR.", CosteoPdfSectionKind.Encabezado, "Estructura"),
        new("Formulario", "Datos de empresa, cliente y proyecto.", CosteoPdfSectionKind.Formulario, "Datos"),
        new("Tabla", "Ítems desde presupuesto o Itemizado.", CosteoPdfSectionKind.Tabla, "Datos"),
        new("Texto", "Narración, condiciones y notas.", CosteoPdfSectionKind.Texto, "Contenido"),
        new("Totales", "Neto, IVA y total del documento.", CosteoPdfSectionKind.Totales, "Comercial"),
        new("Entregas", "Plazos y condiciones de entrega.", CosteoPdfSectionKind.Entregas, "Comercial"),
        new("Forma de pago", "Pago, vigencia y condiciones.", CosteoPdfSectionKind.FormaPago, "Comercial"),
        new("Datos bancarios", "Información de transferencia.", CosteoPdfSectionKind.DatosBancarios, "Comercial"),
        new("Firma", "Responsable, cargo y cierre.", CosteoPdfSectionKind.Firma, "Cierre"),
        new("Pie de página", "Web, texto legal y numeración.", CosteoPdfSectionKind.PiePagina, "Cierre"),
    };
    private sealed record LibraryItem(string Icon, string Name, string Hint, CosteoPdfSectionKind Kind, string Category)
    {
        /// <summary>
        /// This constructor derives the icon from the kind; only the first entry supplies its own
        /// icon.
        /// </summary>
        public LibraryItem(string name, string hint, CosteoPdfSectionKind kind, string category)
            : this(GetWidgetIcon(kind), name, hint, kind, category)
        {
        }
    }
}
