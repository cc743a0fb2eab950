/*
 * Runs a temporary edit mode that lets scaled layout (page space) objects be edited at real size
 * in a model view and then written back to the layout. TryStartFromLayoutSelection groups the
 * selected page objects by their CALSAVEX_SCALE user string and lets the user pick one scale.
 * EnterEditMode then clones that group into model space on a temporary layer, hides everything
 * else and shows a floating window plus an on-screen label. ExitEditMode is reached from that
 * window's events or from PromptExitFromPanel. It either writes the edited geometry back or
 * discards it, then restores visibility, layer, construction-plane display and selection. All of
 * this shares one static session, so only one edit can be active at a time.
 */
using Rhino;
using ApplicationSettings = Rhino.ApplicationSettings;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using NorviLin.UI.Windows;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;

namespace NorviLin.Core.Services;

public static class EditModeService
{
    /// <summary>
    /// Holds all state captured on entry and needed on exit. Null means no edit is running, and
    /// ExitEditMode sets it back to null only after its restore steps have run.
    /// </summary>
    private static EditModeSession? _session;

    public static bool IsActive => _session != null;

    /// <summary>
    /// Asks whether to commit or discard. Yes commits, No discards, and Cancel or closing the box
    /// leaves the session running untouched.
    /// </summary>
    public static void PromptExitFromPanel()
    {
        if (_session == null)
        {
            System.Windows.MessageBox.Show("No hay un modo de edición activo.", "Modo edición",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            return;
        }

        var result = System.Windows.MessageBox.Show(
            "¿Deseas confirmar los cambios o cancelar la edición?",
            "Salir modo edición",
            System.Windows.MessageBoxButton.YesNoCancel,
            System.Windows.MessageBoxImage.Question);

        if (result == System.Windows.MessageBoxResult.Yes)
        {
            ExitEditMode(commitChanges: true);
        }
        else if (result == System.Windows.MessageBoxResult.No)
        {
            ExitEditMode(commitChanges: false);
        }
    }

    /// <summary>
    /// Returns true only when a session was actually started. Each earlier return follows a message
    /// or a dismissed dialog, and no document state is changed before EnterEditMode.
    /// </summary>
    public static bool TryStartFromLayoutSelection(RhinoDoc doc, RhinoPageView? layoutView, IEnumerable<RhinoObject> selected)
    {
        if (_session != null)
        {
            System.Windows.MessageBox.Show("Ya hay un modo de edición activo.", "Modo edición",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return false;
        }

        // Model-space objects in the selection are ignored, so a mixed selection is edited only
        // through its page-space part.
        var pageObjects = selected
            .Where(obj => obj.Attributes.Space == ActiveSpace.PageSpace)
            .ToList();

        if (pageObjects.Count == 0)
        {
            System.Windows.MessageBox.Show("Selecciona objetos en el layout antes de iniciar el modo edición.", "Modo edición",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            return false;
        }

        // Groups by the exact parsed double, so "0.02" and "0.020" share a group while 0.02 and
        // 0.0201 become separate options. Objects without a readable scale are only counted.
        var scaleGroups = new Dictionary<double, List<RhinoObject>>();
        int missingScale = 0;
        foreach (var obj in pageObjects)
        {
            if (TryGetScale(obj) is double scale)
            {
                if (!scaleGroups.TryGetValue(scale, out var list))
                {
                    list = new List<RhinoObject>();
                    scaleGroups[scale] = list;
                }
                list.Add(obj);
            }
            else
            {
                missingScale++;
            }
        }

        if (scaleGroups.Count == 0)
        {
            System.Windows.MessageBox.Show("No se encontraron objetos con CALSAVEX_SCALE en la selección.", "Modo edición",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return false;
        }

        // Options are sorted ascending by scale, each carrying how many objects it covers. For
        // example, two objects at 0.01 and three at 0.02 give [(0.01, 2), (0.02, 3)].
        var scaleOptions = scaleGroups
            .Select(kv => new ScaleOption(kv.Key, kv.Value.Count))
            .OrderBy(option => option.Scale)
            .ToList();

        var dialog = new EditScaleSelectionWindow(scaleOptions, missingScale);
        var result = dialog.ShowDialog();
        // A dialog result of false or null, or no chosen option, aborts without starting a
        // session.
        if (result != true || dialog.SelectedOption == null)
        {
            return false;
        }

        var selectedScale = dialog.SelectedOption.Scale;
        // The chosen scale is a key taken from scaleGroups itself, so this lookup cannot miss.
        var selectedObjects = scaleGroups[selectedScale];

        return EnterEditMode(doc, layoutView, selectedObjects, selectedScale);
    }

    /// <summary>
    /// Clones the chosen page objects into model space at real size, centred on the origin. With
    /// selectedScale 0.02 the factors are scaleToReal 50 and scaleToPage 0.02. UnitFactor is fixed
    /// at 1.0, so BasePointModel equals BasePoint.
    /// </summary>
    private static bool EnterEditMode(RhinoDoc doc, RhinoPageView? layoutView, IReadOnlyList<RhinoObject> selected, double selectedScale)
    {
        var unitFactor = 1.0;
        var scaleToReal = unitFactor / selectedScale;
        var scaleToPage = selectedScale / unitFactor;
        // The base point is the centre of the union of the selected objects' bounding boxes. If no
        // valid box results, the origin is used so the transforms still work.
        var bbox = BoundingBox.Empty;
        foreach (var obj in selected)
        {
            bbox.Union(obj.Geometry.GetBoundingBox(true));
        }

        var basePoint = bbox.IsValid ? bbox.Center : Point3d.Origin;
        var basePointModel = new Point3d(
            basePoint.X * unitFactor,
            basePoint.Y * unitFactor,
            basePoint.Z * unitFactor);
        var tempLayerIndex = EnsureTempLayer(doc);
        // Read before switching layers so exit can make the user's previous layer current again.
        var previousLayerIndex = doc.Layers.CurrentLayerIndex;

        // The session is stored before the document is changed, so later steps and the window's
        // event handlers all work on this same state object.
        _session = new EditModeSession
        {
            Doc = doc,
            LayoutView = layoutView,
            OriginalSelectionIds = selected.Select(obj => obj.Id).ToArray(),
            TempLayerIndex = tempLayerIndex,
            PreviousLayerIndex = previousLayerIndex,
            SelectedScale = selectedScale,
            UnitFactor = unitFactor,
            ScaleToReal = scaleToReal,
            ScaleToPage = scaleToPage,
            BasePoint = basePoint,
            BasePointModel = basePointModel,
            OriginalViewportBackground = ApplicationSettings.AppearanceSettings.ViewportBackgroundColor
        };

        // Making the temporary layer current means anything drawn during the edit lands on it.
        // This is how ExitEditMode later tells new drawings apart from untouched objects.
        doc.Layers.SetCurrentLayerIndex(tempLayerIndex, true);
        // The conduit draws while enabled and is disabled again in ExitEditMode.
        _session.Overlay = new EditorOverlayConduit(
            "CALSAVEX - Editor",
            Color.White,
            Color.FromArgb(102, 102, 102))
        {
            Enabled = true
        };

        // Guardar objetos del modelo (antes de ocultar) para no borrarlos al salir.
        foreach (var obj in doc.Objects)
        {
            // These ids are captured before any clone is added. On exit, a model-space object that
            // is neither in this set nor a clone must have been created during the edit.
            if (obj.Attributes.Space == ActiveSpace.ModelSpace)
            {
                _session.ExistingModelIds.Add(obj.Id);
            }
        }

        // Forzar modo dibujo y mantener la vista activa del modelo.
        ActivateTopModelView(doc);
        RhinoApp.RunScript("_Model", false);
        var modelView = doc.Views.ActiveView;
        if (modelView != null)
        {
            // The viewport id and the grid and axes flags are saved so exit can find this viewport
            // and restore its construction-plane display.
            _session.ModelViewId = modelView.ActiveViewport.Id;
            var cPlane = modelView.ActiveViewport.GetConstructionPlane();
            _session.OriginalShowGrid = cPlane.ShowGrid;
            _session.OriginalShowAxes = cPlane.ShowAxes;
            _session.OriginalShowZAxis = cPlane.ShowZAxis;
            cPlane.ShowGrid = false;
            cPlane.ShowAxes = false;
            cPlane.ShowZAxis = false;
            modelView.ActiveViewport.SetConstructionPlane(cPlane);
        }

        // Ocultar todo lo que no sea nuestro temporal.
        HideModelObjects(doc, tempLayerIndex, _session.HiddenIds);
        // Only the selected originals are hidden on the layout side. Both hide helpers append to
        // HiddenIds, which RestoreHiddenObjects later walks to show them again.
        HidePageObjects(doc, selected, _session.HiddenIds);

        // Clonar objetos seleccionados y llevarlos al espacio modelo.
        var translation = Transform.Translation(
            -_session.BasePointModel.X,
            -_session.BasePointModel.Y,
            -_session.BasePointModel.Z);
        // The matrix product applies the right-hand transform first. A page point (110, 60) with
        // base point (100, 50) moves to (10, 10), then scales by 50 to (500, 500) in model units.
        var transform = Transform.Scale(Point3d.Origin, scaleToReal) * translation;

        foreach (var obj in selected)
        {
            var geometry = obj.Geometry.Duplicate();
            if (geometry == null)
            {
                // Objects whose geometry cannot be duplicated get no clone and no mapping, so exit
                // leaves their originals unchanged.
                continue;
            }

            geometry.Transform(transform);

            var attributes = obj.Attributes.Duplicate();
            attributes.LayerIndex = tempLayerIndex;
            attributes.Space = ActiveSpace.ModelSpace;
            attributes.Visible = true;
            // Clearing the viewport id detaches the clone from the layout viewport, and forcing
            // Visible shows it regardless of the original's visibility flag.
            attributes.ViewportId = Guid.Empty;

            var tempId = doc.Objects.Add(geometry, attributes);
            // A failed add returns Guid.Empty, and such objects are skipped just like ones whose
            // geometry could not be duplicated.
            if (tempId == Guid.Empty)
            {
                continue;
            }

            _session.TempIds.Add(tempId);
            // The mapping keeps its own attribute copy. This lets the original's layer, space and
            // other settings be reapplied after its geometry is replaced on commit.
            _session.Mappings.Add(new TempMapping
            {
                OriginalId = obj.Id,
                TempId = tempId,
                OriginalLayerIndex = obj.Attributes.LayerIndex,
                OriginalAttributes = obj.Attributes.Duplicate()
            });
        }

        RhinoApp.RunScript("_Zoom _Extents", false);

        var editWindow = new EditModeWindow(selectedScale, selected.Count);
        // Both window events route to ExitEditMode, which is the only place the session is torn
        // down.
        editWindow.ConfirmRequested += (_, _) => ExitEditMode(commitChanges: true);
        editWindow.CancelRequested += (_, _) => ExitEditMode(commitChanges: false);
        _session.Window = editWindow;
        editWindow.Show();

        doc.Views.Redraw();
        return true;
    }

    /// <summary>
    /// Ends the session and does nothing when none is active, so repeated confirm or cancel events
    /// have no effect. Commit and cancel share all cleanup after the commit block.
    /// </summary>
    private static void ExitEditMode(bool commitChanges)
    {
        if (_session == null)
        {
            return;
        }

        var session = _session;
        var doc = session.Doc;

        // Collected before any change: every object on the temporary layer, meaning the clones
        // plus anything drawn on that layer during the edit.
        var tempObjects = doc.Objects.Where(obj => obj.Attributes.LayerIndex == session.TempLayerIndex).ToList();
        // Model-space objects created during the edit on other layers, i.e. not present at entry,
        // not clones and not on the temporary layer.
        var newModelObjectIds = doc.Objects
            .Where(obj =>
                obj.Attributes.Space == ActiveSpace.ModelSpace &&
                obj.Attributes.LayerIndex != session.TempLayerIndex &&
                !session.ExistingModelIds.Contains(obj.Id) &&
                !session.TempIds.Contains(obj.Id))
            .Select(obj => obj.Id)
            .ToList();
        var tempObjectIds = tempObjects.Select(obj => obj.Id).ToList();

        // Inverse of the entry transform, applied right to left. Model point (500, 500) scales by
        // 0.02 to (10, 10), then moves by the base point to (110, 60).
        var transformBack = Transform.Translation(
            session.BasePoint.X,
            session.BasePoint.Y,
            session.BasePoint.Z) * Transform.Scale(Point3d.Origin, session.ScaleToPage);

        if (commitChanges)
        {
            foreach (var mapping in session.Mappings)
            {
                var tempObj = doc.Objects.FindId(mapping.TempId);
                if (tempObj == null)
                {
                    // A clone that was deleted during the edit deletes its original on commit.
                    doc.Objects.Delete(mapping.OriginalId, true);
                    continue;
                }

                var geometry = tempObj.Geometry.Duplicate();
                if (geometry == null)
                {
                    continue;
                }

                // The dimension's measured value is read in real units before scaling down, then
                // written as its text. A dimension measuring 500 thus still reads "500" though its
                // page length is 10.
                var overrideText = GetDimensionOverrideText(geometry);
                geometry.Transform(transformBack);
                ApplyDimensionOverrideText(geometry, overrideText);

                // Replacing in place keeps the original id. The attribute snapshot from entry is
                // then reapplied to the replaced object.
                if (doc.Objects.Replace(mapping.OriginalId, geometry, true))
                {
                    var updated = doc.Objects.FindId(mapping.OriginalId);
                    if (updated != null)
                    {
                        doc.Objects.ModifyAttributes(updated, mapping.OriginalAttributes, true);
                    }
                }
            }

            // Objects drawn on the temporary layer during the edit, i.e. not clones, become new
            // page objects.
            var extraTempIds = tempObjectIds.Where(id => !session.TempIds.Contains(id)).ToList();
            var viewportId = Guid.Empty;
            if (session.LayoutView != null)
            {
                // Forzar siempre salida al layout.
                session.LayoutView.SetPageAsActive();
                // Read after SetPageAsActive so the id belongs to the page itself rather than to a
                // detail that may have been active.
                viewportId = session.LayoutView.ActiveViewport.Id;
            }

            foreach (var tempId in extraTempIds)
            {
                var tempObj = doc.Objects.FindId(tempId);
                if (tempObj == null)
                {
                    continue;
                }

                var geometry = tempObj.Geometry.Duplicate();
                if (geometry == null)
                {
                    continue;
                }

                var overrideText = GetDimensionOverrideText(geometry);
                geometry.Transform(transformBack);
                ApplyDimensionOverrideText(geometry, overrideText);

                var attrs = tempObj.Attributes.Duplicate();
                attrs.Space = ActiveSpace.PageSpace;
                attrs.ViewportId = viewportId;
                // The new object is tagged with the round-trip invariant form of the scale.
                // TryGetScale reads back the same value, so the object joins the same group next
                // time.
                attrs.SetUserString("CALSAVEX_SCALE", session.SelectedScale.ToString("R", CultureInfo.InvariantCulture));

                // Objects drawn on the temporary layer go to the layer that was current before the
                // edit. Objects from other layers, handled below, keep their own layer.
                attrs.LayerIndex = session.PreviousLayerIndex;
                doc.Objects.Add(geometry, attrs);
            }

            foreach (var tempModelId in newModelObjectIds)
            {
                var tempObj = doc.Objects.FindId(tempModelId);
                if (tempObj == null)
                {
                    continue;
                }

                var geometry = tempObj.Geometry.Duplicate();
                if (geometry == null)
                {
                    continue;
                }

                var overrideText = GetDimensionOverrideText(geometry);
                geometry.Transform(transformBack);
                ApplyDimensionOverrideText(geometry, overrideText);

                var attrs = tempObj.Attributes.Duplicate();
                attrs.Space = ActiveSpace.PageSpace;
                attrs.ViewportId = viewportId;
                attrs.SetUserString("CALSAVEX_SCALE", session.SelectedScale.ToString("R", CultureInfo.InvariantCulture));

                doc.Objects.Add(geometry, attrs);
                // The model-space source is removed once its page copy exists, so the drawing does
                // not stay in the model.
                doc.Objects.Delete(tempModelId, true);
            }
        }

        // Runs for both commit and cancel, removing the clones and temporary-layer drawings. The
        // layer itself stays, and EnsureTempLayer reuses it next time.
        foreach (var tempId in tempObjectIds)
        {
            doc.Objects.Delete(tempId, true);
        }

        if (!commitChanges)
        {
            // On cancel, model objects created during the edit on other layers are discarded as
            // well.
            foreach (var tempModelId in newModelObjectIds)
            {
                doc.Objects.Delete(tempModelId, true);
            }
        }

        // Runs after the deletions, and ids that FindId no longer finds are skipped.
        RestoreHiddenObjects(doc, session.HiddenIds);
        doc.Layers.SetCurrentLayerIndex(session.PreviousLayerIndex, true);
        ApplicationSettings.AppearanceSettings.ViewportBackgroundColor = session.OriginalViewportBackground;
        // Falls back to whichever view is active if the saved viewport can no longer be found.
        var modelViewForCPlane = doc.Views.FirstOrDefault(v => v.ActiveViewport.Id == session.ModelViewId)
            ?? doc.Views.ActiveView;
        if (modelViewForCPlane != null)
        {
            var cPlane = modelViewForCPlane.ActiveViewport.GetConstructionPlane();
            cPlane.ShowGrid = session.OriginalShowGrid;
            cPlane.ShowAxes = session.OriginalShowAxes;
            cPlane.ShowZAxis = session.OriginalShowZAxis;
            modelViewForCPlane.ActiveViewport.SetConstructionPlane(cPlane);
        }
        // Entrar al layout al finalizar (siempre).
        if (session.LayoutView != null)
        {
            doc.Views.ActiveView = session.LayoutView;
        }
        else
        {
            RhinoApp.RunScript("_-Layout _Enter", false);
        }
        // Reselects the original page objects. On commit they carry their edited geometry under
        // the same ids; on cancel they are unchanged.
        RestoreSelection(doc, session.OriginalSelectionIds);

        session.Window?.RequestClose();
        if (session.Overlay != null)
        {
            session.Overlay.Enabled = false;
            session.Overlay = null;
        }
        // Cleared last so IsActive stays true until every restore step above has run.
        _session = null;
    }

    private static void RestoreSelection(RhinoDoc doc, IReadOnlyList<Guid> ids)
    {
        // Selects only the ids that still resolve to objects, then redraws.
        doc.Objects.UnselectAll();
        foreach (var id in ids)
        {
            var obj = doc.Objects.FindId(id);
            if (obj != null)
            {
                obj.Select(true);
            }
        }
        doc.Views.Redraw();
    }

    /// <summary>
    /// Hides visible model-space objects outside the temporary layer and records them. Already
    /// hidden objects are skipped, so restoring does not reveal anything that was hidden before the
    /// edit.
    /// </summary>
    private static void HideModelObjects(RhinoDoc doc, int tempLayerIndex, List<Guid> hiddenIds)
    {
        foreach (var obj in doc.Objects)
        {
            if (obj.Attributes.Space != ActiveSpace.ModelSpace)
            {
                continue;
            }

            if (obj.Attributes.LayerIndex == tempLayerIndex)
            {
                continue;
            }

            if (!IsObjectVisible(doc, obj))
            {
                continue;
            }

            doc.Objects.Hide(obj, false);
            hiddenIds.Add(obj.Id);
        }
    }

    private static void RestoreHiddenObjects(RhinoDoc doc, IReadOnlyList<Guid> hiddenIds)
    {
        foreach (var id in hiddenIds)
        {
            var obj = doc.Objects.FindId(id);
            if (obj != null)
            {
                doc.Objects.Show(obj, false);
            }
        }
        doc.Views.Redraw();
    }

    /// <summary>
    /// Only page-space objects among those passed in are hidden, using the same visibility rule as
    /// HideModelObjects.
    /// </summary>
    private static void HidePageObjects(RhinoDoc doc, IEnumerable<RhinoObject> pageObjects, List<Guid> hiddenIds)
    {
        foreach (var obj in pageObjects)
        {
            if (obj.Attributes.Space != ActiveSpace.PageSpace)
            {
                continue;
            }

            if (!IsObjectVisible(doc, obj))
            {
                continue;
            }

            doc.Objects.Hide(obj, false);
            hiddenIds.Add(obj.Id);
        }
    }

    /// <summary>
    /// Prefers a model view whose active viewport is named Top (case-insensitive), then the first
    /// model view, and otherwise creates a Top view by command script. Each path ends with zoom
    /// extents.
    /// </summary>
    private static void ActivateTopModelView(RhinoDoc doc)
    {
        var modelViews = doc.Views.Where(view => view is not RhinoPageView).ToList();
        var topView = modelViews.FirstOrDefault(view => view.ActiveViewport.Name.Equals("Top", StringComparison.OrdinalIgnoreCase));

        if (topView != null)
        {
            doc.Views.ActiveView = topView;
            RhinoApp.RunScript("_Zoom _Extents", false);
            return;
        }

        if (modelViews.Count > 0)
        {
            doc.Views.ActiveView = modelViews[0];
            RhinoApp.RunScript("_Zoom _Extents", false);
            return;
        }

        RhinoApp.RunScript("_-NewView _Top _Enter", false);
        RhinoApp.RunScript("_Zoom _Extents", false);
    }

    /// <summary>
    /// An object counts as visible only if both its own attributes and its layer are visible. A
    /// missing layer counts as not visible.
    /// </summary>
    private static bool IsObjectVisible(RhinoDoc doc, RhinoObject obj)
    {
        if (!obj.Attributes.Visible)
        {
            return false;
        }

        var layer = doc.Layers[obj.Attributes.LayerIndex];
        if (layer == null || !layer.IsVisible)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Reuses the layer found at the top-level path "_TEMP_EDIT" and creates it, visible and
    /// unlocked, only when absent. FindByFullPath returns the supplied -1 when nothing matches.
    /// </summary>
    private static int EnsureTempLayer(RhinoDoc doc)
    {
        const string tempName = "_TEMP_EDIT";
        var index = doc.Layers.FindByFullPath(tempName, -1);
        if (index >= 0)
        {
            return index;
        }

        var layer = new Layer
        {
            Name = tempName,
            IsVisible = true,
            IsLocked = false
        };
        return doc.Layers.Add(layer);
    }

    /// <summary>
    /// Tries invariant culture first, then the current culture. "0.02" parses on the first try,
    /// while "0,02" fails the invariant parse (Float allows no group separators) and succeeds under
    /// a comma-decimal culture. Blank or unparsable values give null.
    /// </summary>
    private static double? TryGetScale(RhinoObject obj)
    {
        var value = obj.Attributes.GetUserString("CALSAVEX_SCALE");
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
        {
            return parsed;
        }

        if (double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out parsed))
        {
            return parsed;
        }

        return null;
    }

    /// <summary>
    /// Only dimensions yield text, formatted with at most two decimals in the current culture, e.g.
    /// 1234.567 becomes "1234.57".
    /// </summary>
    private static string? GetDimensionOverrideText(GeometryBase geometry)
    {
        if (geometry is Dimension dim)
        {
            return dim.NumericValue.ToString("0.##", CultureInfo.CurrentCulture);
        }

        return null;
    }

    /// <summary>
    /// Null or blank text leaves the geometry unchanged, so non-dimension objects pass through.
    /// </summary>
    private static void ApplyDimensionOverrideText(GeometryBase geometry, string? overrideText)
    {
        if (string.IsNullOrWhiteSpace(overrideText))
        {
            return;
        }

        if (geometry is Dimension dim)
        {
            dim.PlainText = overrideText;
        }
    }

    /// <summary>
    /// Links one layout original to its model-space clone. OriginalAttributes is the snapshot
    /// reapplied on commit.
    /// </summary>
    private sealed class TempMapping
    {
        public Guid OriginalId { get; init; }
        public Guid TempId { get; init; }
        public int OriginalLayerIndex { get; init; }
        public ObjectAttributes OriginalAttributes { get; init; } = null!;
    }

    /// <summary>
    /// Entry state needed to commit or undo the edit. Init-only members are fixed when the session
    /// is built, while the settable ones are filled in afterwards.
    /// </summary>
    private sealed class EditModeSession
    {
        public RhinoDoc Doc { get; init; } = null!;
        public RhinoPageView? LayoutView { get; init; }
        public int TempLayerIndex { get; init; }
        public int PreviousLayerIndex { get; init; }
        public double SelectedScale { get; init; }
        public double UnitFactor { get; init; }
        public double ScaleToReal { get; init; }
        public double ScaleToPage { get; init; }
        public Point3d BasePoint { get; init; }
        public Point3d BasePointModel { get; init; }
        public Guid[] OriginalSelectionIds { get; init; } = Array.Empty<Guid>();
        public Color OriginalViewportBackground { get; init; }
        /// <summary>
        /// HiddenIds keeps hide order, while TempIds and ExistingModelIds are sets because exit
        /// tests each document object against them.
        /// </summary>
        public List<Guid> HiddenIds { get; } = new();
        public List<TempMapping> Mappings { get; } = new();
        public HashSet<Guid> TempIds { get; } = new();
        public HashSet<Guid> ExistingModelIds { get; } = new();
        public Guid ModelViewId { get; set; }
        public bool OriginalShowGrid { get; set; }
        public bool OriginalShowAxes { get; set; }
        public bool OriginalShowZAxis { get; set; }
        public EditModeWindow? Window { get; set; }
        public EditorOverlayConduit? Overlay { get; set; }
    }

    /// <summary>
    /// Draws the edit-mode label in the top-right corner of each non-page viewport, plus a blue
    /// frame around the active one.
    /// </summary>
    private sealed class EditorOverlayConduit : DisplayConduit
    {
        private readonly string _text;
        private readonly Color _textColor;
        private readonly Color _backgroundColor;

        public EditorOverlayConduit(string text, Color textColor, Color backgroundColor)
        {
            // Uppercased once here, so each redraw reuses the same string.
            _text = text.ToUpperInvariant();
            _textColor = textColor;
            _backgroundColor = backgroundColor;
        }

        protected override void DrawForeground(DrawEventArgs e)
        {
            // Layout pages are left undecorated, so only model viewports show the label.
            if (e.Viewport?.ParentView is RhinoPageView)
            {
                return;
            }

            if (e.Viewport == null)
            {
                return;
            }

            var size = e.Viewport.Size;
            // Zero-size viewports are skipped because the placement below depends on the width.
            if (size.Width <= 0 || size.Height <= 0)
            {
                return;
            }

            // With text measuring 90 by 18 and padding 6, the box is 102 by 30. It sits 8 pixels
            // from the top and right edges, so x is the viewport width minus 110.
            var measure = e.Display.Measure2dText(_text, Point2d.Origin, false, 0, 16, "Arial");
            var padding = 6;
            var width = measure.Width + padding * 2;
            var height = measure.Height + padding * 2;
            var x = size.Width - width - 8;
            var y = 8;

            var rect = new Rectangle(x, y, width, height);
            e.Display.Draw2dRectangle(rect, _backgroundColor, 1, _backgroundColor);
            e.Display.Draw2dText(_text, _textColor, new Point2d(x + padding, y + padding), false, 16, "Arial");

            // Resaltar el viewport del editor con un borde y un pequeno indicador superior.
            var activeView = RhinoDoc.ActiveDoc?.Views.ActiveView;
            // The frame is drawn only in the viewport belonging to the active view of the active
            // document.
            if (activeView != null && activeView.ActiveViewport.Id == e.Viewport.Id)
            {
                var borderColor = Color.FromArgb(30, 111, 217);
                var borderThickness = 3f;
                var pad = 0;
                var left = pad;
                var top = pad;
                var right = size.Width;
                var bottom = size.Height;

                e.Display.Draw2dLine(new Point(left, top), new Point(right, top), borderColor, borderThickness);
                e.Display.Draw2dLine(new Point(right, top), new Point(right, bottom), borderColor, borderThickness);
                e.Display.Draw2dLine(new Point(right, bottom), new Point(left, bottom), borderColor, borderThickness);
                e.Display.Draw2dLine(new Point(left, bottom), new Point(left, top), borderColor, borderThickness);

                // Indicador superior al estilo "titulo seleccionado".
                var indicatorX1 = rect.X;
                // The indicator line runs along the top edge of the label box, spanning its full
                // width.
                var indicatorX2 = rect.X + rect.Width;
                var indicatorY = rect.Y;
                e.Display.Draw2dLine(new Point(indicatorX1, indicatorY), new Point(indicatorX2, indicatorY), borderColor, borderThickness);
            }
        }
    }
}
