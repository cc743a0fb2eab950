using System;
using System.Collections.Generic;
using System.Linq;
using NorviLin.Commands;
using NorviLin.Core;
using Rhino;
using Rhino.Geometry;
using Rhino.UI;

namespace NorviLin.UI.Panels
{
    public partial class CalsavexLayoutPanel
    {
        /// <summary>
        /// Builds the dark item style for combo boxes in a grid. The style swaps in a custom
        /// template, so these setters and triggers act on that template.
        /// </summary>
        private static System.Windows.Style BuildDarkGridComboItemStyle()
        {
            var style = new System.Windows.Style(typeof(System.Windows.Controls.ComboBoxItem));
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.ForegroundProperty,
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 245, 245))));
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BackgroundProperty,
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(52, 52, 54))));
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.PaddingProperty,
                new System.Windows.Thickness(4, 2, 4, 2)));
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.TemplateProperty,
                BuildDarkComboBoxItemTemplate()));

            var hover = new System.Windows.Trigger
            {
                Property = System.Windows.Controls.ComboBoxItem.IsHighlightedProperty,
                Value = true
            };
            hover.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BackgroundProperty,
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 120, 215))));
            hover.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.ForegroundProperty,
                System.Windows.Media.Brushes.White));
            style.Triggers.Add(hover);

            // IsSelected is declared on ListBoxItem, and ComboBoxItem inherits it. Both triggers
            // set the same colours, so a highlighted, selected item looks the same whichever
            // trigger wins.
            var selected = new System.Windows.Trigger
            {
                Property = System.Windows.Controls.ListBoxItem.IsSelectedProperty,
                Value = true
            };
            selected.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BackgroundProperty,
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 120, 215))));
            selected.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.ForegroundProperty,
                System.Windows.Media.Brushes.White));
            style.Triggers.Add(selected);

            return style;
        }

        /// <summary>
        /// Rebuilds the line pattern list and repairs any curve row whose pattern is no longer in
        /// it.
        /// </summary>
        private void RefreshM2DAvailableLineTypes()
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var ordered = new List<string>();
            // Trims each name and dedupes without regard to case, keeping the first spelling.
            // Empty names and repeats are dropped.
            void AddName(string? n)
            {
                var k = (n ?? string.Empty).Trim();
                if (k.Length == 0 || !names.Add(k)) return;
                ordered.Add(k);
            }

            // The three built-in names always go first. The list therefore starts with
            // "Continuous" even when no document is open or reading its linetypes throws.
            AddName("Continuous");
            AddName("Dashed");
            AddName("Dotted");
            var doc = RhinoDoc.ActiveDoc;
            try
            {
                if (doc?.Linetypes != null)
                {
                    for (int i = 0; i < doc.Linetypes.Count; i++)
                    {
                        var lt = doc.Linetypes[i];
                        if (lt == null || lt.IsDeleted) continue;
                        AddName(lt.Name);
                    }
                }
            }
            catch { }

            M2DAvailablePatterns.Clear();
            foreach (var name in ordered) M2DAvailablePatterns.Add(name);

            var fallback = M2DAvailablePatterns.FirstOrDefault() ?? "Continuous";
            // A row whose pattern is blank or not in the list falls back to the first entry, which
            // is "Continuous".
            foreach (var row in _m2dCurveRows)
            {
                if (string.IsNullOrWhiteSpace(row.Pattern))
                    row.Pattern = fallback;
                else if (!M2DAvailablePatterns.Any(x => string.Equals(x, row.Pattern, StringComparison.OrdinalIgnoreCase)))
                    row.Pattern = fallback;
            }
        }

        /// <summary>
        /// Fits every enabled view into its named destination using one shared scale. Returns false
        /// only when no view can be placed. Views that fail one by one are listed in the status as
        /// skipped.
        /// </summary>
        private bool TryComputePlacedLayoutCurves(out List<(Curve Curve, string StyleKey)> placedCurves, out double globalScale, out string status)
        {
            SyncPreviewConfigFromWindow();
            placedCurves = new List<(Curve Curve, string StyleKey)>();
            globalScale = 1.0;
            status = "Sin datos.";

            var info = GetSelectedTemplateInfo();
            if (info == null)
            {
                status = "Selecciona un bloque viñeta.";
                return false;
            }

            var frontFace = string.IsNullOrWhiteSpace(_m2dFrontFace) ? "Top" : _m2dFrontFace;
            var enabled = BuildEnabledFaces();
            var styleRequests = BuildStyleRequests();

            if (!Make2DPlusCommand.TryComputeOrthoViewsForPanel(
                    _m2dSelectedObjectId,
                    frontFace,
                    enabled,
                    styleRequests,
                    out var viewsByRole,
                    out var err))
            {
                status = err;
                return false;
            }

            var orientedViews = new List<(string ViewKey, string DestinationName, List<Make2DPlusCommand.PanelProjectedCurve> Curves, BoundingBox SrcBox, BoundingBox DstBox)>();
            var missing = new List<string>();
            var effUp = Make2DPlusCommand.GetFrontUpForPanel();
            var displayToPhysical = BuildDisplayToPhysicalFaceMap(frontFace, effUp);
            // Any check that fails on one view adds it to `missing` and moves on. It does not
            // abort the whole layout.
            foreach (var mappingRow in _m2dViewMapRows)
            {
                if (!enabled.TryGetValue(mappingRow.ViewKey, out var isOn) || !isOn)
                    continue;
                if (string.IsNullOrWhiteSpace(mappingRow.DestinationName) || !info.NamedDestinationCurves.TryGetValue(mappingRow.DestinationName, out var target))
                {
                    missing.Add(mappingRow.ViewKey);
                    continue;
                }
                if (!viewsByRole.TryGetValue(mappingRow.ViewKey, out var srcRaw) || srcRaw.Count == 0)
                {
                    missing.Add(mappingRow.ViewKey);
                    continue;
                }

                var oriented = OrientProjectedCurvesForLayout(mappingRow.ViewKey, displayToPhysical, frontFace, effUp, srcRaw);
                if (oriented.Count == 0)
                {
                    missing.Add(mappingRow.ViewKey);
                    continue;
                }
                // Adjustments are applied after orientation, so flips and turns act on the
                // page-oriented drawing.
                var adjusted = ApplyLayoutAdjustment(mappingRow.ViewKey, oriented);
                if (adjusted.Count == 0)
                {
                    missing.Add(mappingRow.ViewKey);
                    continue;
                }
                var src = BoundingBox.Empty;
                foreach (var c in adjusted)
                    src.Union(c.Curve.GetBoundingBox(true));
                // The view is sized against the destination box after the padding shrink. A
                // destination too small for its padding comes back invalid and the view is
                // skipped.
                var dst = ApplyLayoutPadding(target.GetBoundingBox(true), _m2dLayoutViewPadding);
                if (!src.IsValid || !dst.IsValid)
                {
                    missing.Add(mappingRow.ViewKey);
                    continue;
                }

                orientedViews.Add((mappingRow.ViewKey, mappingRow.DestinationName, adjusted, src, dst));
            }

            if (orientedViews.Count == 0)
            {
                status = "No hay vistas con destino válido.";
                return false;
            }

            var candidateScales = new List<double>();
            foreach (var view in orientedViews)
            {
                // eps keeps a flat box from dividing by zero. A straight horizontal line has
                // height 0, so its height ratio is huge and its width alone sets the fit.
                const double eps = 1e-9;
                var srcW = Math.Max(eps, view.SrcBox.Max.X - view.SrcBox.Min.X);
                var srcH = Math.Max(eps, view.SrcBox.Max.Y - view.SrcBox.Min.Y);
                var dstW = Math.Max(eps, view.DstBox.Max.X - view.DstBox.Min.X);
                var dstH = Math.Max(eps, view.DstBox.Max.Y - view.DstBox.Min.Y);
                candidateScales.Add(Math.Min(dstW / srcW, dstH / srcH));
            }

            // The smallest fit wins, so every view shares one scale and none overflows its box.
            // With fits of 0.5 and 0.25, both views use 0.25 and the first fills only half of its
            // box. Rounding to 6 places matches the status format.
            globalScale = Math.Round(candidateScales.Min(), 6, MidpointRounding.AwayFromZero);
            if (globalScale <= 0.0)
            {
                status = "Escala global inválida.";
                return false;
            }

            foreach (var view in orientedViews)
            {
                var srcCenter = view.SrcBox.Center;
                var dstCenter = view.DstBox.Center;
                // Order matters. The view is moved to the origin, scaled about the origin, then
                // moved to the destination centre. The destination Z is dropped, so the view's box
                // centre ends at Z 0.
                var toOrigin = Transform.Translation(-srcCenter.X, -srcCenter.Y, -srcCenter.Z);
                var uniformScale = Transform.Scale(Point3d.Origin, globalScale);
                var toDst = Transform.Translation(dstCenter.X, dstCenter.Y, 0.0);
                foreach (var entry in view.Curves)
                {
                    var moved = entry.Curve.DuplicateCurve();
                    moved.Transform(toOrigin);
                    moved.Transform(uniformScale);
                    moved.Transform(toDst);
                    placedCurves.Add((moved, entry.StyleKey));
                }
            }

            status = missing.Count > 0
                ? $"Preview layout listo. Omitidas: {string.Join(", ", missing.Distinct(StringComparer.OrdinalIgnoreCase))}."
                : $"Preview layout listo. Escala: {globalScale:0.######}";
            return true;
        }

        /// <summary>
        /// Always returns new copies, even when nothing changes, so callers can transform the
        /// result without touching the source curves.
        /// </summary>
        private List<Make2DPlusCommand.PanelProjectedCurve> ApplyLayoutAdjustment(
            string viewKey,
            IReadOnlyList<Make2DPlusCommand.PanelProjectedCurve> curves)
        {
            if (!_m2dViewLayoutAdjustments.TryGetValue(viewKey, out var adj) || adj == null || adj.IsDefault)
                return curves.Select(c => new Make2DPlusCommand.PanelProjectedCurve { Curve = c.Curve.DuplicateCurve(), StyleKey = c.StyleKey }).ToList();

            var bbox = BoundingBox.Empty;
            foreach (var c in curves)
                bbox.Union(c.Curve.GetBoundingBox(true));
            if (!bbox.IsValid)
                return curves.Select(c => new Make2DPlusCommand.PanelProjectedCurve { Curve = c.Curve.DuplicateCurve(), StyleKey = c.StyleKey }).ToList();

            var center = bbox.Center;
            var result = new List<Make2DPlusCommand.PanelProjectedCurve>(curves.Count);
            foreach (var entry in curves)
            {
                var work = entry.Curve.DuplicateCurve();
                // Flips and rotation act about the centre of the whole view's box. Every curve in
                // the view therefore turns together and stays in place.
                work.Transform(Transform.Translation(-center.X, -center.Y, -center.Z));

                // Flips are applied before rotation. A horizontal flip then a +90 turn gives a
                // different result from the reverse order.
                if (adj.FlipX)
                    work.Transform(Transform.Scale(Plane.WorldXY, -1.0, 1.0, 1.0));
                if (adj.FlipY)
                    work.Transform(Transform.Scale(Plane.WorldXY, 1.0, -1.0, 1.0));

                if (adj.RotationSteps != 0)
                {
                    // A negative count keeps its sign after %, so -1 rotates by -90 degrees, the
                    // same as 3 steps.
                    var steps = adj.RotationSteps % 4;
                    var angle = steps * (Math.PI / 2.0);
                    work.Transform(Transform.Rotation(angle, Vector3d.ZAxis, Point3d.Origin));
                }

                work.Transform(Transform.Translation(center.X, center.Y, center.Z));
                result.Add(new Make2DPlusCommand.PanelProjectedCurve { Curve = work, StyleKey = entry.StyleKey });
            }

            return result;
        }

        /// <summary>
        /// Reorienta proyecciones de Make2D a un plano de página 2D coherente.
        /// </summary>
        private static List<Make2DPlusCommand.PanelProjectedCurve> OrientProjectedCurvesForLayout(
            string role,
            IReadOnlyDictionary<string, string> roleToPhysical,
            string frontFace,
            string frontUp,
            IReadOnlyList<Make2DPlusCommand.PanelProjectedCurve> curves)
        {
            // Turns one view's projected curves so that the chosen "up" direction of that face
            // points to +Y on the page.
            var result = new List<Make2DPlusCommand.PanelProjectedCurve>();

            if (!roleToPhysical.TryGetValue(role, out var physicalFace))
                physicalFace = role;
            var facePlane = BuildPhysicalFacePlane(physicalFace);
            var faceNormal = facePlane.ZAxis;
            if (!faceNormal.Unitize())
                return curves.Select(c => new Make2DPlusCommand.PanelProjectedCurve { Curve = c.Curve.DuplicateCurve(), StyleKey = c.StyleKey }).ToList();

            BuildFrontVectors(frontFace, frontUp, out var frontNormal, out var frontUpVector, out var frontRight);

            Vector3d uDesired;
            // In the top view the front side sits at the page bottom, so up points away from the
            // front. The bottom view points toward it. Other views follow the front's up vector.
            if (string.Equals(role, "Top", StringComparison.OrdinalIgnoreCase))
                uDesired = ProjectToPlane(-frontNormal, faceNormal);
            else if (string.Equals(role, "Bottom", StringComparison.OrdinalIgnoreCase))
                uDesired = ProjectToPlane(frontNormal, faceNormal);
            else
                uDesired = ProjectToPlane(frontUpVector, faceNormal);
            // If the wanted direction is parallel to the face normal, its projection is zero. It
            // then falls back to the front normal, then to the face plane's Y axis.
            if (!uDesired.Unitize())
                uDesired = ProjectToPlane(frontNormal, faceNormal);
            if (!uDesired.Unitize())
                uDesired = facePlane.YAxis;

            // Mantener U apuntando "hacia arriba" en el layout 2D.
            uDesired.Unitize();

            var vDesired = Vector3d.CrossProduct(uDesired, faceNormal);
            if (!vDesired.Unitize())
                vDesired = facePlane.XAxis;
            vDesired.Unitize();

            // U and V expressed in the face plane's own axes. target2d's Y axis is U, so mapping
            // target2d onto world XY sends U to page +Y.
            var du = uDesired * facePlane.XAxis;
            var dv = uDesired * facePlane.YAxis;
            var dx = vDesired * facePlane.XAxis;
            var dy = vDesired * facePlane.YAxis;

            var target2d = new Plane(
                Point3d.Origin,
                new Vector3d(dx, dy, 0.0),
                new Vector3d(du, dv, 0.0));

            // U and V collapse to parallel axes only in degenerate cases. Unturned copies are
            // returned then.
            if (!target2d.IsValid)
                return curves.Select(c => new Make2DPlusCommand.PanelProjectedCurve { Curve = c.Curve.DuplicateCurve(), StyleKey = c.StyleKey }).ToList();

            var xf = Transform.PlaneToPlane(target2d, Plane.WorldXY);

            foreach (var entry in curves)
            {
                var c = entry.Curve.DuplicateCurve();
                c.Transform(xf);
                result.Add(new Make2DPlusCommand.PanelProjectedCurve { Curve = c, StyleKey = entry.StyleKey });
            }

            return result;
        }

        /// <summary>
        /// Reduce el bounding box destino contrayéndolo hacia su centro por un padding uniforme
        /// en sus cuatro lados. Usado tanto por el cálculo de escala como por la colocación,
        /// para que auto-escalar y centrar ocurran dentro del contenido imprimible.
        /// IsValid es false si el padding colapsa el rectángulo.
        /// </summary>
        private static BoundingBox ApplyLayoutPadding(BoundingBox box, double padding)
        {
            if (!box.IsValid) return BoundingBox.Empty;
            if (padding <= 0.0) return box;
            var min = box.Min;
            var max = box.Max;
            min.X += padding;
            min.Y += padding;
            max.X -= padding;
            max.Y -= padding;
            // Example: a box 0..100 by 0..50 with padding 5 becomes 5..95 by 5..45. With padding
            // 25 the height reaches zero, so Empty is returned.
            if (max.X <= min.X || max.Y <= min.Y) return BoundingBox.Empty;
            return new BoundingBox(min, max);
        }

        private static Vector3d ProjectToPlane(Vector3d v, Vector3d planeNormal)
        {
            var n = planeNormal;
            if (!n.Unitize())
                return v;
            // Removes the part of v along the normal. A v parallel to the normal becomes zero, and
            // callers test for that through Unitize.
            return v - (v * n) * n;
        }

        private static Plane BuildPhysicalFacePlane(string key)
        {
            // Any key not listed, including "bottom", gets the plane with normal -Z.
            return key.Trim().ToLowerInvariant() switch
            {
                "front" => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.ZAxis),
                "back" => new Plane(Point3d.Origin, -Vector3d.XAxis, Vector3d.ZAxis),
                "right" => new Plane(Point3d.Origin, Vector3d.YAxis, Vector3d.ZAxis),
                "left" => new Plane(Point3d.Origin, -Vector3d.YAxis, Vector3d.ZAxis),
                "top" => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis),
                _ => new Plane(Point3d.Origin, Vector3d.XAxis, -Vector3d.YAxis)
            };
        }

        /// <summary>
        /// Maps each display role to the physical face whose normal is closest to that role's
        /// direction, given the chosen front face and up. Example: front "Right" with auto up gives
        /// normal +X, up +Z and right +Y. So "Right" maps to Back, "Left" to Front and "Back" to
        /// Left.
        /// </summary>
        private static Dictionary<string, string> BuildDisplayToPhysicalFaceMap(string frontFaceKey, string frontUpKey)
        {
            var normalizedFront = NormalizeFrontFace(frontFaceKey);
            BuildFrontVectors(normalizedFront, frontUpKey, out _, out var frontUp, out var frontRight);
            var frontNormalPhysical = GetPhysicalFaceNormal(normalizedFront);
            var physicalFaceNormals = new Dictionary<string, Vector3d>(StringComparer.OrdinalIgnoreCase)
            {
                ["Front"] = -Vector3d.YAxis,
                ["Back"] = Vector3d.YAxis,
                ["Right"] = Vector3d.XAxis,
                ["Left"] = -Vector3d.XAxis,
                ["Top"] = Vector3d.ZAxis,
                ["Bottom"] = -Vector3d.ZAxis
            };

            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            map["Front"] = normalizedFront;
            map["Back"] = FindClosestFaceKey(physicalFaceNormals, -frontNormalPhysical);
            map["Right"] = FindClosestFaceKey(physicalFaceNormals, frontRight);
            map["Left"] = FindClosestFaceKey(physicalFaceNormals, -frontRight);
            map["Top"] = FindClosestFaceKey(physicalFaceNormals, frontUp);
            map["Bottom"] = FindClosestFaceKey(physicalFaceNormals, -frontUp);
            return map;
        }

        private static void BuildFrontVectors(
            string frontFaceKey,
            string frontUpKey,
            out Vector3d frontNormal,
            out Vector3d upDirection,
            out Vector3d rightDirection)
        {
            var normalizedFace = NormalizeFrontFace(frontFaceKey);
            frontNormal = GetPhysicalFaceNormal(normalizedFace);
            // Top and Bottom use +Y as their default up, because +Z would be parallel to their
            // normal.
            upDirection = normalizedFace switch
            {
                "Top" => Vector3d.YAxis,
                "Bottom" => Vector3d.YAxis,
                _ => Vector3d.ZAxis
            };

            var normalizedUp = NormalizeFrontUp(frontUpKey);
            if (!string.Equals(normalizedUp, "Auto", StringComparison.OrdinalIgnoreCase))
            {
                var plane = BuildPhysicalFacePlane(normalizedFace);
                upDirection = normalizedUp switch
                {
                    "UPlus" => plane.YAxis,
                    "UMinus" => -plane.YAxis,
                    "VPlus" => plane.XAxis,
                    "VMinus" => -plane.XAxis,
                    _ => upDirection
                };
            }

            // An up nearly parallel to the normal (within about 18 degrees) would leave no usable
            // right vector, so +X is used instead.
            if (Math.Abs(frontNormal * upDirection) > 0.95)
                upDirection = Vector3d.XAxis;
            if (!upDirection.Unitize())
                upDirection = Vector3d.ZAxis;

            rightDirection = Vector3d.CrossProduct(upDirection, frontNormal);
            if (!rightDirection.Unitize())
                rightDirection = Vector3d.XAxis;
        }

        private static Vector3d GetPhysicalFaceNormal(string face)
        {
            return face switch
            {
                "Front" => -Vector3d.YAxis,
                "Back" => Vector3d.YAxis,
                "Right" => Vector3d.XAxis,
                "Left" => -Vector3d.XAxis,
                "Top" => Vector3d.ZAxis,
                _ => -Vector3d.ZAxis
            };
        }

        /// <summary>
        /// Picks the key with the largest dot product. A zero target gives "Front".
        /// </summary>
        private static string FindClosestFaceKey(IReadOnlyDictionary<string, Vector3d> normalByKey, Vector3d target)
        {
            var normalizedTarget = target;
            if (!normalizedTarget.Unitize())
                return "Front";

            string best = "Front";
            double bestScore = double.NegativeInfinity;
            foreach (var kv in normalByKey)
            {
                var score = kv.Value * normalizedTarget;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = kv.Key;
                }
            }

            return best;
        }

        private static string NormalizeFrontFace(string frontFaceKey)
        {
            // Null, blank or unknown keys give "Top", the same default the layout uses for an
            // empty front face.
            return (frontFaceKey ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "front" => "Front",
                "back" => "Back",
                "right" => "Right",
                "left" => "Left",
                "top" => "Top",
                "bottom" => "Bottom",
                _ => "Top"
            };
        }

        private static string NormalizeFrontUp(string upKey)
        {
            // Null, blank or unknown keys give "Auto", which keeps the face's default up.
            return (upKey ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "uplus" => "UPlus",
                "uminus" => "UMinus",
                "vplus" => "VPlus",
                "vminus" => "VMinus",
                _ => "Auto"
            };
        }

        private void ClearLayoutPreviewObjects()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null || _m2dLayoutPreviewObjectIds.Count == 0) return;
            foreach (var id in _m2dLayoutPreviewObjectIds)
                doc.Objects.Delete(id, true);
            _m2dLayoutPreviewObjectIds.Clear();
            doc.Views.Redraw();
        }
    }
}
