/*
 * Handles the catalog tab of the APU panel: bulk percentage surcharges, inline grid edits of code
 * and name, import and export of `.apu` files, the advanced piece-budget dialog, and opening an
 * APU in an editor window. Edits go into the shared `_apus` list and the piece and budget rows.
 * Most of them then call `SaveToDocument` and `Recalculate`, so the stored document and the
 * computed totals follow each change. When another panel saves, `OnSharedStateSaved` reloads this
 * one from the active document. `DisposeSharedSynchronization` unsubscribes that handler.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using NorviLin.Core.Dto;
using NorviLin.Core.Services.Apu;
using NorviLin.UI.Windows;
using Rhino;
using Path = System.IO.Path;

namespace NorviLin.UI.Panels;

public partial class ApuPanel : UserControl
{
    /// <summary>
    /// Rewrites the bulk GG or Utilidad box in the "0.##" form under `EsCl` once the user leaves
    /// it, so the box shows the number that will actually be applied.
    /// </summary>
    private void OnApuCatalogBulkInputLostFocus(object sender, RoutedEventArgs e)
    {
      if (!(sender is TextBox textBox))
        return;
      textBox.Text = ParseDouble(textBox.Text).ToString("0.##", ApuPanel.EsCl);
    }

    private void OnApplyApuCatalogBulkToSelectedClick(object sender, RoutedEventArgs e)
    {
      this.ApplyApuCatalogBulkSurcharges(false, false);
    }

    private void OnApplyApuCatalogBulkToAllClick(object sender, RoutedEventArgs e)
    {
      this.ApplyApuCatalogBulkSurcharges(true, false);
    }

    private void OnResetApuCatalogBulkSurchargesClick(object sender, RoutedEventArgs e)
    {
      // Reset acts on every APU when nothing is selected, and only on the selection otherwise.
      this.ApplyApuCatalogBulkSurcharges(this.ApuCatalogGrid.SelectedItems.Count == 0, true);
    }

    /// <summary>
    /// Entry point for the bulk actions. Any exception is logged to the Rhino command line and
    /// reported on the status line instead of escaping to WPF.
    /// </summary>
    private void ApplyApuCatalogBulkSurcharges(bool applyToAll, bool reset)
    {
      // Re-entrancy guard: the confirmation `MessageBox` pumps messages, so a second click could
      // otherwise start a nested bulk run. The `finally` clears the flag even when the core
      // throws.
      if (this._isApplyingApuCatalogBulkSurcharges)
        return;
      this._isApplyingApuCatalogBulkSurcharges = true;
      try
      {
        this.ApplyApuCatalogBulkSurchargesCore(applyToAll, reset);
      }
      catch (Exception ex)
      {
        RhinoApp.WriteLine("[Calsavex APU] Error en recargos masivos: " + ex.ToString());
        this.ApuStatusTextBlock.Text = "No se pudieron aplicar los recargos masivos.";
      }
      finally
      {
        this._isApplyingApuCatalogBulkSurcharges = false;
      }
    }

    private void ApplyApuCatalogBulkSurchargesCore(bool applyToAll, bool reset)
    {
      if (this._apus.Count == 0)
      {
        this.ApuStatusTextBlock.Text = "No hay APUs en el catálogo.";
      }
      else
      {
        // Selected row codes are trimmed and compared case-insensitively. Rows with a blank code
        // are dropped, so a selection made only of such rows counts as empty.
        HashSet<string> selectedCodes = this.ApuCatalogGrid.SelectedItems.OfType<ApuPanel.ApuCatalogVm>().Select(row => (row.Codigo ?? string.Empty).Trim()).Where(code => !string.IsNullOrWhiteSpace(code)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!applyToAll && selectedCodes.Count == 0)
        {
          this.ApuStatusTextBlock.Text = "Selecciona una o más APUs para aplicar los recargos.";
        }
        else
        {
          // Negative input is clamped to zero, so "-5" yields 0%. On reset, both percentages are
          // forced to 0 whatever the boxes hold.
          double ggPct = reset ? 0.0 : Math.Max(0.0, ParseDouble(this.ApuCatalogBulkGgTextBox.Text));
          double utilidadPct = reset ? 0.0 : Math.Max(0.0, ParseDouble(this.ApuCatalogBulkUtilTextBox.Text));
          // Targets are matched on the same trimmed, case-insensitive code used for the selection
          // set.
          List<ApuDefinition> targetApus = applyToAll ? this._apus.ToList() : this._apus.Where(apu => selectedCodes.Contains((apu.Codigo ?? string.Empty).Trim())).ToList();
          if (targetApus.Count == 0)
          {
            this.ApuStatusTextBlock.Text = "No se encontraron APUs para modificar.";
          }
          else
          {
            string scopeText = applyToAll ? "todas las APUs" : "las " + targetApus.Count.ToString() + " APUs seleccionadas";
            string actionText = reset ? "restablecer los recargos a 0% en " + scopeText : "aplicar GG " + ggPct.ToString("0.##", ApuPanel.EsCl) + "% y Utilidades " + utilidadPct.ToString("0.##", ApuPanel.EsCl) + "% en " + scopeText;
            // Any answer other than Yes leaves the catalog untouched; nothing is changed before
            // this point.
            if (MessageBox.Show("Se van a " + actionText + ".\n\nEsta acción actualizará sus valores de venta. ¿Continuar?", "Confirmar recargos masivos", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
              return;
            // The editor's current draft goes into the catalog before the loop. This way an APU
            // being edited receives the new percentages on top of its latest edits.
            this.CommitCurrentApuDraftToCatalog();
            foreach (ApuDefinition apuDefinition in targetApus)
            {
              apuDefinition.GastosGeneralesPct = ggPct;
              apuDefinition.UtilidadPct = utilidadPct;
              // Totals depend on both percentages, so they are recomputed right after setting them
              // to keep the stored totals consistent.
              apuDefinition.Totals = ComputeApuTotals(apuDefinition);
            }
            // If the APU open in the editor is among the targets, its GG and Utilidad boxes are
            // synced. A later draft commit then carries the new values instead of the old ones.
            if (!string.IsNullOrWhiteSpace(this._selectedApuCode) && targetApus.Any(apu => string.Equals(apu.Codigo, this._selectedApuCode, StringComparison.OrdinalIgnoreCase)))
            {
              this.ApuGgTextBox.Text = ggPct.ToString("0.##", ApuPanel.EsCl);
              this.ApuUtilTextBox.Text = utilidadPct.ToString("0.##", ApuPanel.EsCl);
            }
            this.SaveToDocument(null);
            this.Recalculate();
            this.ApuStatusTextBlock.Text = reset ? "Recargos restablecidos en " + targetApus.Count.ToString() + " APU(s)." : "Recargos aplicados en " + targetApus.Count.ToString() + " APU(s).";
          }
        }
      }
    }

    /// <summary>
    /// Both controls are checked for null because this can run before the XAML elements exist.
    /// </summary>
    private void UpdateApuCatalogBulkSelectionSummary()
    {
      if (this.ApuCatalogBulkSelectionSummaryTextBlock == null || this.ApuCatalogGrid == null)
        return;
      int count = this.ApuCatalogGrid.SelectedItems.Count;
      this.ApuCatalogBulkSelectionSummaryTextBlock.Text = count == 0 ? "Sin selección: se puede aplicar a todas" : count.ToString() + " APU(s) seleccionada(s)";
    }

    private void OnApuCatalogExportClick(object sender, RoutedEventArgs e)
    {
      this.ExportApusToFile();
    }

    private void OnApuCatalogImportClick(object sender, RoutedEventArgs e)
    {
      this.ImportApusFromFile();
      // After an import, the previously selected code is reselected. If it no longer exists, the
      // first row is selected instead.
      this.SelectApuCatalogRow(this._selectedApuCode);
    }

    private void OnOpenAdvancedPieceBudgetConfigClick(object sender, RoutedEventArgs e)
    {
      if (this._loading)
        return;
      try
      {
        // The dialog gets one descriptor per piece-budget row plus the APU code list. Its default
        // code is the first code, or null when the list is empty.
        AdvancedPieceBudgetConfigWindow budgetConfigWindow = new AdvancedPieceBudgetConfigWindow(this.BuildPieceBudgetCardDescriptors(), this._apuCodes, this._apuCodes.FirstOrDefault())
        {
          Owner = Window.GetWindow(this)
        };
        if (budgetConfigWindow.ShowDialog() != true)
          return;
        this.ApplyAdvancedPieceBudgetConfig(budgetConfigWindow);
      }
      catch (Exception ex)
      {
        this.ApuStatusTextBlock.Text = "No se pudo abrir Config.Avanzada: " + ex.Message;
      }
    }

    private List<ApuPanel.PieceBudgetCardDescriptor> BuildPieceBudgetCardDescriptors()
    {
      return this._pieceBudget.Select(row => new ApuPanel.PieceBudgetCardDescriptor()
      {
        TakeoffId = row.TakeoffId,
        Pieza = row.Pieza,
        CantidadPiezas = row.CantidadPiezas
      }).ToList();
    }

    /// <summary>
    /// Turns the dialog result into an "Adicional" variable row on each target card. A blank name
    /// becomes "Nueva variable" and a blank unit becomes "und". A quantity of zero or less becomes
    /// 1, so -2 ends up as 1.
    /// </summary>
    private void ApplyAdvancedPieceBudgetConfig(AdvancedPieceBudgetConfigWindow window)
    {
      string nombre = (window.VariableName ?? string.Empty).Trim();
      string unidad = string.IsNullOrWhiteSpace(window.VariableUnit) ? "und" : window.VariableUnit.Trim();
      string apuCodigo = (window.VariableApuCode ?? string.Empty).Trim();
      double variableQuantity = window.VariableQuantity;
      if (string.IsNullOrWhiteSpace(nombre))
        nombre = "Nueva variable";
      if (variableQuantity <= 0.0)
        variableQuantity = 1.0;
      // Target ids come either from every card or from the dialog selection. Blank ids are dropped
      // and matching ignores case. An empty set returns before anything is modified or saved.
      HashSet<string> targetIds = window.ApplyToAllCards ? this._pieceBudget.Select(row => row.TakeoffId).Where(id => !string.IsNullOrWhiteSpace(id)).ToHashSet(StringComparer.OrdinalIgnoreCase) : window.SelectedTakeoffIds.Where(id => !string.IsNullOrWhiteSpace(id)).ToHashSet(StringComparer.OrdinalIgnoreCase);
      if (targetIds.Count == 0)
        return;
      foreach (ApuPanel.PieceBudgetRowVm pieceBudgetRowVm in this._pieceBudget.Where(row => targetIds.Contains(row.TakeoffId)))
      {
        pieceBudgetRowVm.VariableRows.Add(new ApuPanel.PieceVariableRowVm()
        {
          Tipo = "Adicional",
          Nombre = nombre,
          Cantidad = variableQuantity,
          Unidad = unidad,
          ApuCodigo = apuCodigo
        });
        // The new variable row is registered with `TrackPieceBudgetRowVariables` right after it is
        // added, and the card is expanded so the addition is visible.
        this.TrackPieceBudgetRowVariables(pieceBudgetRowVm);
        pieceBudgetRowVm.IsDetailsExpanded = true;
      }
      // The first targeted card becomes the active row. Piece rows are recalculated before the
      // overall `Recalculate`, and the result is then saved.
      this._activePieceBudgetRow = this._pieceBudget.FirstOrDefault(row => targetIds.Contains(row.TakeoffId));
      this.RecalculatePieceBudgetRows();
      this.Recalculate();
      this.SaveToDocument(null);
      this.ApuStatusTextBlock.Text = window.TemplateSelection == "Plantilla actual" ? "Cambios avanzados aplicados a " + targetIds.Count.ToString() + " tarjeta(s)." : "Cambios avanzados aplicados con plantilla '" + window.TemplateSelection + "'.";
    }

    /// <summary>
    /// Prefers the floating workspace callback when one is set. Otherwise it builds a separate
    /// `ApuPanel` from the document and shows it modally.
    /// </summary>
    private void OpenApuEditorWindow(string code)
    {
      try
      {
        if (this.OpenApuInFloatingWorkspaceAction != null)
        {
          this.OpenApuInFloatingWorkspaceAction(code);
          this.ApuStatusTextBlock.Text = "APU '" + code + "' abierto en la ventana completa de NorviLin.";
        }
        else
        {
          // The secondary panel loads its own state from the document. Its edits reach this panel
          // only through the document, which is why this panel reloads after the dialog closes.
          ApuPanel apuPanel = new ApuPanel(true);
          apuPanel.LoadFromDocument(null);
          if (!apuPanel.LoadApuForEditing(code, true))
          {
            this.ApuStatusTextBlock.Text = "No se pudo cargar el APU '" + code + "' para edición.";
          }
          else
          {
            ApuEditorWindow apuEditorWindow = new ApuEditorWindow(apuPanel)
            {
              Owner = Window.GetWindow(this)
            };
            apuEditorWindow.ShowDialog();
            // The modal editor may have saved changes, so this panel reloads from the document,
            // refreshes the grid, and reopens its own selected APU.
            this.LoadFromDocument(null);
            this.RefreshApuCatalogGrid();
            if (!string.IsNullOrWhiteSpace(this._selectedApuCode))
              this.LoadApuByCode(this._selectedApuCode, true);
            this.SelectApuCatalogRow(this._selectedApuCode);
            this.ApuStatusTextBlock.Text = "APU '" + code + "' abierto en ventana flotante.";
          }
        }
      }
      catch (Exception ex)
      {
        this.ApuStatusTextBlock.Text = "No se pudo abrir el editor flotante: " + ex.Message;
      }
    }

    /// <summary>
    /// Reacts to saves made by other panels. It ignores its own saves and any save whose document
    /// serial differs from the active Rhino document.
    /// </summary>
    private void OnSharedStateSaved(ApuPanel source, uint documentSerial)
    {
      if (this._sharedStateSyncDisposed || source == this)
        return;
      RhinoDoc activeDoc = RhinoDoc.ActiveDoc;
      if (activeDoc == null || activeDoc.RuntimeSerialNumber != documentSerial)
        return;
      // The reload is queued at Background priority on this panel's dispatcher. Disposal is
      // checked again inside the callback, since it may happen between queuing and running.
      this.Dispatcher.BeginInvoke(new Action(() =>
      {
        if (this._sharedStateSyncDisposed)
          return;
        this.LoadFromDocument(activeDoc);
      }), DispatcherPriority.Background);
    }

    /// <summary>
    /// Idempotent. The flag is set before unsubscribing, so any callback already queued also sees
    /// it and skips the reload.
    /// </summary>
    public void DisposeSharedSynchronization()
    {
      if (this._sharedStateSyncDisposed)
        return;
      this._sharedStateSyncDisposed = true;
      SharedStateSaved -= new Action<ApuPanel, uint>(this.OnSharedStateSaved);
    }

    /// <summary>
    /// Commits inline edits from the catalog grid. A cancelled edit, a non-TextBox editor or blank
    /// text leaves the catalog as it is.
    /// </summary>
    private void OnApuCatalogGridCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
      if (e.EditAction == DataGridEditAction.Cancel)
        return;
      if (e.Row.Item is not ApuPanel.ApuCatalogVm row)
        return;
      if (e.EditingElement is not System.Windows.Controls.TextBox textBox)
        return;
      string editedText = textBox.Text == null ? string.Empty : textBox.Text.Trim();
      if (string.IsNullOrWhiteSpace(editedText))
        return;
      Binding binding;
      // The edited property comes from the column's `Binding` path. Columns without a plain
      // `Binding` produce an empty path.
      string path = e.Column is DataGridBoundColumn column && (binding = column.Binding as Binding) != null ? binding.Path?.Path ?? string.Empty : string.Empty;
      // Any column whose path is not "Codigo" is handled as a name edit through `Rename`. When
      // `Rename` returns false, nothing else is updated.
      if (!string.Equals(path, "Codigo", StringComparison.Ordinal))
      {
        if (!this._apuCatalogService.Rename(this._apus, row.Codigo, editedText))
          return;
        if (string.Equals(this._selectedApuCode, row.Codigo, StringComparison.OrdinalIgnoreCase))
          this.ApuNameTextBox.Text = editedText;
        row.Nombre = editedText;
        this.RefreshApuCatalogGrid();
        this.SaveToDocument(null);
        this.Recalculate();
      }
      else
      {
        if (string.IsNullOrWhiteSpace(editedText))
        {
          e.Cancel = true;
          this.ApuStatusTextBlock.Text = "El código no puede quedar vacío.";
        }
        else if (this._apus.Any(a => !string.Equals(a.Codigo, row.Codigo, StringComparison.OrdinalIgnoreCase) && string.Equals(a.Codigo, editedText, StringComparison.OrdinalIgnoreCase)))
        {
          e.Cancel = true;
          // The flag prevents stacked warnings when edit-ending fires again for the same edit, for
          // example first for the cell and then for the row.
          if (!this._isApuCatalogDuplicateWarningOpen)
          {
            this._isApuCatalogDuplicateWarningOpen = true;
            // The cancel calls and the message box are deferred to Background priority so they run
            // after the grid has finished its edit-ending handling.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
              try
              {
                this.ApuCatalogGrid.CancelEdit(DataGridEditingUnit.Cell);
                this.ApuCatalogGrid.CancelEdit(DataGridEditingUnit.Row);
                MessageBox.Show("No es posible crear un nuevo APU con un código ya registrado.\n\nCódigo: " + editedText, "Código de APU duplicado", MessageBoxButton.OK, MessageBoxImage.Exclamation);
              }
              finally
              {
                this._isApuCatalogDuplicateWarningOpen = false;
              }
            }), DispatcherPriority.Background);
          }
          this.ApuStatusTextBlock.Text = "Código APU duplicado: '" + editedText + "'.";
        }
        else
        {
          // The old code is captured before the row is overwritten. It is needed to rewrite
          // references and to check whether the editor's APU was renamed.
          string oldCode = row.Codigo;
          if (!this._apuCatalogService.RenameCode(this._apus, row.Codigo, editedText))
          {
            e.Cancel = true;
            this.ApuStatusTextBlock.Text = "No se pudo cambiar el código del APU.";
          }
          else
          {
            row.Codigo = editedText;
            // All budget and piece references are moved to the new code before saving, so no row
            // keeps pointing at the old one.
            this.UpdateApuCodeReferences(oldCode, editedText);
            if (string.Equals(this._selectedApuCode, oldCode, StringComparison.OrdinalIgnoreCase))
            {
              this._selectedApuCode = editedText;
              this.ApuCodeTextBox.Text = editedText;
            }
            this.RefreshApuCatalogGrid();
            this.SaveToDocument(null);
            this.Recalculate();
            this.ApuStatusTextBlock.Text = "Código APU cambiado a '" + editedText + "'.";
          }
        }
      }
    }

    /// <summary>
    /// Does nothing if either code is blank or the two are equal ignoring case. For the "A-01" to
    /// "a-01" case above, the references are therefore left as they are.
    /// </summary>
    private void UpdateApuCodeReferences(string oldCode, string newCode)
    {
      if (string.IsNullOrWhiteSpace(oldCode) || string.IsNullOrWhiteSpace(newCode) || string.Equals(oldCode, newCode, StringComparison.OrdinalIgnoreCase))
        return;
      // Rewrites every reference to the old code: budget rows, the volume, Fe and mold codes of
      // each piece row, and the codes in each piece row's variable rows and extras.
      foreach (ApuPanel.BudgetRowVm budgetRowVm in this._budget)
      {
        if (string.Equals(budgetRowVm.ApuCodigo, oldCode, StringComparison.OrdinalIgnoreCase))
          budgetRowVm.ApuCodigo = newCode;
      }
      foreach (ApuPanel.PieceBudgetRowVm pieceBudgetRowVm in this._pieceBudget)
      {
        if (string.Equals(pieceBudgetRowVm.ApuVolumenCodigo, oldCode, StringComparison.OrdinalIgnoreCase))
          pieceBudgetRowVm.ApuVolumenCodigo = newCode;
        if (string.Equals(pieceBudgetRowVm.ApuFeCodigo, oldCode, StringComparison.OrdinalIgnoreCase))
          pieceBudgetRowVm.ApuFeCodigo = newCode;
        if (string.Equals(pieceBudgetRowVm.ApuMoldeCodigo, oldCode, StringComparison.OrdinalIgnoreCase))
          pieceBudgetRowVm.ApuMoldeCodigo = newCode;
        foreach (ApuPanel.PieceVariableRowVm variableRow in pieceBudgetRowVm.VariableRows)
        {
          if (string.Equals(variableRow.ApuCodigo, oldCode, StringComparison.OrdinalIgnoreCase))
            variableRow.ApuCodigo = newCode;
        }
        foreach (ApuPieceBudgetExtra extra in pieceBudgetRowVm.Extras)
        {
          if (string.Equals(extra.ApuCodigo, oldCode, StringComparison.OrdinalIgnoreCase))
            extra.ApuCodigo = newCode;
        }
      }
      // The lookup and views are refreshed afterwards, and `BudgetGrid` gets `Items.Refresh` so
      // the rewritten codes are displayed.
      this.RefreshApuCodeLookup();
      this.RefreshPieceBudgetViews();
      this.BudgetGrid.Items.Refresh();
    }

    private void OnApuCatalogGridMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      DependencyObject originalSource = e.OriginalSource as DependencyObject;
      // Walks up the visual tree from the clicked element to its `DataGridRow`. Clicks on headers
      // or empty space find no row and are ignored.
      while (originalSource != null && !(originalSource is DataGridRow))
        originalSource = VisualTreeHelper.GetParent(originalSource);
      DataGridRow dataGridRow = originalSource as DataGridRow;
      ApuPanel.ApuCatalogVm apuCatalogVm = dataGridRow?.Item as ApuPanel.ApuCatalogVm;
      if (apuCatalogVm == null)
        return;
      this.ApuCatalogGrid.SelectedItem = apuCatalogVm;
      this.OpenApuEditorWindow(apuCatalogVm.Codigo);
      // Marked handled so the grid does not also act on the double click.
      e.Handled = true;
    }

    /// <summary>
    /// Selects the row with the given code, ignoring case. A blank or unknown code falls back to
    /// the first row. Nothing happens when the grid is empty or its `ItemsSource` is of another
    /// type.
    /// </summary>
    private void SelectApuCatalogRow(string code)
    {
      if (!(this.ApuCatalogGrid.ItemsSource is IEnumerable<ApuPanel.ApuCatalogVm> itemsSource))
        return;
      string normalized = (code ?? string.Empty).Trim();
      ApuPanel.ApuCatalogVm apuCatalogVm = (string.IsNullOrWhiteSpace(normalized) ? (ApuPanel.ApuCatalogVm) null : itemsSource.FirstOrDefault(r => string.Equals(r.Codigo, normalized, StringComparison.OrdinalIgnoreCase))) ?? itemsSource.FirstOrDefault();
      if (apuCatalogVm == null)
        return;
      this.ApuCatalogGrid.SelectedItem = apuCatalogVm;
      this.ApuCatalogGrid.ScrollIntoView(apuCatalogVm);
    }

    private void ExportApusToFile()
    {
      try
      {
        // Spaces in the project name become underscores, so "Obra Norte" suggests
        // "Obra_Norte.apu".
        string defaultFileName = (this.ProjectNameTextBox.Text ?? "catalogo_apus").Trim().Replace(' ', '_') + ".apu";
        SaveFileDialog saveFileDialog = new SaveFileDialog()
        {
          Title = "Exportar APUs (intercambio)",
          Filter = "Archivo APU (*.apu)|*.apu",
          DefaultExt = ".apu",
          AddExtension = true,
          FileName = string.IsNullOrWhiteSpace(defaultFileName) ? "catalogo_apus.apu" : defaultFileName
        };
        if (saveFileDialog.ShowDialog() != true)
          return;
        // The envelope stores the trimmed project name, the export time in UTC, and the result of
        // `Clone` for each APU in the catalog.
        ApuPanel.ApuExchangeEnvelope exchangeEnvelope = new ApuPanel.ApuExchangeEnvelope()
        {
          ProjectName = (this.ProjectNameTextBox.Text ?? string.Empty).Trim(),
          ExportedAtUtc = DateTime.UtcNow,
          Apus = this._apus.Select<ApuDefinition, ApuDefinition>(new Func<ApuDefinition, ApuDefinition>(Clone)).ToList<ApuDefinition>()
        };
        string json = JsonSerializer.Serialize<ApuPanel.ApuExchangeEnvelope>(exchangeEnvelope, ApuPanel.ExternalJsonOptions);
        // The `.apu` file is a zip archive holding a single "apus.json" entry, written as UTF-8
        // without a byte-order mark.
        using (FileStream destination = File.Create(saveFileDialog.FileName))
        {
          using (ZipArchive zipArchive = new ZipArchive(destination, ZipArchiveMode.Create, false))
          {
            using (Stream stream = zipArchive.CreateEntry("apus.json", CompressionLevel.Optimal).Open())
            {
              using (StreamWriter streamWriter = new StreamWriter(stream, new UTF8Encoding(false)))
              {
                streamWriter.Write(json);
                this.ApuStatusTextBlock.Text = "APUs exportadas: " + Path.GetFileName(saveFileDialog.FileName);
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        RhinoApp.WriteLine("[Calsavex APU] Error al exportar APUs: " + ex.ToString());
        this.ApuStatusTextBlock.Text = "Error al exportar APUs.";
      }
    }

    /// <summary>
    /// Reads an `.apu` archive and merges its APUs into the catalog. Every path returns rows from
    /// the current catalog for the browser window, including cancel, an invalid file and errors.
    /// </summary>
    private IEnumerable<ApuCatalogBrowserWindow.RowVm> ImportApusFromFile()
    {
      try
      {
        OpenFileDialog openFileDialog = new OpenFileDialog()
        {
          Title = "Importar APUs (intercambio)",
          Filter = "Archivo APU (*.apu)|*.apu|Todos los archivos (*.*)|*.*",
          CheckFileExists = true
        };
        if (openFileDialog.ShowDialog() != true)
          return this.BuildCatalogBrowserRows();
        using (FileStream fileStream = File.OpenRead(openFileDialog.FileName))
        {
          using (ZipArchive zipArchive = new ZipArchive(fileStream, ZipArchiveMode.Read, false))
          {
            // A missing "apus.json" entry leaves the catalog as it is and reports the file as
            // invalid.
            ZipArchiveEntry entry = zipArchive.GetEntry("apus.json");
            if (entry == null)
            {
              this.ApuStatusTextBlock.Text = "Archivo .apu inválido (falta apus.json).";
              return this.BuildCatalogBrowserRows();
            }
            using (Stream stream = entry.Open())
            {
              // The reader detects a byte-order mark if present, so entries written with or
              // without one both decode.
              using (StreamReader streamReader = new StreamReader(stream, Encoding.UTF8, true))
              {
                ApuPanel.ApuExchangeEnvelope exchangeEnvelope = JsonSerializer.Deserialize<ApuPanel.ApuExchangeEnvelope>(streamReader.ReadToEnd(), ApuPanel.ExternalJsonOptions);
                // A null envelope, null list or empty list imports nothing and does not save.
                if (exchangeEnvelope?.Apus == null || exchangeEnvelope.Apus.Count == 0)
                {
                  this.ApuStatusTextBlock.Text = "No se encontraron APUs para importar.";
                  return this.BuildCatalogBrowserRows();
                }
                int importedCount = 0;
                foreach (ApuDefinition apu in exchangeEnvelope.Apus)
                {
                  // Each APU is upserted under its trimmed code. Entries with a blank code are
                  // skipped and not counted, so a file with 5 APUs, one of them codeless, reports
                  // 4.
                  string normalized = (apu.Codigo ?? string.Empty).Trim();
                  if (!string.IsNullOrWhiteSpace(normalized))
                  {
                    this._apuCatalogService.Upsert(this._apus, Clone(apu), normalized);
                    ++importedCount;
                  }
                }
                this.RefreshApuCatalogGrid();
                this.SaveToDocument(null);
                this.Recalculate();
                this.ApuStatusTextBlock.Text = string.Format("APUs importadas: {0}", importedCount);
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        RhinoApp.WriteLine("[Calsavex APU] Error al importar APUs: " + ex.ToString());
        this.ApuStatusTextBlock.Text = "Error al importar APUs.";
      }
      return this.BuildCatalogBrowserRows();
    }

    private List<ApuCatalogBrowserWindow.RowVm> BuildCatalogBrowserRows()
    {
      // Sale values are shown with no decimals and group separators ("N0" under `EsCl`).
      return this._apus.Select(a => new ApuCatalogBrowserWindow.RowVm()
      {
        Code = a.Codigo,
        Name = a.Nombre,
        Unit = a.Unidad,
        SaleValue = ComputeApuSaleValue(a).ToString("N0", ApuPanel.EsCl)
      }).ToList();
    }

    /// <summary>
    /// Copies an APU into the editor fields. An unknown code leaves the editor as it is.
    /// </summary>
    private void LoadApuIntoEditor(string code)
    {
      ApuDefinition apu = this._apuCatalogService.GetByCode(this._apus, code);
      if (apu == null)
        return;
      this._selectedApuCode = apu.Codigo;
      this.ApuCodeTextBox.Text = apu.Codigo;
      this.ApuNameTextBox.Text = apu.Nombre;
      this.ApuUnitTextBox.Text = apu.Unidad;
      this.ApuGgTextBox.Text = apu.GastosGeneralesPct.ToString("0.##", ApuPanel.EsCl);
      this.ApuUtilTextBox.Text = apu.UtilidadPct.ToString("0.##", ApuPanel.EsCl);
      // Each resource list is cleared and refilled with the results of `Clone`, so it holds only
      // the chosen APU's items. `Recalculate` then runs on the newly loaded lists.
      this._materials.Clear();
      foreach (ApuResourceItem material in apu.Materiales)
        this._materials.Add(Clone(material));
      this._equipments.Clear();
      foreach (ApuResourceItem equipment in apu.Equipos)
        this._equipments.Add(Clone(equipment));
      this._labor.Clear();
      foreach (ApuResourceItem item in apu.ManoDeObra)
        this._labor.Add(Clone(item));
      this.Recalculate();
    }
}
