/*
 * Handles the panel's layout actions in Rhino: previewing and generating a layout page from the
 * selected template block and computed curves, and activating, duplicating, deleting and renaming
 * page views. Generation places one block instance of the template plus the placed curves in page
 * space on a new or replaced page. Each curve is tagged with the scale and its style key and gets
 * a linetype from the matching curve row. The layout handlers report results through
 * LayoutStatusText. Most handlers that change pages then call Redraw and RefreshLayouts so the
 * _layouts grid matches the document, and CreateUniqueLayoutName keeps page names distinct without
 * regard to case. A separate group fills the cloud session, license and feature text blocks from
 * the cloud settings service.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace NorviLin.UI.Panels
{
    public partial class CalsavexLayoutPanel
    {
        /// <summary>
        /// Redraws the preview at the canvas's new size from the stored template and placed curves;
        /// it does nothing while either the canvas or the stored template is null.
        /// </summary>
        private void OnLayoutPreviewWindowCanvasSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_m2dLayoutPreviewWindowCanvas == null || _layoutPreviewTemplate == null)
            {
                return;
            }

            RenderLayoutPreviewCanvas(_m2dLayoutPreviewWindowCanvas, _layoutPreviewTemplate, _layoutPreviewPlacedCurves);
        }

        private void OnM2DPreviewLayoutClick(object sender, RoutedEventArgs e)
        {
            // The same status string serves both paths: on failure it is the error shown to the
            // user, on success it is appended to the preview window caption.
            if (!TryComputePlacedLayoutCurves(out var placedCurves, out var globalScale, out var status))
            {
                LayoutStatusText.Text = status;
                return;
            }

            var template = GetSelectedTemplateInfo();
            if (template == null)
            {
                LayoutStatusText.Text = "Selecciona un bloque viñeta.";
                return;
            }

            // The scale format keeps up to six decimals and drops trailing zeros, so 0.0125 shows
            // as "0.0125" and 2.5 as "2.5".
            ShowLayoutPreviewWindow(template, placedCurves, $"Scale global: {globalScale:0.######} | {status}");
            LayoutStatusText.Text = "Preview layout abierto.";
            // Settings are saved only once the preview has actually opened.
            SaveM2DUserSettings();
        }

        /// <summary>
        /// Validation runs in this order: active document, selected template, non-blank name, then
        /// curve computation. Any failure returns before a page, block or curve is added to the
        /// document.
        /// </summary>
        private void OnM2DGenerateLayoutClick(object sender, RoutedEventArgs e)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                LayoutStatusText.Text = "Sin documento activo.";
                return;
            }

            var template = GetSelectedTemplateInfo();
            if (template == null)
            {
                LayoutStatusText.Text = "Selecciona un bloque viñeta.";
                return;
            }

            var requestedName = (M2DLayoutNameTextBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(requestedName))
            {
                LayoutStatusText.Text = "Escribe un nombre de layout.";
                return;
            }

            if (!TryComputePlacedLayoutCurves(out var placedCurves, out var globalScale, out var status))
            {
                LayoutStatusText.Text = status;
                return;
            }

            RhinoPageView pageView = null;
            // Names are matched without regard to case, so typing "plano" finds an existing
            // "Plano".
            var existingLayout = doc.Views.GetPageViews().FirstOrDefault(x => string.Equals(x.PageName, requestedName, StringComparison.OrdinalIgnoreCase));
            if (existingLayout != null)
            {
                var choice = MessageBox.Show(
                    $"Ya existe '{requestedName}'.\n\nSí = Actualizar existente\nNo = Crear nuevo",
                    "Generar Layout",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question);
                // Cancel leaves the existing layout untouched and creates nothing.
                if (choice == MessageBoxResult.Cancel)
                {
                    return;
                }

                if (choice == MessageBoxResult.No)
                {
                    // No keeps the existing page and adds a new one under the first free suffixed
                    // name, e.g. "Plano" becomes "Plano_2", or "Plano_3" if that is taken too.
                    requestedName = CreateUniqueLayoutName(doc, requestedName);
                    pageView = doc.Views.AddPageView(requestedName, template.PageWidth, template.PageHeight);
                }
                else
                {
                    // Yes replaces the page: the old page view is closed first so its name becomes
                    // free, then a new page with the same name is added at the template's page
                    // size.
                    var oldName = existingLayout.PageName;
                    existingLayout.Close();
                    pageView = doc.Views.AddPageView(oldName, template.PageWidth, template.PageHeight);
                    // If adding under the old name returns null, the new page takes a unique
                    // suffixed name instead.
                    if (pageView == null)
                    {
                        pageView = doc.Views.AddPageView(CreateUniqueLayoutName(doc, oldName), template.PageWidth, template.PageHeight);
                    }
                }
            }
            else
            {
                pageView = doc.Views.AddPageView(requestedName, template.PageWidth, template.PageHeight);
            }

            // A negative index means the template contributed no geometry or no definition could
            // be made; in that case the page gets only the curves.
            var templateDefinitionIndex = EnsureTemplateBlockDefinition(doc, template);
            if (templateDefinitionIndex >= 0)
            {
                // Page space together with the page's viewport id puts the block on this layout
                // rather than in model space. The identity transform puts the definition's base
                // point, the origin, at the page origin.
                var templateAttributes = new ObjectAttributes
                {
                    Space = ActiveSpace.PageSpace,
                    ViewportId = pageView.ActiveViewportID
                };
                doc.Objects.AddInstanceObject(templateDefinitionIndex, Transform.Identity, templateAttributes);
            }

            // Style keys are looked up without regard to case. ToDictionary throws if two rows
            // have keys that differ only in case.
            var rowByKey = _m2dCurveRows.ToDictionary(x => x.Key, StringComparer.OrdinalIgnoreCase);
            foreach ((var curveCopy, var styleKey) in placedCurves)
            {
                var attributes = new ObjectAttributes
                {
                    Space = ActiveSpace.PageSpace,
                    ViewportId = pageView.ActiveViewportID
                };
                // Invariant culture keeps the decimal point fixed, so 0.5 is stored as "0.5" and
                // never as "0,5" on other locales.
                attributes.SetUserString("CALSAVEX_SCALE", globalScale.ToString("0.######", CultureInfo.InvariantCulture));
                attributes.SetUserString("M2DStyleKey", styleKey);

                // A null style key is looked up as the empty string. Curves with no matching row,
                // or whose pattern resolves to -1, keep the default linetype source.
                if (rowByKey.TryGetValue(styleKey ?? string.Empty, out var row))
                {
                    var linetypeIndex = ResolveLinetypeIndex(doc, row.Pattern);
                    if (linetypeIndex >= 0)
                    {
                        attributes.LinetypeSource = ObjectLinetypeSource.LinetypeFromObject;
                        attributes.LinetypeIndex = linetypeIndex;
                    }
                }

                doc.Objects.AddCurve(curveCopy, attributes);
            }

            // The new page is made active before RefreshLayouts so the rebuilt grid flags it as
            // the active layout.
            doc.Views.ActiveView = pageView;
            doc.Views.Redraw();
            RefreshLayouts();
            LayoutStatusText.Text = $"Layout generado: {requestedName}. Scale={globalScale:0.######}";
            SaveM2DUserSettings();
        }

        /// <summary>
        /// Builds the template's block definition from duplicated geometry and attributes, so the
        /// definition receives copies rather than the template's own objects. Null geometry is
        /// skipped together with its attributes, and null attributes become defaults, so the two
        /// lists stay aligned index for index. An existing definition with the same name has its
        /// geometry replaced in place. If that fails, a new definition is added under the same
        /// name.
        /// </summary>
        private static int EnsureTemplateBlockDefinition(RhinoDoc doc, TemplateLayoutInfo template)
        {
            var geometry = new List<GeometryBase>();
            var attributes = new List<ObjectAttributes>();
            foreach ((var geo, var attr) in template.BlockObjects)
            {
                if (geo == null)
                {
                    continue;
                }

                geometry.Add(geo.Duplicate());
                attributes.Add(attr?.Duplicate() ?? new ObjectAttributes());
            }

            // Returning -1 here tells the caller to skip the block instance.
            if (geometry.Count == 0)
            {
                return -1;
            }

            var existing = doc.InstanceDefinitions.Find(template.BlockName);
            if (existing != null)
            {
                if (doc.InstanceDefinitions.ModifyGeometry(existing.Index, geometry, attributes))
                {
                    return existing.Index;
                }

                RhinoApp.WriteLine($"[M2D] No se pudo actualizar bloque '{template.BlockName}', se usará definición nueva.");
            }

            return doc.InstanceDefinitions.Add(
                template.BlockName,
                "M2D template block",
                Point3d.Origin,
                geometry,
                attributes);
        }

        /// <summary>
        /// Resolves a linetype index by trimmed name, falling back to "Continuous" and then to -1.
        /// Deleted linetypes count as not found, and any exception from a lookup is swallowed so
        /// the next fallback is tried. For example, "Dashed " is trimmed to "Dashed"; if no such
        /// linetype exists, Continuous's index is returned.
        /// </summary>
        private static int ResolveLinetypeIndex(RhinoDoc doc, string linetypeName)
        {
            if (doc == null || string.IsNullOrWhiteSpace(linetypeName))
            {
                return -1;
            }

            var requested = linetypeName.Trim();
            try
            {
                var direct = doc.Linetypes.FindName(requested);
                if (direct != null && !direct.IsDeleted)
                {
                    return direct.Index;
                }
            }
            catch
            {
                // Ignore and fallback.
            }

            try
            {
                var continuous = doc.Linetypes.FindName("Continuous");
                if (continuous != null && !continuous.IsDeleted)
                {
                    return continuous.Index;
                }
            }
            catch
            {
                // Ignore and fallback.
            }

            return -1;
        }

        /// <summary>
        /// Reports whether an object sits in page space on the given page by checking its viewport
        /// id against the page's own viewport and the viewport ids read from each detail. Null
        /// input, or an object in model space, gives false.
        /// </summary>
        private static bool IsObjectOnPageLayout(RhinoObject obj, RhinoPageView pageView)
        {
            if (obj?.Attributes == null || pageView == null)
            {
                return false;
            }

            if (obj.Attributes.Space != ActiveSpace.PageSpace)
            {
                return false;
            }

            // The page's active viewport id goes in before detail enumeration, so the test still
            // works when reading the details throws.
            var pageViewportIds = new HashSet<Guid> { pageView.ActiveViewportID };
            try
            {
                var detailViews = pageView.GetDetailViews();
                if (detailViews != null)
                {
                    foreach (var detail in detailViews)
                    {
                        var detailViewportId = detail?.Attributes?.ViewportId;
                        if (detailViewportId.HasValue && detailViewportId.Value != Guid.Empty)
                        {
                            pageViewportIds.Add(detailViewportId.Value);
                        }

                        // Reflection reads DetailGeometry.ViewportId only when both properties
                        // exist; a missing property yields null and is skipped, and Guid.Empty is
                        // never added.
                        var detailGeom = detail?.GetType().GetProperty("DetailGeometry")?.GetValue(detail);
                        var detailGeomVpId = detailGeom?.GetType().GetProperty("ViewportId")?.GetValue(detailGeom);
                        if (detailGeomVpId is Guid detailGeomId && detailGeomId != Guid.Empty)
                        {
                            pageViewportIds.Add(detailGeomId);
                        }
                    }
                }
            }
            catch
            {
                // If API differs, at least PageView ViewportId still works.
            }

            return pageViewportIds.Contains(obj.Attributes.ViewportId);
        }

        /// <summary>
        /// Clears both the command's preview and the panel's own preview objects, so neither is
        /// left in the document.
        /// </summary>
        private void OnM2DClearClick(object sender, RoutedEventArgs e)
        {
            NorviLin.Commands.Make2DPlusCommand.ClearPreviewFromPanel();
            ClearLayoutPreviewObjects();
            LayoutStatusText.Text = "Preview limpiado.";
        }

        private void OnRefreshLayoutsClick(object sender, RoutedEventArgs e)
        {
            RefreshLayouts();
        }

        private void OnEditModeClick(object sender, RoutedEventArgs e)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                LayoutStatusText.Text = "No hay documento activo.";
                return;
            }

            // The active view is passed only if it is a page view, otherwise null, along with the
            // current object selection.
            NorviLin.Core.Services.EditModeService.TryStartFromLayoutSelection(
                doc, doc.Views.ActiveView as RhinoPageView, doc.Objects.GetSelectedObjects(false, false));
        }

        /// <summary>
        /// Rows are matched to pages by main viewport id rather than by name. A page renamed since
        /// the last refresh is therefore still found, and a page that no longer exists triggers a
        /// refresh to drop the stale row.
        /// </summary>
        private void OnActivateLayoutClick(object sender, RoutedEventArgs e)
        {
            if (LayoutsGrid.SelectedItem is not LayoutRow row)
            {
                LayoutStatusText.Text = "Selecciona un layout para activar.";
                return;
            }

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                LayoutStatusText.Text = "No hay documento activo.";
                return;
            }

            var layout = doc.Views.GetPageViews().FirstOrDefault(view => view.MainViewport.Id == row.MainViewportId);
            if (layout == null)
            {
                LayoutStatusText.Text = "El layout seleccionado ya no existe.";
                RefreshLayouts();
                return;
            }

            doc.Views.ActiveView = layout;
            // Activates the page's own viewport, so the page rather than one of its details
            // receives input.
            layout.SetPageAsActive();
            doc.Views.Redraw();
            RefreshLayouts();
            LayoutStatusText.Text = $"Layout activo: {layout.ActiveViewport.Name}";
        }

        private void OnDuplicateLayoutClick(object sender, RoutedEventArgs e)
        {
            if (LayoutsGrid.SelectedItem is not LayoutRow row)
            {
                LayoutStatusText.Text = "Selecciona un layout para duplicar.";
                return;
            }

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                LayoutStatusText.Text = "No hay documento activo.";
                return;
            }

            var layout = doc.Views.GetPageViews().FirstOrDefault(view => view.MainViewport.Id == row.MainViewportId);
            if (layout == null)
            {
                LayoutStatusText.Text = "El layout seleccionado ya no existe.";
                RefreshLayouts();
                return;
            }

            // A null duplicate is reported and nothing else changes.
            var duplicated = layout.Duplicate(false);
            if (duplicated == null)
            {
                LayoutStatusText.Text = "No se pudo duplicar el layout.";
                return;
            }

            // The copy is named "<name>_copy", e.g. "A" gives "A_copy", or "A_copy_2" if that
            // already exists.
            var desiredName = $"{layout.PageName}_copy";
            duplicated.PageName = CreateUniqueLayoutName(doc, desiredName);
            doc.Views.Redraw();
            RefreshLayouts();
            LayoutStatusText.Text = $"Layout duplicado: {duplicated.PageName}";
        }

        private void OnDeleteLayoutClick(object sender, RoutedEventArgs e)
        {
            if (LayoutsGrid.SelectedItem is not LayoutRow row)
            {
                LayoutStatusText.Text = "Selecciona un layout para eliminar.";
                return;
            }

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                LayoutStatusText.Text = "No hay documento activo.";
                return;
            }

            var pageViews = doc.Views.GetPageViews();
            // The count is checked before the lookup, so the last remaining page can never be
            // deleted, even when the selection is valid.
            if (pageViews.Length <= 1)
            {
                LayoutStatusText.Text = "Debe existir al menos un layout.";
                return;
            }

            var layout = pageViews.FirstOrDefault(view => view.MainViewport.Id == row.MainViewportId);
            if (layout == null)
            {
                LayoutStatusText.Text = "El layout seleccionado ya no existe.";
                RefreshLayouts();
                return;
            }

            // Only an explicit Yes proceeds; closing the view removes the page.
            if (MessageBox.Show($"Eliminar layout '{layout.PageName}'?", PanelTitle, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            layout.Close();
            doc.Views.Redraw();
            RefreshLayouts();
            LayoutStatusText.Text = "Layout eliminado.";
        }

        private void OnRenameLayoutClick(object sender, RoutedEventArgs e)
        {
            if (LayoutsGrid.SelectedItem is not LayoutRow row)
            {
                LayoutStatusText.Text = "Selecciona un layout para renombrar.";
                return;
            }

            var requestedName = (RenameLayoutTextBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(requestedName))
            {
                LayoutStatusText.Text = "Escribe un nombre valido.";
                return;
            }

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                LayoutStatusText.Text = "No hay documento activo.";
                return;
            }

            var layout = doc.Views.GetPageViews().FirstOrDefault(view => view.MainViewport.Id == row.MainViewportId);
            if (layout == null)
            {
                LayoutStatusText.Text = "El layout seleccionado ya no existe.";
                RefreshLayouts();
                return;
            }

            // The renamed page's own name is left out of the used set. Renaming "Plano" to "PLANO"
            // therefore yields "PLANO" rather than "PLANO_2".
            var finalName = CreateUniqueLayoutName(doc, requestedName, layout.ActiveViewport.Id);
            layout.PageName = finalName;
            doc.Views.Redraw();
            RefreshLayouts();
            LayoutStatusText.Text = $"Layout renombrado: {finalName}";
        }

        /// <summary>
        /// Rebuilds _layouts from the document on every call. The list is cleared before the
        /// document check, so with no active document the grid ends up empty.
        /// </summary>
        private void RefreshLayouts()
        {
            var doc = RhinoDoc.ActiveDoc;
            _layouts.Clear();

            if (doc == null)
            {
                LayoutStatusText.Text = "No hay documento activo.";
                return;
            }

            // The active id is the main viewport of the active page view, otherwise the active
            // view's viewport, otherwise Guid.Empty. IsActive compares each page's main viewport
            // id against it.
            var activeViewportId = (doc.Views.ActiveView as RhinoPageView)?.MainViewport.Id ?? doc.Views.ActiveView?.ActiveViewport.Id ?? Guid.Empty;
            // Rows are sorted by page name without regard to case, e.g. "a", "B", "c".
            foreach (var view in doc.Views.GetPageViews().OrderBy(view => view.PageName, StringComparer.OrdinalIgnoreCase).ToList())
            {
                _layouts.Add(new LayoutRow
                {
                    Name = view.PageName,
                    IsActive = view.MainViewport.Id == activeViewportId,
                    MainViewportId = view.MainViewport.Id,
                    PageWidth = view.PageWidth,
                    PageHeight = view.PageHeight,
                    WidthDisplay = FormatNumber(view.PageWidth),
                    HeightDisplay = FormatNumber(view.PageHeight)
                });
            }

            LayoutStatusText.Text = $"Layouts: {_layouts.Count}";
        }

        /// <summary>
        /// Prefills the rename box with the selected row's name so a rename starts from the current
        /// name.
        /// </summary>
        private void OnLayoutSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (LayoutsGrid.SelectedItem is LayoutRow row)
            {
                RenameLayoutTextBox.Text = row.Name;
            }
        }

        /// <summary>
        /// Formats with at most two decimals and invariant culture: 210.0 gives "210" and 297.456
        /// gives "297.46".
        /// </summary>
        private static string FormatNumber(double value)
        {
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the requested name if no other page uses it, ignoring case; otherwise it appends
        /// _2, _3 and so on until a free name is found. For example, with "A" and "A_2" present,
        /// "A" gives "A_3". When currentViewportId is given, the page whose active viewport has
        /// that id is left out of the check.
        /// </summary>
        private static string CreateUniqueLayoutName(RhinoDoc doc, string requestedName, Guid? currentViewportId = null)
        {
            var used = doc.Views
                .GetPageViews()
                .Where(view => !currentViewportId.HasValue || view.ActiveViewport.Id != currentViewportId.Value)
                .Select(view => view.PageName)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            if (!used.Contains(requestedName))
            {
                return requestedName;
            }

            // Numbering starts at 2, so the first clash produces "<name>_2" and never "<name>_1".
            var suffix = 2;
            var candidate = $"{requestedName}_{suffix}";
            while (used.Contains(candidate))
            {
                suffix++;
                candidate = $"{requestedName}_{suffix}";
            }

            return candidate;
        }

        /// <summary>
        /// Fills the session, license and feature text blocks from the cloud settings service,
        /// skipping any block that is null. The license line adds its state in parentheses only
        /// when that state text is not blank.
        /// </summary>
        private void UpdateLayoutCloudSummary()
        {
            var session = NorviLin.Core.Services.Cloud.CalsavexCloudSettingsService.GetSession();
            var (licenseActive, licenseState) = NorviLin.Core.Services.Cloud.CalsavexCloudSettingsService.GetLastLicenseState();
            var access = NorviLin.Core.Services.Cloud.CalsavexCloudSettingsService.GetFeatureAccess();

            if (LayoutCloudSessionTextBlock != null)
            {
                LayoutCloudSessionTextBlock.Text = session == null
                    ? "Sesión: sin iniciar"
                    : $"Sesión: activa ({session.Email})";
            }

            if (LayoutCloudLicenseTextBlock != null)
            {
                var state = licenseActive ? "activa" : "inactiva";
                var suffix = string.IsNullOrWhiteSpace(licenseState) ? string.Empty : $" ({licenseState})";
                LayoutCloudLicenseTextBlock.Text = $"Licencia: {state}{suffix}";
            }

            if (LayoutCloudFeaturesTextBlock != null)
            {
                // Only features whose access value is true are listed, in sorted order. For
                // example, {b: true, a: true, c: false} shows "Funciones activas: a, b".
                var active = access
                    .Where(kv => kv.Value)
                    .Select(kv => kv.Key)
                    .OrderBy(x => x)
                    .ToList();
                LayoutCloudFeaturesTextBlock.Text = active.Count == 0
                    ? "Funciones activas: -"
                    : "Funciones activas: " + string.Join(", ", active);
            }
        }

        /// <summary>
        /// ShowDialog blocks until the window closes, so the summary and the status are refreshed
        /// afterwards from the closed window's CloudLicenseActive and CloudLicenseStatus. Setting
        /// Owner keeps the dialog above the panel's window.
        /// </summary>
        private void OnLayoutCloudLoginClick(object sender, RoutedEventArgs e)
        {
            var window = new NorviLin.UI.Windows.ApiSettingsWindow(string.Empty, "gpt-5-mini", "calsavex_layout")
            {
                Owner = Window.GetWindow(this)
            };
            window.ShowDialog();
            UpdateLayoutCloudSummary();
            LayoutStatusText.Text = window.CloudLicenseActive
                ? "Cuenta Calsavex Cloud actualizada."
                : "Cloud sin licencia activa (" + window.CloudLicenseStatus + ").";
        }

        /// <summary>
        /// Re-reads the state from the cloud settings service without opening any window.
        /// </summary>
        private void OnLayoutCloudRefreshClick(object sender, RoutedEventArgs e)
        {
            UpdateLayoutCloudSummary();
            LayoutStatusText.Text = "Estado cloud actualizado.";
        }
    }
}
