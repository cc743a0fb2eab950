/*
 * Opens a modal editor over the PresupuestoN blocks and writes the edited blocks back into the
 * panel. The editor gets a callback that applies blocks and then reruns the PDF preview handler.
 * It also gets a row source that feeds tables whose data source is Itemizado from the itemized
 * rows, and all other tables from the budget narration rows.
 */
using System.Windows;
using NorviLin.UI.Windows;

namespace NorviLin.UI.Panels;

public partial class ApuPanel
{
    private void OnBudgetNOpenEditorClick(object sender, RoutedEventArgs e)
    {
        var editor = new BudgetNDocumentEditorWindow(
            _budgetNBlocks,
            blocks =>
            {
                ApplyBudgetNEditedBlocks(blocks);
                OnPreviewBudgetNPdfClick(sender, e);
            },
            block => string.Equals(block.TableLayout.DataSource, "Itemizado", StringComparison.OrdinalIgnoreCase)
                ? BuildItemizadoTableRows()
                : BuildBudgetNarrationRows())
        {
            Owner = Window.GetWindow(this)
        };
        // Cancelling leaves the blocks as they were last applied through the callback.
        if (editor.ShowDialog() != true) return;
        ApplyBudgetNEditedBlocks(editor.EditedBlocks);
        BudgetNPdfStatusTextBlock.Text = "Documento PresupuestoN actualizado desde el editor.";
    }

    /// <summary>
    /// Clears and refills the shared collection in place, then refreshes the list box and header
    /// and saves to the document.
    /// </summary>
    private void ApplyBudgetNEditedBlocks(IReadOnlyList<BudgetNBlockVm> blocks)
    {
        _budgetNBlocks.Clear();
        foreach (var block in blocks) _budgetNBlocks.Add(block);
        BudgetNBlocksListBox?.Items.Refresh();
        UpdateBudgetNHeader();
        SaveToDocument();
    }
}
