/*
 * Builds cost takeoff rows for Rhino solids. Each target piece is measured by its oriented
 * dimensions and its volume, near-identical pieces are grouped, and each row gets a steel ratio
 * (quantia) in kilograms per cubic metre. That ratio is either one value the user types or is
 * worked out from ARM reinforcement bars linked to parent pieces. OnCostCalculateClick reads the
 * detail rows (the summary snapshot or the grid rows), rebuilds the target rows, merges them back
 * in their original order, then refreshes the grid, state, export buttons and APU sync.
 * OnCostMatchFatherClick and TryBuildRealCostQuantiaById match bars to parents the same way: find
 * visible ARM bars, build parent candidates from the target solids, reuse a stored match while its
 * parent is still a candidate, otherwise resolve a new one, and save the bar-to-parent map back to
 * the document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Controls;

namespace NorviLin.UI.Panels
{
    [Guid("8be62f03-d63d-4be6-a866-2d23c8cf42fc")]
    public partial class CalsavexPanel : UserControl
    {
        /// <summary>
        /// Recomputes dimensions, volume, group numbering and quantia for the target rows, then
        /// replaces _costItems. Every early return leaves the rows unchanged and only sets a status
        /// message.
        /// </summary>
        private void OnCostCalculateClick(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_costItems.Count == 0)
            {
                CostStatusTextBlock.Text = "No hay resultados para calcular.";
                return;
            }

            var doc = Rhino.RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                CostStatusTextBlock.Text = "No hay documento activo en Rhino.";
                return;
            }

            // The null-conditional makes a missing checkbox count as unchecked. In that case the
            // typed value must parse, and it becomes the quantia of every processed row.
            bool isRealQuantia = CostUseRealQuantiaCheckBox?.IsChecked == true;
            double? exportQuantiaKgM3 = null;
            if (!isRealQuantia)
            {
                if (!TryParseCostQuantia(out var customQuantia))
                {
                    CostStatusTextBlock.Text = "Cuantia invalida. Usa un numero positivo (ej: 80).";
                    return;
                }
                exportQuantiaKgM3 = customQuantia;
            }
            else
            {
                CostStatusTextBlock.Text = "Calculando cuantia real ARM... (buscando barras y relacion padre-hijo)";
                // Invoking an empty action at Background priority lets the dispatcher render the
                // status text before the long, synchronous bar search starts.
                CostStatusTextBlock.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => { }));
            }

            // Whole selected rows take priority. If there are none, rows touched by selected cells
            // are used, with duplicates removed by Id so a row with several selected cells counts
            // once.
            var selected = CostGrid.SelectedItems.OfType<CostItem>().ToList();
            if (selected.Count == 0)
            {
                selected = CostGrid.SelectedCells
                    .Select(cell => cell.Item)
                    .OfType<CostItem>()
                    .GroupBy(item => item.Id)
                    .Select(group => group.First())
                    .ToList();
            }

            // In summary mode the grid shows aggregated rows, so the calculation works on the
            // stored detail snapshot instead. Both branches clone, so the lists are only replaced
            // at the end.
            var hasSummarizedRowsNow = HasCostSummaryRows() && _costSummarySnapshot != null && _costSummarySnapshot.Count > 0;
            var allSourceRows = hasSummarizedRowsNow
                ? CloneCostItems(_costSummarySnapshot)
                : CloneCostItems(_costItems);

            // With no selection, every source row is a target. Otherwise the selected rows pass
            // through ExpandCostSelectionIds before being matched against the source rows.
            var targetIds = selected.Count > 0
                ? ExpandCostSelectionIds(selected).ToHashSet()
                : allSourceRows.Select(item => item.Id).ToHashSet();

            var selectedRows = allSourceRows
                .Where(item => targetIds.Contains(item.Id))
                .ToList();

            var solidRows = new List<CostCalc>();
            // A target is skipped without notice if its object no longer exists, is not a solid
            // Brep, or has no usable dimensions. Skipped rows later keep their old values.
            foreach (var item in selectedRows)
            {
                var rhinoObject = doc.Objects.FindId(item.Id);
                if (rhinoObject?.Geometry == null)
                {
                    continue;
                }

                if (!TryGetSolidBrep(rhinoObject.Geometry, out var solid))
                {
                    continue;
                }

                if (!TryGetOrientedDimensions(solid, out var aModel, out var bModel, out var hModel))
                {
                    continue;
                }

                // If the mass properties cannot be computed, the volume becomes 0. With real
                // quantia, a zero volume then gives a null ratio.
                var volumeModel = Rhino.Geometry.VolumeMassProperties.Compute(solid)?.Volume ?? 0;
                solidRows.Add(new CostCalc(item.Id, item.Name, aModel, bModel, hModel, volumeModel));
            }

            if (solidRows.Count == 0)
            {
                CostStatusTextBlock.Text = "No se encontraron solidos validos.";
                return;
            }

            // This is a linear factor, so volumes are multiplied by it three times. For example,
            // in a millimetre model the factor is 0.001, and 1e9 mm³ becomes 1 m³.
            var toMeters = Rhino.RhinoMath.UnitScale(doc.ModelUnitSystem, Rhino.UnitSystem.Meters);

            var quantiaById = new Dictionary<Guid, double?>();
            var quantiaArmIdsById = new Dictionary<Guid, List<Guid>>();
            var quantiaArmRefsById = new Dictionary<Guid, List<ArmSelectionRef>>();
            if (isRealQuantia)
            {
                // Measured volumes in m³, keyed by Id. GroupBy keeps the first row if an Id
                // appears twice, where ToDictionary alone would throw.
                var volumeM3ById = solidRows
                    .GroupBy(row => row.Id)
                    .ToDictionary(
                        group => group.Key,
                        group => group.First().VolumeModel * toMeters * toMeters * toMeters);

                // On failure the method stops before taking the undo snapshot, so nothing in the
                // panel changes.
                if (!TryBuildRealCostQuantiaById(
                        doc,
                        targetIds,
                        allSourceRows,
                        volumeM3ById,
                        out quantiaById,
                        out quantiaArmIdsById,
                        out quantiaArmRefsById))
                {
                    CostStatusTextBlock.Text = "No fue posible calcular la cuantia real.";
                    return;
                }
            }

            // unitScale is model units per millimetre, so dimensionTolerance is 2 mm in model
            // units. In a metre model that is 0.002. The volume tolerance cubes that length in
            // metres: (0.002)³ = 8e-9 m³.
            var unitScale = Rhino.RhinoMath.UnitScale(Rhino.UnitSystem.Millimeters, doc.ModelUnitSystem);
            var dimensionTolerance = unitScale * 2.0;
            var volumeTolerance = Math.Pow(dimensionTolerance * toMeters, 3.0);

            // First pass: put every solid into a bucket by its tolerance-based key. The second
            // pass needs the complete buckets to know each group's size and each row's position in
            // it.
            var duplicates = new Dictionary<string, List<CostCalc>>();
            foreach (var item in solidRows)
            {
                var key = BuildCostGroupKey(item, dimensionTolerance, volumeTolerance);
                if (!duplicates.TryGetValue(key, out var group))
                {
                    group = new List<CostCalc>();
                    duplicates[key] = group;
                }
                group.Add(item);
            }

            // A, B and H are shown in centimetres. For example, a 0.3 m edge in a metre model
            // becomes 30.
            double toCentimeters = Rhino.RhinoMath.UnitScale(doc.ModelUnitSystem, Rhino.UnitSystem.Centimeters);
            var updatedById = new Dictionary<Guid, CostItem>();
            foreach (var item in solidRows)
            {
                var key = BuildCostGroupKey(item, dimensionTolerance, volumeTolerance);
                var group = duplicates[key];
                // GroupIndex is 1-based and follows the order of solidRows within the bucket. With
                // three matching pieces the values are 1, 2 and 3, each with GroupCount 3.
                var groupIndex = group.IndexOf(item) + 1;
                var a = item.AModel * toCentimeters;
                var b = item.BModel * toCentimeters;
                var h = item.HModel * toCentimeters;
                var volumeM3 = item.VolumeModel * toMeters * toMeters * toMeters;
                // In real mode a row with no computed ratio gets null (GetValueOrDefault on a
                // double? map). In custom mode every row gets the same typed value.
                var rowQuantia = isRealQuantia
                    ? quantiaById.GetValueOrDefault(item.Id)
                    : exportQuantiaKgM3;

                // Each rebuilt row stands for one piece (Count = 1). Bar lists are attached only
                // in real mode, and otherwise are reset to empty.
                updatedById[item.Id] = new CostItem
                {
                    Id = item.Id,
                    Name = item.Name,
                    A = a,
                    B = b,
                    H = h,
                    Count = 1,
                    GroupCount = group.Count,
                    GroupIndex = groupIndex,
                    VolumeM3 = volumeM3,
                    QuantiaKgM3 = rowQuantia,
                    QuantiaArmIds = isRealQuantia && quantiaArmIdsById.TryGetValue(item.Id, out var armIds)
                        ? armIds
                        : new List<Guid>(),
                    QuantiaArmRefs = isRealQuantia && quantiaArmRefsById.TryGetValue(item.Id, out var armRefs)
                        ? armRefs
                        : new List<ArmSelectionRef>()
                };
                // Takeoff fields that depend on the new dimensions, volume and quantia are derived
                // only after the row is fully filled in.
                RecalculateCostTakeoffFields(updatedById[item.Id]);
            }

            // The snapshot is taken before _costItems is replaced, so an undo goes back to the
            // rows as they were before this calculation.
            CapturePanelUndoSnapshot();
            // Rebuilds the full list in source order. Target rows that produced a result are
            // swapped for their new version. All other rows, including skipped targets, keep their
            // cloned values.
            var rowsForOutput = new List<CostItem>(allSourceRows.Count);
            foreach (var row in allSourceRows)
            {
                if (targetIds.Contains(row.Id) && updatedById.TryGetValue(row.Id, out var updatedRow))
                {
                    rowsForOutput.Add(updatedRow);
                }
                else
                {
                    rowsForOutput.Add(row);
                }
            }

            if (hasSummarizedRowsNow)
            {
                // The base names of the summary rows now shown decide which groups are summarized
                // again. They are compared ignoring case, and blank names are dropped. If none
                // remain, the detail rows are shown as they are.
                var selectedNames = _costItems
                    .Where(IsCostSummaryRow)
                    .Select(row => GetCostBaseName(row.Name))
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                // The snapshot is refreshed with the new detail rows so that later summaries and
                // calculations start from these values.
                _costSummarySnapshot = CloneCostItems(rowsForOutput);
                _costItems = selectedNames.Count > 0
                    ? BuildCostSummarizedRows(rowsForOutput, rowsForOutput, selectedNames)
                    : rowsForOutput;
            }
            else
            {
                _costItems = rowsForOutput;
                // Outside summary mode, any leftover summary state is cleared so that it does not
                // apply to the new rows.
                ResetCostSummaryState();
            }

            // Rows are renumbered before the grid is rebound. Refresh forces the view to show the
            // replaced items.
            RenumberCostItems();
            CostGrid.ItemsSource = _costItems;
            CostGrid.Items.Refresh();
            // The count is the number of rows actually recalculated, which can be lower than the
            // number selected when some objects were skipped.
            CostStatusTextBlock.Text = selected.Count > 0
                ? $"Calculo completado para {updatedById.Count} seleccionado(s){(hasSummarizedRowsNow ? " (modo resumido)" : string.Empty)}."
                : $"Calculo completado{(hasSummarizedRowsNow ? " (modo resumido)" : string.Empty)}.";
            // Target Ids are passed only when there was an explicit selection. A full-table
            // calculation passes an empty set.
            UpdateCostState(
                CostStatusTextBlock.Text,
                selected.Count > 0 ? targetIds : Array.Empty<Guid>());
            UpdateCostExportButtons();
            SyncCosteoRowsToApu();
        }

        /// <summary>
        /// Links each visible ARM bar to a parent piece and saves the links in the document. Unlike
        /// TryBuildRealCostQuantiaById, it sums no steel and changes no rows.
        /// </summary>
        private void OnCostMatchFatherClick(object sender, System.Windows.RoutedEventArgs e)
        {
            var doc = Rhino.RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                CostStatusTextBlock.Text = "No hay documento activo en Rhino.";
                return;
            }

            if (_costItems.Count == 0)
            {
                CostStatusTextBlock.Text = "No hay filas de Costeo para relacionar.";
                return;
            }

            var targetIds = GetSelectedCostRowIds();
            // With no rows selected, every Costeo row is used as a parent target.
            if (targetIds.Count == 0)
            {
                targetIds = _costItems.Select(item => item.Id).ToHashSet();
            }

            try
            {
                CostStatusTextBlock.Text = "Match Father en proceso... buscando barras ARM y piezas padre.";
                CostStatusTextBlock.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => { }));

                // Unlike OnCostCalculateClick, this checks only that the snapshot is non-empty,
                // not that summary rows are currently shown.
                var sourceRows = _costSummarySnapshot != null && _costSummarySnapshot.Count > 0
                    ? CloneCostItems(_costSummarySnapshot)
                    : CloneCostItems(_costItems);

                var armCandidates = FindArmCandidates(
                    doc,
                    ParseArmFilters("ARM"),
                    visibleOnly: true);
                if (armCandidates.Count == 0)
                {
                    CostStatusTextBlock.Text = "No se encontraron barras ARM candidatas.";
                    return;
                }

                // Parent containers are the target rows whose document objects still exist and are
                // solid Breps. The display name falls back from the attribute name to the object
                // name, then to "-".
                var containers = sourceRows
                    .Where(item => targetIds.Contains(item.Id))
                    .Select(item => doc.Objects.FindId(item.Id))
                    .Where(obj => obj != null)
                    .Select(obj =>
                    {
                        if (obj == null || !TryGetSolidBrep(obj.Geometry, out var solid))
                        {
                            return null;
                        }

                        var objectName = string.IsNullOrWhiteSpace(obj.Attributes?.Name)
                            ? (string.IsNullOrWhiteSpace(obj.Name) ? "-" : obj.Name)
                            : obj.Attributes.Name;
                        return new InsContainer(obj.Id, objectName, solid, obj.RuntimeSerialNumber);
                    })
                    .Where(container => container != null)
                    .Cast<InsContainer>()
                    .ToList();

                var fatherCandidates = BuildArmFatherCandidates(
                    doc,
                    containers.Count > 0 ? containers : null);
                if (fatherCandidates.Count == 0)
                {
                    CostStatusTextBlock.Text = "No se encontraron piezas padre candidatas.";
                    return;
                }

                // Stored matches are keyed by bar instance Id plus part index, so separate parts
                // of one instance keep separate parents.
                var fatherMap = LoadArmFatherMap(doc);
                var fatherById = fatherCandidates.ToDictionary(candidate => candidate.Id);
                // When there is only one parent candidate, every bar without a usable stored match
                // is assigned to it with no geometric resolution.
                var singleFatherCandidate = fatherCandidates.Count == 1
                    ? fatherCandidates[0]
                    : null;

                var matchedCount = 0;
                var unmatchedCount = 0;
                foreach (var candidate in armCandidates)
                {
                    var selectionKey = new ArmSelectionRef(candidate.InstanceId, candidate.PartIndex);
                    ArmFatherCandidate? selectedFather = null;

                    // A stored match is reused only if its parent is still among the current
                    // candidates. Otherwise the bar is matched again, so stale parents get
                    // replaced.
                    if (fatherMap.TryGetValue(selectionKey, out var existingMatch) &&
                        fatherById.TryGetValue(existingMatch.FatherId, out var cachedFather))
                    {
                        selectedFather = cachedFather;
                    }
                    else
                    {
                        selectedFather = singleFatherCandidate ?? ResolveArmFatherCandidate(doc, candidate, fatherCandidates);
                    }

                    if (selectedFather == null)
                    {
                        unmatchedCount++;
                        continue;
                    }

                    // Each match found in this run, reused or new, overwrites its entry with a
                    // fresh UTC timestamp. The "o" round-trip format with invariant culture gives
                    // an ISO 8601 string that parses the same anywhere.
                    fatherMap[selectionKey] = new ArmFatherPersistEntry
                    {
                        InstanceId = selectionKey.InstanceId,
                        PartIndex = selectionKey.PartIndex,
                        FatherId = selectedFather.Id,
                        FatherName = selectedFather.Name,
                        MatchedAtUtc = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture)
                    };
                    matchedCount++;
                }

                // The map is saved once, after the loop. An exception thrown earlier skips the
                // save and only reports its message.
                SaveArmFatherMap(doc, fatherMap);

                CostStatusTextBlock.Text =
                    $"Match Father completo. Relacionadas: {matchedCount}. Sin padre: {unmatchedCount}.";
            }
            catch (Exception ex)
            {
                CostStatusTextBlock.Text = $"Error al relacionar padres: {ex.Message}";
            }
        }

        /// <summary>
        /// Computes the quantia for each target as total matched bar steel (kg) divided by the
        /// piece volume (m³). Each target row also gets the bar Ids and bar refs that contributed.
        /// In every path shown it fills an entry for each target and returns true.
        /// </summary>
        private bool TryBuildRealCostQuantiaById(
            Rhino.RhinoDoc doc,
            IReadOnlyCollection<Guid> targetIds,
            IReadOnlyList<CostItem> sourceRows,
            IReadOnlyDictionary<Guid, double> volumeM3ById,
            out Dictionary<Guid, double?> quantiaById,
            out Dictionary<Guid, List<Guid>> armIdsById,
            out Dictionary<Guid, List<ArmSelectionRef>> armRefsById)
        {
            quantiaById = new Dictionary<Guid, double?>();
            armIdsById = new Dictionary<Guid, List<Guid>>();
            armRefsById = new Dictionary<Guid, List<ArmSelectionRef>>();

            var armCandidates = FindArmCandidates(
                doc,
                ParseArmFilters("ARM"),
                visibleOnly: true);
            // With no ARM bars, each target gets a null ratio and empty bar lists, and the method
            // still succeeds.
            if (armCandidates.Count == 0)
            {
                foreach (var targetId in targetIds)
                {
                    quantiaById[targetId] = null;
                    armIdsById[targetId] = new List<Guid>();
                    armRefsById[targetId] = new List<ArmSelectionRef>();
                }
                return true;
            }

            var containers = sourceRows
                .Where(item => targetIds.Contains(item.Id))
                .Select(item => doc.Objects.FindId(item.Id))
                .Where(obj => obj != null)
                .Select(obj =>
                {
                    if (obj == null || !TryGetSolidBrep(obj.Geometry, out var solid))
                    {
                        return null;
                    }

                    var objectName = string.IsNullOrWhiteSpace(obj.Attributes?.Name)
                        ? (string.IsNullOrWhiteSpace(obj.Name) ? "-" : obj.Name)
                        : obj.Attributes.Name;
                    return new InsContainer(obj.Id, objectName, solid, obj.RuntimeSerialNumber);
                })
                .Where(container => container != null)
                .Cast<InsContainer>()
                .ToList();

            var fatherCandidates = BuildArmFatherCandidates(
                doc,
                containers.Count > 0 ? containers : null);
            // Same outcome when no parent candidates exist. In that case the stored map is neither
            // loaded nor saved.
            if (fatherCandidates.Count == 0)
            {
                foreach (var targetId in targetIds)
                {
                    quantiaById[targetId] = null;
                    armIdsById[targetId] = new List<Guid>();
                    armRefsById[targetId] = new List<ArmSelectionRef>();
                }
                return true;
            }

            var fatherMap = LoadArmFatherMap(doc);
            var fatherById = fatherCandidates.ToDictionary(candidate => candidate.Id);
            var toMeters = Rhino.RhinoMath.UnitScale(doc.ModelUnitSystem, Rhino.UnitSystem.Meters);

            var singleFatherCandidate = fatherCandidates.Count == 1
                ? fatherCandidates[0]
                : null;

            // Steel weight and contributing bars are collected per parent Id. Only parents that
            // are also target row Ids are read back below.
            var steelKgByParentId = new Dictionary<Guid, double>();
            var armIdsByParentId = new Dictionary<Guid, HashSet<Guid>>();
            var armRefsByParentId = new Dictionary<Guid, HashSet<ArmSelectionRef>>();
            foreach (var candidate in armCandidates)
            {
                var armSelectionKey = new ArmSelectionRef(candidate.InstanceId, candidate.PartIndex);
                ArmFatherCandidate? selectedFather = null;

                if (fatherMap.TryGetValue(armSelectionKey, out var existingMatch) &&
                    fatherById.TryGetValue(existingMatch.FatherId, out var cachedFather))
                {
                    selectedFather = cachedFather;
                }
                else
                {
                    selectedFather = singleFatherCandidate ?? ResolveArmFatherCandidate(doc, candidate, fatherCandidates);
                }

                if (selectedFather != null)
                {
                    // The match is stored even when the bar's weight cannot be counted, so later
                    // runs can reuse it.
                    fatherMap[armSelectionKey] = new ArmFatherPersistEntry
                    {
                        InstanceId = armSelectionKey.InstanceId,
                        PartIndex = armSelectionKey.PartIndex,
                        FatherId = selectedFather.Id,
                        FatherName = selectedFather.Name,
                        MatchedAtUtc = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture)
                    };

                    // A bar adds weight only if its diameter is known, that diameter is in
                    // ArmSteelWeights, and its length is positive. For example, a 6 m bar at 2.0
                    // kg/m adds 12 kg to its parent.
                    var diameterMm = TryGetArmDiameterMm(candidate.Attributes, candidate.Curve);
                    if (diameterMm.HasValue &&
                        ArmSteelWeights.TryGetValue(diameterMm.Value, out var kgPerMeter))
                    {
                        var lengthM = candidate.Curve.GetLength() * toMeters;
                        if (lengthM > 0.0)
                        {
                            steelKgByParentId[selectedFather.Id] =
                                steelKgByParentId.GetValueOrDefault(selectedFather.Id, 0.0) + (lengthM * kgPerMeter);

                            // Sets keep each bar Id and each ref once per parent, even if the same
                            // bar is counted again.
                            if (!armIdsByParentId.TryGetValue(selectedFather.Id, out var parentArmIds))
                            {
                                parentArmIds = new HashSet<Guid>();
                                armIdsByParentId[selectedFather.Id] = parentArmIds;
                            }
                            parentArmIds.Add(candidate.Id);

                            if (!armRefsByParentId.TryGetValue(selectedFather.Id, out var parentArmRefs))
                            {
                                parentArmRefs = new HashSet<ArmSelectionRef>();
                                armRefsByParentId[selectedFather.Id] = parentArmRefs;
                            }
                            parentArmRefs.Add(armSelectionKey);
                        }
                    }
                }
            }

            SaveArmFatherMap(doc, fatherMap);

            var targetRows = sourceRows
                .Where(row => targetIds.Contains(row.Id))
                .ToList();

            foreach (var row in targetRows)
            {
                // Volumes measured in this run take priority. The row's stored VolumeM3 is used
                // only for targets that were not measured.
                var volumeM3 = volumeM3ById.TryGetValue(row.Id, out var measuredVolumeM3)
                    ? measuredVolumeM3
                    : row.VolumeM3;

                // For example, 24 kg of steel in a 0.3 m³ piece gives 80 kg/m³. A zero volume or
                // no counted steel gives null with empty lists, which also avoids dividing by
                // zero.
                if (volumeM3 > 0.0 && steelKgByParentId.TryGetValue(row.Id, out var steelKg) && steelKg > 0.0)
                {
                    quantiaById[row.Id] = steelKg / volumeM3;
                    armIdsById[row.Id] = armIdsByParentId.TryGetValue(row.Id, out var armIds)
                        ? armIds.ToList()
                        : new List<Guid>();
                    armRefsById[row.Id] = armRefsByParentId.TryGetValue(row.Id, out var armRefs)
                        ? armRefs.ToList()
                        : new List<ArmSelectionRef>();
                }
                else
                {
                    quantiaById[row.Id] = null;
                    armIdsById[row.Id] = new List<Guid>();
                    armRefsById[row.Id] = new List<ArmSelectionRef>();
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the selected layer path, taken from SelectedValue when it is a string and
        /// otherwise from a selected LayerOption. Returns null when neither applies.
        /// </summary>
        private string? GetSelectedCostLayerPath()
        {
            if (CostLayerComboBox.SelectedValue is string path)
            {
                return path;
            }

            if (CostLayerComboBox.SelectedItem is LayerOption option)
            {
                return option.Path;
            }

            return null;
        }

        /// <summary>
        /// Returns null when nothing is selected or the selected value is not an ObjectType.
        /// </summary>
        private Rhino.DocObjects.ObjectType? GetSelectedCostObjectType()
        {
            if (CostObjectTypeComboBox.SelectedValue is Rhino.DocObjects.ObjectType type)
            {
                return type;
            }

            return null;
        }

        /// <summary>
        /// Measures the Brep in its reference plane so that rotated pieces report their true
        /// extents. If no plane is found or that box is invalid, it uses the world-axis accurate
        /// bounding box instead. In both cases the three extents go to TryAssignSortedDimensions,
        /// and its result is returned.
        /// </summary>
        private static bool TryGetOrientedDimensions(Rhino.Geometry.Brep brep, out double a, out double b, out double h)
        {
            a = 0;
            b = 0;
            h = 0;

            if (TryGetReferencePlane(brep, out var plane))
            {
                var bbox = brep.GetBoundingBox(plane);
                if (bbox.IsValid)
                {
                    // Math.Abs keeps the extents non-negative whatever order the box corners come
                    // in.
                    var dx = Math.Abs(bbox.Max.X - bbox.Min.X);
                    var dy = Math.Abs(bbox.Max.Y - bbox.Min.Y);
                    var dz = Math.Abs(bbox.Max.Z - bbox.Min.Z);
                    return TryAssignSortedDimensions(dx, dy, dz, out a, out b, out h);
                }
            }

            // The fallback box is not checked for validity here, so TryAssignSortedDimensions
            // decides whether these extents can be used.
            var fallback = brep.GetBoundingBox(true);
            var fx = Math.Abs(fallback.Max.X - fallback.Min.X);
            var fy = Math.Abs(fallback.Max.Y - fallback.Min.Y);
            var fz = Math.Abs(fallback.Max.Z - fallback.Min.Z);
            return TryAssignSortedDimensions(fx, fy, fz, out a, out b, out h);
        }
    }
}
