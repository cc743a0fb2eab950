/*
 * Runs two background searches from panel buttons, one for the Arm tab and one for the Ins tab,
 * each matching candidate objects against container solids in the active Rhino document. Both
 * handlers follow the same order: a re-entry flag guard, checks for a document and containers, an
 * undo snapshot, a new cancellation source tied to Escape, and matching on a worker thread via
 * Task.Run. The results are then turned into DataTables bound to the grids. A finally block
 * detaches Escape and resets progress, button and flag state whatever the outcome.
 */
using Rhino;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace NorviLin.UI.Panels
{
    public partial class CalsavexPanel : UserControl
    {
        /// <summary>
        /// Async void because it is a WPF event handler, so every exception must be caught here.
        /// The catch blocks turn them into status text.
        /// </summary>
        private async void OnArmFindClick(object sender, RoutedEventArgs e)
        {
            // The flag is set only inside the try and cleared in finally, so a second click during
            // a running search does nothing.
            if (_armIsFiltering)
                return;

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                ArmStatusTextBlock.Text = "No hay documento activo en Rhino.";
                return;
            }

            if (_armContainers.Count == 0)
            {
                ArmStatusTextBlock.Text = "No hay sólidos para analizar.";
                return;
            }

            try
            {
                // The snapshot is taken before any state changes, so the panel can be restored to
                // its pre-search view.
                CapturePanelUndoSnapshot();
                _armIsFiltering = true;
                SetArmProgress(true);
                ArmFindButton.IsEnabled = false;
                // Any earlier token is cancelled before being replaced, so a leftover run cannot
                // keep using the new source.
                _armFilterCts?.Cancel();
                _armFilterCts = new CancellationTokenSource();
                // Subscribed only for the duration of this search. The finally block removes it on
                // success, cancellation, error and the early return below.
                RhinoApp.EscapeKeyPressed += OnArmEscapePressed;

                var selectedContainers = GetArmContainersFromPanelSearch(doc);
                if (selectedContainers.Count == 0)
                {
                    // The tables are reset to the no-results state only when the container lookup
                    // left its no-match message. Other messages leave the grids as they were.
                    if (CalsavexPanel.IsArmNoPanelMatchMessage(ArmStatusTextBlock.Text))
                        SetArmTablesDashNoResults();
                    return;
                }

                var candidates = FindArmCandidates(
                    doc,
                    ParseArmFilters(ArmFilterTextBox.Text),
                    ArmVisibleOnlyCheckBox?.IsChecked == true);
                // ToDictionary throws on a duplicate Id, which would reach the general catch and
                // show as an error.
                _armCandidateMap = candidates.ToDictionary(candidate => candidate.Id, candidate => candidate);
                var token = _armFilterCts.Token;
                var modelUnitSystem = doc.ModelUnitSystem;
                // The matching tolerance is never below one millimetre in model units. In a meters
                // model with absolute tolerance 0.0001, UnitScale gives 0.001, so 0.001 is used.
                // In a millimetre model with tolerance 0.01, it becomes 1.
                var tolerance = Math.Max(doc.ModelAbsoluteTolerance, RhinoMath.UnitScale(UnitSystem.Millimeters, modelUnitSystem));
                _armMatchMap = await Task.Run(
                    () => ComputeArmMatches(tolerance, modelUnitSystem, selectedContainers, candidates, token),
                    token);

                // Outer map values are per-container buckets whose values are id lists. Distinct
                // collapses a candidate matched by several containers to one entry, and ids absent
                // from the candidate map are dropped.
                var matchedCandidates = _armMatchMap.Values
                    .SelectMany(bucket => bucket.Values)
                    .SelectMany(list => list)
                    .Distinct()
                    .Select(id => _armCandidateMap.TryGetValue(id, out var c) ? c : null)
                    .Where(candidate => candidate != null)
                    .Select(candidate => candidate!)
                    .ToList();

                _armSummaryTable = BuildArmSummaryTable(doc, matchedCandidates);
                ArmSummaryGrid.ItemsSource = _armSummaryTable.DefaultView;
                Dispatcher.BeginInvoke(new Action(UpdateArmSummaryColumnWidths), System.Windows.Threading.DispatcherPriority.Background);
                Dispatcher.BeginInvoke(new Action(UpdateArmSummaryColumnWidths), System.Windows.Threading.DispatcherPriority.Background);

                _armTable = BuildArmDetailTable(doc, matchedCandidates);
                ArmGrid.ItemsSource = _armTable.DefaultView;
                // The count reported is the number of distinct matched candidates, not the number
                // of matches.
                ArmStatusTextBlock.Text = $"Armaduras encontradas: {matchedCandidates.Count}.";
                ArmSelectButton.IsEnabled = true;
                UpdateArmExportButtons();
            }
            catch (OperationCanceledException)
            {
                ArmStatusTextBlock.Text = "Búsqueda cancelada.";
            }
            catch (Exception ex)
            {
                ArmStatusTextBlock.Text = $"Error: {ex.Message}";
            }
            finally
            {
                RhinoApp.EscapeKeyPressed -= OnArmEscapePressed;
                SetArmProgress(false);
                // Find is re-enabled only while there are containers to analyse.
                ArmFindButton.IsEnabled = _armContainers.Count > 0;
                _armIsFiltering = false;
            }
        }

        private async void OnInsFindClick(object sender, RoutedEventArgs e)
        {
            if (_insIsFiltering)
                return;

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                InsStatusTextBlock.Text = "No hay documento activo en Rhino.";
                return;
            }
            if (_insContainers.Count == 0)
            {
                InsStatusTextBlock.Text = "No hay sólidos para analizar.";
                return;
            }

            try
            {
                CapturePanelUndoSnapshot();
                _insIsFiltering = true;
                SetInsProgress(true);
                InsFindButton.IsEnabled = false;
                _insFilterCts?.Cancel();
                _insFilterCts = new CancellationTokenSource();
                RhinoApp.EscapeKeyPressed += OnInsEscapePressed;

                // Fallback order: selected rows, then selected cells, then every container.
                var selectedContainers = GetSelectedInsContainers();
                if (selectedContainers.Count == 0)
                {
                    selectedContainers = GetSelectedInsContainersFromCells();
                    if (selectedContainers.Count == 0)
                        selectedContainers = _insContainers;
                }

                var includeSolids = InsAdvancedSearchCheckBox?.IsChecked == true;
                InsStatusTextBlock.Text = includeSolids
                    ? "Buscando insertos (bloques + sólidos)..."
                    : "Buscando insertos (solo bloques)...";
                var filters = ParseInsFilters(InsFilterTextBox.Text);
                var token = _insFilterCts.Token;
                // The second tuple value is only shown when solids are included in the search.
                var (candidates, blockSolidCount) = await FindInsertCandidatesAsync(doc, filters, includeSolids, token);

                InsStatusTextBlock.Text = includeSolids
                    ? $"Candidatos: {candidates.Count} | Sólidos no bloque: {blockSolidCount}"
                    : $"Bloques candidatos: {candidates.Count}";
                InsStatusTextBlock.Text = $"Calculando insertos dentro de contenedores... ({candidates.Count} candidatos)";
                // Progress is created on the UI thread, so reports from the worker are posted back
                // there and may update the status text directly.
                var progress = new Progress<InsMatchProgress>(p =>
                {
                    InsStatusTextBlock.Text =
                        $"Contenedores {p.ContainersProcessed}/{p.ContainersTotal} | " +
                        $"Candidatos {p.CandidatesAfterRTree}/{p.CandidatesTotal} (rtree) {p.CandidatesAfterObb} (obb) | Dentro {p.InsideHits}";
                });
                _insMatchMap = await Task.Run(
                    () => ComputeInsMatches(doc, selectedContainers, candidates, token, progress),
                    token);
                // Raw per-container counts are remapped through the filters before names are
                // collected, so the table columns use the display names.
                var countsForDisplay = MapInsCountsForDisplay(BuildCountsFromMatches(_insMatchMap), filters);
                var distinctCandidateNames = GetDistinctInsNamesFromCounts(countsForDisplay);
                var processedContainerIds = new HashSet<Guid>(
                    selectedContainers.Select(c => c.Id));
                // The full container list is passed together with the ids processed in this run,
                // so the table receives both sets.
                _insTable = BuildInsTable(doc, _insContainers, distinctCandidateNames, countsForDisplay, processedContainerIds);
                InsGrid.ItemsSource = _insTable.DefaultView;
                _insDisplayNameMap = BuildInsDisplayNameMap(_insMatchMap, filters);
                // This reports the number of candidates searched, not the number found inside
                // containers.
                InsStatusTextBlock.Text = $"Insertos encontrados: {candidates.Count}.";
                InsSelectButton.IsEnabled = true;
                UpdateInsExportButtons();
            }
            catch (OperationCanceledException)
            {
                InsStatusTextBlock.Text = "Búsqueda cancelada.";
            }
            catch (Exception ex)
            {
                InsStatusTextBlock.Text = $"Error: {ex.Message}";
            }
            finally
            {
                RhinoApp.EscapeKeyPressed -= OnInsEscapePressed;
                SetInsProgress(false);
                // Find is re-enabled only while there are containers to analyse.
                InsFindButton.IsEnabled = _insContainers.Count > 0;
                _insIsFiltering = false;
            }
        }
    }
}
