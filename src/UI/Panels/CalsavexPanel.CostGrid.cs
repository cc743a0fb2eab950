/*
 * Handles mouse and context-menu interaction on the cost grid and fills the grid from an object
 * search in the active Rhino document. A mouse-down stores the clicked column header and row id in
 * shared fields, which the quantity preview reads later. A right-click stores a separate context
 * row and header, and these drive which menu items are enabled, the sorting and the group
 * selection. Sorting and searching both replace _costItems with a new list, bind it as the grid's
 * ItemsSource and call Items.Refresh. Selection changes reach Rhino through the highlight and
 * select helpers, and each path ends with UpdateCostState.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using ComboBox = System.Windows.Controls.ComboBox;
using DataGrid = System.Windows.Controls.DataGrid;
using MenuItem = System.Windows.Controls.MenuItem;
using NorviLin.Core.Services;
using NorviLin.Core.Dto;
using OpenXmlAlignment = DocumentFormat.OpenXml.Spreadsheet.Alignment;
using OpenXmlWorkbook = DocumentFormat.OpenXml.Spreadsheet.Workbook;
using OpenXmlColors = DocumentFormat.OpenXml.Spreadsheet.Colors;
using OpenXmlColor = DocumentFormat.OpenXml.Spreadsheet.Color;
using OpenXmlColumn = DocumentFormat.OpenXml.Spreadsheet.Column;
using OpenXmlColumns = DocumentFormat.OpenXml.Spreadsheet.Columns;
using OpenXmlSheet = DocumentFormat.OpenXml.Spreadsheet.Sheet;
using OpenXmlFill = DocumentFormat.OpenXml.Spreadsheet.Fill;
using OpenXmlFonts = DocumentFormat.OpenXml.Spreadsheet.Fonts;
using OpenXmlFont = DocumentFormat.OpenXml.Spreadsheet.Font;
using OpenXmlFills = DocumentFormat.OpenXml.Spreadsheet.Fills;
using OpenXmlBorder = DocumentFormat.OpenXml.Spreadsheet.Border;
using OpenXmlBorders = DocumentFormat.OpenXml.Spreadsheet.Borders;
using OpenXmlCellFormat = DocumentFormat.OpenXml.Spreadsheet.CellFormat;
using OpenXmlCellFormats = DocumentFormat.OpenXml.Spreadsheet.CellFormats;
using OpenXmlVerticalAlignmentValues = DocumentFormat.OpenXml.Spreadsheet.VerticalAlignmentValues;
using OpenXmlLeftBorder = DocumentFormat.OpenXml.Spreadsheet.LeftBorder;
using OpenXmlRightBorder = DocumentFormat.OpenXml.Spreadsheet.RightBorder;
using OpenXmlTopBorder = DocumentFormat.OpenXml.Spreadsheet.TopBorder;
using OpenXmlBottomBorder = DocumentFormat.OpenXml.Spreadsheet.BottomBorder;
using OpenXmlPatternValues = DocumentFormat.OpenXml.Spreadsheet.PatternValues;
using OpenXmlBorderStyleValues = DocumentFormat.OpenXml.Spreadsheet.BorderStyleValues;
using OpenXmlCell = DocumentFormat.OpenXml.Spreadsheet.Cell;
using OpenXmlRow = DocumentFormat.OpenXml.Spreadsheet.Row;
using OpenXmlSheetData = DocumentFormat.OpenXml.Spreadsheet.SheetData;
using OpenXmlCellFormula = DocumentFormat.OpenXml.Spreadsheet.CellFormula;
using OpenXmlSharedStringItem = DocumentFormat.OpenXml.Spreadsheet.SharedStringItem;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.Render;
using Rhino.UI;
using SharpGLTF.Schema2;

namespace NorviLin.UI.Panels
{
    public partial class CalsavexPanel : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Returns false with no side effects unless the last click was on a quantity column of a
        /// row that has a quantity value and at least one linked id or reference. Otherwise it
        /// highlights the union of the preselected ids and the row's linked ids, then selects the
        /// preselected objects plus any references. For example, preselected {a,b} and linked ids
        /// {b,c} highlight a, b and c, but only a and b are selected.
        /// </summary>
        private bool TryPreviewCostQuantiaArmaduras(IReadOnlyCollection<Guid> preselectedIds)
        {
            // The header passes if it equals either literal or contains "Cuant" in any case. A
            // null header fails all three tests because the null-conditional IndexOf yields null,
            // and null >= 0 is false.
            if (!string.Equals(_costLastClickedHeader, "Cuant\u00C3\u00ADa", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(_costLastClickedHeader, "Cuantia [Kg/M3]", StringComparison.OrdinalIgnoreCase)
                && !(_costLastClickedHeader?.IndexOf("Cuant", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                return false;
            }

            if (_costLastClickedItemId == null)
            {
                return false;
            }

            var item = _costItems.FirstOrDefault(x => x.Id == _costLastClickedItemId.Value);
            if (item == null)
            {
                return false;
            }

            // A row needs both a quantity value and something to show; linked ids alone or
            // references alone are enough.
            if (!item.QuantiaKgM3.HasValue || (item.QuantiaArmIds.Count == 0 && item.QuantiaArmRefs.Count == 0))
            {
                return false;
            }

            // The HashSet merges the preselected and linked ids so an id found in both lists is
            // passed to the highlighter only once.
            var toSelect = new HashSet<Guid>(preselectedIds);
            foreach (var id in item.QuantiaArmIds)
            {
                toSelect.Add(id);
            }

            UpdateHighlightsByIds(toSelect.ToList());
            // Linked ids are highlighted but not selected, while references are added to the
            // current selection without replacing it.
            SelectObjectsByIds(preselectedIds);
            if (item.QuantiaArmRefs.Count > 0)
            {
                SelectArmSelectionRefs(item.QuantiaArmRefs, replaceSelection: false);
            }

            // The status shows the larger of the two list counts, not their sum: 3 references and
            // 5 ids give "Arm:5".
            var armCount = Math.Max(item.QuantiaArmRefs.Count, item.QuantiaArmIds.Count);
            CostStatusTextBlock.Text = $"F:{_costItems.Count} | Sel:{preselectedIds.Count} | Arm:{armCount}";
            return true;
        }

        /// <summary>
        /// A double-click on the "Item" column zooms to that row's object. A double-click anywhere
        /// else selects, in Rhino, the objects of all selected grid rows, provided there are some
        /// and a document is active.
        /// </summary>
        private void OnCostGridMouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var cell = FindParentControl<DataGridCell>(e.OriginalSource as DependencyObject);

            if (cell?.DataContext is CostItem item)
            {
                var header = SpanishHeader(cell.Column?.Header);
                if (string.Equals(header, "Item", StringComparison.OrdinalIgnoreCase))
                {
                    ZoomToCostResult(item);
                    e.Handled = true;
                    return;
                }
            }

            var preselectedIds = GetSelectedCostRowIds();
            if (preselectedIds.Count == 0)
            {
                return;
            }

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                return;
            }

            // The selection is cleared first so the Rhino selection matches exactly the grid rows;
            // ids that FindId cannot resolve are skipped.
            doc.Objects.UnselectAll();

            foreach (var id in preselectedIds)
            {
                var obj = doc.Objects.FindId(id);
                obj?.Select(true);
            }

            doc.Views.Redraw();
            UpdateCostState("Seleccion en modelo actualizada.", preselectedIds);
        }

        /// <summary>
        /// Selects only the row's object and zooms the active view to it, reporting in the status
        /// text when there is no document or the object is gone.
        /// </summary>
        private void ZoomToCostResult(CostItem item)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                CostStatusTextBlock.Text = "No hay documento activo en Rhino.";
                return;
            }

            var obj = doc.Objects.FindId(item.Id);
            if (obj == null || obj.IsDeleted)
            {
                CostStatusTextBlock.Text = "No se encontro el objeto en el modelo.";
                return;
            }

            doc.Objects.UnselectAll();
            obj.Select(true);

            var view = doc.Views.ActiveView;
            // Missing geometry gives BoundingBox.Empty, which is not valid, so that case and a
            // missing view both take the command-based zoom below.
            var bbox = obj.Geometry?.GetBoundingBox(accurate: true) ?? BoundingBox.Empty;
            if (view != null && bbox.IsValid)
            {
                view.ActiveViewport.ZoomBoundingBox(bbox);
                view.Redraw();
            }
            else
            {
                // The fallback runs Rhino's zoom-to-selected command on the object selected just
                // above.
                RhinoApp.RunScript("_Zoom _Selected", echo: false);
                doc.Views.Redraw();
            }

            UpdateCostState($"Zoom a: {item.Name}", new[] { item.Id });
        }

        /// <summary>
        /// The preview event runs before the grid handles the click, so the header and row id are
        /// stored before the double-click and quantity-preview code reads them.
        /// </summary>
        private void OnCostGridPreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var cell = FindParentControl<DataGridCell>(e.OriginalSource as DependencyObject);
            if (cell != null)
            {
                _costLastClickedHeader = SpanishHeader(cell.Column?.Header);
                _costLastClickedItemId = (cell.DataContext as CostItem)?.Id;
            }

            // A click that does not count as a cell click clears the stored click state, the grid
            // selection, the highlights and the Rhino selection.
            var isClickOnCell = IsClickOnDataGridCell(e.OriginalSource);
            if (isClickOnCell)
            {
                return;
            }

            _costLastClickedHeader = null;
            _costLastClickedItemId = null;
            CostGrid.SelectedItems.Clear();
            CostGrid.SelectedCells.Clear();
            CostGrid.SelectedItem = null;
            UpdateHighlightsByIds(Array.Empty<Guid>());
            ClearRhinoSelection();
            UpdateCostState(null, null);
        }

        /// <summary>
        /// Stores the right-clicked row and header for the context menu; a right-click outside any
        /// cell clears both, so the menu items that depend on them are disabled.
        /// </summary>
        private void OnCostGridPreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var cell = FindParentControl<DataGridCell>(e.OriginalSource as DependencyObject);
            if (cell == null)
            {
                _costContextItem = null;
                _costContextHeader = null;
                return;
            }

            _costContextItem = cell.DataContext as CostItem;
            _costContextHeader = SpanishHeader(cell.Column?.Header);

            if (_costContextItem != null)
            {
                // The right-clicked row becomes the current row so menu commands act on it; the
                // Contains check keeps it from being added twice to a multi-row selection.
                CostGrid.SelectedItem = _costContextItem;
                if (!CostGrid.SelectedItems.Contains(_costContextItem))
                {
                    CostGrid.SelectedItems.Add(_costContextItem);
                }
            }
        }

        /// <summary>
        /// Group selection needs a row under the "X | Y" column, sorting needs a row and a
        /// non-blank header, and resetting the order needs at least one row.
        /// </summary>
        private void OnCostGridContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            var isNameRatioCell = string.Equals(_costContextHeader, "X | Y", StringComparison.OrdinalIgnoreCase);
            CostSelectGroupMenuItem.IsEnabled = _costContextItem != null && isNameRatioCell;

            var canSort = _costContextItem != null && !string.IsNullOrWhiteSpace(_costContextHeader);
            CostSortAscMenuItem.IsEnabled = canSort;
            CostSortDescMenuItem.IsEnabled = canSort;
            CostSortResetMenuItem.IsEnabled = _costItems.Count > 0;
        }

        private void OnCostSortAscendingClick(object sender, RoutedEventArgs e)
        {
            ApplyCostSort(_costContextHeader, ascending: true);
        }

        private void OnCostSortDescendingClick(object sender, RoutedEventArgs e)
        {
            ApplyCostSort(_costContextHeader, ascending: false);
        }

        private void OnCostSortResetClick(object sender, RoutedEventArgs e)
        {
            if (_costItems.Count == 0)
            {
                return;
            }

            // Restores the order of the ItemNumber values, which RenumberCostItems assigns after
            // each search.
            _costItems = _costItems.OrderBy(i => i.ItemNumber).ToList();
            CostGrid.ItemsSource = _costItems;
            CostGrid.Items.Refresh();
            UpdateCostState("Orden restaurado (Item).", GetSelectedCostRowIds());
        }

        /// <summary>
        /// Sorts the rows by the column named in the header and rebinds the grid; it does nothing
        /// when there are no rows or the header is blank.
        /// </summary>
        private void ApplyCostSort(string header, bool ascending)
        {
            if (_costItems.Count == 0 || string.IsNullOrWhiteSpace(header))
            {
                return;
            }

            Func<CostItem, IComparable> keySelector = (CostItem i) => i.ItemNumber;
            // The switch compares headers exactly and case-sensitively, unlike the menu's header
            // check; any unknown header sorts by item number.
            switch (header)
            {
                case "Item":
                    keySelector = i => i.ItemNumber;
                    break;
                case "Elemento":
                    keySelector = i => i.Name ?? string.Empty;
                    break;
                case "A [cm]":
                    keySelector = i => i.A;
                    break;
                case "B [cm]":
                    keySelector = i => i.B;
                    break;
                case "h [cm]":
                    keySelector = i => i.H;
                    break;
                case "Cant. [und]":
                    keySelector = i => i.Count;
                    break;
                case "Volumen [m3]":
                    keySelector = i => i.VolumeM3;
                    break;
                case "Cuantia [Kg/M3]":
                case "Cuant\u00EDa [Kg/M3]":
                    // A row with no quantity sorts as double.MinValue, so it comes first when
                    // ascending and last when descending.
                    keySelector = i => i.QuantiaKgM3 ?? double.MinValue;
                    break;
                case "X | Y":
                    keySelector = i => i.NameRatio ?? string.Empty;
                    break;
                default:
                    keySelector = i => i.ItemNumber;
                    break;
            }

            // OrderBy and OrderByDescending are stable, so rows with equal keys keep their current
            // relative order.
            _costItems = ascending
                ? _costItems.OrderBy(keySelector).ToList()
                : _costItems.OrderByDescending(keySelector).ToList();

            CostGrid.ItemsSource = _costItems;
            CostGrid.Items.Refresh();
            var direction = ascending ? "ascendente" : "descendente";
            UpdateCostState($"Ordenado por {header} ({direction}).", GetSelectedCostRowIds());
        }

        /// <summary>
        /// Although it is started from the "X | Y" column, it groups rows by Name: every row whose
        /// name matches the context row's name, ignoring case, is selected in the grid, highlighted
        /// and selected in Rhino.
        /// </summary>
        private void OnCostSelectGroupClick(object sender, RoutedEventArgs e)
        {
            if (_costContextItem == null || !string.Equals(_costContextHeader, "X | Y", StringComparison.OrdinalIgnoreCase))
            {
                CostStatusTextBlock.Text = "Selecciona una celda de X | Y.";
                return;
            }

            var name = _costContextItem.Name ?? string.Empty;
            if (string.IsNullOrWhiteSpace(name))
            {
                CostStatusTextBlock.Text = "La fila no tiene nombre para agrupar.";
                return;
            }

            // The grid's current ItemsSource is searched; a null source gives an empty list, which
            // ends in the "no rows" message.
            var items = CostGrid.ItemsSource?.OfType<CostItem>().ToList()
                        ?? new List<CostItem>();
            var group = items.Where(i => string.Equals(i.Name ?? string.Empty, name, StringComparison.OrdinalIgnoreCase))
                             .ToList();

            if (group.Count == 0)
            {
                CostStatusTextBlock.Text = "No se encontraron filas del grupo.";
                return;
            }

            CostGrid.SelectedItems.Clear();
            CostGrid.SelectedCells.Clear();
            foreach (var item in group)
            {
                CostGrid.SelectedItems.Add(item);
            }

            // The first matching row, in the current display order, becomes the grid's current
            // item.
            CostGrid.SelectedItem = group[0];
            UpdateHighlightsByIds(group.Select(item => item.Id).ToList());
            SelectObjectsByIds(group.Select(item => item.Id));
            UpdateCostState($"Grupo seleccionado: {group.Count} fila(s).", group.Select(item => item.Id).ToList());
        }

        /// <summary>
        /// Runs the object search from the filter controls, rebuilds the rows with a quantity
        /// takeoff each, and enables the buttons that need rows; any exception is shown in the
        /// status text.
        /// </summary>
        private void OnCostSearchClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The search stops here when ConfirmCostSearchWhenSummarized returns false.
                if (!ConfirmCostSearchWhenSummarized())
                    return;

                // The undo snapshot is taken before _costResults and _costItems are replaced.
                CapturePanelUndoSnapshot();

                var nameFilters = ParseNameFilters(CostNameFilterTextBox.Text);
                var layerFilter = NormalizeFilter(GetSelectedCostLayerPath());
                var userTextFilter = NormalizeFilter(CostUserTextFilterTextBox.Text);
                var selectedType = GetSelectedCostObjectType();
                var nameExact = CostNameExactCheckBox.IsChecked ?? false;
                var layerContains = CostLayerContainsCheckBox.IsChecked ?? false;

                // With zero or one name filter a single search runs, and with zero filters
                // NameContains is null.
                if (nameFilters.Count <= 1)
                {
                    var criteria = new ObjectSearchCriteria
                    {
                        NameContains = nameFilters.Count == 1 ? nameFilters[0] : null,
                        LayerContains = layerFilter,
                        UserTextContains = userTextFilter,
                        ObjectTypeEquals = selectedType,
                        NameExact = nameExact,
                        LayerUseContains = layerContains
                    };

                    _costResults = _searchService.Search(criteria);
                }
                else
                {
                    // With several name filters, one search runs per filter and the hits are
                    // merged by id, keeping the first hit. An object matched by both "V1" and "V"
                    // appears once.
                    var resultById = new Dictionary<Guid, ObjectInfoDto>();
                    foreach (var filter in nameFilters)
                    {
                        var criteria = new ObjectSearchCriteria
                        {
                            NameContains = filter,
                            LayerContains = layerFilter,
                            UserTextContains = userTextFilter,
                            ObjectTypeEquals = selectedType,
                            NameExact = nameExact,
                            LayerUseContains = layerContains
                        };

                        foreach (var hit in _searchService.Search(criteria))
                        {
                            if (!resultById.ContainsKey(hit.Id))
                            {
                                resultById[hit.Id] = hit;
                            }
                        }
                    }

                    // The merged results are ordered by name, then layer path, then id; the
                    // single-search branch keeps the order the service returned.
                    _costResults = resultById.Values
                        .OrderBy(dto => dto.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(dto => dto.LayerPath ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(dto => dto.Id)
                        .ToList();
                }

                // Each result becomes one row with Count 1, and a blank name is shown as "-".
                _costItems = _costResults.Select(dto => new CostItem
                {
                    Id = dto.Id,
                    Name = string.IsNullOrWhiteSpace(dto.Name) ? "-" : dto.Name,
                    Count = 1
                }).ToList();

                foreach (var item in _costItems)
                {
                    RecalculateCostTakeoffFields(item);
                }

                // The summary state is reset and the rows renumbered, which sets the ItemNumber
                // values that sorting by item and resetting the order both rely on.
                ResetCostSummaryState();
                RenumberCostItems();

                CostGrid.ItemsSource = _costItems;
                CostGrid.Items.Refresh();
                // A new search starts with no highlighted or selected ids in the status.
                UpdateCostState($"{_costItems.Count} objeto(s) encontrados.", Array.Empty<Guid>());
                CostCalculateButton.IsEnabled = _costItems.Count > 0;
                UpdateCostExportButtons();
                CostIsolateButton.IsEnabled = _costItems.Count > 0;
                SyncCosteoRowsToApu();
            }
            catch (Exception ex)
            {
                // Only the exception message is shown; fields assigned before the failure keep
                // their new values.
                CostStatusTextBlock.Text = "Error: " + ex.Message;
            }
        }
    }
}
