/*
 * Arranges a list of curves ("forms") in a grid inside a rectangle on `_plane`, and draws a live
 * preview of the result. The rectangle runs from the fixed `_firstPoint` to a second point.
 * `TryBuildLayout` sizes the grid from the rectangle minus an outer padding. It flattens each
 * curve into its own local plane, rotates it to match the grid's orientation, and scales and
 * centers it in its slot above a label band. It then adds a mark label and segment length labels
 * that avoid each other. The four `GetPoint` subclasses turn the cursor into one value each:
 * second point, outer padding, per-slot padding, then text height. Each later stage is built with
 * the values fixed by the earlier ones, and every stage redraws the preview on each cursor move.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Threading;
using NorviLin.UI.Models;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using DialogResult = System.Windows.Forms.DialogResult;
using Transform = Rhino.Geometry.Transform;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Text.Json;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Rhino.Commands;
using Rhino.PlugIns;
using System.Xml.Linq;

namespace NorviLin.UI.Panels;

public partial class CalsavexPanel : UserControl
{
    private sealed partial class ArmDrawingFormPreview
    {
        /// <summary>
        /// Passing NaN for local padding and text height makes `TryBuildLayout` use its automatic
        /// defaults, which scale with the slot size.
        /// </summary>
        public bool TryBuildLayout(Point3d secondPoint, double padding, out ArmFormLayout layout)
        {
            return TryBuildLayout(secondPoint, padding, double.NaN, double.NaN, out layout);
        }

        /// <summary>
        /// Keeps the given local padding and passes NaN for text height, so the automatic text
        /// height is used.
        /// </summary>
        public bool TryBuildLayout(Point3d secondPoint, double padding, double localPadding, out ArmFormLayout layout)
        {
            return TryBuildLayout(secondPoint, padding, localPadding, double.NaN, out layout);
        }

        public bool TryBuildLayout(
            Point3d secondPoint,
            double padding,
            double localPadding,
            double textHeightInput,
            out ArmFormLayout layout)
        {
            // Works in the plane's U/V parameters, so all bounds below are 2D plane coordinates
            // rather than world coordinates.
            GetOuterBounds(secondPoint, out var minU, out var minV, out var maxU, out var maxV);

            var outerWidth = maxU - minU;
            var outerHeight = maxV - minV;
            // A flat rectangle or an empty form list gives an empty layout and false, so callers
            // simply skip drawing.
            if (outerWidth <= RhinoMath.ZeroTolerance
                || outerHeight <= RhinoMath.ZeroTolerance
                || _forms.Count == 0)
            {
                layout = new ArmFormLayout();
                return false;
            }

            // `ClampPadding` caps padding at 49% of the smaller side, which keeps the content area
            // positive. The next check still rejects content that is left almost zero-sized, for
            // example a 10 by 4 rectangle with padding 1.96, which leaves content 0.08 high.
            var clampedPadding = ClampPadding(padding, outerWidth, outerHeight);
            var contentMinU = minU + clampedPadding;
            var contentMaxU = maxU - clampedPadding;
            var contentMinV = minV + clampedPadding;
            var contentMaxV = maxV - clampedPadding;
            var contentWidth = contentMaxU - contentMinU;
            var contentHeight = contentMaxV - contentMinV;

            if (contentWidth <= RhinoMath.ZeroTolerance || contentHeight <= RhinoMath.ZeroTolerance)
            {
                layout = new ArmFormLayout();
                return false;
            }

            // The same orientation flag picks the grid shape and tells `TryPlaceCurveInSlot`
            // whether to rotate each curve by 90 degrees.
            var preferHorizontal = contentWidth >= contentHeight;
            var (columns, rows) = GetCompositionGrid(_forms.Count, preferHorizontal, contentWidth, contentHeight);
            var slotWidth = contentWidth / columns;
            var slotHeight = contentHeight / rows;
            // Both the automatic text height and the default local padding are 8% of the smaller
            // slot side. A 50 by 30 slot gives 2.4 for each.
            var drawingAreaRatio = 0.08;
            var autoTextHeight = Math.Max(Math.Min(slotWidth, slotHeight) * drawingAreaRatio, RhinoMath.ZeroTolerance * 10);
            // A NaN input means "automatic". Any other value is kept between 10×ZeroTolerance and
            // 35% of the smaller slot side.
            var textHeight = ClampTextHeight(double.IsNaN(textHeightInput) ? autoTextHeight : textHeightInput, slotWidth, slotHeight);
            var defaultLocalPadding = Math.Min(slotWidth, slotHeight) * drawingAreaRatio;
            var clampedLocalPadding = double.IsNaN(localPadding)
                ? defaultLocalPadding
                : ClampLocalPadding(localPadding, slotWidth, slotHeight);
            var placedForms = new List<ArmPlacedForm>(_forms.Count);

            for (var index = 0; index < _forms.Count; index++)
            {
                // Slots fill row by row from the top. Row 0 sits at `contentMaxV`, and each later
                // row is one `slotHeight` lower.
                var row = index / columns;
                var column = index % columns;
                // A short last row is centered. Five forms in a 3 by 2 grid leave 2 entries in row
                // 1, so `rowMarginU` is half a slot width.
                var entriesInRow = Math.Min(columns, _forms.Count - row * columns);
                var rowMarginU = (columns - entriesInRow) * 0.5 * slotWidth;
                var slotMinU = contentMinU + rowMarginU + column * slotWidth;
                var slotMaxU = slotMinU + slotWidth;
                var slotMaxV = contentMaxV - row * slotHeight;
                var slotMinV = slotMaxV - slotHeight;
                // `drawableTopPadding` insets the shape on its U sides and `drawableBottomPadding`
                // on its V sides. The label band at the slot bottom is at least 1.2 text heights,
                // and never less than the local padding.
                var drawableTopPadding = clampedLocalPadding;
                var drawableBottomPadding = clampedLocalPadding;
                var labelBandHeight = Math.Max(textHeight * 1.2, clampedLocalPadding);
                var shapeMinU = slotMinU + drawableTopPadding;
                var shapeMaxU = slotMaxU - drawableTopPadding;
                var shapeMaxV = slotMaxV - drawableBottomPadding;
                var shapeMinV = slotMinV + drawableBottomPadding + labelBandHeight;
                var entry = _forms[index];

                // A form that cannot be placed leaves its slot empty. Later forms keep their own
                // grid positions, because the slot comes from `index`, not from the count of
                // placed forms.
                if (!TryPlaceCurveInSlot(
                        entry.Curve,
                        _plane,
                        shapeMinU,
                        shapeMinV,
                        shapeMaxU,
                        shapeMaxV,
                        preferHorizontal,
                        out var placedCurve) || placedCurve is null)
                {
                    continue;
                }

                // The bounding box taken in `_plane` gives U/V extents, so `Min.X` and `Min.Y` are
                // plane parameters.
                var placedBox = placedCurve.GetBoundingBox(_plane);
                // The mark sits 0.75 text heights below the placed shape. It is raised if needed
                // to stay at least 0.45 text heights above the slot bottom.
                var marcaY = Math.Max(placedBox.Min.Y - textHeight * 0.75, slotMinV + textHeight * 0.45);
                var marcaPoint = _plane.PointAt((placedBox.Min.X + placedBox.Max.X) * 0.5, marcaY);
                var segmentLabels = BuildSegmentLabels(placedCurve, entry.SegmentsCm, textHeight, _plane, marcaPoint, _modelUnitLabel);

                // The label shows the mark with its count appended, for example "A (x3)".
                placedForms.Add(new ArmPlacedForm
                {
                    Curve = placedCurve,
                    Marca = $"{entry.Marca} (x{entry.Count})",
                    MarcaPoint = marcaPoint,
                    SegmentLabels = segmentLabels
                });
            }

            // The layout stores the outer rectangle, not the padded content area, together with
            // only the forms that were placed.
            layout = new ArmFormLayout
            {
                Plane = _plane,
                MinU = minU,
                MinV = minV,
                MaxU = maxU,
                MaxV = maxV,
                TextHeight = textHeight,
                Forms = placedForms
            };

            // A layout is returned even when nothing was placed, but the result is true only if at
            // least one form made it.
            return placedForms.Count > 0;
        }

        /// <summary>
        /// A NaN or infinite height falls back to the same automatic 8% value that `TryBuildLayout`
        /// uses. A finite value is clamped to between 10×ZeroTolerance and 35% of the smaller slot
        /// side.
        /// </summary>
        private static double ClampTextHeight(double textHeight, double slotWidth, double slotHeight)
        {
            if (double.IsNaN(textHeight) || double.IsInfinity(textHeight))
            {
                return Math.Max(RhinoMath.ZeroTolerance * 10, Math.Min(slotWidth, slotHeight) * 0.08);
            }

            var minTextHeight = RhinoMath.ZeroTolerance * 10;
            var maxTextHeight = Math.Max(Math.Min(slotWidth, slotHeight) * 0.35, minTextHeight);
            if (textHeight < minTextHeight)
            {
                return minTextHeight;
            }
            if (textHeight > maxTextHeight)
            {
                return maxTextHeight;
            }
            return textHeight;
        }

        /// <summary>
        /// Turns the cursor's distance from the nearest content edge into a text height. With
        /// content from (0,0) to (100,60) and the cursor at (30,10), the distances are 30, 70, 10
        /// and 50, so the result is 10 before the slot-based clamp.
        /// </summary>
        public double GetTextHeightFromPoint(
            Point3d secondPoint,
            double padding,
            double localPadding,
            Point3d point)
        {
            GetOuterBounds(secondPoint, out var minU, out var minV, out var maxU, out var maxV);
            var outerWidth = maxU - minU;
            var outerHeight = maxV - minV;
            var clampedPadding = ClampPadding(padding, outerWidth, outerHeight);
            var contentMinU = minU + clampedPadding;
            var contentMaxU = maxU - clampedPadding;
            var contentMinV = minV + clampedPadding;
            var contentMaxV = maxV - clampedPadding;
            var contentWidth = contentMaxU - contentMinU;
            var contentHeight = contentMaxV - contentMinV;

            if (contentWidth <= RhinoMath.ZeroTolerance || contentHeight <= RhinoMath.ZeroTolerance)
            {
                // A degenerate content area returns the minimum text height instead of failing.
                return RhinoMath.ZeroTolerance * 10;
            }

            var preferHorizontal = contentWidth >= contentHeight;
            var (columns, rows) = GetCompositionGrid(_forms.Count, preferHorizontal, contentWidth, contentHeight);
            var slotWidth = contentWidth / columns;
            var slotHeight = contentHeight / rows;
            // Uses the same grid as `TryBuildLayout`, so the 35% cap matches the slots that will
            // be drawn.
            _plane.ClosestParameter(point, out var cursorU, out var cursorV);

            // Clamping the cursor into the content area means a cursor outside it gives distance
            // 0, which clamps to the minimum text height.
            var clampedU = Math.Min(contentMaxU, Math.Max(contentMinU, cursorU));
            var clampedV = Math.Min(contentMaxV, Math.Max(contentMinV, cursorV));

            var distanceLeft = Math.Abs(clampedU - contentMinU);
            var distanceRight = Math.Abs(contentMaxU - clampedU);
            var distanceTop = Math.Abs(clampedV - contentMinV);
            var distanceBottom = Math.Abs(contentMaxV - clampedV);
            var localMinDistance = Math.Min(Math.Min(distanceLeft, distanceRight), Math.Min(distanceTop, distanceBottom));

            return ClampTextHeight(localMinDistance, slotWidth, slotHeight);
        }

        /// <summary>
        /// Fixed grids cover up to six forms. For more forms, the column count follows the aspect
        /// ratio: 10 forms in 200 by 100 content give ceil(sqrt(20)) = 5 columns and 2 rows. A
        /// count of 0 or 1 gives one slot.
        /// </summary>
        private static (int Columns, int Rows) GetCompositionGrid(int count, bool preferHorizontal, double contentWidth, double contentHeight)
        {
            if (count <= 1)
            {
                return (1, 1);
            }

            if (count == 2)
            {
                return preferHorizontal ? (2, 1) : (1, 2);
            }

            if (count <= 4)
            {
                return (2, 2);
            }

            if (count <= 6)
            {
                return preferHorizontal ? (3, 2) : (2, 3);
            }

            // The height is floored at ZeroTolerance so the aspect ratio never divides by zero.
            // `Math.Max(1, ...)` keeps at least one column for very tall content.
            var aspectRatio = contentWidth / Math.Max(contentHeight, RhinoMath.ZeroTolerance);
            var columns = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(count * aspectRatio)));
            var rows = (int)Math.Ceiling(count / (double)columns);
            return (columns, rows);
        }

        public void Draw(DisplayPipeline display, Point3d point, bool shiftDown)
        {
            // With Shift held, the cursor is passed through `SnapPoint` before it is used as the
            // second corner of the rectangle.
            var dragPoint = shiftDown ? SnapPoint(point) : point;
            if (!TryBuildLayout(dragPoint, out var layout))
            {
                return;
            }

            DrawFormLayout(display, layout, drawShadedBackground: true, unitLabel: _unitLabel);
        }

        /// <summary>
        /// Sets the outer padding to the cursor's distance from the nearest edge of the outer
        /// rectangle, clamped by `ClampPadding`. The cursor is not clamped here, so from outside
        /// the rectangle the distance is measured to the nearer edge from outside.
        /// </summary>
        public double GetPaddingFromPoint(Point3d secondPoint, Point3d point)
        {
            GetOuterBounds(secondPoint, out var minU, out var minV, out var maxU, out var maxV);
            _plane.ClosestParameter(point, out var u, out var v);

            var distanceLeft = Math.Abs(u - minU);
            var distanceRight = Math.Abs(maxU - u);
            var distanceBottom = Math.Abs(v - minV);
            var distanceTop = Math.Abs(maxV - v);
            var localMinDistance = Math.Min(Math.Min(distanceLeft, distanceRight), Math.Min(distanceBottom, distanceTop));

            var outerWidth = maxU - minU;
            var outerHeight = maxV - minV;
            return ClampPadding(localMinDistance, outerWidth, outerHeight);
        }

        /// <summary>
        /// Sets the local padding to the cursor's distance from the nearest slot boundary. With
        /// 40-wide slots and the cursor 50 units right of `contentMinU`, the offsets are 10 and 30,
        /// so the result is 10. The result is then capped by `ClampLocalPadding`. A degenerate
        /// content area returns 0.
        /// </summary>
        public double GetLocalPaddingFromPoint(Point3d secondPoint, double padding, Point3d point)
        {
            GetOuterBounds(secondPoint, out var minU, out var minV, out var maxU, out var maxV);
            var outerWidth = maxU - minU;
            var outerHeight = maxV - minV;
            var clampedPadding = ClampPadding(padding, outerWidth, outerHeight);
            var contentMinU = minU + clampedPadding;
            var contentMaxU = maxU - clampedPadding;
            var contentMinV = minV + clampedPadding;
            var contentMaxV = maxV - clampedPadding;
            var contentWidth = contentMaxU - contentMinU;
            var contentHeight = contentMaxV - contentMinV;

            if (contentWidth <= RhinoMath.ZeroTolerance || contentHeight <= RhinoMath.ZeroTolerance)
            {
                return 0.0;
            }

            var preferHorizontal = contentWidth >= contentHeight;
            var (columns, rows) = GetCompositionGrid(_forms.Count, preferHorizontal, contentWidth, contentHeight);
            var slotWidth = contentWidth / columns;
            var slotHeight = contentHeight / rows;

            _plane.ClosestParameter(point, out var cursorU, out var cursorV);
            var clampedU = Math.Min(contentMaxU, Math.Max(contentMinU, cursorU));
            var clampedV = Math.Min(contentMaxV, Math.Max(contentMinV, cursorV));

            // Grid lines are measured from `contentMinU`. The centering margin of a short last row
            // is not applied here.
            var horizontalTarget = DistanceToNearestGridLine(clampedU, contentMinU, slotWidth);
            var verticalTarget = DistanceToNearestGridLine(clampedV, contentMinV, slotHeight);
            return ClampLocalPadding(Math.Min(horizontalTarget, verticalTarget), slotWidth, slotHeight);
        }

        /// <summary>
        /// Redraws the preview with only the outer padding fixed; local padding and text height
        /// stay automatic.
        /// </summary>
        public void DrawWithPadding(DisplayPipeline display, Point3d secondPoint, double padding)
        {
            if (!TryBuildLayout(secondPoint, padding, out var layout))
            {
                return;
            }

            DrawFormLayout(display, layout, drawShadedBackground: true, unitLabel: _unitLabel);
        }

        /// <summary>
        /// Redraws with outer and local padding fixed; text height stays automatic.
        /// </summary>
        public void DrawWithPaddings(DisplayPipeline display, Point3d secondPoint, double padding, double localPadding)
        {
            if (!TryBuildLayout(secondPoint, padding, localPadding, out var layout))
            {
                return;
            }

            DrawFormLayout(display, layout, drawShadedBackground: true, unitLabel: _unitLabel);
        }

        /// <summary>
        /// Redraws with all three values given. A NaN text height still means automatic inside
        /// `TryBuildLayout`.
        /// </summary>
        public void DrawWithTextHeight(
            DisplayPipeline display,
            Point3d secondPoint,
            double padding,
            double localPadding,
            double textHeight)
        {
            if (!TryBuildLayout(secondPoint, padding, localPadding, textHeight, out var layout))
            {
                return;
            }

            DrawFormLayout(display, layout, drawShadedBackground: true, unitLabel: _unitLabel);
        }

        /// <summary>
        /// Sorting the two corners into min and max means the rectangle is valid whichever
        /// direction the user drags.
        /// </summary>
        private void GetOuterBounds(Point3d secondPoint, out double minU, out double minV, out double maxU, out double maxV)
        {
            _plane.ClosestParameter(_firstPoint, out var u1, out var v1);
            _plane.ClosestParameter(secondPoint, out var u2, out var v2);

            minU = Math.Min(u1, u2);
            maxU = Math.Max(u1, u2);
            minV = Math.Min(v1, v2);
            maxV = Math.Max(v1, v2);
        }

        /// <summary>
        /// The 49% cap keeps twice the padding below the smaller side, so some content area always
        /// remains. A negative padding becomes 0.
        /// </summary>
        private static double ClampPadding(double padding, double width, double height)
        {
            var maxAllowedPadding = Math.Max(0.0, (Math.Min(width, height) * 0.49));
            if (padding < 0.0)
            {
                return 0.0;
            }
            if (padding > maxAllowedPadding)
            {
                return maxAllowedPadding;
            }
            return padding;
        }

        /// <summary>
        /// The vertical cap (28% of slot height) is tighter than the horizontal one (45% of slot
        /// width). Two vertical insets then use at most 56% of the height, leaving room for the
        /// label band, which also comes out of the slot height.
        /// </summary>
        private static double ClampLocalPadding(double padding, double slotWidth, double slotHeight)
        {
            if (padding < 0.0)
            {
                return 0.0;
            }

            var maxHorizontal = slotWidth * 0.45;
            var maxVertical = slotHeight * 0.28;
            var maxAllowedPadding = Math.Max(0.0, Math.Min(maxHorizontal, maxVertical));
            if (padding > maxAllowedPadding)
            {
                return maxAllowedPadding;
            }

            return padding;
        }

        /// <summary>
        /// Returns the distance from `value` to the nearest multiple of `step` counted from
        /// `start`. `Floor` makes this work for values before `start` too. A step near zero returns
        /// 0.
        /// </summary>
        private static double DistanceToNearestGridLine(double value, double start, double step)
        {
            if (step <= RhinoMath.ZeroTolerance)
            {
                return 0.0;
            }

            var localPosition = (value - start) / step;
            var fraction = localPosition - Math.Floor(localPosition);
            var distanceToPrevious = fraction * step;
            var distanceToNext = (1.0 - fraction) * step;
            return Math.Min(distanceToPrevious, distanceToNext);
        }

        /// <summary>
        /// Builds a new flat copy of the curve in local 2D coordinates and rotates it by 90 degrees
        /// when its orientation differs from the grid's. It then scales it uniformly to fit the
        /// target U/V box, centers it there, and maps it from WorldXY onto `plane`. Any failed step
        /// returns false with a null curve.
        /// </summary>
        private static bool TryPlaceCurveInSlot(
            Curve sourceCurve,
            Plane plane,
            double targetMinU,
            double targetMinV,
            double targetMaxU,
            double targetMaxV,
            bool preferHorizontalLayout,
            out Curve? placedCurve)
        {
            placedCurve = null;
            if (sourceCurve is null)
            {
                return false;
            }

            // After projection the curve lies in the XY plane with its longest segment along X, so
            // the later bounding boxes and rotation all work in 2D.
            if (!TryBuildProjectedCurveOnPlane(sourceCurve, plane, out var workingCurve))
            {
                return false;
            }

            var box = workingCurve.GetBoundingBox(true);
            if (!box.IsValid)
            {
                return false;
            }

            var originalWidth = (box.Max.X - box.Min.X);
            var originalHeight = (box.Max.Y - box.Min.Y);
            var originalHorizontal = originalWidth >= originalHeight;
            // For example, a curve 10 wide and 40 tall in a horizontal grid is turned 90 degrees
            // about its center, making it 40 wide and 10 tall.
            if (preferHorizontalLayout != originalHorizontal)
            {
                var center = new Point3d((box.Min.X + box.Max.X) * 0.5, (box.Min.Y + box.Max.Y) * 0.5, 0.0);
                var toOrigin = Transform.Translation(-center.X, -center.Y, -center.Z);
                var rotate90 = Transform.Rotation(RhinoMath.ToRadians(90.0), Vector3d.ZAxis, Point3d.Origin);
                var back = Transform.Translation(center.X, center.Y, center.Z);
                if (!workingCurve.Transform(toOrigin) || !workingCurve.Transform(rotate90) || !workingCurve.Transform(back))
                {
                    return false;
                }

                // The box is recomputed because width and height swap after the rotation.
                box = workingCurve.GetBoundingBox(true);
                if (!box.IsValid)
                {
                    return false;
                }
            }

            var width = box.Max.X - box.Min.X;
            var height = box.Max.Y - box.Min.Y;
            // Only a curve that has no extent in both directions is rejected. A straight bar has
            // zero height, so it is floored at 100×ZeroTolerance to avoid dividing by zero, and
            // its scale is then set by its width.
            if (width <= RhinoMath.ZeroTolerance && height <= RhinoMath.ZeroTolerance)
            {
                return false;
            }

            width = Math.Max(width, RhinoMath.ZeroTolerance * 100);
            height = Math.Max(height, RhinoMath.ZeroTolerance * 100);

            var targetWidth = targetMaxU - targetMinU;
            var targetHeight = targetMaxV - targetMinV;
            if (targetWidth <= RhinoMath.ZeroTolerance || targetHeight <= RhinoMath.ZeroTolerance)
            {
                return false;
            }

            // Taking the smaller ratio keeps the aspect ratio and fits both sides. A 60 by 5 curve
            // in a 30 by 10 target gets scale min(0.5, 2) = 0.5.
            var scale = Math.Min(targetWidth / width, targetHeight / height);
            if (scale <= RhinoMath.ZeroTolerance)
            {
                return false;
            }

            var centerBefore = new Point3d((box.Min.X + box.Max.X) * 0.5, (box.Min.Y + box.Max.Y) * 0.5, 0.0);
            var centerAfter = new Point3d(
                (targetMinU + targetMaxU) * 0.5,
                (targetMinV + targetMaxV) * 0.5,
                0.0);

            var toCenter = Transform.Translation(-centerBefore.X, -centerBefore.Y, -centerBefore.Z);
            var scaleTransform = Transform.Scale(Point3d.Origin, scale);
            var translate = Transform.Translation(centerAfter.X, centerAfter.Y, centerAfter.Z);

            if (!workingCurve.Transform(toCenter))
            {
                return false;
            }
            if (!workingCurve.Transform(scaleTransform))
            {
                return false;
            }
            if (!workingCurve.Transform(translate))
            {
                return false;
            }

            // The target coordinates were U/V values placed in world X/Y. `PlaneToPlane` from
            // WorldXY moves them onto `plane`, so they land at the right parameters.
            var toPlane = Transform.PlaneToPlane(Plane.WorldXY, plane);
            if (!workingCurve.Transform(toPlane))
            {
                return false;
            }

            placedCurve = workingCurve;
            return true;
        }

        /// <summary>
        /// Gets a polyline for the curve, or samples it at 64 even divisions if none is available.
        /// It then writes each vertex as (u, v, 0) in a local plane built from the curve's own
        /// segments. The result is a new `PolylineCurve` in XY, independent of how the source curve
        /// sits in space.
        /// </summary>
        private static bool TryBuildProjectedCurveOnPlane(Curve sourceCurve, Plane plane, out Curve? projectedCurve)
        {
            projectedCurve = null;
            if (!TryGetCurvePolyline(sourceCurve, out var polyline))
            {
                // Passing true to `DivideByCount` includes the endpoints, so the sampled polyline
                // starts and ends where the curve does.
                var divided = sourceCurve.DivideByCount(64, true);
                if (divided is null || divided.Length < 2)
                {
                    return false;
                }
                polyline = new Polyline(divided.Length);
                foreach (var t in divided)
                {
                    polyline.Add(sourceCurve.PointAt(t));
                }
            }

            if (polyline.Count < 2)
            {
                return false;
            }

            // The local plane comes from the curve's own geometry, not from `plane`. This lets a
            // bent shape drawn in any 3D orientation flatten without foreshortening. `plane` is
            // used only as a fallback.
            if (!TryBuildDominantSegmentPlane(polyline, plane, out var localPlane))
            {
                return false;
            }

            var projectedPolyline = new Polyline(polyline.Count);
            foreach (var point in polyline)
            {
                localPlane.ClosestParameter(point, out var u, out var v);
                projectedPolyline.Add(new Point3d(u, v, 0.0));
            }

            projectedCurve = new PolylineCurve(projectedPolyline);
            return true;
        }

        /// <summary>
        /// The X axis runs along the longest segment. The Y axis runs along the longest segment
        /// that is not parallel to it (cross product above 1e-6). If none exists, as for a straight
        /// bar, the code crosses X with the fallback plane's normal, then world Z, then world X.
        /// The origin is the average of the vertices. Zero-length segments are ignored, and a
        /// polyline made only of them returns false.
        /// </summary>
        private static bool TryBuildDominantSegmentPlane(Polyline polyline, Plane fallbackPlane, out Plane localPlane)
        {
            localPlane = fallbackPlane;
            if (polyline.Count < 2)
            {
                return false;
            }

            var segments = new List<(Vector3d Direction, double Length)>();
            for (var i = 0; i < polyline.Count - 1; i++)
            {
                var direction = polyline[i + 1] - polyline[i];
                var length = direction.Length;
                if (length <= RhinoMath.ZeroTolerance)
                {
                    continue;
                }

                direction.Unitize();
                segments.Add((direction, length));
            }

            if (segments.Count == 0)
            {
                return false;
            }

            // `OrderByDescending` is stable, so when segments tie in length the earliest one in
            // polyline order is used.
            var xDirection = segments.OrderByDescending(segment => segment.Length).First().Direction;
            var yDirection = Vector3d.Unset;
            foreach (var segment in segments.OrderByDescending(segment => segment.Length))
            {
                var cross = Vector3d.CrossProduct(xDirection, segment.Direction);
                if (cross.Length <= 1e-6)
                {
                    continue;
                }

                yDirection = segment.Direction;
                break;
            }

            if (!yDirection.IsValid || yDirection.Length <= RhinoMath.ZeroTolerance)
            {
                yDirection = Vector3d.CrossProduct(fallbackPlane.ZAxis, xDirection);
                if (yDirection.Length <= RhinoMath.ZeroTolerance)
                {
                    yDirection = Vector3d.CrossProduct(Vector3d.ZAxis, xDirection);
                }
                if (yDirection.Length <= RhinoMath.ZeroTolerance)
                {
                    yDirection = Vector3d.CrossProduct(Vector3d.XAxis, xDirection);
                }
            }

            if (yDirection.Length <= RhinoMath.ZeroTolerance)
            {
                return false;
            }

            yDirection.Unitize();
            var origin = new Point3d(polyline.Average(point => point.X), polyline.Average(point => point.Y), polyline.Average(point => point.Z));
            // Rhino's `Plane` constructor makes the Y direction perpendicular to X within their
            // shared plane, so a Y segment at an angle still gives an orthonormal frame.
            localPlane = new Plane(origin, xDirection, yDirection);
            return localPlane.IsValid;
        }

        /// <summary>
        /// Builds one label per polyline segment, up to the number of values in `segmentsCm`. Each
        /// label shows the supplied value with `unitLabel`, not the measured length of the placed
        /// segment. It sits one text height to the side of the segment's midpoint, on whichever
        /// side collides least with the mark and with earlier labels.
        /// </summary>
        private static IReadOnlyList<(Point3d Point, string Text, double Rotation)> BuildSegmentLabels(
            Curve curve,
            IReadOnlyList<double> segmentsCm,
            double textHeight,
            Plane plane,
            Point3d marcaPoint,
            string unitLabel)
        {
            var labels = new List<(Point3d Point, string Text, double Rotation)>();
            if (segmentsCm.Count == 0)
            {
                return labels;
            }

            if (!TryGetCurvePolyline(curve, out var polyline))
            {
                return labels;
            }

            // The mark point is marked as taken first, so the first segment label avoids it as
            // well.
            var occupiedPoints = new List<Point3d> { marcaPoint };
            var minSeparation = textHeight * 1.6;
            // Segment `i` always pairs with `segmentsCm[i]`. A zero-length segment is skipped
            // without shifting this pairing.
            var segmentCount = Math.Min(segmentsCm.Count, polyline.Count - 1);

            for (var i = 0; i < segmentCount; i++)
            {
                var a = polyline[i];
                var b = polyline[i + 1];
                var midpoint = new Point3d((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5, (a.Z + b.Z) * 0.5);
                var direction = b - a;
                if (!direction.Unitize())
                {
                    continue;
                }

                // The offset is perpendicular to the segment within the plane. For a segment whose
                // direction is parallel to the plane normal, the plane's Y axis is used instead.
                var labelOffsetDirection = Vector3d.CrossProduct(plane.ZAxis, direction);
                if (!labelOffsetDirection.Unitize())
                {
                    labelOffsetDirection = plane.YAxis;
                    labelOffsetDirection.Unitize();
                }

                var labelOffset = textHeight * 1.0;
                var positivePoint = midpoint + labelOffsetDirection * labelOffset;
                var negativePoint = midpoint - labelOffsetDirection * labelOffset;
                var labelPoint = ResolveNonCollidingLabelPoint(
                    positivePoint,
                    negativePoint,
                    labelOffsetDirection,
                    midpoint,
                    occupiedPoints,
                    minSeparation,
                    textHeight);

                // Formatted with one decimal in the current culture, for example 12.5 becomes
                // "12.5 [" + unitLabel + "]".
                var text = segmentsCm[i].ToString("N1", CultureInfo.CurrentCulture) + " [" + unitLabel + "]";
                // The angle is folded into the range -90 to 90 degrees so the text never reads
                // upside down. A segment pointing along -X gives atan2(0, -1) = 180, which becomes
                // 0.
                var angle = RhinoMath.ToDegrees(Math.Atan2(direction * plane.YAxis, direction * plane.XAxis));
                if (angle > 90)
                {
                    angle -= 180;
                }
                else if (angle < -90)
                {
                    angle += 180;
                }

                labels.Add((labelPoint, text, angle));
                occupiedPoints.Add(labelPoint);
            }

            return labels;
        }

        /// <summary>
        /// Tries the better of the two sides first. If that still collides, it steps outward on the
        /// same side to 1.45, 1.9, 2.35, 2.8, 3.25 and 3.7 text heights, and returns the first free
        /// spot. If all six collide, it falls back to the first choice.
        /// </summary>
        private static Point3d ResolveNonCollidingLabelPoint(
            Point3d positivePoint,
            Point3d negativePoint,
            Vector3d offsetDirection,
            Point3d midpoint,
            List<Point3d> occupiedPoints,
            double minSeparation,
            double textHeight)
        {
            var initialSelection = ChooseBetterPoint(positivePoint, negativePoint, occupiedPoints, minSeparation);
            if (!HasCollision(initialSelection, occupiedPoints, minSeparation))
            {
                return initialSelection;
            }

            // `initialSelection` is one of the two candidates, so the distance comparison tells
            // which side was chosen.
            var primaryDirection = initialSelection.DistanceTo(positivePoint) < initialSelection.DistanceTo(negativePoint)
                ? offsetDirection
                : -offsetDirection;

            for (var step = 1; step <= 6; step++)
            {
                var candidate = midpoint + primaryDirection * (textHeight * (1.0 + step * 0.45));
                if (!HasCollision(candidate, occupiedPoints, minSeparation))
                {
                    return candidate;
                }
            }

            return initialSelection;
        }

        private static Point3d ChooseBetterPoint(
            Point3d first,
            Point3d second,
            List<Point3d> occupiedPoints,
            double minSeparation)
        {
            var firstScore = DistanceScore(first, occupiedPoints, minSeparation);
            var secondScore = DistanceScore(second, occupiedPoints, minSeparation);
            return firstScore >= secondScore ? first : second;
        }

        /// <summary>
        /// The score is the clearance to the nearest taken point. A point too close is penalised by
        /// `minSeparation`, so any clear point beats any colliding one. With `minSeparation` 1.6, a
        /// clearance of 1.0 scores -0.6 and a clearance of 2.0 scores 2.0. Ties go to the first
        /// argument, which is the positive side.
        /// </summary>
        private static double DistanceScore(Point3d point, List<Point3d> occupiedPoints, double minSeparation)
        {
            if (occupiedPoints.Count == 0)
            {
                return double.MaxValue;
            }

            var closest = occupiedPoints.Min(existing => existing.DistanceTo(point));
            return closest < minSeparation ? closest - minSeparation : closest;
        }

        private static bool HasCollision(Point3d point, List<Point3d> occupiedPoints, double minSeparation)
        {
            foreach (var existing in occupiedPoints)
            {
                if (existing.DistanceTo(point) < minSeparation)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// First interactive stage: on each redraw it reads the Shift keys, previews the layout at the
    /// cursor and keeps the Shift state it saw last, exposed as `LastShiftDown`.
    /// </summary>
    private sealed class ArmDrawingFormGetPoint : GetPoint
    {
        private readonly ArmDrawingFormPreview _preview;
        public bool LastShiftDown { get; private set; }

        public ArmDrawingFormGetPoint(ArmDrawingFormPreview preview)
            : base()
        {
            _preview = preview;
        }

        protected override void OnDynamicDraw(GetPointDrawEventArgs e)
        {
            // Shift is read from the WPF keyboard state at draw time, because the draw event
            // itself does not carry it.
            LastShiftDown = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
            _preview.Draw(e.Display, e.CurrentPoint, LastShiftDown);
            // The base call runs after the preview, so Rhino's normal dynamic drawing still
            // happens on top of it.
            base.OnDynamicDraw(e);
        }
    }

    /// <summary>
    /// Second stage: the rectangle is fixed by `_secondPoint`, and the cursor sets only the outer
    /// padding. `LastPadding` holds the value from the last redraw and stays 0 until the first one.
    /// </summary>
    private sealed class ArmDrawingFormPaddingGetPoint : GetPoint
    {
        private readonly ArmDrawingFormPreview _preview;
        private readonly Point3d _secondPoint;
        public double LastPadding { get; private set; }

        public ArmDrawingFormPaddingGetPoint(ArmDrawingFormPreview preview, Point3d secondPoint)
            : base()
        {
            _preview = preview;
            _secondPoint = secondPoint;
            LastPadding = 0.0;
        }

        protected override void OnDynamicDraw(GetPointDrawEventArgs e)
        {
            LastPadding = _preview.GetPaddingFromPoint(_secondPoint, e.CurrentPoint);
            _preview.DrawWithPadding(e.Display, _secondPoint, LastPadding);
            base.OnDynamicDraw(e);
        }
    }

    /// <summary>
    /// Third stage: the rectangle and outer padding are fixed, and the cursor sets the per-slot
    /// padding via the nearest grid line. `LastLocalPadding` stays 0 until the first redraw.
    /// </summary>
    private sealed class ArmDrawingFormLocalPaddingGetPoint : GetPoint
    {
        private readonly ArmDrawingFormPreview _preview;
        private readonly Point3d _secondPoint;
        private readonly double _padding;
        public double LastLocalPadding { get; private set; }

        public ArmDrawingFormLocalPaddingGetPoint(ArmDrawingFormPreview preview, Point3d secondPoint, double padding)
            : base()
        {
            _preview = preview;
            _secondPoint = secondPoint;
            _padding = padding;
            LastLocalPadding = 0.0;
        }

        protected override void OnDynamicDraw(GetPointDrawEventArgs e)
        {
            LastLocalPadding = _preview.GetLocalPaddingFromPoint(_secondPoint, _padding, e.CurrentPoint);
            _preview.DrawWithPaddings(e.Display, _secondPoint, _padding, LastLocalPadding);
            base.OnDynamicDraw(e);
        }
    }

    /// <summary>
    /// Final stage: rectangle and both paddings are fixed, and the cursor's distance from the
    /// content edge sets the label text height. `LastTextHeight` starts at 1.0 and is replaced on
    /// the first redraw.
    /// </summary>
    private sealed class ArmDrawingFormTextScaleGetPoint : GetPoint
    {
        private readonly ArmDrawingFormPreview _preview;
        private readonly Point3d _secondPoint;
        private readonly double _padding;
        private readonly double _localPadding;
        public double LastTextHeight { get; private set; }

        public ArmDrawingFormTextScaleGetPoint(
            ArmDrawingFormPreview preview,
            Point3d secondPoint,
            double padding,
            double localPadding)
            : base()
        {
            _preview = preview;
            _secondPoint = secondPoint;
            _padding = padding;
            _localPadding = localPadding;
            LastTextHeight = 1.0;
        }

        protected override void OnDynamicDraw(GetPointDrawEventArgs e)
        {
            LastTextHeight = _preview.GetTextHeightFromPoint(_secondPoint, _padding, _localPadding, e.CurrentPoint);
            _preview.DrawWithTextHeight(e.Display, _secondPoint, _padding, _localPadding, LastTextHeight);
            base.OnDynamicDraw(e);
        }
    }

    /// <summary>
    /// Holds an id, a name and an `AdvanceStatus`. Id defaults to `Guid.Empty` and Name to an empty
    /// string, so neither is null when not set.
    /// </summary>
    private sealed class AdvancePersistItem
    {
        public Guid Id { get; set; } = Guid.Empty;
        public string Name { get; set; } = string.Empty;
        public AdvanceStatus CurrentStatus { get; set; }
    }
}
