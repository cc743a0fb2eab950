/*
 * Keeps two tables in the panel in step with a Rhino document and a product catalog. Imported
 * product selections are merged into the catalog by key, and the selected subset is rebound to the
 * products grid with its filter, saved, and summarised in a status line. The object table
 * `_lastResults` is filled by searches, by appending the current Rhino selection, or by
 * re-measuring rows from the model. Each fill is renumbered from 1 before it is bound to
 * `ResultsGrid`, which keeps the item numbers gapless. Handlers that change the table call
 * `CapturePanelUndoSnapshot` first. Summarized tables keep their detail rows in
 * `_objSummarySnapshot`, so a refresh can rebuild the summary from re-measured details.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using NorviLin.Core.Dto;
using NorviLin.Core.Services;
using NorviLin.Core.Services.Products;
using NorviLin.UI.Windows;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;


namespace NorviLin.UI.Panels
{

    public partial class CalsavexPanel : UserControl
    {
        /// <summary>
        /// Imported rows overwrite catalog entries that share their key, compared
        /// case-insensitively, and each imported key is marked as selected. The catalog is then
        /// re-sorted by name, and the selected subset is rebuilt in that sorted order. For example,
        /// with catalog keys "A" and "B" and an import with key "a", the import replaces "A", and
        /// "a" joins the selection.
        /// </summary>
        private void MergeImportedApiProducts(IReadOnlyList<ProductSelectionItem> importedItems)
        {
            // Null or empty input returns here, before anything is saved or rebound.
            if (importedItems == null || importedItems.Count == 0) return;

            try
            {
                var dict = new Dictionary<string, ProductOdooItem>(StringComparer.OrdinalIgnoreCase);

                foreach (var item in _productsCatalogItems)
                {
                    if (item == null) continue;
                    // Catalog entries that repeat a key collapse to the last one seen.
                    dict[item.Key] = item;
                }

                foreach (var sel in importedItems)
                {
                    if (sel == null) continue;

                    var mapped = new ProductOdooItem
                    {
                        Name = sel.Name,
                        Unit = sel.Unit,
                        Category = sel.Category,
                        Diameter = sel.Diameter,
                        Length = sel.Length,
                        Weight = sel.Weight,
                        KgPerMl = sel.KgPerMl,
                        PricePerKg = sel.PricePerKg,
                        Value = sel.Value
                    };

                    // Imported values win over the existing catalog entry with the same key.
                    dict[mapped.Key] = mapped;
                    _productsSelectedKeys.Add(mapped.Key);
                }

                _productsCatalogItems = dict.Values
                    .OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();

                _productsItems = _productsCatalogItems
                    .Where(x => _productsSelectedKeys.Contains(x.Key))
                    .ToList();

                ProductsGrid.ItemsSource = _productsItems;

                // The grid now has a new list, which gets its own default view, so the filter must
                // be attached again or no rows would be filtered.
                _productsView = CollectionViewSource.GetDefaultView(ProductsGrid.ItemsSource);
                _productsView.Filter = ProductFilter;

                ApplyProductsFilter();
                SaveProductsToUserStore();
                UpdateProductsStatus();
            }
            catch (Exception ex)
            {
                // Any failure shows the full exception text, and assignments made before the
                // failure stay in place.
                MessageBox.Show(
                    $"Error importando productos API al catálogo.{Environment.NewLine}{Environment.NewLine}{ex}",
                    "NorviLin",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void UpdateProductsStatus()
        {
            int selectedCount = _productsItems.Count;

            // The visible count is the number of rows that pass the view filter; with no view, it
            // equals the selected count. For example, 10 selected rows with 3 passing the filter
            // read "3 visibles de 10".
            int visibleCount = _productsView == null
                ? selectedCount
                : _productsView.Cast<object>().Count();

            int catalogCount = _productsCatalogItems.Count;
            // The import timestamp is appended only when a last sync time has been recorded.
            string syncInfo = _productsLastSyncLocal.HasValue
                ? $" | Última importación: {_productsLastSyncLocal.Value:yyyy-MM-dd HH:mm:ss}"
                : string.Empty;

            ProductsStatusTextBlock.Text =
                $"Seleccionados: {visibleCount} visibles de {selectedCount} | Catálogo Odoo: {catalogCount}{syncInfo}.";
        }

        /// <summary>
        /// Export follows what the user sees: the view's filtered and sorted rows, or every
        /// selected item mapped by `MapToPersist` when no view exists yet.
        /// </summary>
        public IReadOnlyList<UserProductRow> GetVisibleProductRowsForWorkspaceExport()
        {
            if (_productsView == null)
            {
                return _productsItems.Select(MapToPersist).ToList();
            }

            // `OfType` skips any view entries that are not products.
            return _productsView
                .OfType<ProductOdooItem>()
                .Select(MapVisibleProductToPersist)
                .ToList();
        }

        /// <summary>
        /// Copies the nine product fields one to one into a persistence row.
        /// </summary>
        private static UserProductRow MapVisibleProductToPersist(ProductOdooItem item)
        {
            return new UserProductRow
            {
                Name = item.Name,
                Unit = item.Unit,
                Category = item.Category,
                Diameter = item.Diameter,
                Length = item.Length,
                Weight = item.Weight,
                KgPerMl = item.KgPerMl,
                PricePerKg = item.PricePerKg,
                Value = item.Value
            };
        }
        /// <summary>
        /// Fills both layer combos from the active document, starting with a "Cualquiera" option
        /// whose null path stands for no layer restriction. With no active document, that option is
        /// the only one.
        /// </summary>
        private void LoadLayerCombo()
        {
            LayerTable layerTable = RhinoDoc.ActiveDoc?.Layers;
            _layerOptions = new List<LayerOption>
            {
                new LayerOption("Cualquiera", null)
            };

            if (layerTable != null)
            {
                foreach (Layer layer in layerTable)
                {
                    // The full layer path serves as both the label and the value.
                    _layerOptions.Add(new LayerOption(layer.FullPath, layer.FullPath));
                }
            }

            // Both combos share one option list, so they show the same layers and both reset to
            // "Cualquiera".
            LayerComboBox.ItemsSource = _layerOptions;
            CostLayerComboBox.ItemsSource = _layerOptions;
            LayerComboBox.DisplayMemberPath = "Label";
            LayerComboBox.SelectedValuePath = "Path";
            LayerComboBox.SelectedIndex = 0;
            CostLayerComboBox.DisplayMemberPath = "Label";
            CostLayerComboBox.SelectedValuePath = "Path";
            CostLayerComboBox.SelectedIndex = 0;
        }

        private void OnSearchClick(object sender, RoutedEventArgs e)
        {
            RunSearch();
        }

        private void OnNameFilterKeyDown(object sender, KeyEventArgs e)
        {
            // Enter runs the search, and marking the event handled stops further processing of
            // that key.
            if (e.Key == Key.Enter)
            {
                RunSearch();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Does two jobs. When results exist and any rows or cells are selected, it deletes those
        /// rows and keeps the filters. Otherwise, it resets every filter and empties the table.
        /// </summary>
        private void OnClearFiltersClick(object sender, RoutedEventArgs e)
        {
            if (_lastResults.Count > 0)
            {
                // The snapshot is taken whenever results exist, even when nothing is selected and
                // the code falls through to the full reset.
                CapturePanelUndoSnapshot();
                // Collect selected DTOs from both row selection and cell selection
                var selected = new HashSet<ObjectInfoDto>();
                foreach (var item in ResultsGrid.SelectedItems.OfType<ObjectInfoDto>())
                    selected.Add(item);
                foreach (var cell in ResultsGrid.SelectedCells)
                {
                    if (cell.Item is ObjectInfoDto dto) selected.Add(dto);
                }

                if (selected.Count > 0)
                {
                    var remaining = _lastResults.Where(item => !selected.Contains(item)).ToList();
                    // Renumbering closes the gaps left by deleted rows; removing row 2 of 3 leaves
                    // rows numbered 1 and 2.
                    _lastResults = RenumberObjectResults(remaining);
                    // An empty result unbinds the grid instead of binding an empty list.
                    ResultsGrid.ItemsSource = _lastResults.Count > 0 ? _lastResults : null;
                    ResultsGrid.Items.Refresh();
                    ResultsGrid.SelectedItems.Clear();
                    ResultsGrid.SelectedCells.Clear();
                    ResultsGrid.SelectedItem = null;
                    UpdateHighlights(_lastResults);
                    ClearRhinoSelection();
                    bool rowsExist = _lastResults.Count > 0;
                    SelectButton.IsEnabled = rowsExist;
                    WeightButton.IsEnabled = rowsExist;
                    ObjIsolateButton.IsEnabled = rowsExist;
                    ObjRefreshButton.IsEnabled = rowsExist;
                    UpdateObjExportButtons();
                    // "Filtros limpiados." is reported when the deletion removed every row.
                    UpdateObjState(rowsExist ? "Filas eliminadas." : "Filtros limpiados.");
                    return;
                }
            }

            NameFilterTextBox.Text = string.Empty;
            LayerComboBox.SelectedIndex = 0;
            // The type filter goes back to the Brep option. If no such option exists, `FindIndex`
            // gives -1, which clears the selection.
            ObjectTypeComboBox.SelectedIndex = _objectTypeOptions.FindIndex(option => option.Type == ObjectType.Brep);
            NameExactCheckBox.IsChecked = false;
            LayerContainsCheckBox.IsChecked = false;
            ResultsGrid.ItemsSource = null;
            // An empty array keeps `_lastResults` non-null for the count checks made by other
            // handlers.
            _lastResults = Array.Empty<ObjectInfoDto>();
            SelectButton.IsEnabled = false;
            WeightButton.IsEnabled = false;
            ObjIsolateButton.IsEnabled = false;
            ObjRefreshButton.IsEnabled = false;
            UpdateHighlights(Array.Empty<ObjectInfoDto>());
            UpdateObjExportButtons();
            UpdateObjState("Filtros limpiados.");

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc != null)
            {
                // Rhino's own selection is cleared too, and the view is redrawn so highlights
                // disappear.
                doc.Objects.UnselectAll();
                doc.Views.Redraw();
            }
        }

        /// <summary>
        /// Appends objects selected in Rhino to the table. Deleted objects are dropped, and lights
        /// and grips are excluded by the two false arguments.
        /// </summary>
        private void OnObjAddSelectionClick(object sender, RoutedEventArgs e)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                StatusTextBlock.Text = "No hay documento activo en Rhino.";
                return;
            }

            List<RhinoObject> selectedObjects = doc.Objects.GetSelectedObjects(false, false)
                .Where(obj => obj != null && !obj.IsDeleted)
                .ToList();
            if (selectedObjects.Count == 0)
            {
                StatusTextBlock.Text = "No hay objetos seleccionados en el modelo.";
                return;
            }

            // `addedCount` tells whether anything new was appended; zero means every selected
            // object is already in the table.
            List<ObjectInfoDto> merged = AppendSelectionToResults(doc, selectedObjects, out int addedCount);
            if (addedCount == 0)
            {
                StatusTextBlock.Text = "Los objetos seleccionados ya están en la tabla.";
                return;
            }

            // The snapshot is taken only once something will change, so clicks that change nothing
            // leave the undo history alone.
            CapturePanelUndoSnapshot();
            _lastResults = RenumberObjectResults(merged);
            ResetObjSummaryState();
            ResultsGrid.ItemsSource = _lastResults;
            ResultsGrid.Items.Refresh();

            SelectButton.IsEnabled = _lastResults.Count > 0;
            WeightButton.IsEnabled = _lastResults.Count > 0;
            ObjIsolateButton.IsEnabled = _lastResults.Count > 0;
            ObjRefreshButton.IsEnabled = _lastResults.Count > 0;
            UpdateObjExportButtons();
            UpdateObjState($"Añadidos {addedCount} objeto(s) desde la selección.");
        }

        /// <summary>
        /// Re-measures rows from the model. Only rows selected in the grid are targeted, or all
        /// source rows when nothing is selected. If the table held summary rows, the summary is
        /// rebuilt from the refreshed details.
        /// </summary>
        private void OnObjRefreshClick(object sender, RoutedEventArgs e)
        {
            if (_lastResults.Count == 0)
            {
                StatusTextBlock.Text = "No hay filas para actualizar.";
                return;
            }

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                StatusTextBlock.Text = "No hay documento activo en Rhino.";
                return;
            }

            // The snapshot comes before the target check, so a refresh that finds no valid rows
            // still records an undo step.
            CapturePanelUndoSnapshot();

            var selectedFromGrid = CollectSelectedObjectDtosFromGrid();
            var selectedIds = ExpandObjSelectionIds(selectedFromGrid).ToHashSet();
            bool hasGridSelection = selectedIds.Count > 0;

            // Base names of the current summary rows choose which groups are rebuilt after the
            // refresh.
            var summaryBaseNames = _lastResults
                .Where(IsObjSummaryRow)
                .Select(dto => GetObjBaseName(dto.Name))
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            bool hasSummaryRows = summaryBaseNames.Count > 0;

            List<ObjectInfoDto> sourceRowsForRefresh = ResolveObjRowsForRefresh();

            // The targets are the grid selection limited to the source rows. For example, a
            // selection {A,B} over source rows {A,C} refreshes only A, and a selection that
            // matches no source row ends with the message below.
            HashSet<Guid> idsToRefresh = hasGridSelection
                ? sourceRowsForRefresh.Select(row => row.Id).Where(id => selectedIds.Contains(id)).ToHashSet()
                : sourceRowsForRefresh.Select(row => row.Id).ToHashSet();

            if (idsToRefresh.Count == 0)
            {
                UpdateObjState("No hay filas validas para actualizar.");
                return;
            }

            // When no density parses, the 0 passed below is ignored, and each row keeps its
            // previous weight.
            bool hasDensity = TryParseDensity(out double density);

            var refreshedRows = RefreshObjRowsFromModel(doc, sourceRowsForRefresh, hasDensity ? density : 0d, hasDensity, idsToRefresh);
            if (hasSummaryRows)
            {
                // The refreshed detail rows are stored so a later refresh can rebuild the summary
                // from them.
                _objSummarySnapshot = refreshedRows.ToList();
                var rebuilt = BuildObjSummarizedRows(refreshedRows, refreshedRows, summaryBaseNames);
                _lastResults = RenumberObjectResults(rebuilt);
            }
            else
            {
                // Without summary rows, no snapshot is kept, and the table holds the detail rows
                // directly.
                _objSummarySnapshot = null;
                _lastResults = RenumberObjectResults(refreshedRows);
            }

            ResultsGrid.ItemsSource = _lastResults;
            ResultsGrid.Items.Refresh();
            UpdateObjExportButtons();
            UpdateObjState($"Actualizadas {idsToRefresh.Count} fila(s).");
        }

        /// <summary>
        /// For a summarized table with a stored snapshot, returns the snapshot detail rows whose
        /// base name still appears in the table. Groups deleted from the table therefore do not
        /// come back. Otherwise, it returns the table's non-summary rows.
        /// </summary>
        private List<ObjectInfoDto> ResolveObjRowsForRefresh()
        {
            if (!HasObjSummaryRows() || _objSummarySnapshot == null || _objSummarySnapshot.Count == 0)
            {
                return _lastResults.Where(dto => !IsObjSummaryRow(dto)).ToList();
            }

            var currentBaseNames = _lastResults
                .Select(dto => GetObjBaseName(dto.Name))
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            return _objSummarySnapshot
                .Where(dto => currentBaseNames.Contains(GetObjBaseName(dto.Name)))
                .ToList();
        }

        /// <summary>
        /// Returns one row per source row, in the same order. Rows outside `targetIds`, or whose
        /// object is gone or deleted, are kept unchanged. Targeted rows are rebuilt from the live
        /// object with oriented dimensions in cm and volume in m³. Weight is density per cubic
        /// metre times that volume.
        /// </summary>
        private List<ObjectInfoDto> RefreshObjRowsFromModel(
            RhinoDoc doc,
            IReadOnlyList<ObjectInfoDto> sourceRows,
            double density,
            bool hasDensity,
            IReadOnlySet<Guid> targetIds)
        {
            // These are factors from model units; in a millimetre model, `toM` is 0.001 and `toCm`
            // is 0.1.
            double toM = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);
            double toCm = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Centimeters);
            var updated = new List<ObjectInfoDto>(sourceRows.Count);

            foreach (ObjectInfoDto row in sourceRows)
            {
                if (!targetIds.Contains(row.Id))
                {
                    updated.Add(row);
                    continue;
                }

                RhinoObject obj = doc.Objects.FindId(row.Id);
                if (obj == null || obj.IsDeleted)
                {
                    updated.Add(row);
                    continue;
                }

                ObjectInfoDto refreshed = CreateDtoFromRhinoObject(doc, obj);

                // A non-solid object clears all three dimensions, the weight and the volume.
                if (!TryGetSolidBrep(obj.Geometry, out Brep solidBrep))
                {
                    updated.Add(refreshed.WithGeometryAndWeight(null, null, null, null, null));
                    continue;
                }

                double? measuredAlturaCm = null;
                double? measuredAnchoCm = null;
                double? measuredEspesorCm = null;
                // When the oriented measurement fails, the dimensions stay null, but volume and
                // weight are still computed.
                if (TryGetOrientedDimensions(solidBrep, out double localX, out double localY, out double localZ))
                {
                    measuredAlturaCm = localX * toCm;
                    measuredAnchoCm = localY * toCm;
                    measuredEspesorCm = localZ * toCm;
                }

                VolumeMassProperties mass = VolumeMassProperties.Compute(solidBrep);
                // A missing or non-positive volume keeps the dimensions but clears the weight and
                // the volume.
                if (mass == null || mass.Volume <= 0)
                {
                    updated.Add(refreshed.WithGeometryAndWeight(
                        measuredAlturaCm,
                        measuredAnchoCm,
                        measuredEspesorCm,
                        null,
                        null));
                    continue;
                }

                // Volume scales with the cube of length. For example, 1e9 mm³ × 0.001³ = 1 m³,
                // which at a density of 7850 gives 7850 kg.
                double measuredVolumeM3 = mass.Volume * toM * toM * toM;
                // Without a density, the old weight is kept even though the volume is updated.
                double? weight = hasDensity ? density * measuredVolumeM3 : row.WeightKg;
                updated.Add(refreshed.WithGeometryAndWeight(
                    measuredAlturaCm,
                    measuredAnchoCm,
                    measuredEspesorCm,
                    weight,
                    measuredVolumeM3));
            }

            // Name ratios are recomputed over the whole list, including untouched rows.
            return RebuildNameRatios(updated).ToList();
        }

        private void OnPanelPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // As a preview (tunnelling) handler, this runs before child controls. Clicks on grid
            // cells or buttons keep their selections; any other click clears all selections.
            if (IsClickOnDataGridCell(e.OriginalSource) || IsClickOnButton(e.OriginalSource))
            {
                return;
            }

            ClearAllSelections();
        }

        /// <summary>
        /// The UI is disabled for the whole search, and the `finally` block re-enables it on every
        /// exit, including the early return when the user declines the confirmation.
        /// </summary>
        private void RunSearch()
        {
            try
            {
                ToggleUi(false);
                if (!ConfirmObjSearchWhenSummarized())
                {
                    return;
                }
                // The snapshot is taken only after the user confirms replacing a summarized table.
                CapturePanelUndoSnapshot();

                var nameFilters = ParseNameFilters(NameFilterTextBox.Text);
                string layerFilter = NormalizeFilter(GetSelectedLayerPath());
                ObjectType? objectType = GetSelectedObjectType();
                bool nameExact = NameExactCheckBox.IsChecked == true;
                bool layerUseContains = LayerContainsCheckBox.IsChecked == true;
                // The instance-definition name flag is on only when the type filter is instance
                // references.
                bool instanceDefinitionFilter = objectType == ObjectType.InstanceReference;

                // Zero or one name term runs a single search; with zero terms, `NameContains` is
                // null.
                if (nameFilters.Count <= 1)
                {
                    var criteria = new ObjectSearchCriteria
                    {
                        NameContains = nameFilters.Count == 1 ? nameFilters[0] : null,
                        LayerContains = layerFilter,
                        ObjectTypeEquals = objectType,
                        NameExact = nameExact,
                        LayerUseContains = layerUseContains,
                        NameMatchesInstanceDefinition = instanceDefinitionFilter
                    };
                    _lastResults = _searchService.Search(criteria);
                }
                else
                {
                    // One search runs per name term, merged by object Id, so an object matching
                    // several terms appears once, with the row from the first term that found it.
                    var merged = new Dictionary<Guid, ObjectInfoDto>();
                    foreach (string n in nameFilters)
                    {
                        var criteria = new ObjectSearchCriteria
                        {
                            NameContains = n,
                            LayerContains = layerFilter,
                            ObjectTypeEquals = objectType,
                            NameExact = nameExact,
                            LayerUseContains = layerUseContains,
                            NameMatchesInstanceDefinition = instanceDefinitionFilter
                        };
                        foreach (var item in _searchService.Search(criteria))
                        {
                            if (!merged.ContainsKey(item.Id))
                            {
                                merged[item.Id] = item;
                            }
                        }
                    }

                    // Name ratios are rebuilt for the merged set.
                    _lastResults = RebuildNameRatios(merged.Values.ToList());
                }

                // Both branches are renumbered here, so item numbers always start at 1.
                _lastResults = RenumberObjectResults(_lastResults);
                ResetObjSummaryState();
                ResultsGrid.ItemsSource = _lastResults;
                ResultsGrid.Items.Refresh();

                UpdateObjState($"{_lastResults.Count} objeto(s) encontrados.");
                SelectButton.IsEnabled = _lastResults.Count > 0;
                WeightButton.IsEnabled = _lastResults.Count > 0;
                ObjIsolateButton.IsEnabled = _lastResults.Count > 0;
                ObjRefreshButton.IsEnabled = _lastResults.Count > 0;
                UpdateObjExportButtons();
            }
            catch (Exception ex)
            {
                // Failures are reported in the state text and not rethrown; `finally` still
                // restores the UI.
                UpdateObjState("Error: " + ex.Message);
            }
            finally
            {
                ToggleUi(true);
            }
        }

        /// <summary>
        /// Materializes the source once, then stamps 1-based item numbers through `WithItemNumber`;
        /// three rows become 1, 2 and 3.
        /// </summary>
        private List<ObjectInfoDto> RenumberObjectResults(IEnumerable<ObjectInfoDto> source)
        {
            var materialized = source.ToList();
            var renumbered = new List<ObjectInfoDto>(materialized.Count);

            for (int i = 0; i < materialized.Count; i++)
            {
                renumbered.Add(materialized[i].WithItemNumber(i + 1));
            }

            return renumbered;
        }

        /// <summary>
        /// Ids come from the grid selection, expanded by `ExpandObjSelectionIds`.
        /// </summary>
        private HashSet<Guid> GetSelectedObjectIds()
        {
            return ExpandObjSelectionIds(CollectSelectedObjectDtosFromGrid()).ToHashSet();
        }

        /// <summary>
        /// Whole selected rows take priority, and cells are read only when no row is selected.
        /// Duplicates by Id keep their first entry, so three selected cells on one row yield one
        /// DTO.
        /// </summary>
        private List<ObjectInfoDto> CollectSelectedObjectDtosFromGrid()
        {
            var selected = new List<ObjectInfoDto>();

            foreach (var objItem in ResultsGrid.SelectedItems)
            {
                if (objItem is ObjectInfoDto dto)
                {
                    selected.Add(dto);
                }
            }

            if (selected.Count == 0)
            {
                foreach (var cell in ResultsGrid.SelectedCells)
                {
                    if (cell.Item is ObjectInfoDto dto)
                    {
                        selected.Add(dto);
                    }
                }
            }

            return selected
                .GroupBy(dto => dto.Id)
                .Select(group => group.First())
                .ToList();
        }


    }
}
