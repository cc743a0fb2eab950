/*
 * Opens a floating HUD window and exposes static panel entry points that turn one closed solid
 * into up to six orthographic hidden-line views. A display conduit previews those views around the
 * part. Every path first builds a local frame from the solid's largest face and moves a duplicate
 * brep into it. It then takes planes on the six sides of that brep's bounding box and runs a
 * hidden-line drawing for each, tagging the curves with style keys. The curves are moved back
 * beside the part, offset by the separation distance. Static fields share the HUD, the conduit and
 * the ids locked while a preview is shown, so ClearPreview must run to unlock them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Line = Rhino.Geometry.Line;
using Path = System.Windows.Shapes.Path;
using Polyline = Rhino.Geometry.Polyline;
using Transform = Rhino.Geometry.Transform;
using PropertySetter = System.Windows.Setter;
using PropertyTrigger = System.Windows.Trigger;

namespace NorviLin.Commands
{
    /// <summary>
    /// A Rhino command whose run only opens the HUD. The other public static members serve an
    /// external panel and share the same static preview state, settings keys and helpers as the HUD
    /// callbacks.
    /// </summary>
    public sealed class Make2DPlusCommand : Command
    {
        /// <summary>
        /// One conduit instance is shared by the HUD and panel paths. BuildPreview fills and
        /// enables it, and ClearPreview empties and disables it, so at most one preview is drawn at
        /// a time.
        /// </summary>
        private static readonly Make2DPreviewConduit PreviewConduit = new Make2DPreviewConduit();
        /// <summary>
        /// The single HUD window, or null. The window's onClosed callback resets it to null, so the
        /// next ShowHud or BuildPreviewFromPanel builds a fresh window instead of reusing a closed
        /// one.
        /// </summary>
        private static Make2DHudWindow? _hudWindow;
        /// <summary>
        /// Ids this class locked to isolate a preview. Only these ids are unlocked again, so
        /// objects the user had locked beforehand stay locked after ClearPreview.
        /// </summary>
        private static readonly List<Guid> _previewIsolationLockedIds = new List<Guid>();
        /// <summary>
        /// Runtime serial of the document that the locked ids belong to. Zero means no isolation is
        /// recorded; a different serial means the ids refer to another document.
        /// </summary>
        private static uint _previewIsolationDocSerial;
        /// <summary>
        /// The ten curve categories, in HUD row order. Each key must equal a string returned by
        /// ClassifyCurveStyleKey, because styles are looked up by that key when drawing and when
        /// filtering panel output. The label is only shown in the HUD grid.
        /// </summary>
        private static readonly CurveStyleSpec[] CurveStyleSpecs = new[]
        {
            new CurveStyleSpec("Visible", "Visible", "Cyan", "Continuous", 2),
            new CurveStyleSpec("Hidden", "Hidden", "LightGray", "Dashed", 1),
            new CurveStyleSpec("Duplicate", "Duplicate", "Orange", "Dotted", 1),
            new CurveStyleSpec("Projecting", "Projecting", "Yellow", "Continuous", 2),
            new CurveStyleSpec("Clipped", "Clipped", "Magenta", "Dashed", 1),
            new CurveStyleSpec("SilhouetteBoundary", "Silh.Boundary", "White", "Continuous", 2),
            new CurveStyleSpec("SilhouetteTangent", "Silh.Tangent", "LightGray", "Dashed", 1),
            new CurveStyleSpec("SilhouetteCrease", "Silh.Crease", "Yellow", "Continuous", 2),
            new CurveStyleSpec("SectionCut", "SectionCut", "Red", "Continuous", 2),
            new CurveStyleSpec("Feature", "Feature", "Lime", "Dotted", 1),
        };
        /// <summary>
        /// Color names offered in the HUD combos. Each one has a case in ParseColorName; a name
        /// without a case would silently fall back to the default color.
        /// </summary>
        private static readonly string[] ColorOptions = new[] { "White", "Cyan", "Yellow", "Magenta", "Lime", "Red", "Orange", "LightGray" };
        /// <summary>
        /// Pattern names for the HUD combos. BuildPatternSegments treats any value other than
        /// Dashed or Dotted as a continuous line.
        /// </summary>
        private static readonly string[] PatternOptions = new[] { "Continuous", "Dashed", "Dotted" };
        /// <summary>
        /// Plugin settings key holding the front face name. It is read by GetFrontFaceForPanel and
        /// by the HUD combo, and written whenever a front face is assigned or a preview request is
        /// built.
        /// </summary>
        private const string KeyFrontFace = "NorviLin.M2DPlus.FrontFace";
        /// <summary>
        /// Plugin settings key holding the up choice (UPlus, UMinus, VPlus, VMinus or Auto).
        /// BuildDisplayToPhysicalFaceMap reads it through GetFrontUpForPanel on every view build.
        /// </summary>
        private const string KeyFrontUp = "NorviLin.M2DPlus.FrontUp";

        public override string EnglishName => "NorviLinMake2Dplus";

        /// <summary>
        /// Hands the style table to the panel as tuples, widening the integer default thickness to
        /// double to match PanelCurveStyleRequest.Thickness.
        /// </summary>
        public static IReadOnlyList<(string Key, string Label, string DefaultColor, string DefaultPattern, double DefaultThickness)> GetCurveStyleSpecsForPanel()
        {
            return CurveStyleSpecs
                .Select(x => (x.Key, x.Label, x.DefaultColor, x.DefaultPattern, (double)x.DefaultThickness))
                .ToList();
        }

        /// <summary>
        /// The six face names, which are the same six values NormalizeFrontFace produces.
        /// </summary>
        public static IReadOnlyList<string> GetFrontFaceOptionsForPanel()
        {
            return new string[] { "Front", "Back", "Right", "Left", "Top", "Bottom" };
        }

        /// <summary>
        /// Returns the stored value without normalizing it. A missing setting reads as Top, whereas
        /// NormalizeFrontFace maps an empty or unknown string to Front.
        /// </summary>
        public static string GetFrontFaceForPanel()
        {
            return GetSettingString(KeyFrontFace, "Top");
        }

        /// <summary>
        /// Normalizes before storing, so an unrecognized name is saved as Front.
        /// </summary>
        public static void SetFrontFaceForPanel(string faceKey)
        {
            SetSettingString(KeyFrontFace, NormalizeFrontFace(faceKey));
        }

        /// <summary>
        /// Normalizes on read, so an unknown or corrupted stored value yields Auto.
        /// </summary>
        public static string GetFrontUpForPanel()
        {
            return NormalizeFrontUp(GetSettingString(KeyFrontUp, "Auto"));
        }

        public static void SetFrontUpForPanel(string upKey)
        {
            SetSettingString(KeyFrontUp, NormalizeFrontUp(upKey));
        }

        /// <summary>
        /// Panel counterpart of CaptureSelectionIntoHud. It takes the first selected closed solid
        /// and returns its id and a display name, and status carries a Spanish message for either
        /// outcome.
        /// </summary>
        public static bool TryCaptureSelectionForPanel(out Guid objectId, out string name, out string status)
        {
            objectId = Guid.Empty;
            name = string.Empty;
            status = "Selecciona 1 solido cerrado.";

            RhinoDoc? doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                status = "Sin documento activo.";
                return false;
            }

            // On failure, the default status set above is the message the caller receives.
            if (!TryGetSelectedSolid(doc, out RhinoObject? sourceObj, out Brep? _))
            {
                return false;
            }

            // The name is resolved from the attribute name, then the object name, then trimmed. If
            // it is still blank, the first eight characters of the id are used, which is the first
            // hex group of the Guid's default format.
            string sourceName = sourceObj!.Attributes?.Name;
            if (sourceName == null)
            {
                sourceName = sourceObj.Name ?? string.Empty;
            }
            string resolvedName = sourceName.Trim();
            if (string.IsNullOrWhiteSpace(resolvedName))
            {
                resolvedName = "Sin nombre (" + sourceObj.Id.ToString().Substring(0, 8) + ")";
            }

            objectId = sourceObj.Id;
            name = resolvedName;
            status = "Pieza capturada.";
            return true;
        }

        /// <summary>
        /// Validates the captured object, builds its local frame, then runs the two-step
        /// interactive pick of front face and up arrow. Only when both steps succeed are the face
        /// and up choices persisted; on cancel the settings are left unchanged.
        /// </summary>
        public static bool AssignFrontFaceFromPanel(
            Guid selectedObjectId,
            double separationModelUnits,
            string currentFrontFace,
            IReadOnlyDictionary<string, bool> enabledFaces,
            out string faceKey,
            out string status)
        {
            faceKey = NormalizeFrontFace(currentFrontFace);
            status = "No se pudo asignar vista frontal.";

            RhinoDoc? doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                status = "Sin documento activo.";
                return false;
            }

            if (selectedObjectId == Guid.Empty)
            {
                status = "Captura una pieza primero.";
                return false;
            }

            RhinoObject? sourceObj = doc.Objects.FindId(selectedObjectId);
            if (sourceObj == null || !TryGetSolidBrep(sourceObj.Geometry, out Brep? sourceBrep) || sourceBrep == null)
            {
                status = "La pieza capturada no es válida.";
                return false;
            }
            if (!TryGetReferencePlane(sourceBrep, out Plane referencePlane))
            {
                status = "No se pudo obtener orientación local.";
                return false;
            }

            // toLocal maps the reference plane onto WorldXY so the bounding box aligns with the
            // part's own axes. fromLocal is its inverse and places generated geometry back beside
            // the part in world space.
            Transform toLocal = Transform.PlaneToPlane(referencePlane, Plane.WorldXY);
            Transform fromLocal = Transform.PlaneToPlane(Plane.WorldXY, referencePlane);
            // The duplicate is transformed, never the document's brep, which TryGetSolidBrep can
            // return directly.
            Brep localBrep = sourceBrep.DuplicateBrep();
            localBrep.Transform(toLocal);
            BoundingBox localBox = localBrep.GetBoundingBox(true);
            if (!localBox.IsValid)
            {
                status = "No se pudo obtener bbox local.";
                return false;
            }

            // Keys are normalized, so an unknown key counts as Front. If the panel enables
            // nothing, all six faces are used instead of failing.
            HashSet<string> enabled = new HashSet<string>(
                (enabledFaces ?? new Dictionary<string, bool>())
                    .Where(kv => kv.Value)
                    .Select(kv => NormalizeFrontFace(kv.Key)),
                StringComparer.OrdinalIgnoreCase);
            if (enabled.Count == 0)
            {
                enabled = new HashSet<string>(GetFrontFaceOptionsForPanel(), StringComparer.OrdinalIgnoreCase);
            }

            // A negative separation is clamped to zero, which puts the pick surfaces on the
            // bounding-box sides themselves rather than inside the part.
            if (!TryPickFrontFaceFromProjectedSilhouette(
                    doc: doc,
                    localBrep: localBrep,
                    localBox: localBox,
                    fromLocal: fromLocal,
                    separationModelUnits: Math.Max(0.0, separationModelUnits),
                    frontFaceKey: faceKey,
                    enabledFaces: enabled,
                    pickedFaceKey: out string pickedFace,
                    pickedUpKey: out string pickedUp,
                    status: out status))
            {
                return false;
            }

            // Both values are persisted because later previews read the up choice from settings
            // through GetFrontUpForPanel, not from a parameter.
            faceKey = pickedFace;
            SetFrontFaceForPanel(faceKey);
            SetFrontUpForPanel(pickedUp);
            status = "Vista frontal asignada: " + faceKey + ".";
            return true;
        }

        /// <summary>
        /// For each side of the box, builds planar surfaces from that side's outer silhouette at
        /// the spot its view would occupy, and lets the user click one. The chosen side is
        /// highlighted and the user is then asked for the up direction. Temporary surfaces and the
        /// locks taken here are removed in the finally block on success, cancel or exception.
        /// </summary>
        private static bool TryPickFrontFaceFromProjectedSilhouette(
            RhinoDoc doc,
            Brep localBrep,
            BoundingBox localBox,
            Transform fromLocal,
            double separationModelUnits,
            string frontFaceKey,
            HashSet<string> enabledFaces,
            out string pickedFaceKey,
            out string pickedUpKey,
            out string status)
        {
            pickedFaceKey = NormalizeFrontFace(frontFaceKey);
            pickedUpKey = "Auto";
            status = "Asignación cancelada.";

            List<Guid> tempIds = new List<Guid>();
            List<Guid> lockedIds = new List<Guid>();
            try
            {
                // Locks every unlocked object so that only the temporary surfaces added below,
                // which are created unlocked, can be picked. lockedIds records exactly what was
                // locked here, so user-locked objects remain locked afterwards.
                foreach (RhinoObject obj in doc.Objects.GetObjectList(ObjectType.AnyObject))
                {
                    if (obj == null || obj.IsDeleted || obj.IsLocked)
                    {
                        continue;
                    }
                    doc.Objects.Lock(obj.Id, true);
                    lockedIds.Add(obj.Id);
                }

                // Groups temporary ids by side, because one silhouette can yield several planar
                // pieces that must all be highlighted together once a side is chosen.
                Dictionary<string, List<Guid>> faceIdsByKey = new Dictionary<string, List<Guid>>(StringComparer.OrdinalIgnoreCase);
                foreach (string faceKey in new[] { "Front", "Back", "Right", "Left", "Top", "Bottom" })
                {
                    Plane sourcePlane = BuildFacePlane(localBox, faceKey);
                    // Only the SilhouetteBoundary curves are kept, which form the outline of the
                    // part as seen from that side; hidden and interior edges would not bound a
                    // fillable region.
                    List<ProjectedCurve> projected = BuildHiddenLineCurvesForPlane(doc, localBrep, sourcePlane);
                    var silhouette = projected
                        .Where(pc => string.Equals(pc.CurveStyleKey, "SilhouetteBoundary", StringComparison.OrdinalIgnoreCase))
                        .Select(pc => pc.Curve)
                        .Where(c => c != null && c.IsValid)
                        .ToList();
                    if (silhouette.Count == 0)
                    {
                        continue;
                    }

                    // The hidden-line curves lie in the side plane's own 2D frame. inPlane puts
                    // them on a parallel plane pushed outward by the separation, and fromLocal
                    // moves them to world space. BuildFacePlane normals point out of the box, so a
                    // positive separation moves away from the part.
                    Plane viewPlane = new Plane(sourcePlane.Origin + sourcePlane.ZAxis * separationModelUnits, sourcePlane.XAxis, sourcePlane.YAxis);
                    Transform inPlane = Transform.PlaneToPlane(Plane.WorldXY, viewPlane);
                    var transformed = new List<Curve>(silhouette.Count);
                    foreach (Curve src in silhouette)
                    {
                        Curve dup = src.DuplicateCurve();
                        dup.Transform(inPlane);
                        dup.Transform(fromLocal);
                        transformed.Add(dup);
                    }
                    if (transformed.Count == 0)
                    {
                        continue;
                    }

                    // CreatePlanarBreps fills closed planar loops. A side whose outline does not
                    // close into a region yields nothing and is skipped.
                    Brep[] caps = Brep.CreatePlanarBreps(transformed, doc.ModelAbsoluteTolerance);
                    if (caps == null || caps.Length == 0)
                    {
                        continue;
                    }

                    foreach (Brep cap in caps)
                    {
                        if (cap == null || !cap.IsValid) continue;
                        // Each piece is translucent gray (alpha 70). The user string records which
                        // side it came from and is read back after the pick, because the object
                        // name alone is not used for lookup.
                        var attr = new ObjectAttributes
                        {
                            Name = "M2DFrontPick_" + faceKey,
                            ColorSource = ObjectColorSource.ColorFromObject,
                            ObjectColor = System.Drawing.Color.FromArgb(70, 95, 95, 95)
                        };
                        attr.SetUserString("M2DFrontFaceKey", faceKey);
                        Guid id = doc.Objects.AddBrep(cap, attr);
                        if (id == Guid.Empty) continue;
                        tempIds.Add(id);
                        if (!faceIdsByKey.TryGetValue(faceKey, out List<Guid>? ids))
                        {
                            ids = new List<Guid>();
                            faceIdsByKey[faceKey] = ids;
                        }
                        ids.Add(id);
                    }
                }

                // If no side produced a fillable outline there is nothing to click, and the
                // finally block still unlocks everything.
                if (tempIds.Count == 0)
                {
                    status = "No hay superficies de silueta para seleccionar.";
                    return false;
                }
                doc.Views.Redraw();

                // Only post-selection of whole surfaces or polysurfaces is allowed. Enter is
                // accepted as Nothing and treated the same as Escape, ending the assignment.
                var get = new GetObject();
                get.SetCommandPrompt("M2D+ | Paso 1/2: Selecciona cara frontal (Esc cancela).");
                get.GeometryFilter = ObjectType.Surface | ObjectType.PolysrfFilter;
                get.EnablePreSelect(false, true);
                get.EnablePostSelect(true);
                get.SubObjectSelect = false;
                get.EnableClearObjectsOnEntry(false);
                get.AcceptNothing(true);
                string? pickedFace = null;
                // The prompt repeats until a temporary piece carrying a side key is clicked. Any
                // other result or object is ignored rather than ending the loop.
                while (true)
                {
                    var res = get.Get();
                    if (res == GetResult.Cancel || res == GetResult.Nothing)
                    {
                        status = "Asignación de vista frontal cancelada.";
                        return false;
                    }
                    if (res != GetResult.Object) continue;
                    var picked = get.Object(0)?.Object();
                    if (picked == null || !tempIds.Contains(picked.Id)) continue;
                    pickedFace = picked.Attributes.GetUserString("M2DFrontFaceKey");
                    if (!string.IsNullOrWhiteSpace(pickedFace)) break;
                }

                // A missing or unrecognized user string normalizes to Front.
                pickedFaceKey = NormalizeFrontFace(pickedFace);
                status = "Paso 1/2 listo: frontal = " + pickedFaceKey + ".";

                // Every piece of the chosen side is recolored translucent cyan and stays in the
                // document during step 2 as a visual reference. The pieces are deleted only by the
                // finally block after the up pick.
                if (faceIdsByKey.TryGetValue(pickedFaceKey, out List<Guid>? pickedIds))
                {
                    foreach (Guid id in pickedIds)
                    {
                        RhinoObject? o = doc.Objects.FindId(id);
                        if (o == null) continue;
                        ObjectAttributes a = o.Attributes.Duplicate();
                        a.ObjectColor = System.Drawing.Color.FromArgb(140, 0, 255, 255);
                        doc.Objects.ModifyAttributes(id, a, true);
                    }
                }

                if (!TryPickUpDirectionForFace(
                        doc,
                        localBox,
                        fromLocal,
                        separationModelUnits,
                        pickedFaceKey,
                        tempIds,
                        out string pickedUp,
                        out string upStatus))
                {
                    status = upStatus;
                    return false;
                }
                pickedUpKey = pickedUp;
                status = $"Vista frontal asignada: {pickedFaceKey} | UP: {pickedUpKey}.";
                return true;
            }
            finally
            {
                // Cleanup runs on every exit path. Each unlock has its own try so one failure does
                // not leave the remaining objects locked.
                foreach (Guid id in tempIds)
                {
                    doc.Objects.Delete(id, true);
                }
                foreach (Guid id in lockedIds)
                {
                    try { doc.Objects.Unlock(id, true); } catch { }
                }
                doc.Views.Redraw();
            }
        }

        /// <summary>
        /// Rebuilds in world space the same offset plane used for the chosen side's pick surfaces,
        /// and draws four arrows from its origin. The arrow nearest the clicked point becomes the
        /// up key; Escape or Enter cancels.
        /// </summary>
        private static bool TryPickUpDirectionForFace(
            RhinoDoc doc,
            BoundingBox localBox,
            Transform fromLocal,
            double separationModelUnits,
            string pickedFaceKey,
            List<Guid> tempIds,
            out string upKey,
            out string status)
        {
            upKey = "Auto";
            status = "Asignacion cancelada.";

            Plane localFacePlane = BuildFacePlane(localBox, pickedFaceKey);
            Plane previewPlane = new Plane(localFacePlane.Origin + localFacePlane.ZAxis * separationModelUnits, localFacePlane.XAxis, localFacePlane.YAxis);
            previewPlane.Transform(fromLocal);

            // Arrow size follows the part. For example, a largest box dimension of 200 gives len
            // 30 and head 5.4, and len never drops below 1 so very small parts still get clickable
            // arrows.
            double maxDim = Math.Max(Math.Max(localBox.Max.X - localBox.Min.X, localBox.Max.Y - localBox.Min.Y), localBox.Max.Z - localBox.Min.Z);
            double len = Math.Max(1.0, maxDim * 0.15);
            double head = len * 0.18;

            GetPoint pick = new GetPoint();
            pick.SetCommandPrompt("M2D+ | Paso 2/2: mueve el cursor y selecciona direccion ARRIBA (Esc cancela).");
            pick.AcceptNothing(true);
            // The point is constrained to the preview plane so the cursor and the drawn arrows
            // share one plane. The base point anchors the rubber-band line at the arrow origin.
            pick.Constrain(previewPlane, false);
            pick.SetBasePoint(previewPlane.Origin, true);
            pick.PermitObjectSnap(false);
            pick.EnableObjectSnapCursors(false);
            pick.EnableSnapToCurves(false);
            pick.PermitOrthoSnap(false);

            string? hoverKey = null;
            // On each cursor move the nearest arrow is recomputed, and all four are redrawn with
            // that one highlighted and the labels rotated so it reads UP.
            pick.DynamicDraw += (_, e) =>
            {
                hoverKey = ResolveHoveredUpKey(e.CurrentPoint, previewPlane, len);
                DrawUpPickerDynamic(e, previewPlane, len, head, hoverKey);
            };

            // Osnap, Ortho and Planar are application-wide aids that would pull the cursor off the
            // arrows. They are switched off for the pick, and the finally block restores the
            // previous values even on cancel or exception.
            bool oldOsnap = Rhino.ApplicationSettings.ModelAidSettings.Osnap;
            bool oldOrtho = Rhino.ApplicationSettings.ModelAidSettings.Ortho;
            bool oldPlanar = Rhino.ApplicationSettings.ModelAidSettings.Planar;
            try
            {
                Rhino.ApplicationSettings.ModelAidSettings.Osnap = false;
                Rhino.ApplicationSettings.ModelAidSettings.Ortho = false;
                Rhino.ApplicationSettings.ModelAidSettings.Planar = false;

                while (true)
                {
                    GetResult res = pick.Get();
                    if (res == GetResult.Cancel || res == GetResult.Nothing)
                    {
                        status = "Asignacion de direccion UP cancelada.";
                        return false;
                    }
                    if (res != GetResult.Point) continue;

                    // A click inside the dead zone around the origin resolves to null, and the
                    // prompt simply repeats.
                    string? key = ResolveHoveredUpKey(pick.Point(), previewPlane, len);
                    if (string.IsNullOrWhiteSpace(key)) continue;

                    upKey = NormalizeFrontUp(key);
                    status = "UP seleccionado: " + upKey + ".";
                    return true;
                }
            }
            finally
            {
                Rhino.ApplicationSettings.ModelAidSettings.Osnap = oldOsnap;
                Rhino.ApplicationSettings.ModelAidSettings.Ortho = oldOrtho;
                Rhino.ApplicationSettings.ModelAidSettings.Planar = oldPlanar;
            }
        }

        /// <summary>
        /// Projects the point onto the plane and returns null inside a dead zone of len × 0.08
        /// around the origin (len 30 gives 2.4). Otherwise it returns the key of the arrow segment
        /// with the smallest distance. UPlus and UMinus run along the plane's Y axis, VPlus and
        /// VMinus along its X axis, and exact ties keep the earlier entry because the comparison is
        /// strict.
        /// </summary>
        private static string? ResolveHoveredUpKey(Point3d point, Plane plane, double len)
        {
            Point3d projected = plane.ClosestPoint(point);
            Point3d o = plane.Origin;
            Vector3d offset = projected - o;
            double threshold = len * 0.08;
            if (offset.Length <= threshold) return null;

            (string Key, Point3d Start, Point3d End)[] lines =
            {
                ("UPlus", o, o + plane.YAxis * len),
                ("UMinus", o, o - plane.YAxis * len),
                ("VPlus", o, o + plane.XAxis * len),
                ("VMinus", o, o - plane.XAxis * len)
            };
            string? best = null;
            double bestDist = double.MaxValue;
            foreach (var line in lines)
            {
                double d = DistancePointToSegment(projected, line.Start, line.End);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = line.Key;
                }
            }
            return best;
        }

        /// <summary>
        /// Clamps the projection parameter to the segment. For example, with a=(0,0,0), b=(10,0,0)
        /// and p=(15,3,0), t is 1.5 and clamps to 1, giving the distance to b, √34 ≈ 5.83. A
        /// zero-length segment returns the distance to a.
        /// </summary>
        private static double DistancePointToSegment(Point3d p, Point3d a, Point3d b)
        {
            Vector3d ab = b - a;
            double abLen2 = ab * ab;
            if (abLen2 <= RhinoMath.ZeroTolerance) return p.DistanceTo(a);
            double t = ((p - a) * ab) / abLen2;
            if (t < 0.0) t = 0.0;
            if (t > 1.0) t = 1.0;
            Point3d proj = a + ab * t;
            return p.DistanceTo(proj);
        }

        /// <summary>
        /// Relabels the arrows so the hovered one always reads UP and the others follow clockwise.
        /// For example, hovering VPlus gives VPlus UP, UMinus RIGHT, VMinus DOWN and UPlus LEFT.
        /// With nothing hovered the labels follow the plane's own axes, with UPlus as UP.
        /// </summary>
        private static Dictionary<string, string> BuildCapsuleLabelsForHover(string? hoveredUpKey)
        {
            string[] clockwise = { "UP", "RIGHT", "DOWN", "LEFT" };
            int steps = hoveredUpKey switch
            {
                "VPlus" => 1,
                "UMinus" => 2,
                "VMinus" => 3,
                _ => 0
            };

            // The double modulo keeps the index in 0..3, because C# % returns a negative result
            // for a negative left operand (-1 % 4 is -1, and adding 4 then taking % 4 gives 3).
            string Rotate(int idx) => clockwise[((idx - steps) % 4 + 4) % 4];

            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["UPlus"] = Rotate(0),
                ["VPlus"] = Rotate(1),
                ["UMinus"] = Rotate(2),
                ["VMinus"] = Rotate(3)
            };
        }

        /// <summary>
        /// Draws each arrow as a shaft, a two-stroke head and a text dot just past the tip. The
        /// hovered arrow is gold and thicker, and its dot has black text on a yellow outline.
        /// </summary>
        private static void DrawUpPickerDynamic(GetPointDrawEventArgs e, Plane plane, double len, double head, string? hoveredUpKey)
        {
            Dictionary<string, string> labelsByKey = BuildCapsuleLabelsForHover(hoveredUpKey);

            var dirs = new[]
            {
                (Key: "UPlus", Vec: plane.YAxis),
                (Key: "UMinus", Vec: -plane.YAxis),
                (Key: "VPlus", Vec: plane.XAxis),
                (Key: "VMinus", Vec: -plane.XAxis)
            };

            foreach (var d in dirs)
            {
                bool isHovered = string.Equals(hoveredUpKey, d.Key, StringComparison.OrdinalIgnoreCase);
                System.Drawing.Color c = isHovered ? System.Drawing.Color.Gold : System.Drawing.Color.Yellow;
                Point3d a = plane.Origin;
                Point3d b = plane.Origin + d.Vec * len;
                e.Display.DrawLine(a, b, c, isHovered ? 3 : 2);

                Vector3d tip = d.Vec;
                tip.Unitize();
                // The head strokes spread sideways within the plane. If the cross product with the
                // normal degenerates, the plane's X axis is used instead.
                Vector3d side = Vector3d.CrossProduct(plane.ZAxis, tip);
                if (!side.Unitize()) side = plane.XAxis;
                Point3d t = b;
                Point3d h1 = b - tip * head + side * head * 0.4;
                Point3d h2 = b - tip * head - side * head * 0.4;
                e.Display.DrawLine(t, h1, c, isHovered ? 3 : 2);
                e.Display.DrawLine(t, h2, c, isHovered ? 3 : 2);

                // The label sits 1.6 head lengths beyond the tip so the dot does not cover the
                // arrowhead.
                Point3d labelPoint = b + tip * (head * 1.6);
                string capsuleLabel;
                if (!labelsByKey.TryGetValue(d.Key, out capsuleLabel!)) capsuleLabel = d.Key;
                System.Drawing.Color textColor = isHovered ? System.Drawing.Color.Black : System.Drawing.Color.White;
                System.Drawing.Color outline = isHovered ? System.Drawing.Color.Yellow : System.Drawing.Color.Black;
                e.Display.DrawDot(labelPoint, capsuleLabel, textColor, outline);
            }
        }

        /// <summary>
        /// Builds a PreviewRequest from panel values and runs the same BuildPreview the HUD uses.
        /// The separation is clamped to a tiny positive value, and a missing style key falls back
        /// to that category's defaults. It returns the HUD's status text as the panel's message.
        /// </summary>
        public static string BuildPreviewFromPanel(
            Guid selectedObjectId,
            double separationModelUnits,
            string frontFaceKey,
            IReadOnlyDictionary<string, bool> enabledFaces,
            IReadOnlyDictionary<string, PanelCurveStyleRequest> styles)
        {
            if (RhinoDoc.ActiveDoc == null)
            {
                return "Sin documento activo.";
            }
            if (selectedObjectId == Guid.Empty)
            {
                return "Selecciona una pieza primero.";
            }

            var request = new PreviewRequest
            {
                ObjectId = selectedObjectId,
                SeparationModelUnits = Math.Max(0.000001, separationModelUnits),
                FrontFaceKey = NormalizeFrontFace(frontFaceKey),
                EnabledFaces = new HashSet<string>(
                    enabledFaces.Where(x => x.Value).Select(x => x.Key),
                    StringComparer.OrdinalIgnoreCase),
                Styles = new Dictionary<string, CurveStyle>(StringComparer.OrdinalIgnoreCase)
            };

            // The pattern string is passed through unchecked. Thickness is rounded and floored at
            // 1, so 2.6 becomes 3 and 0.3 becomes 1.
            foreach ((string key, _, string defaultColor, string defaultPattern, int defaultThickness) in CurveStyleSpecs)
            {
                if (!styles.TryGetValue(key, out PanelCurveStyleRequest? source))
                {
                    source = new PanelCurveStyleRequest
                    {
                        Enabled = true,
                        Color = defaultColor,
                        Pattern = defaultPattern,
                        Thickness = defaultThickness
                    };
                }

                request.Styles[key] = new CurveStyle
                {
                    Enabled = source.Enabled,
                    Color = ParseColorName(source.Color, ParseColorName(defaultColor, System.Drawing.Color.White)),
                    Pattern = source.Pattern,
                    Thickness = Math.Max(1, (int)Math.Round(source.Thickness))
                };
            }

            // If no HUD exists, one is created and hidden only so BuildPreview has a status target
            // and callbacks. Closing that window later also clears the preview.
            if (_hudWindow == null)
            {
                _hudWindow = new Make2DHudWindow(
                    onCapture: CaptureSelectionIntoHud,
                    onAssignFront: AssignFrontFaceFromModel,
                    onPreview: BuildPreview,
                    onClear: ClearPreview,
                    onClosed: () =>
                    {
                        _hudWindow = null;
                        ClearPreview();
                    });
                _hudWindow.Hide();
            }

            BuildPreview(_hudWindow, request);
            return _hudWindow.StatusText ?? "Preview actualizado.";
        }

        public static void ClearPreviewFromPanel()
        {
            ClearPreview();
        }

        /// <summary>
        /// Runs the same side mapping and hidden-line step as BuildProjectedViews but skips the
        /// offset and world transform, so each view's curves stay in its side plane's own 2D frame.
        /// A curve is kept unless its style is present and disabled. Returns true only when at
        /// least one view produced curves.
        /// </summary>
        public static bool TryComputeOrthoViewsForPanel(
            Guid selectedObjectId,
            string frontFaceKey,
            IReadOnlyDictionary<string, bool> enabledFaces,
            IReadOnlyDictionary<string, PanelCurveStyleRequest> styles,
            out Dictionary<string, List<PanelProjectedCurve>> viewsByRole,
            out string status)
        {
            viewsByRole = new Dictionary<string, List<PanelProjectedCurve>>(StringComparer.OrdinalIgnoreCase);
            status = "Sin datos.";

            RhinoDoc? doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                status = "Sin documento activo.";
                return false;
            }
            if (selectedObjectId == Guid.Empty)
            {
                status = "Selecciona una pieza primero.";
                return false;
            }

            RhinoObject? sourceObj = doc.Objects.FindId(selectedObjectId);
            if (sourceObj == null || !TryGetSolidBrep(sourceObj.Geometry, out Brep? sourceBrep) || sourceBrep == null)
            {
                status = "La pieza seleccionada ya no es valida.";
                return false;
            }
            if (!TryGetReferencePlane(sourceBrep, out Plane referencePlane))
            {
                status = "No se pudo obtener orientacion local.";
                return false;
            }

            Transform toLocal = Transform.PlaneToPlane(referencePlane, Plane.WorldXY);
            Brep localBrep = sourceBrep.DuplicateBrep();
            localBrep.Transform(toLocal);
            BoundingBox localBox = localBrep.GetBoundingBox(true);
            if (!localBox.IsValid)
            {
                status = "No se pudo obtener bbox local.";
                return false;
            }

            Dictionary<string, FaceSpec> faceSpecs = new[]
            {
                new FaceSpec("Front", BuildFacePlane(localBox, "Front")),
                new FaceSpec("Back", BuildFacePlane(localBox, "Back")),
                new FaceSpec("Right", BuildFacePlane(localBox, "Right")),
                new FaceSpec("Left", BuildFacePlane(localBox, "Left")),
                new FaceSpec("Top", BuildFacePlane(localBox, "Top")),
                new FaceSpec("Bottom", BuildFacePlane(localBox, "Bottom")),
            }.ToDictionary(s => s.Key, s => s, StringComparer.OrdinalIgnoreCase);

            // The up choice comes from settings, not from a parameter, so the mapping depends on
            // the last stored up pick.
            Dictionary<string, string> displayToPhysicalKey = BuildDisplayToPhysicalFaceMap(frontFaceKey, GetFrontUpForPanel());
            foreach (string displayKey in new[] { "Front", "Back", "Right", "Left", "Top", "Bottom" })
            {
                // This lookup uses the passed dictionary's own comparer, so key case must match
                // unless the caller built it case-insensitively.
                if (!enabledFaces.TryGetValue(displayKey, out bool enabled) || !enabled) continue;
                if (!displayToPhysicalKey.TryGetValue(displayKey, out string? physicalKey)) continue;
                if (!faceSpecs.TryGetValue(physicalKey, out FaceSpec? face)) continue;

                List<ProjectedCurve> lines = BuildHiddenLineCurvesForPlane(doc, localBrep, face.Plane);
                if (lines.Count == 0) continue;

                List<PanelProjectedCurve> outCurves = new List<PanelProjectedCurve>();
                foreach (var pc in lines)
                {
                    if (!styles.TryGetValue(pc.CurveStyleKey, out PanelCurveStyleRequest? style) || style.Enabled)
                    {
                        outCurves.Add(new PanelProjectedCurve
                        {
                            Curve = pc.Curve.DuplicateCurve(),
                            StyleKey = pc.CurveStyleKey
                        });
                    }
                }

                if (outCurves.Count > 0)
                {
                    viewsByRole[displayKey] = outCurves;
                }
            }

            status = $"Vistas calculadas: {viewsByRole.Count}.";
            return viewsByRole.Count > 0;
        }

        /// <summary>
        /// Hands ShowHud to the UI thread and returns Success without waiting. From then on the HUD
        /// drives everything through its callbacks, outside the command.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            try
            {
                RhinoApp.InvokeOnUiThread((Action)ShowHud);
                return Result.Success;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("M2D+ error: " + ex.Message);
                return Result.Failure;
            }
        }

        private static void ShowHud()
        {
            // A new window is built when none exists or the current one is not loaded.
            if (_hudWindow == null || !_hudWindow.IsLoaded)
            {
                _hudWindow = new Make2DHudWindow(
                    onCapture: CaptureSelectionIntoHud,
                    onAssignFront: AssignFrontFaceFromModel,
                    onPreview: BuildPreview,
                    onClear: ClearPreview,
                    onClosed: () =>
                    {
                        _hudWindow = null;
                        ClearPreview();
                    });
            }

            // Making Rhino's main window the owner lets CenterOwner place the HUD over it. If the
            // handle is zero or assignment throws, the HUD is shown unowned.
            IntPtr owner = RhinoApp.MainWindowHandle();
            if (owner != IntPtr.Zero)
            {
                try
                {
                    var helper = new WindowInteropHelper(_hudWindow!);
                    helper.Owner = owner;
                }
                catch
                {
                    // Ignore owner assignment failures; HUD still works as standalone window.
                }
            }

            _hudWindow!.Show();
            _hudWindow.Activate();
            // Captures at once, so an object selected before running the command becomes the HUD's
            // piece.
            _hudWindow.CaptureSelection();
        }

        /// <summary>
        /// Records the first selected closed solid in the HUD using the same naming rule as the
        /// panel capture (attribute name, object name, then the id prefix).
        /// </summary>
        private static void CaptureSelectionIntoHud(Make2DHudWindow hud)
        {
            RhinoDoc? doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                hud.SetStatus("Sin documento activo.");
                return;
            }

            if (!TryGetSelectedSolid(doc, out RhinoObject? sourceObj, out Brep? _))
            {
                hud.SetStatus("Selecciona 1 sólido cerrado.");
                return;
            }

            string sourceName = sourceObj!.Attributes?.Name;
            if (sourceName == null)
            {
                sourceName = sourceObj.Name ?? string.Empty;
            }
            string resolvedName = sourceName.Trim();
            if (string.IsNullOrWhiteSpace(resolvedName))
            {
                resolvedName = "Sin nombre (" + sourceObj.Id.ToString().Substring(0, 8) + ")";
            }
            hud.SetSelectedObject(sourceObj.Id, resolvedName);
            hud.SetStatus("Pieza capturada.");
        }

        /// <summary>
        /// Prefers the request's object id. If that object is gone or not a solid, it falls back to
        /// the current selection and updates the HUD's captured piece. It then builds the local
        /// frame and views, loads them into the conduit and isolates the document.
        /// </summary>
        private static void BuildPreview(Make2DHudWindow hud, PreviewRequest request)
        {
            RhinoDoc? doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                hud.SetStatus("Sin documento activo.");
                return;
            }

            Guid targetId = request.ObjectId;
            RhinoObject? sourceObj = null;
            Brep? sourceBrep = null;
            if (targetId != Guid.Empty)
            {
                sourceObj = doc.Objects.FindId(targetId);
                if (sourceObj != null && TryGetSolidBrep(sourceObj.Geometry, out Brep? targetBrep))
                {
                    sourceBrep = targetBrep;
                }
            }

            if (sourceBrep == null)
            {
                if (!TryGetSelectedSolid(doc, out sourceObj, out sourceBrep))
                {
                    hud.SetStatus("Selecciona 1 sólido cerrado.");
                    return;
                }

                string sourceName = sourceObj!.Attributes?.Name;
                if (sourceName == null)
                {
                    sourceName = sourceObj.Name ?? string.Empty;
                }
                string resolvedName = sourceName.Trim();
                if (string.IsNullOrWhiteSpace(resolvedName))
                {
                    resolvedName = "Sin nombre (" + sourceObj.Id.ToString().Substring(0, 8) + ")";
                }

                hud.SetSelectedObject(sourceObj.Id, resolvedName);
            }

            if (!TryGetReferencePlane(sourceBrep!, out Plane referencePlane))
            {
                hud.SetStatus("No se pudo obtener orientación local.");
                return;
            }

            // Clamped again here because requests arrive from both the HUD and the panel.
            double separation = Math.Max(0.000001, request.SeparationModelUnits);

            Transform toLocal = Transform.PlaneToPlane(referencePlane, Plane.WorldXY);
            Transform fromLocal = Transform.PlaneToPlane(Plane.WorldXY, referencePlane);

            Brep localBrep = sourceBrep!.DuplicateBrep();
            localBrep.Transform(toLocal);

            BoundingBox localBox = localBrep.GetBoundingBox(true);
            if (!localBox.IsValid)
            {
                hud.SetStatus("No se pudo obtener bbox local.");
                return;
            }

            Dictionary<string, ProjectedView> built = BuildProjectedViews(
                doc,
                localBrep,
                localBox,
                fromLocal,
                separation,
                request.EnabledFaces,
                request.FrontFaceKey);

            // Update duplicates every curve it keeps, so the conduit does not share geometry with
            // the dictionary built here.
            PreviewConduit.Update(built, request.Styles);
            PreviewConduit.Enabled = true;
            // Locks everything else, including the source part. Locked objects cannot be selected
            // or edited until ClearPreview releases them.
            ApplyPreviewIsolation(doc);
            doc.Views.Redraw();
            hud.SetStatus($"Preview: {built.Count} vista(s).");
        }

        /// <summary>
        /// Empties and disables the conduit even when there is no active document; unlocking and
        /// redrawing need a document and are skipped otherwise.
        /// </summary>
        private static void ClearPreview()
        {
            RhinoDoc? doc = RhinoDoc.ActiveDoc;
            PreviewConduit.Clear();
            PreviewConduit.Enabled = false;
            if (doc != null)
            {
                ReleasePreviewIsolation(doc);
            }
            doc?.Views.Redraw();
        }

        /// <summary>
        /// Locks every unlocked object and records the ids with the document serial. A repeated
        /// Preview in the same document returns early and keeps the first lock set, so objects
        /// added since then stay unlocked. Only ids whose Lock call returned true are recorded.
        /// </summary>
        private static void ApplyPreviewIsolation(RhinoDoc doc)
        {
            // Ids recorded for another document are discarded here rather than unlocked, since
            // they are looked up per document.
            if (_previewIsolationDocSerial != 0 && _previewIsolationDocSerial != doc.RuntimeSerialNumber)
            {
                _previewIsolationLockedIds.Clear();
                _previewIsolationDocSerial = 0;
            }

            if (_previewIsolationDocSerial == doc.RuntimeSerialNumber && _previewIsolationLockedIds.Count > 0)
            {
                return;
            }

            _previewIsolationLockedIds.Clear();
            foreach (RhinoObject obj in doc.Objects.GetObjectList(ObjectType.AnyObject))
            {
                if (obj == null || obj.IsDeleted || obj.IsLocked) continue;
                if (!doc.Objects.Lock(obj.Id, true)) continue;
                _previewIsolationLockedIds.Add(obj.Id);
            }

            _previewIsolationDocSerial = doc.RuntimeSerialNumber;
        }

        /// <summary>
        /// Unlocks only when the recorded serial matches this document; otherwise the recorded ids
        /// are dropped. In both cases the state is reset to "no isolation".
        /// </summary>
        private static void ReleasePreviewIsolation(RhinoDoc doc)
        {
            if (_previewIsolationDocSerial != doc.RuntimeSerialNumber)
            {
                _previewIsolationLockedIds.Clear();
                _previewIsolationDocSerial = 0;
                return;
            }

            foreach (Guid id in _previewIsolationLockedIds)
            {
                try { doc.Objects.Unlock(id, true); } catch { }
            }

            _previewIsolationLockedIds.Clear();
            _previewIsolationDocSerial = 0;
        }

        /// <summary>
        /// HUD variant of front-face assignment. It adds one translucent rectangle per bounding-box
        /// side, lying on the box face with no separation, each with its own temporary material.
        /// Other objects are not locked, so clicking them only changes the status text. The up
        /// choice is reset to Auto.
        /// </summary>
        private static void AssignFrontFaceFromModel(Make2DHudWindow hud)
        {
            RhinoDoc? doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                hud.SetStatus("Sin documento activo.");
                return;
            }

            Guid selectedId = hud.SelectedObjectId;
            RhinoObject? sourceObj = null;
            Brep? sourceBrep = null;
            if (selectedId != Guid.Empty)
            {
                sourceObj = doc.Objects.FindId(selectedId);
                if (sourceObj != null && TryGetSolidBrep(sourceObj.Geometry, out Brep? selected))
                {
                    sourceBrep = selected;
                }
            }
            if (sourceBrep == null && !TryGetSelectedSolid(doc, out sourceObj, out sourceBrep))
            {
                hud.SetStatus("Selecciona 1 sólido cerrado.");
                return;
            }
            if (!TryGetReferencePlane(sourceBrep!, out Plane referencePlane))
            {
                hud.SetStatus("No se pudo obtener orientación local.");
                return;
            }

            Transform toLocal = Transform.PlaneToPlane(referencePlane, Plane.WorldXY);
            Transform fromLocal = Transform.PlaneToPlane(Plane.WorldXY, referencePlane);

            Brep localBrep = sourceBrep!.DuplicateBrep();
            localBrep.Transform(toLocal);
            BoundingBox localBox = localBrep.GetBoundingBox(true);
            if (!localBox.IsValid)
            {
                hud.SetStatus("No se pudo obtener bbox local.");
                return;
            }

            var tempIds = new List<Guid>();
            var tempMaterialIndices = new List<int>();
            try
            {
                foreach (string faceKey in new[] { "Front", "Back", "Right", "Left", "Top", "Bottom" })
                {
                    Plane plane = BuildFacePlane(localBox, faceKey);
                    // Returns null when corner-point surface creation fails, and that side is then
                    // simply not offered.
                    Brep? faceBrep = CreateFacePreviewBrep(localBox, plane, fromLocal, doc.ModelAbsoluteTolerance);
                    if (faceBrep == null) continue;

                    // Guid.NewGuid makes each material name distinct per call and side, so
                    // repeated assignments do not produce duplicate names.
                    var mat = new Rhino.DocObjects.Material
                    {
                        Name = $"M2D_FrontPick_{faceKey}_{Guid.NewGuid():N}",
                        DiffuseColor = System.Drawing.Color.FromArgb(120, 190, 210, 235),
                        Transparency = 0.65
                    };
                    int materialIndex = doc.Materials.Add(mat);
                    tempMaterialIndices.Add(materialIndex);

                    var attr = new ObjectAttributes
                    {
                        Name = "M2DFrontPick_" + faceKey,
                        ColorSource = ObjectColorSource.ColorFromObject,
                        ObjectColor = System.Drawing.Color.FromArgb(120, 190, 210, 235),
                        MaterialSource = ObjectMaterialSource.MaterialFromObject,
                        MaterialIndex = materialIndex
                    };
                    attr.SetUserString("M2DFrontFaceKey", faceKey);
                    var tempId = doc.Objects.AddBrep(faceBrep, attr);
                    if (tempId != Guid.Empty) tempIds.Add(tempId);
                }

                if (tempIds.Count == 0)
                {
                    hud.SetStatus("No se pudieron crear caras de selección.");
                    return;
                }

                doc.Views.Redraw();
                hud.SetStatus("Selecciona una cara para definir vista frontal.");

                var get = new GetObject();
                get.SetCommandPrompt("M2D+ | Selecciona cara frontal (Top/Bottom permitido).");
                get.GeometryFilter = ObjectType.Surface | ObjectType.PolysrfFilter;
                get.EnableClearObjectsOnEntry(false);
                get.EnablePreSelect(false, true);
                get.EnablePostSelect(true);
                get.SubObjectSelect = false;

                string? pickedFaceKey = null;
                while (true)
                {
                    var res = get.Get();
                    // Escape or Enter leaves pickedFaceKey null, which is reported as a cancelled
                    // assignment below.
                    if (res == GetResult.Cancel || res == GetResult.Nothing)
                    {
                        break;
                    }
                    if (res != GetResult.Object)
                    {
                        continue;
                    }
                    RhinoObject? pickedObj = get.Object(0)?.Object();
                    if (pickedObj == null) continue;
                    if (!tempIds.Contains(pickedObj.Id))
                    {
                        hud.SetStatus("Selecciona una de las caras temporales.");
                        continue;
                    }
                    pickedFaceKey = pickedObj.Attributes.GetUserString("M2DFrontFaceKey");
                    if (!string.IsNullOrWhiteSpace(pickedFaceKey))
                    {
                        break;
                    }
                }

                // An up key is interpreted against the front face's own plane in
                // BuildDisplayToPhysicalFaceMap, so a previous choice would point elsewhere for a
                // new face; it is reset to Auto.
                if (!string.IsNullOrWhiteSpace(pickedFaceKey))
                {
                    hud.SetFrontFace(pickedFaceKey);
                    SetFrontUpForPanel("Auto");
                    hud.SetStatus("Vista frontal asignada: " + pickedFaceKey + ".");
                }
                else
                {
                    hud.SetStatus("Asignación de vista frontal cancelada.");
                }
            }
            finally
            {
                foreach (Guid id in tempIds)
                {
                    doc.Objects.Delete(id, true);
                }
                // Objects are deleted before the materials they referenced, and materials are
                // removed from the highest index down. A failed removal is ignored so the
                // remaining cleanup still runs.
                foreach (int materialIndex in tempMaterialIndices.OrderByDescending(x => x))
                {
                    try
                    {
                        doc.Materials.DeleteAt(materialIndex);
                    }
                    catch
                    {
                        // Ignore temp material cleanup issues.
                    }
                }
                doc.Views.Redraw();
            }
        }

        /// <summary>
        /// Returns the first selected, non-deleted object whose geometry is a closed solid; lights
        /// and grips are excluded. When several solids are selected, the order of
        /// GetSelectedObjects decides which one wins.
        /// </summary>
        private static bool TryGetSelectedSolid(RhinoDoc doc, out RhinoObject? sourceObj, out Brep? brep)
        {
            sourceObj = null;
            brep = null;
            var selected = doc.Objects.GetSelectedObjects(false, false);
            if (selected == null)
            {
                return false;
            }

            foreach (RhinoObject obj in selected)
            {
                if (obj == null || obj.IsDeleted)
                {
                    continue;
                }

                if (TryGetSolidBrep(obj.Geometry, out Brep? candidate) && candidate != null)
                {
                    sourceObj = obj;
                    brep = candidate;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Accepts a solid Brep as-is, which is the document's own instance, or converts an
        /// Extrusion into a new brep and checks that it is solid. Other geometry and open breps are
        /// rejected. Callers duplicate the result before transforming it.
        /// </summary>
        private static bool TryGetSolidBrep(GeometryBase geometry, out Brep? brep)
        {
            brep = null;
            if (geometry is Brep b && b.IsSolid)
            {
                brep = b;
                return true;
            }
            if (geometry is Extrusion ext)
            {
                Brep? asBrep = ext.ToBrep();
                if (asBrep != null && asBrep.IsSolid)
                {
                    brep = asBrep;
                    return true;
                }
            }
            return false;
        }

        private static bool TryGetReferencePlane(Brep brep, out Plane plane)
        {
            // Use the largest face as XY reference and align +X to the tangent of its longest edge.
            plane = Plane.WorldXY;
            // Picks the face with the largest area. A face whose area computation returns null
            // counts as zero, and ties keep the earlier face because the comparison is strict.
            BrepFace? dominant = null;
            double maxArea = 0.0;
            foreach (BrepFace face in brep.Faces)
            {
                double area = AreaMassProperties.Compute(face)?.Area ?? 0.0;
                if (area <= maxArea) continue;
                maxArea = area;
                dominant = face;
            }
            if (dominant == null) return false;

            // Origin and normal are evaluated at the midpoint of the face's u and v parameter
            // domains.
            double u = dominant.Domain(0).Mid;
            double v = dominant.Domain(1).Mid;
            Point3d origin = dominant.PointAt(u, v);
            Vector3d z = dominant.NormalAt(u, v);
            if (!z.Unitize()) return false;

            Vector3d xAxis = Vector3d.Unset;
            double bestLen = 0.0;
            // Searches every loop, inner ones included, for the longest edge and takes its unit
            // tangent at half its arc length as the X direction.
            foreach (BrepLoop loop in dominant.Loops)
            {
                foreach (BrepTrim trim in loop.Trims)
                {
                    Curve? c = trim.Edge?.EdgeCurve;
                    if (c == null) continue;
                    double len = c.GetLength();
                    if (len <= bestLen) continue;
                    if (!c.NormalizedLengthParameter(0.5, out double t)) continue;
                    Vector3d tangent = c.TangentAt(t);
                    if (!tangent.IsValid || tangent.IsZero) continue;
                    if (!tangent.Unitize()) continue;
                    xAxis = tangent;
                    bestLen = len;
                }
            }

            // Falls back when no edge tangent was found or it runs almost along the normal (|cos|
            // > 0.98). X is then the normal crossed with world Z. For a vertical normal (0,0,1)
            // that cross product is zero, and crossing with world X gives (0,1,0).
            if (xAxis == Vector3d.Unset || !xAxis.Unitize() || Math.Abs(xAxis * z) > 0.98)
            {
                xAxis = Vector3d.CrossProduct(z, Vector3d.ZAxis);
                if (xAxis.IsZero) xAxis = Vector3d.CrossProduct(z, Vector3d.XAxis);
                if (!xAxis.Unitize()) return false;
            }

            // Y is perpendicular to both the normal and the chosen X direction, completing a
            // right-handed frame with the face normal as Z.
            Vector3d y = Vector3d.CrossProduct(z, xAxis);
            if (!y.Unitize()) return false;
            plane = new Plane(origin, xAxis, y);
            return plane.IsValid;
        }

        /// <summary>
        /// For each enabled display name, finds the physical side it maps to, runs the hidden-line
        /// drawing in that side's plane, and moves the result outward by the separation and then
        /// into world space. Each view also gets a readable label plane and height. Results are
        /// keyed by display name.
        /// </summary>
        private static Dictionary<string, ProjectedView> BuildProjectedViews(
            RhinoDoc doc,
            Brep localBrep,
            BoundingBox localBox,
            Transform fromLocal,
            double separation,
            HashSet<string> enabledFaces,
            string frontFaceKey)
        {
            var faceSpecs = new[]
            {
                new FaceSpec("Front", BuildFacePlane(localBox, "Front")),
                new FaceSpec("Back", BuildFacePlane(localBox, "Back")),
                new FaceSpec("Right", BuildFacePlane(localBox, "Right")),
                new FaceSpec("Left", BuildFacePlane(localBox, "Left")),
                new FaceSpec("Top", BuildFacePlane(localBox, "Top")),
                new FaceSpec("Bottom", BuildFacePlane(localBox, "Bottom")),
            }.ToDictionary(s => s.Key, s => s, StringComparer.OrdinalIgnoreCase);

            Dictionary<string, string> displayToPhysicalKey = BuildDisplayToPhysicalFaceMap(frontFaceKey, GetFrontUpForPanel());

            var results = new Dictionary<string, ProjectedView>(StringComparer.OrdinalIgnoreCase);
            // The largest box dimension sets the label height: 200 gives 4, with a floor of 0.05.
            double maxDim = Math.Max(localBox.Max.X - localBox.Min.X, Math.Max(localBox.Max.Y - localBox.Min.Y, localBox.Max.Z - localBox.Min.Z));
            foreach (string displayKey in new[] { "Front", "Back", "Right", "Left", "Top", "Bottom" })
            {
                // Enabled faces are display names, such as the view the user wants called Top; the
                // physical side drawn under that name comes from the map.
                if (!enabledFaces.Contains(displayKey)) continue;
                if (!displayToPhysicalKey.TryGetValue(displayKey, out string? physicalKey)) continue;
                if (!faceSpecs.TryGetValue(physicalKey, out FaceSpec? face)) continue;

                List<ProjectedCurve> lines = BuildHiddenLineCurvesForPlane(doc, localBrep, face.Plane);
                if (lines.Count == 0) continue;

                Point3d viewOrigin = face.Plane.Origin + face.Plane.ZAxis * separation;
                var viewPlane = new Plane(viewOrigin, face.Plane.XAxis, face.Plane.YAxis);
                Transform inPlane = Transform.PlaneToPlane(Plane.WorldXY, viewPlane);

                var transformed = new List<ProjectedCurve>(lines.Count);
                BoundingBox bbox = BoundingBox.Empty;
                foreach (ProjectedCurve src in lines)
                {
                    Curve dup = src.Curve.DuplicateCurve();
                    dup.Transform(inPlane);
                    dup.Transform(fromLocal);
                    // The bounding box of the world-space curves is used to centre the view's
                    // label on its drawing.
                    bbox.Union(dup.GetBoundingBox(true));
                    transformed.Add(new ProjectedCurve(dup, src.CurveStyleKey));
                }

                // The label starts on the view plane moved to world space, is recentred on the
                // drawing and is reoriented by BuildReadableTextPlane.
                Plane labelPlane = new Plane(viewPlane);
                labelPlane.Transform(fromLocal);
                labelPlane = BuildReadableTextPlane(new Plane(bbox.IsValid ? bbox.Center : labelPlane.Origin, labelPlane.XAxis, labelPlane.YAxis));
                double labelHeight = Math.Max(0.05, maxDim * 0.02);

                results[displayKey] = new ProjectedView(displayKey, transformed, labelPlane, labelHeight);
            }

            return results;
        }

        /// <summary>
        /// Maps each display name to a physical box side given the chosen front and up. With front
        /// Front and Auto, up is +Z and right is Z × (−Y) = +X, so every name maps to itself. With
        /// front Top and Auto, up is +Y and right is +X, so display Top shows Back, Bottom shows
        /// Front and Back shows Bottom.
        /// </summary>
        private static Dictionary<string, string> BuildDisplayToPhysicalFaceMap(string frontFaceKey, string frontUpKey)
        {
            string normalized = NormalizeFrontFace(frontFaceKey);
            string normalizedUp = NormalizeFrontUp(frontUpKey);

            var normalByKey = new Dictionary<string, Vector3d>(StringComparer.OrdinalIgnoreCase)
            {
                ["Front"] = -Vector3d.YAxis,
                ["Back"] = Vector3d.YAxis,
                ["Right"] = Vector3d.XAxis,
                ["Left"] = -Vector3d.XAxis,
                ["Top"] = Vector3d.ZAxis,
                ["Bottom"] = -Vector3d.ZAxis
            };

            // normalized is always one of the six keys, so this indexer cannot throw.
            Vector3d desiredFrontNormal = normalByKey[normalized];
            Vector3d desiredUp = normalized switch
            {
                "Top" => Vector3d.YAxis,
                "Bottom" => Vector3d.YAxis,
                _ => Vector3d.ZAxis
            };
            if (!string.Equals(normalizedUp, "Auto", StringComparison.OrdinalIgnoreCase))
            {
                // The canonical plane comes from a symmetric unit box, because only its axes
                // matter. For Top, VPlus means up is +X, which makes right = X × Z = −Y, so
                // display Right shows Front.
                Plane canonical = BuildFacePlane(new BoundingBox(new Point3d(-1, -1, -1), new Point3d(1, 1, 1)), normalized);
                desiredUp = normalizedUp switch
                {
                    "UPlus" => canonical.YAxis,
                    "UMinus" => -canonical.YAxis,
                    "VPlus" => canonical.XAxis,
                    "VMinus" => -canonical.XAxis,
                    _ => desiredUp
                };
            }
            // If up runs almost along the front normal (|cos| > 0.95), the cross product below
            // would be unreliable, so world X is used as up.
            if (Math.Abs(desiredFrontNormal * desiredUp) > 0.95)
            {
                desiredUp = Vector3d.XAxis;
            }
            Vector3d desiredRight = Vector3d.CrossProduct(desiredUp, desiredFrontNormal);
            if (!desiredRight.Unitize())
            {
                desiredRight = Vector3d.XAxis;
            }
            Vector3d desiredBack = -desiredFrontNormal;
            Vector3d desiredLeft = -desiredRight;
            Vector3d desiredBottom = -desiredUp;

            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Front"] = normalized,
                ["Back"] = FindClosestFaceKey(normalByKey, desiredBack),
                ["Right"] = FindClosestFaceKey(normalByKey, desiredRight),
                ["Left"] = FindClosestFaceKey(normalByKey, desiredLeft),
                ["Top"] = FindClosestFaceKey(normalByKey, desiredUp),
                ["Bottom"] = FindClosestFaceKey(normalByKey, desiredBottom)
            };
        }

        /// <summary>
        /// Returns the key whose normal has the largest dot product with the target. Ties keep the
        /// earlier entry, and a zero-length target returns Front.
        /// </summary>
        private static string FindClosestFaceKey(IReadOnlyDictionary<string, Vector3d> normalByKey, Vector3d target)
        {
            if (!target.Unitize())
            {
                return "Front";
            }

            string best = "Front";
            double bestDot = double.NegativeInfinity;
            foreach (KeyValuePair<string, Vector3d> kv in normalByKey)
            {
                double dot = kv.Value * target;
                if (dot <= bestDot)
                {
                    continue;
                }

                bestDot = dot;
                best = kv.Key;
            }

            return best;
        }

        /// <summary>
        /// Case-insensitive and trimmed; null, empty or unknown input becomes Front.
        /// </summary>
        private static string NormalizeFrontFace(string? frontFaceKey)
        {
            return (frontFaceKey ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "front" => "Front",
                "back" => "Back",
                "right" => "Right",
                "left" => "Left",
                "top" => "Top",
                "bottom" => "Bottom",
                _ => "Front"
            };
        }

        /// <summary>
        /// Case-insensitive and trimmed; anything but the four arrow keys becomes Auto.
        /// </summary>
        private static string NormalizeFrontUp(string? upKey)
        {
            return (upKey ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "uplus" => "UPlus",
                "uminus" => "UMinus",
                "vplus" => "VPlus",
                "vminus" => "VMinus",
                _ => "Auto"
            };
        }

        /// <summary>
        /// Keeps the source normal but rotates the in-plane axes so text reads upright. Text-up is
        /// world Z projected into the plane, or world Y when the plane faces straight up or down,
        /// with the source axes as last fallbacks.
        /// </summary>
        private static Plane BuildReadableTextPlane(Plane source)
        {
            Vector3d normal = source.ZAxis;
            if (!normal.Unitize())
            {
                normal = Vector3d.ZAxis;
            }

            // Operator precedence makes ZAxis * normal a dot product, which then scales normal.
            // The line therefore removes Z's normal component, leaving its projection onto the
            // plane.
            Vector3d x = Vector3d.ZAxis - Vector3d.ZAxis * normal * normal;
            if (!x.Unitize())
            {
                x = Vector3d.YAxis - Vector3d.YAxis * normal * normal;
                if (!x.Unitize())
                {
                    x = source.YAxis;
                }
            }

            Vector3d y = Vector3d.CrossProduct(x, normal);
            if (!y.Unitize())
            {
                y = source.XAxis;
            }

            x = Vector3d.CrossProduct(normal, y);
            if (!x.Unitize())
            {
                x = source.YAxis;
            }

            // The axes are passed swapped, so the plane's X is the reading direction and its Y is
            // the projected up. For a top view (normal +Z) this gives X = +X and Y = +Y.
            return new Plane(source.Origin, y, x);
        }

        /// <summary>
        /// Projects the eight box corners onto the side plane to get u and v extents and builds a
        /// rectangle from them in world space. Since side planes lie on the box, the rectangle
        /// covers that full box face.
        /// </summary>
        private static Brep? CreateFacePreviewBrep(BoundingBox localBox, Plane facePlane, Transform fromLocal, double tolerance)
        {
            Point3d[] corners = localBox.GetCorners();
            if (corners == null || corners.Length == 0) return null;

            double minU = double.PositiveInfinity, maxU = double.NegativeInfinity;
            double minV = double.PositiveInfinity, maxV = double.NegativeInfinity;

            foreach (Point3d c in corners)
            {
                Vector3d offset = c - facePlane.Origin;
                double u = offset * facePlane.XAxis;
                double v = offset * facePlane.YAxis;
                minU = Math.Min(minU, u);
                maxU = Math.Max(maxU, u);
                minV = Math.Min(minV, v);
                maxV = Math.Max(maxV, v);
            }

            Point3d p0 = facePlane.Origin + minU * facePlane.XAxis + minV * facePlane.YAxis;
            Point3d p1 = facePlane.Origin + maxU * facePlane.XAxis + minV * facePlane.YAxis;
            Point3d p2 = facePlane.Origin + maxU * facePlane.XAxis + maxV * facePlane.YAxis;
            Point3d p3 = facePlane.Origin + minU * facePlane.XAxis + maxV * facePlane.YAxis;

            p0.Transform(fromLocal);
            p1.Transform(fromLocal);
            p2.Transform(fromLocal);
            p3.Transform(fromLocal);

            return Brep.CreateFromCornerPoints(p0, p1, p2, p3, tolerance);
        }

        /// <summary>
        /// Each plane is centred on a bounding-box side, and its normal (X × Y) points out of the
        /// box: Front gives X × Z = −Y, Back gives +Y, Right +X, Left −X, Top +Z and Bottom −Z. An
        /// unknown key yields the Bottom plane.
        /// </summary>
        private static Plane BuildFacePlane(BoundingBox box, string key)
        {
            double cx = (box.Min.X + box.Max.X) * 0.5;
            double cy = (box.Min.Y + box.Max.Y) * 0.5;
            double cz = (box.Min.Z + box.Max.Z) * 0.5;

            switch (key)
            {
                case "Front":
                    return new Plane(new Point3d(cx, box.Min.Y, cz), Vector3d.XAxis, Vector3d.ZAxis);
                case "Back":
                    return new Plane(new Point3d(cx, box.Max.Y, cz), -Vector3d.XAxis, Vector3d.ZAxis);
                case "Right":
                    return new Plane(new Point3d(box.Max.X, cy, cz), Vector3d.YAxis, Vector3d.ZAxis);
                case "Left":
                    return new Plane(new Point3d(box.Min.X, cy, cz), -Vector3d.YAxis, Vector3d.ZAxis);
                case "Top":
                    return new Plane(new Point3d(cx, cy, box.Max.Z), Vector3d.XAxis, Vector3d.YAxis);
                case "Bottom":
                default:
                    return new Plane(new Point3d(cx, cy, box.Min.Z), Vector3d.XAxis, -Vector3d.YAxis);
            }
        }

        private sealed record FaceSpec(string Key, Plane Plane);

        /// <summary>
        /// Runs a parallel hidden-line drawing looking straight at one side and returns flattened
        /// curves with style keys. The curves are expressed in that side plane's own frame, where
        /// the plane has become WorldXY.
        /// </summary>
        private static List<ProjectedCurve> BuildHiddenLineCurvesForPlane(RhinoDoc doc, Brep localBrep, Plane sourcePlane)
        {
            Brep local = localBrep.DuplicateBrep();
            // After this transform the side plane is WorldXY. Because side normals point outward,
            // the part lies on the negative Z side, facing a camera placed on +Z.
            local.Transform(Transform.PlaneToPlane(sourcePlane, Plane.WorldXY));
            BoundingBox bbox = local.GetBoundingBox(true);
            if (!bbox.IsValid)
            {
                return new List<ProjectedCurve>();
            }

            // The frustum is sized from the largest XY extent, at least 1. For example, X −40..40
            // and Y −25..25 give frustumHalf 40: camera at z 400, window ±48, near 4 and far 2000.
            double maxAbsXY = Math.Max(Math.Abs(bbox.Max.X), Math.Max(Math.Abs(bbox.Min.X), Math.Max(Math.Abs(bbox.Max.Y), Math.Abs(bbox.Min.Y))));
            double frustumHalf = Math.Max(maxAbsXY, 1.0);

            var viewport = new ViewportInfo();
            viewport.ChangeToParallelProjection(true);
            viewport.SetCameraLocation(new Point3d(0.0, 0.0, frustumHalf * 10.0));
            viewport.SetCameraDirection(-Vector3d.ZAxis);
            viewport.SetCameraUp(Vector3d.YAxis);
            viewport.SetFrustum(-frustumHalf * 1.2, frustumHalf * 1.2, -frustumHalf * 1.2, frustumHalf * 1.2, frustumHalf * 0.1, frustumHalf * 50.0);

            // Flatten puts results in the XY plane. Hidden curves, tangent edges and tangent seams
            // are included so every style category can occur.
            var drawingParams = new HiddenLineDrawingParameters
            {
                AbsoluteTolerance = doc.ModelAbsoluteTolerance,
                Flatten = true,
                IncludeHiddenCurves = true,
                IncludeTangentEdges = true,
                IncludeTangentSeams = true
            };
            drawingParams.SetViewport(viewport);
            drawingParams.AddGeometry(local, Transform.Identity, Guid.NewGuid());

            viewport.SetFrustumNearFar(bbox);

            // The drawing object is disposed at the end of the method. The curves kept below are
            // duplicates, so they stay usable afterwards.
            using var hiddenLines = HiddenLineDrawing.Compute(drawingParams, true);
            if (hiddenLines == null)
            {
                return new List<ProjectedCurve>();
            }

            var results = new List<ProjectedCurve>();
            foreach (HiddenLineDrawingSegment segment in hiddenLines.Segments)
            {
                Curve? geometry = segment?.CurveGeometry;
                if (geometry == null) continue;

                Curve dup = geometry.DuplicateCurve();
                // Curves that are invalid or shorter than the model tolerance are dropped.
                if (dup == null || !dup.IsValid || dup.IsShort(doc.ModelAbsoluteTolerance)) continue;
                string key = ClassifyCurveStyleKey(segment);

                results.Add(new ProjectedCurve(dup, key));
            }

            return results;
        }

        /// <summary>
        /// Visibility is tested before silhouette type, so a hidden boundary edge is classed Hidden
        /// rather than SilhouetteBoundary. Projecting and clipped segments are also caught through
        /// their parent curve's flags. Anything unmatched, including a null segment, is Visible.
        /// </summary>
        private static string ClassifyCurveStyleKey(HiddenLineDrawingSegment? segment)
        {
            if (segment == null) return "Visible";
            HiddenLineDrawingObjectCurve? parent = segment.ParentCurve;
            HiddenLineDrawingSegment.Visibility vis = segment.SegmentVisibility;
            SilhouetteType sil = parent?.SilhouetteType ?? SilhouetteType.None;

            if (vis == HiddenLineDrawingSegment.Visibility.Hidden) return "Hidden";
            if (vis == HiddenLineDrawingSegment.Visibility.Duplicate) return "Duplicate";
            if (vis == HiddenLineDrawingSegment.Visibility.Projecting || parent?.IsProjecting == true) return "Projecting";
            if (vis == HiddenLineDrawingSegment.Visibility.Clipped || (parent?.ClippingPlaneIndex ?? -1) >= 0) return "Clipped";

            if (sil == SilhouetteType.SectionCut) return "SectionCut";
            if (sil == SilhouetteType.Boundary || segment.IsSceneSilhouette) return "SilhouetteBoundary";
            if (sil == SilhouetteType.Tangent || sil == SilhouetteType.SmoothTangent || sil == SilhouetteType.HatchCover || sil == SilhouetteType.NormalCover) return "SilhouetteTangent";
            if (sil == SilhouetteType.Crease || sil == SilhouetteType.HatchBoundary) return "SilhouetteCrease";
            if (sil == SilhouetteType.FeatureCurve || sil == SilhouetteType.FeatureCrossing) return "Feature";

            return "Visible";
        }

        /// <summary>
        /// Matches the eight names in ColorOptions, ignoring case and surrounding spaces; anything
        /// else, including blank input, returns the fallback.
        /// </summary>
        private static System.Drawing.Color ParseColorName(string colorName, System.Drawing.Color fallback)
        {
            string c = (colorName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(c)) return fallback;
            return c.ToLowerInvariant() switch
            {
                "white" => System.Drawing.Color.White,
                "cyan" => System.Drawing.Color.Cyan,
                "yellow" => System.Drawing.Color.Yellow,
                "magenta" => System.Drawing.Color.Magenta,
                "lime" => System.Drawing.Color.Lime,
                "red" => System.Drawing.Color.Red,
                "orange" => System.Drawing.Color.Orange,
                "lightgray" => System.Drawing.Color.LightGray,
                _ => fallback
            };
        }

        /// <summary>
        /// Builds per-category keys such as M2DPlus.Curve.Hidden.Color.
        /// </summary>
        private static string GetCurveStyleSettingKey(string curveStyleKey, string propertyName)
        {
            return "M2DPlus.Curve." + curveStyleKey + "." + propertyName;
        }

        /// <summary>
        /// Any exception from the plugin settings is swallowed and the fallback returned, so reads
        /// never throw.
        /// </summary>
        private static string GetSettingString(string key, string fallback)
        {
            try
            {
                return NorviLinPlugin.Instance.Settings.GetString(key, fallback);
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Same swallow-and-fallback rule as GetSettingString, for doubles.
        /// </summary>
        private static double GetSettingDouble(string key, double fallback)
        {
            try
            {
                return NorviLinPlugin.Instance.Settings.GetDouble(key, fallback);
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Same swallow-and-fallback rule as GetSettingString, for booleans.
        /// </summary>
        private static bool GetSettingBool(string key, bool fallback)
        {
            try
            {
                return NorviLinPlugin.Instance.Settings.GetBool(key, fallback);
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Write failures are swallowed, so a value may silently not persist.
        /// </summary>
        private static void SetSettingString(string key, string value)
        {
            try
            {
                NorviLinPlugin.Instance.Settings.SetString(key, value);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Write failures are swallowed, as in SetSettingString.
        /// </summary>
        private static void SetSettingDouble(string key, double value)
        {
            try
            {
                NorviLinPlugin.Instance.Settings.SetDouble(key, value);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Write failures are swallowed, as in SetSettingString.
        /// </summary>
        private static void SetSettingBool(string key, bool value)
        {
            try
            {
                NorviLinPlugin.Instance.Settings.SetBool(key, value);
            }
            catch
            {
            }
        }

        /// <summary>
        /// One row of the style table; it is deconstructed positionally in several loops, so field
        /// order matters.
        /// </summary>
        private sealed record CurveStyleSpec(string Key, string Label, string DefaultColor, string DefaultPattern, int DefaultThickness);
        /// <summary>
        /// A curve tagged with the style key from ClassifyCurveStyleKey.
        /// </summary>
        private sealed record ProjectedCurve(Curve Curve, string CurveStyleKey);

        /// <summary>
        /// Style values sent by the panel. Color and pattern are names, and thickness is rounded
        /// and floored at 1 by BuildPreviewFromPanel.
        /// </summary>
        public sealed class PanelCurveStyleRequest
        {
            public bool Enabled { get; init; } = true;
            public string Color { get; init; } = "White";
            public string Pattern { get; init; } = "Continuous";
            public double Thickness { get; init; } = 1.0;
        }

        /// <summary>
        /// A duplicated curve returned to the panel with its style key. The default for Curve only
        /// satisfies nullability; callers always set it.
        /// </summary>
        public sealed class PanelProjectedCurve
        {
            public Curve Curve { get; init; } = null!;
            public string StyleKey { get; init; } = "Visible";
        }

        /// <summary>
        /// One built view: its display name, world-space styled curves, and the plane and height
        /// for its label.
        /// </summary>
        private sealed record ProjectedView(
            string Key,
            IReadOnlyList<ProjectedCurve> Curves,
            Plane LabelPlane,
            double LabelHeight);

        /// <summary>
        /// Draws the preview curves with their color, width and pattern, plus one text label per
        /// view. It also widens the view bounds so clipping and zoom extents include the preview.
        /// </summary>
        private sealed class Make2DPreviewConduit : DisplayConduit
        {
            /// <summary>
            /// Guards the curve, label and bounds fields shared between Update or Clear and the
            /// display callbacks.
            /// </summary>
            private readonly object _sync = new object();
            private List<(Curve Curve, CurveStyle Style)> _curves = new List<(Curve, CurveStyle)>();
            private List<(Plane Plane, string Text, double Height)> _labels = new List<(Plane, string, double)>();
            private BoundingBox _previewBounds = BoundingBox.Empty;

            /// <summary>
            /// Replaces everything held so far. Curves whose style is disabled are skipped, and
            /// every kept curve is duplicated. Bounds are grown from the curves and label origins.
            /// </summary>
            public void Update(IReadOnlyDictionary<string, ProjectedView> views, IReadOnlyDictionary<string, CurveStyle> stylesByKey)
            {
                lock (_sync)
                {
                    _curves.Clear();
                    _labels.Clear();
                    _previewBounds = BoundingBox.Empty;

                    foreach (ProjectedView view in views.Values)
                    {
                        foreach (ProjectedCurve pc in view.Curves)
                        {
                            // A missing style key falls back to the Visible style, then to a
                            // default white continuous style.
                            if (!stylesByKey.TryGetValue(pc.CurveStyleKey, out CurveStyle? style))
                            {
                                if (!stylesByKey.TryGetValue("Visible", out style))
                                {
                                    style = new CurveStyle();
                                }
                            }
                            if (!style.Enabled) continue;
                            Curve dup = pc.Curve.DuplicateCurve();
                            _curves.Add((dup, style));
                            _previewBounds.Union(dup.GetBoundingBox(true));
                        }
                        // A label is added for every view, even when all of its curves were
                        // filtered out by disabled styles.
                        _labels.Add((view.LabelPlane, view.Key, view.LabelHeight));
                        _previewBounds.Union(view.LabelPlane.Origin);
                    }
                }
            }

            public void Clear()
            {
                lock (_sync)
                {
                    _curves.Clear();
                    _labels.Clear();
                    _previewBounds = BoundingBox.Empty;
                }
            }

            /// <summary>
            /// Including the preview bounds keeps Rhino from clipping the preview with near and far
            /// planes computed only from model objects.
            /// </summary>
            protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
            {
                base.CalculateBoundingBox(e);
                lock (_sync)
                {
                    if (_previewBounds.IsValid)
                    {
                        e.IncludeBoundingBox(_previewBounds);
                    }
                }
            }

            /// <summary>
            /// Zoom extents also frames the preview views, not just the model.
            /// </summary>
            protected override void CalculateBoundingBoxZoomExtents(CalculateBoundingBoxEventArgs e)
            {
                base.CalculateBoundingBoxZoomExtents(e);
                lock (_sync)
                {
                    if (_previewBounds.IsValid)
                    {
                        e.IncludeBoundingBox(_previewBounds);
                    }
                }
            }

            /// <summary>
            /// Draws on top of the scene in model views only; layout page views are skipped.
            /// </summary>
            protected override void PostDrawObjects(DrawEventArgs e)
            {
                base.PostDrawObjects(e);
                if (e == null)
                {
                    return;
                }
                if (e.Viewport?.ParentView is RhinoPageView)
                {
                    return;
                }
                List<(Curve Curve, CurveStyle Style)> curves;
                List<(Plane Plane, string Text, double Height)> labels;
                lock (_sync)
                {
                    // Snapshots the lists under the lock so drawing does not hold it while
                    // pipeline calls run.
                    curves = _curves.ToList();
                    labels = _labels.ToList();
                }

                DisplayPipeline display = e.Display;
                if (display == null)
                {
                    return;
                }
                // Depth testing and writing are off so the preview shows over shaded geometry. The
                // finally block pops both so the pipeline state is restored even if drawing
                // throws.
                display.PushDepthTesting(false);
                display.PushDepthWriting(false);
                try
                {
                    foreach ((Curve curve, CurveStyle style) in curves)
                    {
                        if (curve == null || !curve.IsValid)
                        {
                            continue;
                        }
                        DrawStyledCurve(display, curve, style);
                    }

                    foreach ((Plane plane, string text, double height) in labels)
                    {
                        // Label height is floored at 0.1 model units.
                        display.Draw3dText(text, System.Drawing.Color.White, plane, Math.Max(0.1, height), "Arial", false, false, TextHorizontalAlignment.Center, TextVerticalAlignment.Middle);
                    }
                }
                finally
                {
                    display.PopDepthWriting();
                    display.PopDepthTesting();
                }
            }

            /// <summary>
            /// Turns the curve into straight line pieces according to its pattern and draws each
            /// one unclipped with the style's color and width of at least 1.
            /// </summary>
            private static void DrawStyledCurve(DisplayPipeline display, Curve curve, CurveStyle style)
            {
                int strokeThickness = Math.Max(1, style.Thickness);
                List<Line> segments = BuildPatternSegments(curve, style.Pattern);
                foreach (Line segment in segments)
                {
                    display.DrawLineNoClip(segment.From, segment.To, style.Color, strokeThickness);
                }
            }

            /// <summary>
            /// Converts the curve to points. A continuous pattern becomes consecutive
            /// non-degenerate lines. Dashed and dotted patterns are cut into pieces along the
            /// cumulative length; a piece crossing a vertex is drawn as a straight chord.
            /// </summary>
            private static List<Line> BuildPatternSegments(Curve curve, string pattern)
            {
                if (curve == null || !curve.IsValid)
                {
                    return new List<Line>();
                }

                if (!TryGetPolylinePoints(curve, out Point3d[] points))
                {
                    return new List<Line>();
                }

                bool dashed = string.Equals(pattern, "Dashed", StringComparison.OrdinalIgnoreCase);
                bool dotted = string.Equals(pattern, "Dotted", StringComparison.OrdinalIgnoreCase);
                if (!dashed && !dotted)
                {
                    List<Line> solid = new List<Line>();
                    for (int i = 0; i < points.Length - 1; i++)
                    {
                        Point3d a = points[i];
                        Point3d b = points[i + 1];
                        if (a.DistanceTo(b) <= RhinoMath.ZeroTolerance) continue;
                        solid.Add(new Line(a, b));
                    }
                    return solid;
                }

                List<Line> segments = new List<Line>();
                // Dash and gap are fixed model-unit lengths, independent of zoom. For example, a
                // Dashed curve 30 long gives cursors 0, 12 and 24 and pieces 0–8, 12–20 and 24–30.
                // Dotted uses 2 on and 5 off.
                double dash = dashed ? 8.0 : 2.0;
                double gap = dashed ? 4.0 : 5.0;
                double step = Math.Max(0.5, dash + gap);
                double cursor = 0.0;

                double totalLength = 0.0;
                for (int i = 0; i < points.Length - 1; i++)
                {
                    totalLength += points[i].DistanceTo(points[i + 1]);
                }

                if (totalLength <= RhinoMath.ZeroTolerance)
                {
                    return segments;
                }

                while (cursor < totalLength)
                {
                    double t0 = cursor;
                    double t1 = Math.Min(totalLength, cursor + dash);
                    if (TryPointAtPolylineLength(points, t0, out Point3d p0) &&
                        TryPointAtPolylineLength(points, t1, out Point3d p1) &&
                        p0.DistanceTo(p1) > RhinoMath.ZeroTolerance)
                    {
                        segments.Add(new Line(p0, p1));
                    }
                    cursor += step;
                }

                return segments;
            }

            /// <summary>
            /// Uses exact polyline points when the curve is a polyline. Otherwise it divides into
            /// ceil(length / 5) segments clamped to 16..300, so a length of 120 gives 24 segments,
            /// 10 gives 16 and 2000 gives 300. Zero-length curves fail.
            /// </summary>
            private static bool TryGetPolylinePoints(Curve curve, out Point3d[] points)
            {
                points = Array.Empty<Point3d>();
                if (curve.TryGetPolyline(out Polyline poly) && poly != null)
                {
                    points = poly.ToArray();
                    return points.Length >= 2;
                }

                double length = curve.GetLength();
                if (length <= RhinoMath.ZeroTolerance)
                {
                    return false;
                }
                int samples = Math.Max(16, Math.Min(300, (int)Math.Ceiling(length / 5.0)));
                curve.DivideByCount(samples, true, out Point3d[] divided);
                if (divided != null && divided.Length >= 2)
                {
                    points = divided;
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Walks the segments, skipping zero-length ones, until the running length reaches the
            /// target, then interpolates. For points (0,0,0), (10,0,0), (10,10,0) and target 15,
            /// the second segment gives (10,5,0). Targets at or below zero give the first point,
            /// and targets past the end give the last point.
            /// </summary>
            private static bool TryPointAtPolylineLength(IReadOnlyList<Point3d> points, double targetLength, out Point3d point)
            {
                point = Point3d.Unset;
                if (points == null || points.Count < 2)
                {
                    return false;
                }

                if (targetLength <= 0.0)
                {
                    point = points[0];
                    return true;
                }

                double accumulated = 0.0;
                for (int i = 0; i < points.Count - 1; i++)
                {
                    Point3d a = points[i];
                    Point3d b = points[i + 1];
                    double segLen = a.DistanceTo(b);
                    if (segLen <= RhinoMath.ZeroTolerance) continue;
                    if (accumulated + segLen >= targetLength)
                    {
                        double localT = (targetLength - accumulated) / segLen;
                        point = a + (b - a) * localT;
                        return true;
                    }
                    accumulated += segLen;
                }

                point = points[points.Count - 1];
                return true;
            }
        }

        /// <summary>
        /// Resolved drawing style for one curve category: color, integer width, pattern name and
        /// whether it is shown.
        /// </summary>
        private sealed class CurveStyle
        {
            public System.Drawing.Color Color { get; init; } = System.Drawing.Color.White;
            public int Thickness { get; init; } = 1;
            public string Pattern { get; init; } = "Continuous";
            public bool Enabled { get; init; } = true;
        }

        /// <summary>
        /// Everything BuildPreview needs. The face set and style map ignore key case, and
        /// FrontFaceKey defaults to Top.
        /// </summary>
        private sealed class PreviewRequest
        {
            public Guid ObjectId { get; init; }
            public double SeparationModelUnits { get; init; }
            public HashSet<string> EnabledFaces { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, CurveStyle> Styles { get; init; } = new Dictionary<string, CurveStyle>(StringComparer.OrdinalIgnoreCase);
            public string FrontFaceKey { get; init; } = "Top";
        }

        /// <summary>
        /// Dark, always-on-top tool window. It holds the captured piece id, separation, front face,
        /// enabled faces and per-category styles, and it forwards every action to the callbacks
        /// supplied by the command. It owns no preview logic itself.
        /// </summary>
        private sealed class Make2DHudWindow : Window
        {
            private readonly System.Action<Make2DHudWindow> _onCapture;
            private readonly System.Action<Make2DHudWindow> _onAssignFront;
            private readonly System.Action<Make2DHudWindow, PreviewRequest> _onPreview;
            private readonly System.Action _onClear;
            private readonly System.Action _onClosed;
            private readonly TextBox _pieceText;
            private readonly TextBox _sepText;
            private readonly ComboBox _frontFaceCombo;
            private readonly TextBlock _statusText;
            private readonly Dictionary<string, CheckBox> _faceChecks;
            private readonly Dictionary<string, StyleEditorRow> _styleEditors = new Dictionary<string, StyleEditorRow>(StringComparer.OrdinalIgnoreCase);
            private Guid _selectedObjectId;

            public Make2DHudWindow(
                System.Action<Make2DHudWindow> onCapture,
                System.Action<Make2DHudWindow> onAssignFront,
                System.Action<Make2DHudWindow, PreviewRequest> onPreview,
                System.Action onClear,
                System.Action onClosed)
            {
                _onCapture = onCapture;
                _onAssignFront = onAssignFront;
                _onPreview = onPreview;
                _onClear = onClear;
                _onClosed = onClosed;

                Title = "M2D+ HUD";
                Width = 460;
                Height = 520;
                MinWidth = 430;
                MinHeight = 480;
                // CenterOwner only works once ShowHud has set the owner handle.
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
                ShowInTaskbar = false;
                Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 30, 30, 32));
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 230, 230, 230));
                Topmost = true;

                var root = new Grid { Margin = new Thickness(10) };
                root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var title = new TextBlock
                {
                    Text = "Proyección ortogonal HUD",
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(ColorExtensions.ToMediaColor(System.Drawing.Color.FromArgb(255, 245, 245, 245))),
                    Margin = new Thickness(0, 0, 0, 6)
                };
                root.Children.Add(title);
                Grid.SetRow(title, 0);

                var assignRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                assignRow.Children.Add(new TextBlock { Text = "Pieza:", Width = 48, VerticalAlignment = System.Windows.VerticalAlignment.Center, Foreground = new SolidColorBrush(ColorExtensions.ToMediaColor(System.Drawing.Color.FromArgb(255, 245, 245, 245))) });
                _pieceText = new TextBox
                {
                    Width = 280,
                    IsReadOnly = true,
                    FontSize = 12,
                    Background = new SolidColorBrush(ColorExtensions.ToMediaColor(System.Drawing.Color.FromArgb(255, 52, 52, 54))),
                    BorderBrush = new SolidColorBrush(ColorExtensions.ToMediaColor(System.Drawing.Color.FromArgb(255, 78, 78, 80))),
                    Foreground = new SolidColorBrush(ColorExtensions.ToMediaColor(System.Drawing.Color.FromArgb(255, 230, 230, 230))),
                    Padding = new Thickness(6, 3, 6, 3)
                };
                assignRow.Children.Add(_pieceText);
                // Tomar selección reruns the capture callback, replacing the captured piece with
                // the current selection.
                Button captureBtn = BuildButton("Tomar selección", (_, _) => _onCapture(this));
                captureBtn.Margin = new Thickness(6, 0, 0, 0);
                assignRow.Children.Add(captureBtn);
                root.Children.Add(assignRow);
                Grid.SetRow(assignRow, 1);

                var separationRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
                separationRow.Children.Add(new TextBlock { Text = "Sep.:", Width = 48, VerticalAlignment = System.Windows.VerticalAlignment.Center, Foreground = new SolidColorBrush(ColorExtensions.ToMediaColor(System.Drawing.Color.FromArgb(255, 245, 245, 245))) });
                // The default of 100 matches the value BuildRequest uses when parsing fails.
                _sepText = new TextBox
                {
                    Width = 90,
                    Text = "100",
                    FontSize = 12,
                    Background = new SolidColorBrush(ColorExtensions.ToMediaColor(System.Drawing.Color.FromArgb(255, 52, 52, 54))),
                    BorderBrush = new SolidColorBrush(ColorExtensions.ToMediaColor(System.Drawing.Color.FromArgb(255, 78, 78, 80))),
                    Foreground = new SolidColorBrush(ColorExtensions.ToMediaColor(System.Drawing.Color.FromArgb(255, 230, 230, 230))),
                    Padding = new Thickness(6, 3, 6, 3)
                };
                separationRow.Children.Add(_sepText);
                separationRow.Children.Add(new TextBlock { Text = "unidades modelo", Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center, Foreground = new SolidColorBrush(ColorExtensions.ToMediaColor(System.Drawing.Color.FromArgb(255, 245, 245, 245))) });
                separationRow.Children.Add(new TextBlock { Text = "  Frente:", Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center, Foreground = new SolidColorBrush(ColorExtensions.ToMediaColor(System.Drawing.Color.FromArgb(255, 245, 245, 245))) });
                // The combo starts on the stored front face, normalized so an unknown value shows
                // Front.
                _frontFaceCombo = BuildCombo(
                    new[] { "Front", "Back", "Right", "Left", "Top", "Bottom" },
                    NormalizeFrontFace(GetSettingString(KeyFrontFace, "Top")),
                    11);
                _frontFaceCombo.Width = 86;
                separationRow.Children.Add(_frontFaceCombo);
                Button assignFrontBtn = BuildButton("Asignar vista frontal", (_, _) => _onAssignFront(this));
                assignFrontBtn.MinWidth = 132;
                assignFrontBtn.Margin = new Thickness(6, 0, 0, 0);
                separationRow.Children.Add(assignFrontBtn);
                root.Children.Add(separationRow);
                Grid.SetRow(separationRow, 2);

                // Face checkboxes always start checked; their state is not persisted.
                var facesPanel = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
                _faceChecks = new Dictionary<string, CheckBox>(StringComparer.OrdinalIgnoreCase);
                foreach (string faceKey in new[] { "Front", "Back", "Right", "Left", "Top", "Bottom" })
                {
                    var check = new CheckBox
                    {
                        Content = faceKey,
                        IsChecked = true,
                        Margin = new Thickness(0, 0, 8, 0),
                        FontSize = 11,
                        Foreground = new SolidColorBrush(ColorExtensions.ToMediaColor(System.Drawing.Color.FromArgb(255, 245, 245, 245)))
                    };
                    _faceChecks[faceKey] = check;
                    facesPanel.Children.Add(check);
                }
                root.Children.Add(facesPanel);
                Grid.SetRow(facesPanel, 3);

                var stylesBorder = new Border
                {
                    Margin = new Thickness(0, 6, 0, 0),
                    Padding = new Thickness(6),
                    BorderThickness = new Thickness(1),
                    BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 72, 72, 74)),
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 36, 36, 38))
                };

                var stylesGrid = new Grid();
                stylesGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                stylesGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // Two header rows come first, then one row per style spec, so spec i sits in row i
                // + 2.
                for (int i = 0; i < CurveStyleSpecs.Length; i++)
                {
                    stylesGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                }
                stylesGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(108) });
                stylesGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
                stylesGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(108) });
                stylesGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
                stylesGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });

                var cfgHeader = new TextBlock
                {
                    Text = "Config.Curve",
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(ColorExtensions.ToMediaColor(System.Drawing.Color.FromArgb(255, 245, 245, 245))),
                    Margin = new Thickness(0, 0, 0, 4)
                };
                stylesGrid.Children.Add(cfgHeader);
                Grid.SetRow(cfgHeader, 0);
                Grid.SetColumnSpan(cfgHeader, 5);

                System.Windows.Media.SolidColorBrush colHeaderBrush = new SolidColorBrush(ColorExtensions.ToMediaColor(System.Drawing.Color.FromArgb(255, 180, 180, 180)));
                var columnHeaderStyle = new Style(typeof(TextBlock));
                columnHeaderStyle.Setters.Add(new PropertySetter(TextBlock.FontSizeProperty, 10.0));
                columnHeaderStyle.Setters.Add(new PropertySetter(TextBlock.ForegroundProperty, colHeaderBrush));
                columnHeaderStyle.Setters.Add(new PropertySetter(TextBlock.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center));
                var hType = new TextBlock { Text = "Crv.Tipo", Style = columnHeaderStyle };
                stylesGrid.Children.Add(hType);
                Grid.SetRow(hType, 1);
                Grid.SetColumn(hType, 0);

                var hShow = new TextBlock { Text = "Ver", Style = columnHeaderStyle, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
                stylesGrid.Children.Add(hShow);
                Grid.SetRow(hShow, 1);
                Grid.SetColumn(hShow, 1);

                var hColor = new TextBlock { Text = "Color", Style = columnHeaderStyle };
                stylesGrid.Children.Add(hColor);
                Grid.SetRow(hColor, 1);
                Grid.SetColumn(hColor, 2);

                var hStyle = new TextBlock { Text = "Crv.Style", Style = columnHeaderStyle };
                stylesGrid.Children.Add(hStyle);
                Grid.SetRow(hStyle, 1);
                Grid.SetColumn(hStyle, 3);

                var hW = new TextBlock { Text = "W", Style = columnHeaderStyle, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
                stylesGrid.Children.Add(hW);
                Grid.SetRow(hW, 1);
                Grid.SetColumn(hW, 4);

                System.Windows.Media.SolidColorBrush lightTextBrush = new SolidColorBrush(ColorExtensions.ToMediaColor(System.Drawing.Color.FromArgb(255, 235, 235, 235)));
                for (int i = 0; i < CurveStyleSpecs.Length; i++)
                {
                    (string key, string label, string defaultColor, string defaultPattern, int defaultThickness) = CurveStyleSpecs[i];
                    int row = i + 2;

                    var typeLabel = new TextBlock
                    {
                        Text = label,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                        Foreground = lightTextBrush
                    };
                    stylesGrid.Children.Add(typeLabel);
                    Grid.SetRow(typeLabel, row);
                    Grid.SetColumn(typeLabel, 0);

                    // Each row's controls start from stored settings, falling back to that
                    // category's defaults.
                    string enableKey = GetCurveStyleSettingKey(key, "Enabled");
                    var enabledCheck = new CheckBox
                    {
                        IsChecked = GetSettingBool(enableKey, true),
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                        Foreground = lightTextBrush
                    };
                    stylesGrid.Children.Add(enabledCheck);
                    Grid.SetRow(enabledCheck, row);
                    Grid.SetColumn(enabledCheck, 1);

                    string colorKey = GetCurveStyleSettingKey(key, "Color");
                    string patternKey = GetCurveStyleSettingKey(key, "Pattern");
                    string thicknessKey = GetCurveStyleSettingKey(key, "Thickness");

                    var colorCombo = BuildCombo(ColorOptions, GetSettingString(colorKey, defaultColor), 11);
                    stylesGrid.Children.Add(colorCombo);
                    Grid.SetRow(colorCombo, row);
                    Grid.SetColumn(colorCombo, 2);

                    var patternCombo = BuildCombo(PatternOptions, GetSettingString(patternKey, defaultPattern), 11);
                    stylesGrid.Children.Add(patternCombo);
                    Grid.SetRow(patternCombo, row);
                    Grid.SetColumn(patternCombo, 3);

                    // Thickness is shown as a whole number, because BuildRequest only accepts
                    // integers.
                    var thicknessText = BuildSmallTextBox(GetSettingDouble(thicknessKey, defaultThickness).ToString("0", CultureInfo.InvariantCulture));
                    stylesGrid.Children.Add(thicknessText);
                    Grid.SetRow(thicknessText, row);
                    Grid.SetColumn(thicknessText, 4);

                    _styleEditors[key] = new StyleEditorRow(enabledCheck, colorCombo, patternCombo, thicknessText);
                }

                var stylesScroll = new ScrollViewer
                {
                    VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
                    MaxHeight = 260,
                    Content = stylesGrid
                };
                stylesBorder.Child = stylesScroll;
                root.Children.Add(stylesBorder);
                Grid.SetRow(stylesBorder, 4);

                var actionsPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
                // Preview builds a request, which also persists the current style and front
                // settings, and passes it to the preview callback.
                actionsPanel.Children.Add(BuildButton("Preview", (_, _) => _onPreview(this, BuildRequest())));
                Button clearBtn = BuildButton("Limpiar", (_, _) => _onClear());
                clearBtn.Margin = new Thickness(6, 0, 0, 0);
                actionsPanel.Children.Add(clearBtn);
                root.Children.Add(actionsPanel);
                Grid.SetRow(actionsPanel, 5);

                _statusText = new TextBlock
                {
                    Text = "Listo.",
                    Margin = new Thickness(0, 6, 0, 0),
                    FontSize = 11,
                    Foreground = new SolidColorBrush(ColorExtensions.ToMediaColor(System.Drawing.Color.FromArgb(255, 175, 175, 175)))
                };
                root.Children.Add(_statusText);
                Grid.SetRow(_statusText, 6);

                Content = root;

                // Closing the window runs the onClosed callback, which the command uses to drop
                // its reference and clear the preview.
                Closed += (_, _) => _onClosed();
            }

            public void CaptureSelection()
            {
                _onCapture(this);
            }

            public void SetSelectedObject(Guid objectId, string displayName)
            {
                _selectedObjectId = objectId;
                _pieceText.Text = displayName;
            }

            public Guid SelectedObjectId => _selectedObjectId;

            public string SelectedName => _pieceText.Text ?? string.Empty;

            /// <summary>
            /// Falls back to the combo text, then Top; the result is normalized so unknown text
            /// becomes Front.
            /// </summary>
            public string FrontFaceKey => NormalizeFrontFace((_frontFaceCombo.SelectedItem as string) ?? _frontFaceCombo.Text ?? "Top");

            public string StatusText => _statusText.Text ?? string.Empty;

            /// <summary>
            /// Sets both SelectedItem and Text, because the custom template displays Text. It also
            /// persists the face.
            /// </summary>
            public void SetFrontFace(string faceKey)
            {
                string normalized = NormalizeFrontFace(faceKey);
                _frontFaceCombo.SelectedItem = normalized;
                _frontFaceCombo.Text = normalized;
                SetSettingString(KeyFrontFace, normalized);
            }

            public void SetStatus(string text)
            {
                _statusText.Text = text;
            }

            /// <summary>
            /// Reads every control into a PreviewRequest and writes the style and front settings as
            /// a side effect. Separation accepts a comma as the decimal mark, so 12,5 becomes 12.5;
            /// unparsable or non-positive input becomes 100.
            /// </summary>
            private PreviewRequest BuildRequest()
            {
                double separation = 100.0;
                if (double.TryParse((_sepText.Text ?? string.Empty).Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) && parsed > 0)
                {
                    separation = parsed;
                }

                var styles = new Dictionary<string, CurveStyle>(StringComparer.OrdinalIgnoreCase);
                foreach ((string key, _, string defaultColor, string defaultPattern, int defaultThickness) in CurveStyleSpecs)
                {
                    if (!_styleEditors.TryGetValue(key, out StyleEditorRow? editor)) continue;

                    string color = (editor.ColorCombo.SelectedItem as string) ?? defaultColor;
                    string pattern = (editor.PatternCombo.SelectedItem as string) ?? defaultPattern;
                    // An indeterminate checkbox (null) counts as enabled.
                    bool enabled = editor.EnabledCheck.IsChecked != false;
                    int thickness = defaultThickness;
                    // Only integers parse, so 2.5 keeps the default thickness. Parsed values are
                    // floored at 1.
                    if (int.TryParse((editor.ThicknessText.Text ?? defaultThickness.ToString(CultureInfo.InvariantCulture)).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedThickness))
                    {
                        thickness = Math.Max(1, parsedThickness);
                    }

                    SetSettingBool(GetCurveStyleSettingKey(key, "Enabled"), enabled);
                    SetSettingString(GetCurveStyleSettingKey(key, "Color"), color);
                    SetSettingString(GetCurveStyleSettingKey(key, "Pattern"), pattern);
                    SetSettingDouble(GetCurveStyleSettingKey(key, "Thickness"), thickness);

                    styles[key] = new CurveStyle
                    {
                        Enabled = enabled,
                        Color = ParseColorName(color, ParseColorName(defaultColor, System.Drawing.Color.Cyan)),
                        Pattern = pattern,
                        Thickness = thickness
                    };
                }

                var enabledFaces = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, CheckBox> kv in _faceChecks)
                {
                    if (kv.Value.IsChecked == true)
                    {
                        enabledFaces.Add(kv.Key);
                    }
                }

                // With no selected item the front face becomes Front.
                string frontFace = NormalizeFrontFace((_frontFaceCombo.SelectedItem as string) ?? "Front");
                SetSettingString(KeyFrontFace, frontFace);

                return new PreviewRequest
                {
                    ObjectId = _selectedObjectId,
                    SeparationModelUnits = separation,
                    EnabledFaces = enabledFaces,
                    Styles = styles,
                    FrontFaceKey = frontFace
                };
            }

            /// <summary>
            /// Holds the four editors of one style row, keyed by category in _styleEditors.
            /// </summary>
            private sealed class StyleEditorRow
            {
                public StyleEditorRow(CheckBox enabledCheck, ComboBox colorCombo, ComboBox patternCombo, TextBox thicknessText)
                {
                    EnabledCheck = enabledCheck;
                    ColorCombo = colorCombo;
                    PatternCombo = patternCombo;
                    ThicknessText = thicknessText;
                }

                public CheckBox EnabledCheck { get; }
                public ComboBox ColorCombo { get; }
                public ComboBox PatternCombo { get; }
                public TextBox ThicknessText { get; }
            }

            /// <summary>
            /// Builds a dark themed, non-editable combo. It selects the item matching the given
            /// text ignoring case, or else the first item.
            /// </summary>
            private static ComboBox BuildCombo(IEnumerable<string> items, string selected, int fontSize)
            {
                var comboBg = new SolidColorBrush(ColorExtensions.ToMediaColor(System.Drawing.Color.FromArgb(255, 52, 52, 54)));
                var comboBorder = new SolidColorBrush(ColorExtensions.ToMediaColor(System.Drawing.Color.FromArgb(255, 78, 78, 80)));
                var comboText = new SolidColorBrush(ColorExtensions.ToMediaColor(System.Drawing.Color.FromArgb(255, 245, 245, 245)));
                var comboItemHoverBg = new SolidColorBrush(ColorExtensions.ToMediaColor(System.Drawing.Color.FromArgb(255, 0, 120, 215)));
                var comboItemHoverFg = new SolidColorBrush(System.Windows.Media.Colors.White);

                var combo = new ComboBox
                {
                    Width = 100,
                    Height = 24,
                    FontSize = fontSize,
                    IsEditable = false,
                    Text = selected
                };

                var comboStyle = new Style(typeof(ComboBox));
                comboStyle.Setters.Add(new PropertySetter(ComboBox.BackgroundProperty, comboBg));
                comboStyle.Setters.Add(new PropertySetter(ComboBox.BorderBrushProperty, comboBorder));
                comboStyle.Setters.Add(new PropertySetter(ComboBox.BorderThicknessProperty, new Thickness(1)));
                comboStyle.Setters.Add(new PropertySetter(ComboBox.ForegroundProperty, comboText));
                comboStyle.Setters.Add(new PropertySetter(ComboBox.PaddingProperty, new Thickness(4, 2, 4, 2)));
                comboStyle.Setters.Add(new PropertySetter(ComboBox.TemplateProperty, BuildComboTemplate()));
                combo.Style = comboStyle;

                var itemStyle = new Style(typeof(ComboBoxItem));
                itemStyle.Setters.Add(new PropertySetter(Control.ForegroundProperty, comboText));
                itemStyle.Setters.Add(new PropertySetter(Control.BackgroundProperty, comboBg));
                itemStyle.Setters.Add(new PropertySetter(Control.BorderBrushProperty, comboBorder));
                itemStyle.Setters.Add(new PropertySetter(Control.BorderThicknessProperty, new Thickness(0)));
                itemStyle.Setters.Add(new PropertySetter(Control.PaddingProperty, new Thickness(4, 2, 4, 2)));
                itemStyle.Setters.Add(new PropertySetter(Control.TemplateProperty, BuildComboBoxItemTemplate()));

                var highlightedTrigger = new PropertyTrigger
                {
                    Property = ComboBoxItem.IsHighlightedProperty,
                    Value = true
                };
                highlightedTrigger.Setters.Add(new PropertySetter(Control.BackgroundProperty, comboItemHoverBg));
                highlightedTrigger.Setters.Add(new PropertySetter(Control.ForegroundProperty, comboItemHoverFg));
                itemStyle.Triggers.Add(highlightedTrigger);

                var selectedTrigger = new PropertyTrigger
                {
                    Property = ComboBoxItem.IsSelectedProperty,
                    Value = true
                };
                selectedTrigger.Setters.Add(new PropertySetter(Control.BackgroundProperty, comboItemHoverBg));
                selectedTrigger.Setters.Add(new PropertySetter(Control.ForegroundProperty, comboItemHoverFg));
                itemStyle.Triggers.Add(selectedTrigger);

                combo.ItemContainerStyle = itemStyle;

                var textTemplate = new FrameworkElementFactory(typeof(TextBlock));
                textTemplate.SetBinding(TextBlock.TextProperty, new Binding("."));
                textTemplate.SetValue(TextBlock.ForegroundProperty, comboText);

                combo.ItemTemplate = new DataTemplate
                {
                    VisualTree = textTemplate
                };

                foreach (string item in items)
                {
                    combo.Items.Add(item);
                }

                combo.SelectedItem = combo.Items
                    .Cast<object>()
                    .FirstOrDefault(x => string.Equals(x?.ToString(), selected, StringComparison.OrdinalIgnoreCase))
                    ?? combo.Items.Cast<object>().FirstOrDefault();

                // The custom template's text shows ComboBox.Text rather than the selected item, so
                // Text is copied on every selection change to keep the displayed value current.
                combo.SelectionChanged += (_, _) =>
                {
                    object? selectedItem = combo.SelectedItem;
                    if (selectedItem != null)
                    {
                        combo.Text = selectedItem.ToString() ?? string.Empty;
                    }
                };

                return combo;
            }

            /// <summary>
            /// A minimal combo template. A bordered text bound to ComboBox.Text is shown, with a
            /// transparent arrow toggle on the right and a popup holding the items.
            /// </summary>
            private static ControlTemplate BuildComboTemplate()
            {
                var grid = new FrameworkElementFactory(typeof(Grid));

                var border = new FrameworkElementFactory(typeof(Border));
                border.SetValue(Border.BackgroundProperty, new System.Windows.TemplateBindingExtension(Control.BackgroundProperty));
                border.SetValue(Border.BorderBrushProperty, new System.Windows.TemplateBindingExtension(Control.BorderBrushProperty));
                border.SetValue(Border.BorderThicknessProperty, new System.Windows.TemplateBindingExtension(Control.BorderThicknessProperty));
                border.SetValue(Border.PaddingProperty, new System.Windows.TemplateBindingExtension(Control.PaddingProperty));

                var text = new FrameworkElementFactory(typeof(TextBlock));
                text.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
                text.SetValue(TextBlock.ForegroundProperty, new System.Windows.TemplateBindingExtension(Control.ForegroundProperty));
                text.SetValue(TextBlock.TextProperty, new System.Windows.TemplateBindingExtension(ComboBox.TextProperty));
                border.AppendChild(text);
                grid.AppendChild(border);

                var toggle = new FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.ToggleButton));
                toggle.SetValue(FrameworkElement.WidthProperty, 18.0);
                toggle.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Right);
                toggle.SetValue(Control.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
                toggle.SetValue(Control.BorderThicknessProperty, new Thickness(0));
                toggle.SetValue(UIElement.FocusableProperty, false);
                // The two-way binding lets clicking the toggle open and close the dropdown, and
                // lets the combo's own closing uncheck it.
                toggle.SetBinding(
                    System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
                    new Binding("IsDropDownOpen")
                    {
                        RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent),
                        Mode = BindingMode.TwoWay
                    });

                var arrow = new FrameworkElementFactory(typeof(Path));
                arrow.SetValue(Path.DataProperty, System.Windows.Media.Geometry.Parse("M 0 0 L 4 4 L 8 0 Z"));
                arrow.SetValue(Shape.FillProperty, new System.Windows.TemplateBindingExtension(Control.ForegroundProperty));
                arrow.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
                arrow.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
                toggle.AppendChild(arrow);
                grid.AppendChild(toggle);

                var popup = new FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.Popup));
                popup.SetValue(System.Windows.Controls.Primitives.Popup.AllowsTransparencyProperty, true);
                popup.SetValue(UIElement.FocusableProperty, false);
                popup.SetValue(System.Windows.Controls.Primitives.Popup.PlacementProperty, System.Windows.Controls.Primitives.PlacementMode.Bottom);
                popup.SetBinding(
                    System.Windows.Controls.Primitives.Popup.IsOpenProperty,
                    new Binding("IsDropDownOpen")
                    {
                        RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
                    });
                // The popup is placed under the combo itself and bound to its actual width.
                popup.SetBinding(
                    System.Windows.Controls.Primitives.Popup.PlacementTargetProperty,
                    new Binding
                    {
                        RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
                    });
                popup.SetBinding(
                    FrameworkElement.WidthProperty,
                    new Binding("ActualWidth")
                    {
                        RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
                    });

                var dropDownBorder = new FrameworkElementFactory(typeof(Border));
                dropDownBorder.SetValue(Border.BackgroundProperty, new System.Windows.TemplateBindingExtension(Control.BackgroundProperty));
                dropDownBorder.SetValue(Border.BorderBrushProperty, new System.Windows.TemplateBindingExtension(Control.BorderBrushProperty));
                dropDownBorder.SetValue(Border.BorderThicknessProperty, new Thickness(1));

                var itemsScrollViewer = new FrameworkElementFactory(typeof(ScrollViewer));
                itemsScrollViewer.SetValue(FrameworkElement.MarginProperty, new Thickness(0));
                itemsScrollViewer.SetValue(UIElement.SnapsToDevicePixelsProperty, true);

                // The ItemsPresenter is where the combo generates its items; without it the
                // dropdown would be empty.
                var itemsPresenter = new FrameworkElementFactory(typeof(ItemsPresenter));
                itemsScrollViewer.AppendChild(itemsPresenter);
                dropDownBorder.AppendChild(itemsScrollViewer);
                popup.AppendChild(dropDownBorder);
                grid.AppendChild(popup);

                var template = new ControlTemplate(typeof(ComboBox));
                template.VisualTree = grid;
                return template;
            }

            /// <summary>
            /// The item border binds its Background and Foreground to the item, so the highlighted
            /// and selected triggers in the item style recolor it.
            /// </summary>
            private static ControlTemplate BuildComboBoxItemTemplate()
            {
                var border = new FrameworkElementFactory(typeof(Border));
                border.SetValue(Border.BackgroundProperty, new System.Windows.TemplateBindingExtension(Control.BackgroundProperty));
                border.SetValue(Border.BorderBrushProperty, new System.Windows.TemplateBindingExtension(Control.BorderBrushProperty));
                border.SetValue(Border.BorderThicknessProperty, new System.Windows.TemplateBindingExtension(Control.BorderThicknessProperty));
                border.SetValue(Border.PaddingProperty, new System.Windows.TemplateBindingExtension(Control.PaddingProperty));

                var content = new FrameworkElementFactory(typeof(ContentPresenter));
                content.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Stretch);
                content.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
                content.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);

                border.AppendChild(content);

                var template = new ControlTemplate(typeof(ComboBoxItem));
                template.VisualTree = border;
                return template;
            }

            /// <summary>
            /// Small dark text box used for the thickness column.
            /// </summary>
            private static TextBox BuildSmallTextBox(string value)
            {
                return new TextBox
                {
                    Width = 44,
                    Height = 24,
                    FontSize = 11,
                    Text = value,
                    Background = new SolidColorBrush(ColorExtensions.ToMediaColor(System.Drawing.Color.FromArgb(255, 52, 52, 54))),
                    BorderBrush = new SolidColorBrush(ColorExtensions.ToMediaColor(System.Drawing.Color.FromArgb(255, 78, 78, 80))),
                    Foreground = new SolidColorBrush(ColorExtensions.ToMediaColor(System.Drawing.Color.FromArgb(255, 235, 235, 235))),
                    Padding = new Thickness(4, 2, 4, 2)
                };
            }

            /// <summary>
            /// Dark button wired to the given click handler.
            /// </summary>
            private static Button BuildButton(string text, System.Windows.RoutedEventHandler onClick)
            {
                var button = new Button
                {
                    Content = text,
                    Height = 26,
                    MinWidth = 90,
                    FontSize = 11,
                    Padding = new Thickness(8, 0, 8, 0),
                    Background = new SolidColorBrush(ColorExtensions.ToMediaColor(System.Drawing.Color.FromArgb(255, 56, 56, 58))),
                    BorderBrush = new SolidColorBrush(ColorExtensions.ToMediaColor(System.Drawing.Color.FromArgb(255, 80, 80, 82))),
                    Foreground = new SolidColorBrush(ColorExtensions.ToMediaColor(System.Drawing.Color.FromArgb(255, 235, 235, 235)))
                };
                button.Click += onClick;
                return button;
            }
        }
    }
}
