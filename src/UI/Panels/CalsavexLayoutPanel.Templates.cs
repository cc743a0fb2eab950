/*
 * Loads a .3dm template file, turns each named block definition in it into a page template, and
 * lets the panel pick one, preview its named closed curves and map view rows onto those names.
 * LoadTemplateLayouts fills _m2dTemplateLayoutsByName and _m2dTemplateBlockNames. The combo box
 * selection then drives ApplyAutoMappingFromSelectedTemplate, RenderTemplatePreview and
 * RefreshViewMappingStatuses, and all three read the selection back through
 * GetSelectedTemplateInfo. Face, separation and style settings are read from the config controls
 * by SyncPreviewConfigFromWindow. That must run before BuildEnabledFaces and the Make2DPlusCommand
 * calls so those see the current control values.
 */
using Rhino.Commands;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace NorviLin.UI.Panels;

public partial class CalsavexLayoutPanel
{
    // ---- Top-tab events ----
    private void OnM2DTemplateLoadClick(object sender, RoutedEventArgs e)
    {
        // A null or padded path box is normalised to a trimmed string before the empty check.
        var file = (M2DTemplatePathTextBox.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(file))
        {
            // An empty path stops here, so neither loading nor saving user settings happens.
            LayoutStatusText.Text = "Selecciona un archivo plantilla .3dm.";
            return;
        }

        LoadTemplateLayouts(file);
        // Settings are saved after the load whether it succeeded or not, because
        // LoadTemplateLayouts reports failures only through the status text.
        SaveM2DUserSettings();
    }

    private void OnM2DTemplateLayoutChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Clearing the selection still refreshes row statuses, which become "Sin plantilla" for
        // enabled faces, empties the preview and saves the cleared choice.
        if (M2DTemplateBlockComboBox.SelectedItem is not string blockName || string.IsNullOrWhiteSpace(blockName))
        {
            RefreshViewMappingStatuses();
            RenderTemplatePreview(null);
            SaveM2DUserSettings();
            return;
        }

