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
    private void OnApuCatalogBulkInputLostFocus(object sender, RoutedEventArgs e)
    {
      if (!(sender is TextBox textBox))
        return;
      textBox.Text = ParseDouble(textBox.Text).ToString("0.##", (IFormatProvider) ApuPanel.EsCl);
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
      this.ApplyApuCatalogBulkSurcharges(this.ApuCatalogGrid.SelectedItems.Count == 0, true);
    }

    private void ApplyApuCatalogBulkSurcharges(bool applyToAll, bool reset)
    {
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
        HashSet<string> selectedCodes = this.ApuCatalogGrid.SelectedItems.OfType<ApuPanel.ApuCatalogVm>().Select<ApuPanel.ApuCatalogVm, string>((Func<ApuPanel.ApuCatalogVm, string>) (row => (row.Codigo ?? string.Empty).Trim())).Where<string>((Func<string, bool>) (code => !string.IsNullOrWhiteSpace(code))).ToHashSet<string>((IEqualityComparer<string>) StringComparer.OrdinalIgnoreCase);
        if (!applyToAll && selectedCodes.Count == 0)
        {
          this.ApuStatusTextBlock.Text = "Selecciona una o más APUs para aplicar los recargos.";
        }
        else
        {
          double num1 = reset ? 0.0 : Math.Max(0.0, ParseDouble(this.ApuCatalogBulkGgTextBox.Text));
          double num2 = reset ? 0.0 : Math.Max(0.0, ParseDouble(this.ApuCatalogBulkUtilTextBox.Text));
          List<ApuDefinition> list = applyToAll ? this._apus.ToList<ApuDefinition>() : this._apus.Where<ApuDefinition>((Func<ApuDefinition, bool>) (apu => selectedCodes.Contains((apu.Codigo ?? string.Empty).Trim()))).ToList<ApuDefinition>();
          if (list.Count == 0)
          {
            this.ApuStatusTextBlock.Text = "No se encontraron APUs para modificar.";
          }
          else
          {
            string str1 = applyToAll ? "todas las APUs" : "las " + list.Count.ToString() + " APUs seleccionadas";
            string str2 = reset ? "restablecer los recargos a 0% en " + str1 : "aplicar GG " + num1.ToString("0.##", (IFormatProvider) ApuPanel.EsCl) + "% y Utilidades " + num2.ToString("0.##", (IFormatProvider) ApuPanel.EsCl) + "% en " + str1;
            if (MessageBox.Show("Se van a " + str2 + ".\n\nEsta acción actualizará sus valores de venta. ¿Continuar?", "Confirmar recargos masivos", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
              return;
            this.CommitCurrentApuDraftToCatalog();
            foreach (ApuDefinition apuDefinition in list)
            {
              apuDefinition.GastosGeneralesPct = num1;
              apuDefinition.UtilidadPct = num2;
              apuDefinition.Totals = ComputeApuTotals(apuDefinition);
            }
            if (!string.IsNullOrWhiteSpace(this._selectedApuCode) && list.Any<ApuDefinition>((Func<ApuDefinition, bool>) (apu => string.Equals(apu.Codigo, this._selectedApuCode, StringComparison.OrdinalIgnoreCase))))
            {
              this.ApuGgTextBox.Text = num1.ToString("0.##", (IFormatProvider) ApuPanel.EsCl);
              this.ApuUtilTextBox.Text = num2.ToString("0.##", (IFormatProvider) ApuPanel.EsCl);
            }
            this.SaveToDocument((RhinoDoc) null);
            this.Recalculate();
            this.ApuStatusTextBlock.Text = reset ? "Recargos restablecidos en " + list.Count.ToString() + " APU(s)." : "Recargos aplicados en " + list.Count.ToString() + " APU(s).";
          }
        }
      }
    }

    private void UpdateApuCatalogBulkSelectionSummary()
    {
      if (this.ApuCatalogBulkSelectionSummaryTextBlock == null || this.ApuCatalogGrid == null)
        return;
      int count = this.ApuCatalogGrid.SelectedItems.Count;
      this.ApuCatalogBulkSelectionSummaryTextBlock.Text = count == 0 ? "Sin selección: se puede aplicar a todas" : count.ToString() + " APU(s) seleccionada(s)";
    }

    private void OnApuCatalogExportClick(object sender, RoutedEventArgs e)
    {
      this.OnExportApusFromCatalogBrowser();
    }

    private void OnApuCatalogImportClick(object sender, RoutedEventArgs e)
    {
      this.OnImportApusFromCatalogBrowser();
      this.SelectApuCatalogRow(this._selectedApuCode);
    }

    private void OnOpenAdvancedPieceBudgetConfigClick(object sender, RoutedEventArgs e)
    {
      if (this._loading)
        return;
      try
      {
        AdvancedPieceBudgetConfigWindow budgetConfigWindow = new AdvancedPieceBudgetConfigWindow(this.BuildPieceBudgetCardDescriptors(), this._apuCodes, this._apuCodes.FirstOrDefault<string>())
        {
          Owner = Window.GetWindow((DependencyObject) this)
        };
        bool? nullable = budgetConfigWindow.ShowDialog();
        bool flag = true;
        if (!(nullable.GetValueOrDefault() == flag & nullable.HasValue))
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
      return this._pieceBudget.Select<ApuPanel.PieceBudgetRowVm, ApuPanel.PieceBudgetCardDescriptor>((Func<ApuPanel.PieceBudgetRowVm, ApuPanel.PieceBudgetCardDescriptor>) (row => new ApuPanel.PieceBudgetCardDescriptor()
      {
        TakeoffId = row.TakeoffId,
        Pieza = row.Pieza,
        CantidadPiezas = row.CantidadPiezas
      })).ToList<ApuPanel.PieceBudgetCardDescriptor>();
    }

    private void ApplyAdvancedPieceBudgetConfig(AdvancedPieceBudgetConfigWindow window)
    {
      string str1 = (window.VariableName ?? string.Empty).Trim();
      string str2 = string.IsNullOrWhiteSpace(window.VariableUnit) ? "und" : window.VariableUnit.Trim();
      string str3 = (window.VariableApuCode ?? string.Empty).Trim();
      double variableQuantity = window.VariableQuantity;
      if (string.IsNullOrWhiteSpace(str1))
        str1 = "Nueva variable";
      if (variableQuantity <= 0.0)
        variableQuantity = 1.0;
      HashSet<string> targetIds = window.ApplyToAllCards ? this._pieceBudget.Select<ApuPanel.PieceBudgetRowVm, string>((Func<ApuPanel.PieceBudgetRowVm, string>) (row => row.TakeoffId)).Where<string>((Func<string, bool>) (id => !string.IsNullOrWhiteSpace(id))).ToHashSet<string>((IEqualityComparer<string>) StringComparer.OrdinalIgnoreCase) : window.SelectedTakeoffIds.Where<string>((Func<string, bool>) (id => !string.IsNullOrWhiteSpace(id))).ToHashSet<string>((IEqualityComparer<string>) StringComparer.OrdinalIgnoreCase);
      if (targetIds.Count == 0)
        return;
      foreach (ApuPanel.PieceBudgetRowVm pieceBudgetRowVm in this._pieceBudget.Where<ApuPanel.PieceBudgetRowVm>((Func<ApuPanel.PieceBudgetRowVm, bool>) (row => targetIds.Contains(row.TakeoffId))))
      {
        pieceBudgetRowVm.VariableRows.Add(new ApuPanel.PieceVariableRowVm()
        {
          Tipo = "Adicional",
          Nombre = str1,
          Cantidad = variableQuantity,
          Unidad = str2,
          ApuCodigo = str3
        });
        this.TrackPieceBudgetRowVariables(pieceBudgetRowVm);
        pieceBudgetRowVm.IsDetailsExpanded = true;
      }
      this._activePieceBudgetRow = this._pieceBudget.FirstOrDefault<ApuPanel.PieceBudgetRowVm>((Func<ApuPanel.PieceBudgetRowVm, bool>) (row => targetIds.Contains(row.TakeoffId)));
      this.RecalculatePieceBudgetRows();
      this.Recalculate();
      this.SaveToDocument((RhinoDoc) null);
      this.ApuStatusTextBlock.Text = window.TemplateSelection == "Plantilla actual" ? "Cambios avanzados aplicados a " + targetIds.Count.ToString() + " tarjeta(s)." : "Cambios avanzados aplicados con plantilla '" + window.TemplateSelection + "'.";
    }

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
          ApuPanel apuPanel = new ApuPanel(true);
          apuPanel.LoadFromDocument((RhinoDoc) null);
          if (!apuPanel.LoadApuForEditing(code, true))
          {
            this.ApuStatusTextBlock.Text = "No se pudo cargar el APU '" + code + "' para edición.";
          }
          else
          {
            ApuEditorWindow apuEditorWindow = new ApuEditorWindow(apuPanel)
            {
              Owner = Window.GetWindow((DependencyObject) this)
            };
            apuEditorWindow.ShowDialog();
            this.LoadFromDocument((RhinoDoc) null);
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

    private void OnSharedStateSaved(ApuPanel source, uint documentSerial)
    {
      if (this._sharedStateSyncDisposed || source == this)
        return;
      RhinoDoc activeDoc = RhinoDoc.ActiveDoc;
      if (activeDoc == null || activeDoc.RuntimeSerialNumber != documentSerial)
        return;
      this.Dispatcher.BeginInvoke((Delegate) new Action(() =>
      {
        if (this._sharedStateSyncDisposed)
          return;
        this.LoadFromDocument(activeDoc);
      }), DispatcherPriority.Background, Array.Empty<object>());
    }

    public void DisposeSharedSynchronization()
    {
      if (this._sharedStateSyncDisposed)
        return;
      this._sharedStateSyncDisposed = true;
      SharedStateSaved -= new Action<ApuPanel, uint>(this.OnSharedStateSaved);
    }

    private void OnApuCatalogGridCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
      if (e.EditAction == DataGridEditAction.Cancel)
        return;
      object obj = e.Row.Item;
      if (!(obj is ApuPanel.ApuCatalogVm row))
        return;
      System.Windows.Controls.TextBox textBox;
      if ((textBox = e.EditingElement as System.Windows.Controls.TextBox) == null)
        return;
      string str = textBox.Text == null ? string.Empty : textBox.Text.Trim();
      if (string.IsNullOrWhiteSpace(str))
        return;
      Binding binding;
      string path = e.Column is DataGridBoundColumn column && (binding = column.Binding as Binding) != null ? binding.Path?.Path ?? string.Empty : string.Empty;
      if (!string.Equals(path, "Codigo", StringComparison.Ordinal))
      {
        if (!this._apuCatalogService.Rename(this._apus, row.Codigo, str))
          return;
        if (string.Equals(this._selectedApuCode, row.Codigo, StringComparison.OrdinalIgnoreCase))
          this.ApuNameTextBox.Text = str;
        row.Nombre = str;
        this.RefreshApuCatalogGrid();
        this.SaveToDocument((RhinoDoc) null);
        this.Recalculate();
      }
      else
      {
        string newCode = str;
        if (string.IsNullOrWhiteSpace(newCode))
        {
          e.Cancel = true;
          this.ApuStatusTextBlock.Text = "El código no puede quedar vacío.";
        }
        else if (this._apus.Any<ApuDefinition>((Func<ApuDefinition, bool>) (a => !string.Equals(a.Codigo, row.Codigo, StringComparison.OrdinalIgnoreCase) && string.Equals(a.Codigo, newCode, StringComparison.OrdinalIgnoreCase))))
        {
          e.Cancel = true;
          if (!this._isApuCatalogDuplicateWarningOpen)
          {
            this._isApuCatalogDuplicateWarningOpen = true;
            this.Dispatcher.BeginInvoke((Delegate) new Action(() =>
            {
              try
              {
                this.ApuCatalogGrid.CancelEdit(DataGridEditingUnit.Cell);
                this.ApuCatalogGrid.CancelEdit(DataGridEditingUnit.Row);
                MessageBox.Show("No es posible crear un nuevo APU con un código ya registrado.\n\nCódigo: " + newCode, "Código de APU duplicado", MessageBoxButton.OK, MessageBoxImage.Exclamation);
              }
              finally
              {
                this._isApuCatalogDuplicateWarningOpen = false;
              }
            }), DispatcherPriority.Background, Array.Empty<object>());
          }
          this.ApuStatusTextBlock.Text = "Código APU duplicado: '" + newCode + "'.";
        }
        else
        {
          string oldCode = row.Codigo;
          if (!this._apuCatalogService.RenameCode(this._apus, row.Codigo, newCode))
          {
            e.Cancel = true;
            this.ApuStatusTextBlock.Text = "No se pudo cambiar el código del APU.";
          }
          else
          {
            row.Codigo = newCode;
            this.UpdateApuCodeReferences(oldCode, newCode);
            if (string.Equals(this._selectedApuCode, oldCode, StringComparison.OrdinalIgnoreCase))
            {
              this._selectedApuCode = newCode;
              this.ApuCodeTextBox.Text = newCode;
            }
            this.RefreshApuCatalogGrid();
            this.SaveToDocument((RhinoDoc) null);
            this.Recalculate();
            this.ApuStatusTextBlock.Text = "Código APU cambiado a '" + newCode + "'.";
          }
        }
      }
    }

    private void UpdateApuCodeReferences(string oldCode, string newCode)
    {
      if (string.IsNullOrWhiteSpace(oldCode) || string.IsNullOrWhiteSpace(newCode) || string.Equals(oldCode, newCode, StringComparison.OrdinalIgnoreCase))
        return;
      foreach (ApuPanel.BudgetRowVm budgetRowVm in (Collection<ApuPanel.BudgetRowVm>) this._budget)
      {
        if (string.Equals(budgetRowVm.ApuCodigo, oldCode, StringComparison.OrdinalIgnoreCase))
          budgetRowVm.ApuCodigo = newCode;
      }
      foreach (ApuPanel.PieceBudgetRowVm pieceBudgetRowVm in (Collection<ApuPanel.PieceBudgetRowVm>) this._pieceBudget)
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
      this.RefreshApuCodeLookup();
      this.RefreshPieceBudgetViews();
      this.BudgetGrid.Items.Refresh();
    }

    private void OnApuCatalogGridMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      DependencyObject originalSource = e.OriginalSource as DependencyObject;
      while (originalSource != null && !(originalSource is DataGridRow))
        originalSource = VisualTreeHelper.GetParent(originalSource);
      DataGridRow dataGridRow = originalSource as DataGridRow;
      ApuPanel.ApuCatalogVm apuCatalogVm = dataGridRow?.Item as ApuPanel.ApuCatalogVm;
      if (apuCatalogVm == null)
        return;
      this.ApuCatalogGrid.SelectedItem = (object) apuCatalogVm;
      this.OpenApuEditorWindow(apuCatalogVm.Codigo);
      e.Handled = true;
    }

    private void SelectApuCatalogRow(string code)
    {
      if (!(this.ApuCatalogGrid.ItemsSource is IEnumerable<ApuPanel.ApuCatalogVm> itemsSource))
        return;
      string normalized = (code ?? string.Empty).Trim();
      ApuPanel.ApuCatalogVm apuCatalogVm = (string.IsNullOrWhiteSpace(normalized) ? (ApuPanel.ApuCatalogVm) null : itemsSource.FirstOrDefault<ApuPanel.ApuCatalogVm>((Func<ApuPanel.ApuCatalogVm, bool>) (r => string.Equals(r.Codigo, normalized, StringComparison.OrdinalIgnoreCase)))) ?? itemsSource.FirstOrDefault<ApuPanel.ApuCatalogVm>();
      if (apuCatalogVm == null)
        return;
      this.ApuCatalogGrid.SelectedItem = (object) apuCatalogVm;
      this.ApuCatalogGrid.ScrollIntoView((object) apuCatalogVm);
    }

    private void OnExportApusFromCatalogBrowser()
    {
      try
      {
        string str1 = (this.ProjectNameTextBox.Text ?? "catalogo_apus").Trim().Replace(' ', '_') + ".apu";
        SaveFileDialog saveFileDialog = new SaveFileDialog()
        {
          Title = "Exportar APUs (intercambio)",
          Filter = "Archivo APU (*.apu)|*.apu",
          DefaultExt = ".apu",
          AddExtension = true,
          FileName = string.IsNullOrWhiteSpace(str1) ? "catalogo_apus.apu" : str1
        };
        bool? nullable = saveFileDialog.ShowDialog();
        bool flag = true;
        if (!(nullable.GetValueOrDefault() == flag & nullable.HasValue))
          return;
        ApuPanel.ApuExchangeEnvelope exchangeEnvelope = new ApuPanel.ApuExchangeEnvelope()
        {
          ProjectName = (this.ProjectNameTextBox.Text ?? string.Empty).Trim(),
          ExportedAtUtc = DateTime.UtcNow,
          Apus = this._apus.Select<ApuDefinition, ApuDefinition>(new Func<ApuDefinition, ApuDefinition>(Clone)).ToList<ApuDefinition>()
        };
        string str2 = JsonSerializer.Serialize<ApuPanel.ApuExchangeEnvelope>(exchangeEnvelope, ApuPanel.ExternalJsonOptions);
        using (FileStream destination = File.Create(saveFileDialog.FileName))
        {
          using (ZipArchive zipArchive = new ZipArchive((Stream) destination, ZipArchiveMode.Create, false))
          {
            using (Stream stream = zipArchive.CreateEntry("apus.json", CompressionLevel.Optimal).Open())
            {
              using (StreamWriter streamWriter = new StreamWriter(stream, (Encoding) new UTF8Encoding(false)))
              {
                streamWriter.Write(str2);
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

    private IEnumerable<ApuCatalogBrowserWindow.RowVm> OnImportApusFromCatalogBrowser()
    {
      try
      {
        OpenFileDialog openFileDialog = new OpenFileDialog()
        {
          Title = "Importar APUs (intercambio)",
          Filter = "Archivo APU (*.apu)|*.apu|Todos los archivos (*.*)|*.*",
          CheckFileExists = true
        };
        bool? nullable = openFileDialog.ShowDialog();
        bool flag = true;
        if (!(nullable.GetValueOrDefault() == flag & nullable.HasValue))
          return (IEnumerable<ApuCatalogBrowserWindow.RowVm>) this.BuildCatalogBrowserRows();
        using (FileStream foundation = File.OpenRead(openFileDialog.FileName))
        {
          using (ZipArchive zipArchive = new ZipArchive((Stream) foundation, ZipArchiveMode.Read, false))
          {
            ZipArchiveEntry entry = zipArchive.GetEntry("apus.json");
            if (entry == null)
            {
              this.ApuStatusTextBlock.Text = "Archivo .apu inválido (falta apus.json).";
              return (IEnumerable<ApuCatalogBrowserWindow.RowVm>) this.BuildCatalogBrowserRows();
            }
            using (Stream stream = entry.Open())
            {
              using (StreamReader streamReader = new StreamReader(stream, Encoding.UTF8, true))
              {
                ApuPanel.ApuExchangeEnvelope exchangeEnvelope = JsonSerializer.Deserialize<ApuPanel.ApuExchangeEnvelope>(streamReader.ReadToEnd(), ApuPanel.ExternalJsonOptions);
                if (exchangeEnvelope?.Apus == null || exchangeEnvelope.Apus.Count == 0)
                {
                  this.ApuStatusTextBlock.Text = "No se encontraron APUs para importar.";
                  return (IEnumerable<ApuCatalogBrowserWindow.RowVm>) this.BuildCatalogBrowserRows();
                }
                int num = 0;
                foreach (ApuDefinition apu in exchangeEnvelope.Apus)
                {
                  string normalized = (apu.Codigo ?? string.Empty).Trim();
                  if (!string.IsNullOrWhiteSpace(normalized))
                  {
                    this._apuCatalogService.Upsert(this._apus, Clone(apu), normalized);
                    ++num;
                  }
                }
                this.RefreshApuCatalogGrid();
                this.SaveToDocument((RhinoDoc) null);
                this.Recalculate();
                this.ApuStatusTextBlock.Text = string.Format("APUs importadas: {0}", (object) num);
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
      return (IEnumerable<ApuCatalogBrowserWindow.RowVm>) this.BuildCatalogBrowserRows();
    }

    private List<ApuCatalogBrowserWindow.RowVm> BuildCatalogBrowserRows()
    {
      return this._apus.Select<ApuDefinition, ApuCatalogBrowserWindow.RowVm>((Func<ApuDefinition, ApuCatalogBrowserWindow.RowVm>) (a => new ApuCatalogBrowserWindow.RowVm()
      {
        Code = a.Codigo,
        Name = a.Nombre,
        Unit = a.Unidad,
        SaleValue = ComputeApuSaleValue(a).ToString("N0", (IFormatProvider) ApuPanel.EsCl)
      })).ToList<ApuCatalogBrowserWindow.RowVm>();
    }

    private void LoadApuIntoEditor(string code)
    {
      ApuDefinition byCode = this._apuCatalogService.GetByCode(this._apus, code);
      if (byCode == null)
        return;
      this._selectedApuCode = byCode.Codigo;
      this.ApuCodeTextBox.Text = byCode.Codigo;
      this.ApuNameTextBox.Text = byCode.Nombre;
      this.ApuUnitTextBox.Text = byCode.Unidad;
      this.ApuGgTextBox.Text = byCode.GastosGeneralesPct.ToString("0.##", (IFormatProvider) ApuPanel.EsCl);
      this.ApuUtilTextBox.Text = byCode.UtilidadPct.ToString("0.##", (IFormatProvider) ApuPanel.EsCl);
      this._materials.Clear();
      foreach (ApuResourceItem material in byCode.Materiales)
        this._materials.Add(Clone(material));
      this._equipments.Clear();
      foreach (ApuResourceItem equipment in byCode.Equipos)
        this._equipments.Add(Clone(equipment));
      this._labor.Clear();
      foreach (ApuResourceItem item in byCode.ManoDeObra)
        this._labor.Add(Clone(item));
      this.Recalculate();
    }
}
