/*
 * Handles the itemised piece-budget side of the APU panel. It covers Excel export and import of
 * the takeoff list, clearing the resource grids, pushing piece prices into the budget and into a
 * PresupuestoN table block, editing a card's extras and variable rows, picking APU codes in a
 * dialog, and selecting or zooming the matching Rhino objects. The handlers share the panel's
 * `_takeoff`, `_pieceBudget`, `_budget` and `_budgetNBlocks` collections and the
 * `_activePieceBudgetRow` pointer. Most handlers that change data end with the same sequence:
 * recompute piece rows, refresh views, `SaveToDocument`, then `Recalculate`. That keeps the grids,
 * the stored document state and the totals in step.
 */
using System.Data;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using NorviLin.Core.Dto;
using NorviLin.Core.Services;
using NorviLin.UI.Rendering;
using NorviLin.UI.Windows;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using RhinoObject = Rhino.DocObjects.RhinoObject;
using RhinoRuledSurface = Rhino.Geometry.RuledSurface;

namespace NorviLin.UI.Panels;

public partial class ApuPanel : UserControl
{
    #region Takeoff Excel import/export
    /// <summary>
    /// Writes the takeoff as a one-sheet workbook named "Cubicacion". Any exception from the
    /// dialog, the table build or the write is logged to the Rhino command line and shown as a
    /// status message, so nothing escapes the click handler.
    /// </summary>
    private void OnExportTakeoffExcelClick(object sender, RoutedEventArgs e)
    {
        try
        {
            Microsoft.Win32.SaveFileDialog dialog = new()
            {
                Title = "Exportar hoja de cubicación",
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                DefaultExt = "xlsx",
                FileName = "NorviLin_Cubicacion.xlsx"
            };
            // `ShowDialog` returns a nullable bool, so comparing with `true` treats both a
            // cancelled dialog (false) and a null result as "do nothing".
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            DataTable table = BuildTakeoffExportTable();
            ExportService.WriteXlsxSheets(new Dictionary<string, DataTable> { ["Cubicacion"] = table }, dialog.FileName);
            ApuStatusTextBlock.Text = "Cubicación exportada: " + dialog.FileName;
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"[NorviLin][APU] Error exportando cubicación: {ex}");
            ApuStatusTextBlock.Text = "Error al exportar cubicación.";
        }
    }

    private void OnImportTakeoffExcelClick(object sender, RoutedEventArgs e)
    {
        try
        {
            Microsoft.Win32.OpenFileDialog dialog = new()
            {
                Title = "Importar hoja de cubicación",
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                DefaultExt = "xlsx"
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            // An empty result stops here, before the user is asked anything, so the current
            // takeoff is left untouched.
            List<TakeoffRowVm> imported = ReadTakeoffRowsFromExcel(dialog.FileName);
            if (imported.Count == 0)
            {
                ApuStatusTextBlock.Text = "El archivo no contiene filas válidas de cubicación.";
                return;
            }

            // The three message-box buttons map to three import modes: Yes replaces the list, No
            // merges by Id, and Cancel aborts.
            MessageBoxResult choice = System.Windows.MessageBox.Show(
                "¿Cómo quieres importar la cubicación?\n\nSí = Reemplazar todo\nNo = Fusionar (upsert por ID)\nCancelar = No importar",
                "Importar cubicación",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);
            if (choice == MessageBoxResult.Cancel)
            {
                ApuStatusTextBlock.Text = "Importación cancelada.";
                return;
            }

            if (choice == MessageBoxResult.Yes)
            {
                // In replace mode the imported row objects themselves become the list entries, in
                // file order.
                _takeoff.Clear();
                foreach (TakeoffRowVm row in imported)
                {
                    _takeoff.Add(row);
                }
            }
            else
            {
                // In merge mode, existing rows are indexed by trimmed Id, ignoring case, and rows
                // with a blank Id are not indexed. If two existing rows share an Id under that
                // comparison, `ToDictionary` throws, and the outer catch reports an import error
                // before anything is changed.
                Dictionary<string, TakeoffRowVm> byId = _takeoff
                    .Where(r => !string.IsNullOrWhiteSpace(r.Id))
                    .ToDictionary(r => r.Id.Trim(), StringComparer.OrdinalIgnoreCase);

                foreach (TakeoffRowVm row in imported)
                {
                    // Imported rows with a blank Id cannot match anything, so they are always
                    // appended.
                    string id = (row.Id ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(id))
                    {
                        _takeoff.Add(row);
                        continue;
                    }

                    // A match is updated in place, so the existing object, with its Item and Id,
                    // stays in the list. Only the listed input fields are copied, and the row's
                    // own `Recalculate` then refreshes its derived volume, steel and formwork
                    // totals.
                    if (byId.TryGetValue(id, out TakeoffRowVm? existing))
                    {
                        existing.SourceObjectId = row.SourceObjectId;
                        existing.Elemento = row.Elemento;
                        existing.A = row.A;
                        existing.B = row.B;
                        existing.H = row.H;
                        existing.Cantidad = row.Cantidad;
                        existing.VolumeMode = row.VolumeMode;
                        existing.VolumenManual = row.VolumenManual;
                        existing.FeMode = row.FeMode;
                        existing.RatioKgM3 = row.RatioKgM3;
                        existing.FeKgUnit = row.FeKgUnit;
                        existing.FeModel3D = row.FeModel3D;
                        existing.UseImportedComputed = row.UseImportedComputed;
                        existing.IsLinkedToCosteo = row.IsLinkedToCosteo;
                        existing.IsSummaryRow = row.IsSummaryRow;
                        existing.Recalculate();
                    }
                    else
                    {
                        // A new Id is also added to the index. A later row in the same file with
                        // that Id (say "P-7" twice) then updates the row just added instead of
                        // appending a second one.
                        _takeoff.Add(row);
                        byId[id] = row;
                    }
                }
            }

            // Both modes converge here: renumber and normalise identities, redraw the grid, update
            // the summary, persist, and recalculate. The reported count is the number of rows read
            // from the file, not the number added.
            NormalizeTakeoffIdentity();
            TakeoffGrid.Items.Refresh();
            UpdateTakeoffSummaryUi();
            SaveToDocument();
            Recalculate();
            ApuStatusTextBlock.Text = $"Cubicación importada ({imported.Count} fila(s)).";
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"[NorviLin][APU] Error importando cubicación: {ex}");
            ApuStatusTextBlock.Text = "Error al importar cubicación.";
        }
    }
    #endregion

    #region Resource grids (delete row from context menu)
    private void ClearResourceSelections()
    {
        ClearGridSelection(MaterialsGrid);
        ClearGridSelection(EquipmentsGrid);
        ClearGridSelection(LaborGrid);
    }

    /// <summary>
    /// Commits any pending cell edit and then the row edit, so a value still being typed is kept
    /// rather than discarded. If committing throws, the edits are cancelled instead, and errors
    /// from cancelling are ignored so the selection can still be cleared.
    /// </summary>
    private static void ClearGridSelection(DataGrid grid)
    {
        if (grid == null) return;
        try
        {
            grid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
            grid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
        }
        catch
        {
            try
            {
                grid.CancelEdit(DataGridEditingUnit.Cell);
                grid.CancelEdit(DataGridEditingUnit.Row);
            }
            catch { }
        }

        // Clears every kind of selection the grid keeps: selected items, selected cells and the
        // current cell. Nothing stays highlighted or focused for keyboard input.
        grid.UnselectAll();
        grid.SelectedItem = null;
        grid.SelectedCells.Clear();
        grid.CurrentCell = default;
    }

    /// <summary>
    /// Removing a takeoff row runs the same renumber, refresh, save and recalculate sequence as an
    /// import.
    /// </summary>
    private void RemoveTakeoffRow(TakeoffRowVm row)
    {
        _takeoff.Remove(row);
        NormalizeTakeoffIdentity();
        TakeoffGrid.Items.Refresh();
        UpdateTakeoffSummaryUi();
        SaveToDocument();
        Recalculate();
    }
    #endregion

    /// <summary>
    /// Appends one budget line per piece, keyed by its name, or by its takeoff Id when the name is
    /// blank. For example, Pieza "" with TakeoffId "TK-3" gives the key "TK-3". Rows whose key is
    /// blank or already present as a `PieceKey` in the budget are skipped, so clicking again adds
    /// nothing new.
    /// </summary>
    private void OnExportPieceBudgetClick(object sender, RoutedEventArgs e)
    {
        RecalculatePieceBudgetRows();
        foreach (PieceBudgetRowVm row in _pieceBudget)
        {
            string key = (row.Pieza ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(key))
            {
                key = (row.TakeoffId ?? string.Empty).Trim();
            }

            // The duplicate check scans `_budget` as it grows inside this loop. Two pieces named
            // "Viga", with any difference in case, therefore produce only one budget line.
            if (string.IsNullOrWhiteSpace(key) || _budget.Any(b => string.Equals((b.PieceKey ?? string.Empty).Trim(), key, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // Both quantity fields hold the piece count and the unit is fixed to "und". The price
            // is the per-piece `PrecioUnitarioItem` that the recompute call above just filled in.
            _budget.Add(new BudgetRowVm(new ApuBudgetLine
            {
                Descripcion = key,
                Unidad = "und",
                Cantidad = row.CantidadPiezas,
                CantidadBase = row.CantidadPiezas,
                PrecioUnitario = row.PrecioUnitarioItem,
                Origen = "Piezas",
                PieceKey = key
            }));
        }

        NormalizeBudgetIdentity();
        BudgetGrid.Items.Refresh();
        SaveToDocument();
        Recalculate();
        ApuStatusTextBlock.Text = "Presupuesto desde piezas exportado.";
    }

    /// <summary>
    /// Appends a table block to PresupuestoN that reads live from the "Itemizado" source and shows
    /// every row, with weight and volume columns off. It does not check for an existing block, so
    /// each click adds another one.
    /// </summary>
    private void OnSendPieceBudgetToBudgetNClick(object sender, RoutedEventArgs e)
    {
        RecalculatePieceBudgetRows();
        if (_pieceBudget.Count == 0)
        {
            ApuStatusTextBlock.Text = "No hay piezas en Itemizado para enviar a PresupuestoN.";
            return;
        }

        BudgetNBlockVm tableBlock = new(CosteoPdfSectionKind.Tabla);
        tableBlock.TableLayout.DataSource = "Itemizado";
        tableBlock.TableLayout.RowMode = "All";
        tableBlock.TableLayout.LiveSource = true;
        tableBlock.TableLayout.ShowItem = true;
        tableBlock.TableLayout.ShowOrigin = true;
        tableBlock.TableLayout.ShowPiece = true;
        tableBlock.TableLayout.ShowQuantity = true;
        tableBlock.TableLayout.ShowUnitPrice = true;
        tableBlock.TableLayout.ShowTotal = true;
        tableBlock.TableLayout.ShowWeight = false;
        tableBlock.TableLayout.ShowVolume = false;

        // The new block is only added, the header updated and the state saved. No budget totals
        // are recalculated here.
        _budgetNBlocks.Add(tableBlock);
        UpdateBudgetNHeader();
        SaveToDocument();
        ApuStatusTextBlock.Text = "Tabla de Itemizado enviada al final de PresupuestoN. Puedes abrir esa pestaña cuando quieras revisar el módulo.";
    }

    /// <summary>
    /// Targets the active card first, then the grid's selected row. The new extra is numbered from
    /// the current count, so a row with 2 extras gets "Adicional 3". It defaults to the first known
    /// APU code, or an empty code when there is none.
    /// </summary>
    private void OnAddPieceExtraClick(object sender, RoutedEventArgs e)
    {
        PieceBudgetRowVm? row = _activePieceBudgetRow ?? PieceBudgetGrid.SelectedItem as PieceBudgetRowVm;
        if (row is null)
        {
            ApuStatusTextBlock.Text = "Selecciona una pieza en Itemizado.";
            return;
        }

        row.Extras.Add(new ApuPieceBudgetExtra
        {
            Nombre = $"Adicional {row.Extras.Count + 1}",
            CantidadUnitaria = 1.0,
            Unidad = "und",
            ApuCodigo = _apuCodes.FirstOrDefault() ?? string.Empty
        });

        RecalculatePieceBudgetRows();
        RefreshPieceBudgetViews();
        SaveToDocument();
        Recalculate();
        ApuStatusTextBlock.Text = $"Adicional agregado a '{row.Pieza}'.";
    }

    /// <summary>
    /// Needs both a target piece and a selected extra in the extras grid. The extra is removed from
    /// that piece's `Extras` list by reference.
    /// </summary>
    private void OnRemovePieceExtraClick(object sender, RoutedEventArgs e)
    {
        PieceBudgetRowVm? row = _activePieceBudgetRow ?? PieceBudgetGrid.SelectedItem as PieceBudgetRowVm;
        ApuPieceBudgetExtra? extra = PieceExtrasGrid.SelectedItem as ApuPieceBudgetExtra;
        if (row is null || extra is null)
        {
            ApuStatusTextBlock.Text = "Selecciona un adicional para quitar.";
            return;
        }

        row.Extras.Remove(extra);
        RecalculatePieceBudgetRows();
        RefreshPieceBudgetViews();
        SaveToDocument();
        Recalculate();
    }

    /// <summary>
    /// Keeps the active piece and the extras grid's source pointing at the same row. With no
    /// selection, both are cleared.
    /// </summary>
    private void OnPieceBudgetSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (PieceBudgetGrid.SelectedItem is PieceBudgetRowVm row)
        {
            _activePieceBudgetRow = row;
            PieceExtrasGrid.ItemsSource = row.Extras;
        }
        else
        {
            _activePieceBudgetRow = null;
            PieceExtrasGrid.ItemsSource = null;
        }
    }

    /// <summary>
    /// The work is queued on the dispatcher because `CellEditEnding` fires before the edited value
    /// is pushed to the bound object. Running later lets the recompute see the new value.
    /// </summary>
    private void OnPieceExtrasCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            RecalculatePieceBudgetRows();
            RefreshPieceBudgetViews();
            SaveToDocument();
            Recalculate();
        }));
    }

    /// <summary>
    /// The same deferral is used for the piece grid, for the same reason.
    /// </summary>
    private void OnPieceBudgetGridCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            RecalculatePieceBudgetRows();
            RefreshPieceBudgetViews();
            SaveToDocument();
            Recalculate();
        }));
    }

    /// <summary>
    /// Card fields carry their piece row in `Tag`. Other senders are ignored, and the row becomes
    /// the active one before recomputing.
    /// </summary>
    private void OnPieceCardFieldLostFocus(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not PieceBudgetRowVm row)
        {
            return;
        }

        _activePieceBudgetRow = row;
        RecalculatePieceBudgetRows();
        RefreshPieceBudgetViews();
        SaveToDocument();
        Recalculate();
    }

    /// <summary>
    /// Lists every APU with its code, name, unit and sale value rounded to a whole number, then
    /// shows the picker as a dialog. Returns the trimmed chosen code, or null when the dialog is
    /// cancelled or nothing is chosen.
    /// </summary>
    private string? PickApuCode(string? currentCode)
    {
        List<ApuCodePickerWindow.RowVm> rows = _apus
            .Select(a => new ApuCodePickerWindow.RowVm
            {
                Code = a.Codigo,
                Name = a.Nombre,
                Unit = a.Unidad,
                SaleValue = Math.Round(ComputeApuSaleValue(a)).ToString("N0", EsCl)
            })
            .ToList();

        ApuCodePickerWindow win = new(rows, currentCode);
        // Parents the dialog to Rhino's main window when a handle exists, so it stays on top of
        // Rhino. If setting the owner fails, the dialog is still shown without one.
        nint owner = RhinoApp.MainWindowHandle();
        if (owner != nint.Zero)
        {
            try { new WindowInteropHelper(win).Owner = owner; } catch { /* no-owner fallback ok */ }
        }

        win.ShowInTaskbar = false;
        win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        return win.ShowDialog() == true && !string.IsNullOrWhiteSpace(win.SelectedCode)
            ? win.SelectedCode.Trim()
            : null;
    }

    /// <summary>
    /// Ignored while `_loading` is set. The variable row arrives through `Tag`, and its owning
    /// card, found by reference, becomes active; a variable with no owner can still be given a
    /// code. A cancelled pick changes nothing.
    /// </summary>
    private void OnPickPieceVariableApuClick(object sender, RoutedEventArgs e)
    {
        if (_loading)
        {
            return;
        }

        if ((sender as FrameworkElement)?.Tag is not PieceVariableRowVm variable)
        {
            return;
        }

        PieceBudgetRowVm? owner = _pieceBudget.FirstOrDefault(r => r.VariableRows.Contains(variable));
        if (owner is not null)
        {
            _activePieceBudgetRow = owner;
        }

        string? picked = PickApuCode(variable.ApuCodigo);
        if (string.IsNullOrWhiteSpace(picked))
        {
            return;
        }

        variable.ApuCodigo = picked;
        RecalculatePieceBudgetRows();
        RefreshPieceBudgetViews();
        SaveToDocument();
        Recalculate();
    }

    /// <summary>
    /// Only fills in the draft code shown on the card. Nothing is saved or recalculated, because
    /// the draft only counts once it is confirmed.
    /// </summary>
    private void OnPickPieceExtraApuClick(object sender, RoutedEventArgs e)
    {
        if (_loading)
        {
            return;
        }
        if ((sender as FrameworkElement)?.Tag is not PieceBudgetRowVm row)
        {
            return;
        }

        _activePieceBudgetRow = row;
        string? picked = PickApuCode(row.DraftExtraApuCodigo);
        if (string.IsNullOrWhiteSpace(picked))
        {
            return;
        }

        row.DraftExtraApuCodigo = picked;
        RefreshPieceBudgetViews();
    }
    #region Itemizado UX helpers
    /// <summary>
    /// A click on a card header selects the piece's model objects, and a double click zooms to them
    /// instead. Clicks that start inside a button or checkbox are left alone, so those controls
    /// keep working. `Handled` is set so the click does not also reach parent elements.
    /// </summary>
    private void OnItemizedHeaderMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not PieceBudgetRowVm row)
        {
            return;
        }

        if (FindParent<Button>(e.OriginalSource as System.Windows.DependencyObject) is not null ||
            FindParent<CheckBox>(e.OriginalSource as System.Windows.DependencyObject) is not null)
        {
            return;
        }

        // A piece with neither a parsable source id nor a named Rhino object yields no ids, and
        // only a status message is shown.
        List<Guid> ids = GetItemizedPieceObjectIds(row);
        if (ids.Count == 0)
        {
            ApuStatusTextBlock.Text = "La pieza no tiene un objeto asociado en el modelo.";
            return;
        }

        if (e.ClickCount >= 2)
        {
            ZoomItemizedPieceObjects(ids);
            e.Handled = true;
            return;
        }

        SelectItemizedPieceObjects(ids);
        ApuStatusTextBlock.Text = $"Seleccionada la pieza '{row.Pieza}' en el modelo.";
        e.Handled = true;
    }

    /// <summary>
    /// Acts only when the sender's `Tag` is exactly "ItemizedToggleButton", compared ordinally.
    /// That keeps other elements sharing this handler from toggling the card.
    /// </summary>
    private void OnToggleItemizedDetailsClick(object sender, RoutedEventArgs e)
    {
        if (((sender as FrameworkElement)?.Tag as string)?.Equals("ItemizedToggleButton", StringComparison.Ordinal) != true)
        {
            return;
        }

        if ((sender as FrameworkElement)?.DataContext is not PieceBudgetRowVm row)
        {
            return;
        }

        row.IsDetailsExpanded = !row.IsDetailsExpanded;
        UpdateItemizedToggleAllButtonState();
        e.Handled = true;
    }

    /// <summary>
    /// If any card is collapsed, all cards are expanded. Only when every card is already open are
    /// they all collapsed.
    /// </summary>
    private void OnToggleAllPieceBudgetCardsClick(object sender, RoutedEventArgs e)
    {
        if (_pieceBudget.Count == 0)
        {
            return;
        }

        bool expand = _pieceBudget.Any(row => !row.IsDetailsExpanded);
        SetAllPieceBudgetCardsExpanded(expand);
        UpdateItemizedToggleAllButtonState();
        e.Handled = true;
    }

    /// <summary>
    /// Removes every checked card at once, then clears the active card, since it may have been one
    /// of them. Budget combos are rebuilt because the list of pieces has changed.
    /// </summary>
    private void OnClearSelectedPieceBudgetCardsClick(object sender, RoutedEventArgs e)
    {
        List<PieceBudgetRowVm> selected = _pieceBudget.Where(row => row.IsSelected).ToList();
        if (selected.Count == 0)
        {
            ApuStatusTextBlock.Text = "Selecciona una o más tarjetas para limpiar.";
            return;
        }

        foreach (PieceBudgetRowVm row in selected)
        {
            _pieceBudget.Remove(row);
        }

        _activePieceBudgetRow = null;
        RecalculatePieceBudgetRows();
        RefreshPieceBudgetViews();
        ConfigureBudgetCombos();
        SaveToDocument();
        Recalculate();
        ApuStatusTextBlock.Text = selected.Count == 1
            ? "Tarjeta eliminada."
            : $"{selected.Count} tarjetas eliminadas.";
        e.Handled = true;
    }

    /// <summary>
    /// Checks every card when at least one is unchecked, and otherwise unchecks them all. An empty
    /// list gives `selectAll` false and does nothing.
    /// </summary>
    private void OnSelectAllPieceBudgetCardsClick(object sender, RoutedEventArgs e)
    {
        bool selectAll = _pieceBudget.Count > 0 && _pieceBudget.Any(row => !row.IsSelected);
        foreach (PieceBudgetRowVm row in _pieceBudget)
        {
            row.IsSelected = selectAll;
        }

        UpdateItemizedSelectionButtonState();
        e.Handled = true;
    }

    /// <summary>
    /// Each keystroke stores the latest text and restarts the timer. The filter is applied once,
    /// after typing pauses, instead of on every character.
    /// </summary>
    private void OnPieceBudgetSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox tb)
        {
            return;
        }

        _pendingPieceBudgetCardFilterText = tb.Text ?? string.Empty;
        _pieceBudgetSearchDebounceTimer.Stop();
        _pieceBudgetSearchDebounceTimer.Start();
    }

    /// <summary>
    /// Same as the grid's add-extra action, but the piece comes from the card's `Tag` and no status
    /// text is set.
    /// </summary>
    private void OnAddPieceExtraFromCardClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not PieceBudgetRowVm row)
        {
            return;
        }

        _activePieceBudgetRow = row;
        row.Extras.Add(new ApuPieceBudgetExtra
        {
            Nombre = $"Adicional {row.Extras.Count + 1}",
            CantidadUnitaria = 1.0,
            Unidad = "und",
            ApuCodigo = _apuCodes.FirstOrDefault() ?? string.Empty
        });

        RecalculatePieceBudgetRows();
        RefreshPieceBudgetViews();
        SaveToDocument();
        Recalculate();
    }

    /// <summary>
    /// Turns the card's draft fields into a confirmed "Adicional" variable row. A blank name
    /// becomes "Adicional n", where n is one more than the `Extras` count. A quantity of zero or
    /// less becomes 1.0, and a blank APU code falls back to the first known code.
    /// </summary>
    private void OnConfirmPieceExtraFromCardClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not PieceBudgetRowVm row)
        {
            return;
        }

        string nombre = (row.DraftExtraNombre ?? string.Empty).Trim();
        string unidad = string.IsNullOrWhiteSpace(row.DraftExtraUnidad) ? "und" : row.DraftExtraUnidad.Trim();
        string apu = (row.DraftExtraApuCodigo ?? string.Empty).Trim();
        double cantidad = ParseDouble(row.DraftExtraCantidad);

        if (string.IsNullOrWhiteSpace(nombre))
        {
            nombre = $"Adicional {row.Extras.Count + 1}";
        }
        if (cantidad <= 0.0)
        {
            cantidad = 1.0;
        }
        if (string.IsNullOrWhiteSpace(apu))
        {
            apu = _apuCodes.FirstOrDefault() ?? string.Empty;
        }

        _activePieceBudgetRow = row;
        // The extra goes into `VariableRows`, not into `Extras`. `ComputeUnitPrice` rebuilds
        // `Extras` from the non-core variable rows.
        row.VariableRows.Add(new PieceVariableRowVm
        {
            Tipo = "Adicional",
            Nombre = nombre,
            Cantidad = cantidad,
            Unidad = unidad,
            ApuCodigo = apu
        });

        // Resets the draft to its defaults. The quantity text uses the same two-decimal form that
        // the draft setter produces.
        row.DraftExtraNombre = string.Empty;
        row.DraftExtraCantidad = "1,00";
        row.DraftExtraUnidad = "und";
        row.DraftExtraApuCodigo = _apuCodes.FirstOrDefault() ?? string.Empty;

        RecalculatePieceBudgetRows();
        RefreshPieceBudgetViews();
        SaveToDocument();
        Recalculate();
        ApuStatusTextBlock.Text = $"Adicional confirmado en '{row.Pieza}'.";
    }

    /// <summary>
    /// The extra arrives through `Tag`, and its owning card is found by reference among all cards.
    /// An extra that belongs to no card is ignored.
    /// </summary>
    private void OnRemovePieceExtraFromCardClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not ApuPieceBudgetExtra extra)
        {
            return;
        }

        PieceBudgetRowVm? owner = _pieceBudget.FirstOrDefault(r => r.Extras.Contains(extra));
        if (owner is null)
        {
            return;
        }

        _activePieceBudgetRow = owner;
        owner.Extras.Remove(extra);
        RecalculatePieceBudgetRows();
        RefreshPieceBudgetViews();
        SaveToDocument();
        Recalculate();
    }

    /// <summary>
    /// Context-menu entries reuse the card handler, which depends only on `Tag`.
    /// </summary>
    private void OnRemovePieceExtraFromContextClick(object sender, RoutedEventArgs e)
    {
        OnRemovePieceExtraFromCardClick(sender, e);
    }

    /// <summary>
    /// Unchecks the removed row so it no longer counts as selected if it is ever reused, and clears
    /// the active card.
    /// </summary>
    private void OnRemovePieceBudgetRowFromCardClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not PieceBudgetRowVm row)
        {
            return;
        }

        _pieceBudget.Remove(row);
        row.IsSelected = false;
        _activePieceBudgetRow = null;
        RecalculatePieceBudgetRows();
        RefreshPieceBudgetViews();
        ConfigureBudgetCombos();
        SaveToDocument();
        Recalculate();
        ApuStatusTextBlock.Text = "Fila de cubicación quitada.";
    }

    /// <summary>
    /// Any variable field that loses focus triggers the full recompute and save, whichever row it
    /// belongs to.
    /// </summary>
    private void OnVariableFieldLostFocus(object sender, RoutedEventArgs e)
    {
        RecalculatePieceBudgetRows();
        RefreshPieceBudgetViews();
        SaveToDocument();
        Recalculate();
    }

    /// <summary>
    /// The removed row is also untracked, so the panel stops following changes from an object that
    /// is no longer in any card.
    /// </summary>
    private void OnRemoveVariableRowFromContextClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not PieceVariableRowVm variable)
        {
            return;
        }

        PieceBudgetRowVm? owner = _pieceBudget.FirstOrDefault(r => r.VariableRows.Contains(variable));
        if (owner is null)
        {
            return;
        }

        owner.VariableRows.Remove(variable);
        UntrackPieceVariableRow(variable);
        RecalculatePieceBudgetRows();
        RefreshPieceBudgetViews();
        SaveToDocument();
        Recalculate();
    }

    /// <summary>
    /// Prefers the piece's stored source object id. Only when that is missing or unparsable does it
    /// fall back to looking up Rhino objects named like the piece. The set removes duplicate ids.
    /// </summary>
    private List<Guid> GetItemizedPieceObjectIds(PieceBudgetRowVm row)
    {
        HashSet<Guid> ids = [];
        if (TryParseObjectId(row.SourceObjectId, out Guid objectId))
        {
            ids.Add(objectId);
        }

        if (ids.Count == 0)
        {
            foreach (Guid found in FindRhinoObjectIdsByName(row.Pieza))
            {
                ids.Add(found);
            }
        }

        return ids.ToList();
    }

    /// <summary>
    /// Empty ids and duplicates are dropped. The current Rhino selection is replaced, and the
    /// highlight conduit gets the same list before the objects are selected and the views redrawn.
    /// An empty list therefore just clears the selection.
    /// </summary>
    private void SelectItemizedPieceObjects(IEnumerable<Guid> ids)
    {
        List<Guid> list = [.. ids.Where(id => id != Guid.Empty).Distinct()];
        RhinoDoc? doc = RhinoDoc.ActiveDoc;
        if (doc is null)
        {
            return;
        }

        doc.Objects.UnselectAll();
        _highlightConduit.SetHighlights(list);
        foreach (Guid id in list)
        {
            doc.Objects.Select(id);
        }

        doc.Views.Redraw();
    }

    /// <summary>
    /// Does nothing for an empty id list or when no document is active.
    /// </summary>
    private void ZoomItemizedPieceObjects(IEnumerable<Guid> ids)
    {
        List<Guid> list = [.. ids.Where(id => id != Guid.Empty).Distinct()];
        if (list.Count == 0)
        {
            return;
        }

        RhinoDoc? doc = RhinoDoc.ActiveDoc;
        if (doc is null)
        {
            return;
        }

        // Select the pieces and let Rhino zoom to the selection.
        doc.Objects.UnselectAll();
        foreach (Guid id in list)
        {
            doc.Objects.Select(id);
        }

        // Runs Rhino's own zoom-to-selection command without echoing it to the command line, so it
        // acts on the objects selected just above.
        RhinoApp.RunScript("_Zoom _Selected", echo: false);
        doc.Views.Redraw();
        ApuStatusTextBlock.Text = $"Zoom a {list.Count} objeto(s) desde Itemizado.";
    }

    /// <summary>
    /// Walks up the visual tree starting with the element itself, and returns the first ancestor of
    /// type T, or null at the root.
    /// </summary>
    private static T? FindParent<T>(System.Windows.DependencyObject? dependencyObject) where T : System.Windows.DependencyObject
    {
        System.Windows.DependencyObject? current = dependencyObject;
        while (current is not null)
        {
            if (current is T match)
            {
                return match;
            }

            current = System.Windows.Media.VisualTreeHelper.GetParent(current);
        }

        return null;
    }
    #endregion
}