        // A selected name missing from the dictionary falls through silently and leaves the
        // mapping and preview as they were.
        if (_m2dTemplateLayoutsByName.TryGetValue(blockName, out var template))
        {
            // Auto-mapping writes its own status and saves settings; the status line below then
            // replaces that text with the layout name and destination count.
            ApplyAutoMappingFromSelectedTemplate();
            RenderTemplatePreview(template);
            LayoutStatusText.Text = $"Plantilla: {template.LayoutName} / destinos nombrados: {template.NamedDestinationCurves.Count}";
            SaveM2DUserSettings();
        }
    }

    // ---- Template preview ----
    private void LoadTemplateLayouts(string filePath)
    {
        // All three collections are emptied first, so a failed or empty load leaves no stale
        // blocks or destinations behind.
        _m2dTemplateBlockNames.Clear();
        _m2dTemplateLayoutsByName.Clear();
        M2DAvailableDestinations.Clear();

        try
        {
            var file = Rhino.FileIO.File3dm.Read(filePath);
            if (file == null)
            {
                LayoutStatusText.Text = "No se pudo abrir la plantilla .3dm.";
                return;
            }

            // Deleted and unnamed definitions are dropped, and the rest are ordered
            // case-insensitively so the combo list is alphabetical.
            var definitions = file.AllInstanceDefinitions
                .Where(d => d != null && !d.IsDeleted && !string.IsNullOrWhiteSpace(d.Name))
                .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            foreach (var definition in definitions)
            {
                var blockName = (definition.Name ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(blockName))
                    continue;

                var objectIds = definition.GetObjectIds();
                var namedCurves = GetNamedCurvesFromDefinition(file, objectIds);
                // The curve dictionary ignores case, so any casing of MARCO matches; a missing
                // MARCO yields the default pair's null Value.
                var marcoCurve = namedCurves.FirstOrDefault(x => string.Equals(x.Key, "MARCO", StringComparison.OrdinalIgnoreCase)).Value;
                var blockObjects = ExtractBlockObjects(file, objectIds);

                // Blocks with no readable geometry are skipped entirely and never appear in the
                // list.
                if (blockObjects.Count == 0)
                    continue;

                // The page size comes from the union of every object's accurate bounding box, not
                // only the named curves.
                var bbox = Rhino.Geometry.BoundingBox.Empty;
                foreach (var (geom, _) in blockObjects)
                    bbox.Union(geom.GetBoundingBox(true));

                // Each side is clamped to at least 100 before snapping; the fixed fallback applies
                // only when the union box is invalid.
                double pageWidth = bbox.IsValid ? Math.Max(100.0, bbox.Max.X - bbox.Min.X) : 841.0;
                double pageHeight = bbox.IsValid ? Math.Max(100.0, bbox.Max.Y - bbox.Min.Y) : 594.0;

                // Snapping compares against A sizes converted into the active document's page
                // units, or millimetres when no document is open.
                var targetUnitSystem = Rhino.RhinoDoc.ActiveDoc?.PageUnitSystem ?? Rhino.UnitSystem.Millimeters;
                (pageWidth, pageHeight) = SnapToNearestIsoAPaperSize(pageWidth, pageHeight, targetUnitSystem);

                // Indexing by name means a later definition whose trimmed name equals an earlier
                // one replaces that dictionary entry.
                _m2dTemplateLayoutsByName[blockName] = new TemplateLayoutInfo
                {
                    LayoutName = blockName,
                    BlockName = blockName,
                    NamedDestinationCurves = namedCurves,
                    MarcoCurve = marcoCurve,
                    PageWidth = pageWidth,
                    PageHeight = pageHeight,
                    BlockObjects = blockObjects
                };

                _m2dTemplateBlockNames.Add(blockName);
            }

            if (_m2dTemplateBlockNames.Count > 0)
            {
                // A block saved in document settings is reselected only if it still exists in this
                // file; otherwise the selection is cleared.
                var savedBlock = GetDocSettingString(DocKeyTemplateBlock, string.Empty);
                if (!string.IsNullOrWhiteSpace(savedBlock) && _m2dTemplateBlockNames.Contains(savedBlock))
                    M2DTemplateBlockComboBox.SelectedItem = savedBlock;
                else
                    M2DTemplateBlockComboBox.SelectedItem = null;

                LayoutStatusText.Text = $"Plantilla cargada: {_m2dTemplateBlockNames.Count} bloque(s) viñeta. Selecciona un bloque para ver preview.";
                // The preview is rendered directly here, and with a cleared selection it shows the
                // placeholder.
                RenderTemplatePreview(GetSelectedTemplateInfo());
            }
            else
            {
                LayoutStatusText.Text = "No se encontraron bloques viñeta válidos en la plantilla.";
                RenderTemplatePreview(null);
            }
        }
        catch (Exception ex)
        {
            // Any exception while reading or parsing ends the load with the message in the status
            // line and an empty preview.
            LayoutStatusText.Text = "Error al cargar plantilla: " + ex.Message;
            RenderTemplatePreview(null);
        }
    }

    /// <summary>
    /// Picks the A-series sheet, in either orientation, whose summed relative width and height
    /// error is smallest. For 850 x 600 mm the (594, 841) landscape error is 9/841 + 6/594 ≈ 0.021,
    /// which beats every other candidate, so it returns 841 x 594.
    /// </summary>
    private static (double width, double height) SnapToNearestIsoAPaperSize(double width, double height, Rhino.UnitSystem targetUnitSystem)
    {
        (double w, double h)[] isoA =
        {
            (841.0, 1189.0),
            (594.0, 841.0),
            (420.0, 594.0),
            (297.0, 420.0),
            (210.0, 297.0)
        };

        // All ISO-A candidates are in mm; convert them to the target units.
        double unitScale = Rhino.RhinoMath.UnitScale(Rhino.UnitSystem.Millimeters, targetUnitSystem);
        // A non-finite or non-positive scale falls back to 1, which compares the sizes as if the
        // target units were millimetres.
        if (!double.IsFinite(unitScale) || unitScale <= 0.0)
            unitScale = 1.0;

        // Inputs are floored at 1e-6 so zero or negative sizes still give finite errors and a
        // usable fallback result.
        double inW = Math.Max(1e-6, width);
        double inH = Math.Max(1e-6, height);

        string? bestOrientation = null;
        double bestError = double.MaxValue;
        double bestWidth = inW;
        double bestHeight = inH;

        foreach (var candidate in isoA)
        {
            // Candidates are ISO A sizes in mm — scale to doc units for comparison
            double pW = candidate.w * unitScale;
            double pH = candidate.h * unitScale;

            // Errors are relative to the candidate size, so a 10-unit miss counts more on a small
            // sheet than on a large one.
            double portraitError = Math.Abs(inW - pW) / pW + Math.Abs(inH - pH) / pH;
            // The strict comparison keeps the earlier candidate on ties, which means the larger
            // sheet and portrait before landscape.
            if (portraitError < bestError)
            {
                bestError = portraitError;
                bestWidth = pW;
                bestHeight = pH;
                bestOrientation = "P";
            }

            double landscapeError = Math.Abs(inW - pH) / pH + Math.Abs(inH - pW) / pW;
            if (landscapeError < bestError)
            {
                bestError = landscapeError;
                bestWidth = pH;
                bestHeight = pW;
                bestOrientation = "L";
            }
        }

        // When even the best match is off by a summed relative error above 0.35, the floored input
        // size is returned unchanged.
        if (bestOrientation == null || bestError > 0.35)
        {
            return (inW, inH);
        }

        return (bestWidth, bestHeight);
    }

    private static Dictionary<string, Rhino.Geometry.Curve> GetNamedCurvesFromDefinition(Rhino.FileIO.File3dm file, IEnumerable<Guid> objectIds)
    {
        // Keys ignore case, and the same comparer carries over into TemplateLayoutInfo, so later
        // lookups such as ContainsKey in RefreshViewMappingStatuses also ignore case.
        var dict = new Dictionary<string, Rhino.Geometry.Curve>(StringComparer.OrdinalIgnoreCase);

        try
        {
            foreach (var id in objectIds)
            {
                var obj = file.Objects.FindId(id);
                // Only closed curves count as destinations; open curves, other geometry and IDs
                // not found in the file are skipped.
                if (obj?.Geometry is not Rhino.Geometry.Curve curve || !curve.IsClosed)
                    continue;

                var name = (obj.Attributes?.Name ?? string.Empty).Trim();
                // The first curve with a given name wins, and later duplicates differing only in
                // case are ignored.
                if (!string.IsNullOrWhiteSpace(name) && !dict.ContainsKey(name))
                    dict[name] = curve.DuplicateCurve();
            }
        }
        catch
        {
            // Keep preview resilient.
        }

        // If an exception interrupts the loop, the curves gathered before it are still returned.
        return dict;
    }

    private static List<(Rhino.Geometry.GeometryBase Geometry, Rhino.DocObjects.ObjectAttributes Attributes)> ExtractBlockObjects(
        Rhino.FileIO.File3dm file, IEnumerable<Guid> objectIds)
    {
        var result = new List<(Rhino.Geometry.GeometryBase, Rhino.DocObjects.ObjectAttributes)>();
        try
        {
            foreach (var id in objectIds)
            {
                var obj = file.Objects.FindId(id);
                if (obj?.Geometry == null)
                    continue;

                // Geometry and attributes are both duplicated. Objects without attributes get
                // fresh default attributes, so every tuple has a non-null Attributes value.
                var geom = obj.Geometry.Duplicate();
                var attrs = obj.Attributes?.Duplicate() ?? new Rhino.DocObjects.ObjectAttributes();
                result.Add((geom, attrs));
            }
        }
        catch
        {
            // Keep resilient.
        }

        return result;
    }

    private TemplateLayoutInfo? GetSelectedTemplateInfo()
    {
        // Reads the live combo selection on each call, so callers always see the current choice
        // and never a cached one.
        var blockName = M2DTemplateBlockComboBox.SelectedItem as string;
        if (string.IsNullOrWhiteSpace(blockName))
            return null;

        return _m2dTemplateLayoutsByName.TryGetValue(blockName, out var info) ? info : null;
    }

    private void RenderTemplatePreview(TemplateLayoutInfo? template)
    {
        // The canvas is cleared first so every early return below leaves it empty, with only the
        // placeholder showing.
        M2DTemplatePreviewCanvas.Children.Clear();

        // A template with block objects but no named closed curves still shows only the
        // placeholder.
        if (template == null || template.NamedDestinationCurves.Count == 0)
        {
            M2DTemplatePreviewPlaceholder.Visibility = Visibility.Visible;
            return;
        }

        var width = M2DTemplatePreviewBorder.ActualWidth;
        var height = M2DTemplatePreviewBorder.ActualHeight;
        // Before layout, or when the border is collapsed, ActualWidth and ActualHeight are too
        // small to draw into, so the preview waits for a later call.
        if (width < 20 || height < 20)
        {
            M2DTemplatePreviewPlaceholder.Visibility = Visibility.Visible;
            return;
        }

        var bbox = Rhino.Geometry.BoundingBox.Empty;
        var drawCurves = new List<(string Key, Rhino.Geometry.Curve Curve, Rhino.Geometry.BoundingBox Box)>();

        foreach (var kv in template.NamedDestinationCurves)
        {
            var curve = kv.Value;
            // Curves are rechecked here because the drawing also needs valid geometry and a valid
            // bounding box.
            if (curve == null || !curve.IsClosed || !curve.IsValid)
                continue;

            var box = curve.GetBoundingBox(true);
            if (!box.IsValid)
                continue;

            drawCurves.Add((kv.Key, curve, box));
            bbox.Union(box);
        }

        if (!bbox.IsValid || drawCurves.Count == 0)
        {
            M2DTemplatePreviewPlaceholder.Visibility = Visibility.Visible;
            return;
        }

        var modelWidth = Math.Max(1e-6, bbox.Max.X - bbox.Min.X);
        var modelHeight = Math.Max(1e-6, bbox.Max.Y - bbox.Min.Y);
        var aspect = modelWidth / modelHeight;

        // The border height follows the model aspect ratio within 100..260. For width 300 and an
        // 841 x 594 model, 300 / 1.416 ≈ 212, so the height becomes 212. The drawing below still
        // uses the width and height read above.
        var autoHeight = Math.Max(180.0, M2DTemplatePreviewBorder.ActualWidth) / aspect;
        autoHeight = Math.Max(100.0, Math.Min(260.0, autoHeight));
        // The 0.5 tolerance avoids setting the same height again and starting another layout pass
        // for a rounding difference.
        if (Math.Abs(M2DTemplatePreviewBorder.Height - autoHeight) > 0.5)
            M2DTemplatePreviewBorder.Height = autoHeight;

        const double padding = 8.0;
        var availableWidth = Math.Max(1.0, width - (padding * 2.0));
        var availableHeight = Math.Max(1.0, height - (padding * 2.0));

        // Width fitting is tried first and height fitting replaces it only when the height would
        // overflow. With 284 x 184 available, 841 x 594 gives sx ≈ 0.338 and a height of about
        // 200.6, so scale becomes 184 / 594 ≈ 0.310.
        var sx = availableWidth / Math.Max(1e-6, bbox.Max.X - bbox.Min.X);
        var sy = availableHeight / Math.Max(1e-6, bbox.Max.Y - bbox.Min.Y);
        var scale = sx;
        if (modelHeight * scale > availableHeight)
            scale = sy;

        // The offsets centre the scaled model inside the full border size, not just the padded
        // area.
        var offX = (width - (modelWidth * scale)) * 0.5;
        var offY = (height - (modelHeight * scale)) * 0.5;

        System.Windows.Point ToCanvas(Rhino.Geometry.Point3d pc)
        {
            var x = offX + ((pc.X - bbox.Min.X) * scale);
            // Y is flipped because model Y points up while canvas Y points down, so the model's
            // lowest point lands at height - offY.
            var y = height - (offY + ((pc.Y - bbox.Min.Y) * scale));
            return new System.Windows.Point(x, y);
        }

        foreach (var item in drawCurves)
        {
            var points = SampleCurvePoints(item.Curve);
            if (points.Count < 2)
                continue;

            // MARCO is drawn in light grey with a thicker line; every other destination uses the
            // light blue stroke.
            var poly = new System.Windows.Shapes.Polyline
            {
                Stroke = string.Equals(item.Key, "MARCO", StringComparison.OrdinalIgnoreCase)
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(230, 230, 230))
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(120, 220, 255)),
                StrokeThickness = string.Equals(item.Key, "MARCO", StringComparison.OrdinalIgnoreCase) ? 1.5 : 1.0,
                Opacity = string.Equals(item.Key, "MARCO", StringComparison.OrdinalIgnoreCase) ? 0.95 : 0.85
            };

            foreach (var pt in points)
                poly.Points.Add(ToCanvas(pt));

            M2DTemplatePreviewCanvas.Children.Add(poly);

            var center = item.Box.Center;
            var isMarco = string.Equals(item.Key, "MARCO", StringComparison.OrdinalIgnoreCase);
            var isPaper = string.Equals(item.Key, "PAPER", StringComparison.OrdinalIgnoreCase);
            var label = new System.Windows.Controls.TextBlock
            {
                Text = item.Key,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(240, 240, 240)),
                FontSize = (isMarco || isPaper) ? 8 : 10,
                FontWeight = System.Windows.FontWeights.SemiBold
            };

            // The label is measured with unlimited space so DesiredSize gives its natural text
            // size for the placement maths.
            label.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            var labelSize = label.DesiredSize;

            if (isMarco)
            {
                // MARCO: left-aligned with 4px padding from left edge, just inside the bottom edge
                var minCorner = ToCanvas(new Rhino.Geometry.Point3d(item.Box.Min.X, item.Box.Min.Y, 0));
                // The corners go through ToCanvas, whose Y flip swaps top and bottom, so Min and
                // Max are taken again on canvas coordinates.
                var maxCorner = ToCanvas(new Rhino.Geometry.Point3d(item.Box.Max.X, item.Box.Max.Y, 0));
                var labelLeft = Math.Min(minCorner.X, maxCorner.X) + 4.0;
                // The larger canvas Y is the box's bottom edge, so the label sits 2 px above it.
                var labelTop = Math.Max(minCorner.Y, maxCorner.Y) - labelSize.Height - 2.0;
                System.Windows.Controls.Canvas.SetLeft(label, labelLeft);
                System.Windows.Controls.Canvas.SetTop(label, labelTop);
            }
            else if (isPaper)
            {
                // PAPER: rotated -90° (reads from bottom to top), placed at right edge
                label.RenderTransform = new System.Windows.Media.RotateTransform(-90);
                // Rotating -90° about the top-left corner makes the label span labelSize.Height
                // wide and labelSize.Width tall, extending upward from its anchor.
                label.RenderTransformOrigin = new System.Windows.Point(0, 0);
                var minCorner = ToCanvas(new Rhino.Geometry.Point3d(item.Box.Min.X, item.Box.Min.Y, 0));
                var maxCorner = ToCanvas(new Rhino.Geometry.Point3d(item.Box.Max.X, item.Box.Max.Y, 0));
                var labelRight = Math.Max(minCorner.X, maxCorner.X);
                var midY = (Math.Min(minCorner.Y, maxCorner.Y) + Math.Max(minCorner.Y, maxCorner.Y)) * 0.5;
                // Subtracting the height puts the rotated text's right side 2 px inside the box's
                // right edge.
                System.Windows.Controls.Canvas.SetLeft(label, labelRight - labelSize.Height - 2.0);
                // The top is moved down by half the text width because the rotated text grows
                // upward from its anchor, which centres it on midY.
                System.Windows.Controls.Canvas.SetTop(label, midY + (labelSize.Width * 0.5));
            }
            else
            {
                var labelPoint = ToCanvas(center);
                System.Windows.Controls.Canvas.SetLeft(label, labelPoint.X - (labelSize.Width * 0.5));
                System.Windows.Controls.Canvas.SetTop(label, labelPoint.Y - (labelSize.Height * 0.5));
            }

            M2DTemplatePreviewCanvas.Children.Add(label);
        }

        // The placeholder is hidden only after at least one valid curve was collected, even if
        // every sampling returned fewer than two points.
        M2DTemplatePreviewPlaceholder.Visibility = Visibility.Collapsed;
    }

    private static List<Rhino.Geometry.Point3d> SampleCurvePoints(Rhino.Geometry.Curve curve)
    {
        var points = new List<Rhino.Geometry.Point3d>();

        // Polylines keep their exact vertices; other curves are approximated below.
        if (curve.TryGetPolyline(out var polyline))
        {
            points.AddRange(polyline);
            return points;
        }

        // Other curves are split into 48 equal-length segments including the ends. A failed
        // division returns an empty list, which the renderer skips because it needs at least two
        // points.
        var times = curve.DivideByCount(48, true);
        if (times == null || times.Length == 0)
            return points;

        foreach (var t in times)
            points.Add(curve.PointAt(t));

        return points;
    }

    private void ApplyAutoMappingFromSelectedTemplate()
    {
        // Emptying destinations and rebinding the combo column first means a failed template
        // lookup leaves the grid with no choices.
        M2DAvailableDestinations.Clear();
        ConfigureViewMappingDestinationItemsSource();

        var template = GetSelectedTemplateInfo();
        if (template == null)
        {
            RefreshViewMappingStatuses();
            return;
        }

        // Every named closed curve becomes a choice, including MARCO and PAPER, in
        // case-insensitive alphabetical order.
        foreach (var name in template.NamedDestinationCurves.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            M2DAvailableDestinations.Add(name);

        ConfigureViewMappingDestinationItemsSource();

        // The lookup maps a trimmed upper-case key to the original curve name, so rows store the
        // name exactly as it appears in the template.
        var destinationLookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in template.NamedDestinationCurves.Keys)
        {
            var safeName = name ?? string.Empty;
            var key = safeName.Trim().ToUpperInvariant();
            if (!string.IsNullOrWhiteSpace(key) && !destinationLookup.ContainsKey(key))
                destinationLookup[key] = safeName;
        }

        // Each row takes the first matching destination from three passes, tried in order. An
        // exact match wins, then a name starting with the view key, then a name containing it. For
        // the key Front and destinations FRONT_VIEW and MARCO, the second pass picks FRONT_VIEW.
        // Rows with no match keep their previous DestinationName.
        foreach (var row in _m2dViewMapRows)
        {
            var token = (row.ViewKey ?? string.Empty).Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(token))
                continue;

            if (destinationLookup.TryGetValue(token, out var exact))
            {
                row.DestinationName = exact;
                continue;
            }

            // The default pair has a null Value, so a missing prefix match fails the whitespace
            // check and falls through to the contains pass.
            var startsWith = destinationLookup.FirstOrDefault(kv => kv.Key.StartsWith(token, StringComparison.OrdinalIgnoreCase)).Value;
            if (!string.IsNullOrWhiteSpace(startsWith))
            {
                row.DestinationName = startsWith;
                continue;
            }

            var contains = destinationLookup.FirstOrDefault(kv => kv.Key.Contains(token, StringComparison.OrdinalIgnoreCase)).Value;
            if (!string.IsNullOrWhiteSpace(contains))
                row.DestinationName = contains;
        }

        RefreshViewMappingStatuses();
        LayoutStatusText.Text = $"Bloque '{template.BlockName}': {M2DAvailableDestinations.Count} destino(s) cargados.";
        SaveM2DUserSettings();
    }

    private void ConfigureViewMappingDestinationItemsSource()
    {
        // The destination combo is expected in the second grid column; a grid with fewer columns
        // or another column type is left unchanged.
        if (M2DViewMappingGrid.Columns.Count < 2)
            return;

        if (M2DViewMappingGrid.Columns[1] is System.Windows.Controls.DataGridComboBoxColumn comboColumn)
            comboColumn.ItemsSource = M2DAvailableDestinations;
    }

    private Dictionary<string, bool> BuildEnabledFaces()
    {
        // Always returns exactly these six faces. A face missing from _m2dFacesEnabled counts as
        // disabled.
        return new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
        {
            ["Front"] = _m2dFacesEnabled.TryGetValue("Front", out var front) && front,
            ["Back"] = _m2dFacesEnabled.TryGetValue("Back", out var back) && back,
            ["Right"] = _m2dFacesEnabled.TryGetValue("Right", out var right) && right,
            ["Left"] = _m2dFacesEnabled.TryGetValue("Left", out var left) && left,
            ["Top"] = _m2dFacesEnabled.TryGetValue("Top", out var top) && top,
            ["Bottom"] = _m2dFacesEnabled.TryGetValue("Bottom", out var bottom) && bottom
        };
    }

    private void SyncPreviewConfigFromWindow()
    {
        if (_m2dSepConfigTextBox != null)
        {
            var raw = (_m2dSepConfigTextBox.Text ?? string.Empty).Trim();
            // Invariant culture is tried first, so "1.5" parses anywhere. NumberStyles.Float does
            // not allow thousands separators, so "1,5" fails that step and can then parse as 1.5
            // under a comma-decimal current culture.
            if (double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var sep) ||
                double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out sep))
            {
                // Negative separations are clamped to 0; text that parses under neither culture
                // leaves _m2dSep unchanged.
                _m2dSep = Math.Max(0.0, sep);
            }
        }

        if (_m2dFrontFaceConfigComboBox != null)
        {
            // Typed text is used when no item is selected, which covers an editable combo; a blank
            // value keeps the previous front face.
            var selectedFront = _m2dFrontFaceConfigComboBox.SelectedItem as string ?? _m2dFrontFaceConfigComboBox.Text;
            if (!string.IsNullOrWhiteSpace(selectedFront))
                _m2dFrontFace = selectedFront;
        }

        if (_m2dFaceFrontConfigCheckBox != null)
            _m2dFacesEnabled["Front"] = _m2dFaceFrontConfigCheckBox.IsChecked == true;

        if (_m2dFaceBackConfigCheckBox != null)
            _m2dFacesEnabled["Back"] = _m2dFaceBackConfigCheckBox.IsChecked == true;

        if (_m2dFaceRightConfigCheckBox != null)
            _m2dFacesEnabled["Right"] = _m2dFaceRightConfigCheckBox.IsChecked == true;

        if (_m2dFaceLeftConfigCheckBox != null)
            _m2dFacesEnabled["Left"] = _m2dFaceLeftConfigCheckBox.IsChecked == true;

        if (_m2dFaceTopConfigCheckBox != null)
            _m2dFacesEnabled["Top"] = _m2dFaceTopConfigCheckBox.IsChecked == true;

        if (_m2dFaceBottomConfigCheckBox != null)
            _m2dFacesEnabled["Bottom"] = _m2dFaceBottomConfigCheckBox.IsChecked == true;
    }

    private Dictionary<string, NorviLin.Commands.Make2DPlusCommand.PanelCurveStyleRequest> BuildStyleRequests()
    {
        // Keys must be unique ignoring case, or ToDictionary throws.
        return _m2dCurveRows.ToDictionary(x => x.Key, x => new NorviLin.Commands.Make2DPlusCommand.PanelCurveStyleRequest
        {
            Enabled = x.Enabled,
            Color = x.Color,
            Pattern = x.Pattern,
            Thickness = x.Thickness
        }, StringComparer.OrdinalIgnoreCase);
    }

    private void RefreshViewMappingStatuses()
    {
        var template = GetSelectedTemplateInfo();
        var enabledFaces = BuildEnabledFaces();

        foreach (var row in _m2dViewMapRows)
        {
            // Status checks run in a fixed order: a disabled face, no template, an empty
            // destination, then existence in the template. A row therefore shows the first problem
            // found.
            if (!enabledFaces.TryGetValue(row.ViewKey, out var enabled) || !enabled)
            {
                row.Status = "Omitida";
                continue;
            }

            if (template == null)
            {
                row.Status = "Sin plantilla";
                continue;
            }

            if (string.IsNullOrWhiteSpace(row.DestinationName))
            {
                row.Status = "Sin destino";
                continue;
            }

            // The check ignores case because the template's curve dictionary was built with a
            // case-insensitive comparer.
            row.Status = template.NamedDestinationCurves.ContainsKey(row.DestinationName)
                ? "OK"
                : "Destino no existe";
        }
    }

    private void OnM2DCaptureSelectionClick(object sender, RoutedEventArgs e)
    {
        // The status shows the command's message whether capture succeeded or not; on failure the
        // stored object ID and text boxes keep their old values.
        if (NorviLin.Commands.Make2DPlusCommand.TryCaptureSelectionForPanel(out var objectId, out var name, out var message))
        {
            _m2dSelectedObjectId = objectId;
            M2DSelectedNameTextBox.Text = name;
            // A layout name the user already typed is kept; only an empty box is filled with the
            // captured name.
            if (string.IsNullOrWhiteSpace(M2DLayoutNameTextBox.Text))
                M2DLayoutNameTextBox.Text = name;
        }

        LayoutStatusText.Text = message;
    }

    private void OnM2DAssignFrontClick(object sender, RoutedEventArgs e)
    {
        // Syncing first makes the separation, front face and face flags passed below match the
        // config controls.
        SyncPreviewConfigFromWindow();

        if (!NorviLin.Commands.Make2DPlusCommand.AssignFrontFaceFromPanel(
                _m2dSelectedObjectId,
                _m2dSep,
                _m2dFrontFace,
                BuildEnabledFaces(),
                out var frontFace,
                out var message))
        {
            // On failure the stored front face and combo are left untouched and no preview is
            // built.
            LayoutStatusText.Text = message;
            return;
        }

        _m2dFrontFace = frontFace;
        if (_m2dFrontFaceConfigComboBox != null)
            _m2dFrontFaceConfigComboBox.SelectedItem = frontFace;

        // Faces and styles are rebuilt here, after the front face changed, so the preview uses the
        // updated state.
        var preview = NorviLin.Commands.Make2DPlusCommand.BuildPreviewFromPanel(
            _m2dSelectedObjectId,
            _m2dSep,
            _m2dFrontFace,
            BuildEnabledFaces(),
            BuildStyleRequests());

        RefreshViewMappingStatuses();
        // The preview object is inserted into the status text through its string form.
        LayoutStatusText.Text = $"Vista frontal: {_m2dFrontFace}. {preview}";
        SaveM2DUserSettings();
    }
}
