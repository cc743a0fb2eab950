/*
 * Resolves the panel named in the ARM search box to closed solid containers, and fills the ARM
 * grids with dash rows when nothing matches. It also handles the ARM search keys, Escape
 * cancellation and a delayed reload after block definitions change. Helpers for the INS tab
 * suggest container names not yet listed, add containers by exact name and rebuild the INS table
 * from the counts already found. Two previews are shared by the Draw commands: a form preview and
 * a table preview that sizes its columns from the text they hold. Both snap the cursor to a grid
 * on the drawing plane, counted from the first point.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace NorviLin.UI.Panels
{
    // ARM panel search and event handlers, INS container helpers, and the Draw (table/form) previews.
    public partial class CalsavexPanel : UserControl
    {
        /// <summary>
        /// Prefix of the no-match message; IsArmNoPanelMatchMessage uses it to recognise that
        /// message later.
        /// </summary>
        private const string ArmNoPanelMatchPrefix = "Ningún panel coincide con";

        internal static bool IsArmNoPanelMatchMessage(string? message)
            => !string.IsNullOrWhiteSpace(message) && message.StartsWith(ArmNoPanelMatchPrefix, StringComparison.OrdinalIgnoreCase);

        // Closed solids named like the search (exact names win over partial ones). With several matches and no
        // containment search, fails with the matches so that the caller can ask for one.
        private bool TryResolveArmPanels(
            RhinoDoc doc,
            string panelSearch,
            bool searchInsideContainers,
            out List<InsContainer> resolvedPanels,
            out string message)
        {
            // The container list is cached and filled only when empty, so solids created after the
            // first search stay unseen until the cache is cleared.
            if (_armContainers.Count == 0)
                _armContainers = FindClosedBrepContainers(doc, null);

            var search = panelSearch.Trim();
            // Exact matches ignore case and surrounding spaces. Only when none exists does a
            // substring search run. For example, "P1" against "P1" and "P10" resolves to "P1"
            // alone, while "P" matches both.
            resolvedPanels = _armContainers.Where(c => string.Equals(c.Name.Trim(), search, StringComparison.OrdinalIgnoreCase)).ToList();
            if (resolvedPanels.Count == 0)
                resolvedPanels = _armContainers.Where(c => c.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0).ToList();

            if (resolvedPanels.Count == 0)
            {
                message = $"{ArmNoPanelMatchPrefix} \"{search}\".";
                return false;
            }

            // With containment search on, every match is returned; without it, several matches
            // fail with the count message, and resolvedPanels still holds them for the caller.
            if (searchInsideContainers || resolvedPanels.Count == 1)
            {
                message = string.Empty;
                return true;
            }

            message = $"{resolvedPanels.Count} paneles coinciden con \"{search}\". Elige uno.";
            return false;
        }

        private static InsContainer? PromptArmPanelSelection(RhinoDoc doc, IReadOnlyList<InsContainer> panels, string panelSearch)
        {
            // The map from id to panel both limits which objects can be picked and turns the pick
            // back into a panel.
            var byId = panels.ToDictionary(panel => panel.Id);
            using var getObject = new GetObject();
            getObject.SetCommandPrompt($"{panels.Count} paneles coinciden con \"{panelSearch}\". Selecciona uno");
            getObject.SetCustomGeometryFilter((rhinoObject, _, _) => rhinoObject != null && byId.ContainsKey(rhinoObject.Id));
            getObject.SubObjectSelect = false;
            // Preselection is turned off, so the user must pick after the prompt rather than reuse
            // an existing selection.
            getObject.EnablePreSelect(false, true);
            // Escape, a typed option or anything other than a picked object returns null.
            if (getObject.Get() != GetResult.Object)
                return null;

            var id = getObject.Object(0)?.Object()?.Id ?? Guid.Empty;
            doc.Views.Redraw();
            return byId.TryGetValue(id, out var panel) ? panel : null;
        }

        // The panels that ArmSearchTextBox names: the one already chosen, else those it resolves to (asking for one
        // when several match). Empty, with the reason in ArmStatusTextBlock, when none applies.
        private List<InsContainer> GetArmContainersFromPanelSearch(RhinoDoc doc)
        {
            if (_armContainers.Count == 0)
                _armContainers = FindClosedBrepContainers(doc, null);

            // A panel chosen earlier takes priority over the search text. If it is no longer in
            // the cache, the text is resolved again.
            if (_armSelectedContainerId is Guid selectedId)
            {
                var chosen = _armContainers.Where(container => container.Id == selectedId).ToList();
                if (chosen.Count > 0)
                    return chosen;
            }

            var panelSearch = NormalizeFilter(ArmSearchTextBox?.Text);
            if (string.IsNullOrWhiteSpace(panelSearch))
            {
                ArmStatusTextBlock.Text = "Escribe el nombre del panel en la búsqueda.";
                return new List<InsContainer>();
            }

            var searchInside = ArmPanelContainsCheckBox?.IsChecked == true;
            if (TryResolveArmPanels(doc, panelSearch, searchInside, out var panels, out var message))
                return panels;

            // The prompt appears only when several panels matched without containment search. The
            // chosen panel is remembered, so later calls skip both the search and the prompt.
            if (!searchInside && panels.Count > 1)
            {
                var selected = PromptArmPanelSelection(doc, panels, panelSearch);
                if (selected is not null)
                {
                    _armSelectedContainerId = selected.Id;
                    return new List<InsContainer> { selected };
                }

                // This message replaces the count message in the status text when the prompt is
                // cancelled.
                message = "Seleccion de panel cancelada.";
            }

            ArmStatusTextBlock.Text = message;
            return new List<InsContainer>();
        }

        // No panel matched: both ARM grids show a row of dashes and hold no results.
        private void SetArmTablesDashNoResults()
        {
            var doc = RhinoDoc.ActiveDoc;
            _armCandidateMap = new Dictionary<Guid, ArmCandidate>();
            _armMatchMap = new Dictionary<Guid, Dictionary<string, List<Guid>>>();
            // Diameter headers use the invariant culture, so they match the column names of the
            // result tables on any locale.
            var summaryColumns = new[] { "Fila" }.Concat(ArmDiameterOrder.Select(d => d.ToString(CultureInfo.InvariantCulture)));
            // The detail headers come from building a detail table with no candidates, minus the
            // Ids and Refs columns. Without an open document only Item and Marca are shown.
            var detailColumns = doc is null
                ? new[] { "Item", "Marca" }
                : BuildArmDetailTable(doc, Array.Empty<ArmCandidate>()).Columns.Cast<DataColumn>()
                    .Select(column => column.ColumnName)
                    .Where(name => name is not ("Ids" or "Refs"));
            // Clearing both tables also makes block-edit events skip their reload, since that
            // handler needs a table with rows.
            _armSummaryTable = null;
            _armTable = null;
            ArmSummaryGrid.ItemsSource = BuildDashTable(summaryColumns).DefaultView;
            ArmGrid.ItemsSource = BuildDashTable(detailColumns).DefaultView;
            ArmSelectButton.IsEnabled = false;
            UpdateArmExportButtons();
        }

        private static DataTable BuildDashTable(IEnumerable<string> columns)
        {
            var table = new DataTable();
            foreach (var column in columns)
                table.Columns.Add(column, typeof(string));
            // Exactly one row is added, with "-" in every column.
            table.Rows.Add(Enumerable.Repeat<object>("-", table.Columns.Count).ToArray());
            return table;
        }

        private void OnArmSearchKeyDown(object sender, KeyEventArgs e)
        {
            // A key already handled elsewhere is ignored. Enter closes the suggestions popup
            // before running the same action as the search button.
            if (e.Key != Key.Enter || e.Handled)
                return;

            ArmSearchSuggestionsPopup.IsOpen = false;
            OnArmSearchClick(sender, new RoutedEventArgs());
            e.Handled = true;
        }

        /// <summary>
        /// Escape cancels a running ARM or INS filter through its token source; if no source
        /// exists, the call does nothing.
        /// </summary>
        private void OnArmEscapePressed(object? sender, EventArgs e) => _armFilterCts?.Cancel();

        private void OnInsEscapePressed(object? sender, EventArgs e) => _insFilterCts?.Cancel();

        // A block definition changed (block edit): reload the ARM detail shortly after, as bars may live in blocks.
        private void OnInstanceDefinitionTableEvent(object? sender, InstanceDefinitionTableEventArgs e)
        {
            // Nothing is reloaded unless the ARM table currently shows rows.
            if (_armTable is not { Rows.Count: > 0 })
                return;

            // Restarting the timer on the UI thread debounces the event: a burst of definition
            // changes produces a single reload once the events stop for one interval.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _armBlockEditReloadTimer.Stop();
                _armBlockEditReloadTimer.Start();
            }));
        }

        private void OnArmBlockEditReloadTimerTick(object? sender, EventArgs e)
        {
            // The timer is stopped first, so each burst triggers one reload. A filter already
            // running or a missing document skips it.
            _armBlockEditReloadTimer.Stop();
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null || _armIsFiltering)
                return;

            if (TryRefreshCurrentArmTableAfterClassification(doc, ParseArmFilters(ArmFilterTextBox.Text), out var rows))
                ArmStatusTextBlock.Text = $"Bloques editados: tabla ARM actualizada ({rows} fila(s)).";
        }

        // Names of closed solids that contain the typed text and are not in the INS table yet; closest names first.
        private List<string> GetInsContainerSuggestions(RhinoDoc doc, string typedText)
        {
            // Containers already in the INS table are left out of the suggestions.
            var listed = new HashSet<Guid>(_insContainers.Select(container => container.Id));
            return FindClosedBrepContainers(doc, null)
                .Where(container => !listed.Contains(container.Id)
                    && container.Name.IndexOf(typedText, StringComparison.OrdinalIgnoreCase) >= 0)
                .Select(container => container.Name.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name.StartsWith(typedText, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(name => LevenshteinDistance(name, typedText))
                .ThenBy(name => name, StringComparer.OrdinalIgnoreCase)
                .Take(8)
                .ToList();
        }

        private int AddInsContainersByExactName(RhinoDoc doc, string name)
        {
            var listed = new HashSet<Guid>(_insContainers.Select(container => container.Id));
            // HashSet.Add inside the filter rejects containers already listed and duplicate ids in
            // one pass, so each container is added at most once.
            var added = FindClosedBrepContainers(doc, name)
                .Where(container => string.Equals(container.Name.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase)
                    && listed.Add(container.Id))
                .ToList();
            _insContainers.AddRange(added);
            return added.Count;
        }

        // Rebuilds the INS table from the listed containers and the counts already found; containers added since
        // the last Find keep empty counts.
        private void RefreshInsTableFromCurrentData(RhinoDoc doc)
        {
            var filters = ParseInsFilters(InsFilterTextBox.Text);
            // Counts come from the stored match map, so no new search runs. Containers not in that
            // map are passed as unsearched.
            var counts = MapInsCountsForDisplay(BuildCountsFromMatches(_insMatchMap), filters);
            _insTable = BuildInsTable(doc, _insContainers, GetDistinctInsNamesFromCounts(counts), counts, new HashSet<Guid>(_insMatchMap.Keys));
            _insDisplayNameMap = BuildInsDisplayNameMap(_insMatchMap, filters);
            InsGrid.ItemsSource = _insTable.DefaultView;
            // The Find, Isolate and Select buttons are enabled exactly when at least one container
            // is listed.
            InsFindButton.IsEnabled = _insContainers.Count > 0;
            InsIsolateButton.IsEnabled = _insContainers.Count > 0;
            InsSelectButton.IsEnabled = _insContainers.Count > 0;
            UpdateInsExportButtons();
        }

        // The point on the plane whose offset from the origin point is a whole number of steps.
        private static Point3d SnapToPlaneGrid(Plane plane, Point3d origin, Point3d point, double step)
        {
            // A step of zero or less, up to tolerance, turns snapping off and returns the point
            // unchanged.
            if (step <= RhinoMath.ZeroTolerance)
                return point;

            // Snapping works in plane coordinates relative to the origin. For example, with step 1
            // and origin at u=0, v=0, a point at u=2.4, v=-1.6 snaps to u=2, v=-2, and the result
            // lies on the plane.
            plane.ClosestParameter(origin, out var u0, out var v0);
            plane.ClosestParameter(point, out var u, out var v);
            return plane.PointAt(u0 + Math.Round((u - u0) / step) * step, v0 + Math.Round((v - v0) / step) * step);
        }

        private sealed partial class ArmDrawingFormPreview
        {
            private readonly IReadOnlyList<ArmFormEntry> _forms;
            private readonly Plane _plane;
            private readonly Point3d _firstPoint;
            private readonly string _unitLabel;
            private readonly string _modelUnitLabel;
            private readonly double _snapStep;

            public ArmDrawingFormPreview(
                IReadOnlyList<ArmFormEntry> forms,
                Plane plane,
                Point3d firstPoint,
                string unitLabel,
                string modelUnitLabel,
                double snapStep)
            {
                _forms = forms;
                _plane = plane;
                _firstPoint = firstPoint;
                _unitLabel = unitLabel;
                _modelUnitLabel = modelUnitLabel;
                _snapStep = snapStep;
            }

            /// <summary>
            /// Calls the three-argument overload with 0.0 as its second argument.
            /// </summary>
            public bool TryBuildLayout(Point3d secondPoint, out ArmFormLayout layout) => TryBuildLayout(secondPoint, 0.0, out layout);

            /// <summary>
            /// Here only Shift snaps, using the step as given; the table preview handles its
            /// modifiers differently.
            /// </summary>
            public Point3d GetFinalPoint(Point3d point, bool shiftDown) => shiftDown ? SnapPoint(point) : point;

            private Point3d SnapPoint(Point3d point) => SnapToPlaneGrid(_plane, _firstPoint, point, _snapStep);

            private static void DrawFormLayout(DisplayPipeline display, ArmFormLayout layout, bool drawShadedBackground, string unitLabel)
            {
                // The optional background is a light gray polygon at alpha 60 over the layout's
                // extent on the plane, drawn before the layout so it sits behind it.
                if (drawShadedBackground)
                {
                    var corners = new[]
                    {
                        layout.Plane.PointAt(layout.MinU, layout.MinV),
                        layout.Plane.PointAt(layout.MaxU, layout.MinV),
                        layout.Plane.PointAt(layout.MaxU, layout.MaxV),
                        layout.Plane.PointAt(layout.MinU, layout.MaxV)
                    };
                    display.DrawPolygon(corners, System.Drawing.Color.FromArgb(60, 235, 235, 235), true);
                }

                // The outer class name is needed here, because this nested method of the same name
                // would otherwise call itself.
                CalsavexPanel.DrawFormLayout(display, layout, true, unitLabel);
            }
        }

        // Draw (table): the rectangle from the first point to the cursor, one row per table row under a header row,
        // column widths after their longest text.
        private sealed class ArmDrawingPreview
        {
            private readonly DataTable _table;
            private readonly Plane _plane;
            private readonly Point3d _firstPoint;
            private readonly string _unitLabel;
            private readonly double _snapStep;
            private readonly string _footerNote;
            /// <summary>
            /// Not readonly: SetVisibleColumns replaces it with a copy, so the next layout uses the
            /// new column set.
            /// </summary>
            private List<string> _visibleColumns;

            public ArmDrawingPreview(
                DataTable table,
                Plane plane,
                Point3d firstPoint,
                string unitLabel,
                double snapStep,
                IEnumerable<string> visibleColumns,
                string footerNote)
            {
                _table = table;
                _plane = plane;
                _firstPoint = firstPoint;
                _unitLabel = unitLabel;
                _snapStep = snapStep;
                _footerNote = footerNote ?? string.Empty;
                _visibleColumns = visibleColumns.ToList();
            }

            public void SetVisibleColumns(IEnumerable<string> visibleColumns) => _visibleColumns = visibleColumns.ToList();

            // Snap to 1 unit, Shift to 10, Ctrl+Shift free.
            public Point3d GetFinalPoint(Point3d point, bool shiftDown, bool ctrlDown)
                => shiftDown && ctrlDown ? point : SnapToPlaneGrid(_plane, _firstPoint, point, shiftDown ? _snapStep * 10.0 : _snapStep);

            public bool TryBuildLayout(Point3d secondPoint, out ArmTableLayout layout)
            {
                layout = new ArmTableLayout();
                // The two points are projected to plane coordinates. Either corner order works,
                // since width and height are absolute and the bounds use min and max.
                _plane.ClosestParameter(_firstPoint, out var u1, out var v1);
                _plane.ClosestParameter(secondPoint, out var u2, out var v2);
                var width = Math.Abs(u2 - u1);
                var height = Math.Abs(v2 - v1);
                // Columns keep the table's order and match visible names ignoring case. With no
                // visible column, or a zero width or height, no layout is made.
                var columns = _table.Columns.Cast<DataColumn>()
                    .Where(column => _visibleColumns.Contains(column.ColumnName, StringComparer.OrdinalIgnoreCase))
                    .ToList();
                if (columns.Count == 0 || width <= RhinoMath.ZeroTolerance || height <= RhinoMath.ZeroTolerance)
                    return false;

                var rows = _table.Rows.Cast<DataRow>()
                    .Select(row => columns.Select(column => FormatTableValue(row[column], column.ColumnName)).ToList())
                    .ToList();
                // Each column weighs as many characters as its longest text, header included, plus
                // two of padding. An empty table falls back to the header length.
                var chars = columns
                    .Select((column, i) => Math.Max(column.ColumnName.Length, rows.Select(row => row[i].Length).DefaultIfEmpty(0).Max()) + 2.0)
                    .ToArray();
                // The width is split in proportion to those weights. For example, weights 10 and
                // 30 over a width of 100 give columns of 25 and 75.
                var widths = chars.Select(count => width * count / chars.Sum()).ToArray();
                // The extra row holds the header. For example, a height of 20 with 3 data rows
                // gives a row height of 5.
                var rowHeight = height / (rows.Count + 1);
                // The text height is limited by half the row height and by the tightest column at
                // about 0.6 of a height per character. With the numbers above, the limits are 2.5
                // and 25/6 ≈ 4.17, so 2.5 is used.
                var textHeight = Math.Min(rowHeight * 0.5, widths.Select((w, i) => w / (chars[i] * 0.6)).Min());
                layout = new ArmTableLayout
                {
                    Plane = _plane,
                    MinU = Math.Min(u1, u2),
                    MaxU = Math.Max(u1, u2),
                    MinV = Math.Min(v1, v2),
                    MaxV = Math.Max(v1, v2),
                    ColumnWidths = widths,
                    RowHeight = rowHeight,
                    TextHeight = textHeight,
                    Headers = columns.Select(column => column.ColumnName).ToList(),
                    Rows = rows,
                    FooterNote = _footerNote
                };
                return true;
            }

            public void Draw(DisplayPipeline display, Point3d point, bool shiftDown, bool ctrlDown)
            {
                // The layout is rebuilt on every call, so each dynamic redraw follows the cursor
                // and the current modifier keys.
                if (TryBuildLayout(GetFinalPoint(point, shiftDown, ctrlDown), out var layout))
                    DrawLayout(display, layout, true, _unitLabel);
            }
        }

        private sealed class ArmDrawingGetPoint : GetPoint
        {
            private readonly ArmDrawingPreview _preview;
            public bool LastShiftDown { get; private set; }
            public bool LastCtrlDown { get; private set; }

            public ArmDrawingGetPoint(ArmDrawingPreview preview)
            {
                _preview = preview;
            }

            /// <summary>
            /// Shift and Ctrl are read from the keyboard on every frame and kept in public
            /// properties, so after the pick the last modifier state can be applied to the chosen
            /// point.
            /// </summary>
            protected override void OnDynamicDraw(GetPointDrawEventArgs e)
            {
                LastShiftDown = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
                LastCtrlDown = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
                _preview.Draw(e.Display, e.CurrentPoint, LastShiftDown, LastCtrlDown);
                base.OnDynamicDraw(e);
            }
        }
    }
}
