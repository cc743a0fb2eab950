/*
 * Builds a Rhino panel where the user picks one Brep or Extrusion piece, attaches ordered
 * reinforcement rules to its faces, previews the rule curves in the viewport through a display
 * conduit, and bakes them as curves on a dedicated layer. Shared state ties the handlers together:
 * `_selectedPieceId` gates every action, `_rules` holds the editable rows for that piece only, and
 * `_rulesByPiece` keeps per-piece snapshots. Every rule edit, reorder, add or delete first
 * re-snapshots `_rules` into `_rulesByPiece` and writes the whole state as JSON into the document
 * strings, then rebuilds the preview. Preview and bake call the same geometry builder, so baked
 * curves match what the conduit draws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Text.Json;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using RhinoColor = System.Drawing.Color;
using NorviLin.UI.Windows;

namespace NorviLin.UI.Panels
{
    [System.Runtime.InteropServices.Guid("E6BD79BF-0A1E-45DC-B46B-7556355CF4C6")]
    public partial class CalsavexArmaduraPanel : UserControl
    {
        #region Constants
        public const string PanelTitle = "Calsavex-Armadura";
        public static Guid PanelId { get; } = new Guid("5B83085A-6A6F-4FD7-B0B9-CD6DE92F8F56");
        /// <summary>
        /// Document string key under which the whole panel state JSON is stored and read back.
        /// </summary>
        private const string ArmaduraDocKey = "CalsavexArmadura.Panel.State";
        /// <summary>
        /// Looked up by full path in `EnsureLayer` and created at top level when absent; every
        /// baked curve goes here.
        /// </summary>
        private const string BakeLayerName = "_CALSAVEX_ARMADURA";
        /// <summary>
        /// Algorithm names are compared case-insensitively in `IsAlgorithm`; only
        /// `AlgorithmDistribuir` on the "Estribo" type changes geometry, and every other
        /// combination falls through to the simple symbolic shapes.
        /// </summary>
        private const string AlgorithmDistribuir = "Distribuir";
        private const string AlgorithmSimple = "Simple";
        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };
        #endregion

        /// <summary>
        /// The first entry is the default type for new rules. The preview switch and the conduit
        /// colours match "Barra" and "Refuerzo" as exact, case-sensitive strings.
        /// </summary>
        public ObservableCollection<string> AvailableTypes { get; } = new() { "Estribo", "Barra", "Refuerzo" };
        /// <summary>
        /// Rows of the currently selected piece only, bound to the grid; `OnRulesCollectionChanged`
        /// attaches each row's PropertyChanged so that cell edits are saved and previewed.
        /// </summary>
        private readonly ObservableCollection<ArmaduraRuleRow> _rules = new();
        /// <summary>
        /// Per-piece snapshots keyed by object id; the entry for the current piece is replaced
        /// wholesale on each save, and entries for deleted objects are dropped by
        /// `CleanupOrphanRecords`.
        /// </summary>
        private readonly Dictionary<Guid, List<ArmaduraRulePersistRow>> _rulesByPiece = new();
        /// <summary>
        /// Type-to-algorithm map with case-insensitive keys, so "estribo" and "Estribo" share one
        /// entry.
        /// </summary>
        private readonly Dictionary<string, string> _algorithmsByType = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One conduit instance is reused for the panel's lifetime; its contents are rebuilt on
        /// every refresh and it is enabled only when a valid piece is being previewed.
        /// </summary>
        private readonly ArmaduraPreviewConduit _previewConduit = new();
        /// <summary>
        /// `Guid.Empty` means no piece is selected; saving, adding rules and baking all refuse to
        /// run in that state.
        /// </summary>
        private Guid _selectedPieceId = Guid.Empty;

        /// <summary>
        /// At construction `_rules` is still empty, so no row handlers exist yet;
        /// `UpdateButtonStates` starts with every piece- and rule-dependent button disabled.
        /// </summary>
        public CalsavexArmaduraPanel()
        {
            InitializeComponent();
            DataContext = this;
            RulesGrid.ItemsSource = _rules;
            TypeColumn.ItemsSource = AvailableTypes;
            ResetDefaultAlgorithms();

            _rules.CollectionChanged += OnRulesCollectionChanged;
            Loaded += OnPanelLoaded;
            Unloaded += OnPanelUnloaded;
            UpdateButtonStates();
        }

        #region UI event handlers

        /// <summary>
        /// Every load rebuilds the panel from the active document, which also leaves no piece
        /// selected until the user picks one.
        /// </summary>
        private void OnPanelLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            LoadPanelStateFromDocument();
            RefreshPreview();
        }

        /// <summary>
        /// Turns the conduit off so nothing stays drawn after the panel goes away, and detaches the
        /// collection handler.
        /// </summary>
        private void OnPanelUnloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            DisablePreview();
            _rules.CollectionChanged -= OnRulesCollectionChanged;
        }

        private void OnSelectPieceClick(object sender, System.Windows.RoutedEventArgs e)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                SetStatus("No hay documento activo.");
                return;
            }

            var getObj = new GetObject();
            getObj.SetCommandPrompt("Selecciona la pieza para armar");
            // Only Brep and Extrusion objects can be picked, which matches the two geometry kinds
            // `TryGetBrep` can turn into a Brep.
            getObj.GeometryFilter = Rhino.DocObjects.ObjectType.Brep | Rhino.DocObjects.ObjectType.Extrusion;
            getObj.SubObjectSelect = false;
            getObj.EnablePreSelect(true, true);
            // Both the get result and the command result must succeed; Escape or any other outcome
            // counts as a cancel.
            if (getObj.Get() != GetResult.Object || getObj.CommandResult() != Rhino.Commands.Result.Success)
            {
                SetStatus("Seleccion cancelada.");
                return;
            }

            var obj = getObj.Object(0)?.Object();
            if (obj == null)
            {
                SetStatus("No se pudo leer la seleccion.");
                return;
            }

            SetSelectedPiece(obj);
        }

        private void OnClearPieceClick(object sender, System.Windows.RoutedEventArgs e)
        {
            ClearSelectedPiece();
            SetStatus("Pieza quitada.");
        }

        /// <summary>
        /// A new row takes its defaults from `ArmaduraRuleRow` (8 mm, 20 cm, 3 cm) and the first
        /// available type. Adding it raises CollectionChanged, not PropertyChanged, so save and
        /// preview are called here explicitly.
        /// </summary>
        private void OnAddRuleClick(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_selectedPieceId == Guid.Empty)
            {
                SetStatus("Primero selecciona una pieza.");
                return;
            }

            var picked = PickFaceFromSelectedPiece();
            if (!picked.HasValue)
            {
                SetStatus("Seleccion de cara cancelada.");
                return;
            }

            var row = new ArmaduraRuleRow
            {
                FaceIndex = picked.Value.FaceIndex,
                FaceLabel = picked.Value.FaceLabel,
                Type = AvailableTypes.First()
            };

            _rules.Add(row);
            RulesGrid.SelectedItem = row;
            SaveRulesForSelectedPiece();
            RefreshPreview();
            SetStatus($"Regla anadida en {picked.Value.FaceLabel}.");
        }

        /// <summary>
        /// Returns the picked face index and its label, or null when there is no document, the
        /// piece is gone, or the pick is cancelled.
        /// </summary>
        private (int FaceIndex, string FaceLabel)? PickFaceFromSelectedPiece()
        {
            var doc = RhinoDoc.ActiveDoc;
            var owner = doc?.Objects.FindId(_selectedPieceId);
            if (doc == null || owner == null || owner.IsDeleted)
                return null;

            var getFace = new GetObject();
            getFace.SetCommandPrompt("Selecciona una cara de la pieza");
            getFace.GeometryFilter = Rhino.DocObjects.ObjectType.Surface;
            getFace.SubObjectSelect = true;
            getFace.EnablePreSelect(true, true);
            // Keeps the current selection when the face pick starts, instead of clearing it.
            getFace.DeselectAllBeforePostSelect = false;
            // Accepts only Brep faces of the selected piece, so a face picked on any other object
            // is rejected inside the picker.
            getFace.SetCustomGeometryFilter((rhObj, _, componentIndex) =>
                rhObj != null &&
                rhObj.Id == _selectedPieceId &&
                componentIndex.ComponentIndexType == ComponentIndexType.BrepFace &&
                componentIndex.Index >= 0);

            if (getFace.Get() != GetResult.Object || getFace.CommandResult() != Rhino.Commands.Result.Success)
                return null;

            // The component index is checked again after the pick, because the label and the
            // stored rule both depend on a real face index.
            var hit = getFace.Object(0)?.GeometryComponentIndex;
            if (hit == null || hit.Value.ComponentIndexType != ComponentIndexType.BrepFace || hit.Value.Index < 0)
                return null;

            return (hit.Value.Index, BuildFaceLabel(owner, hit.Value.Index));
        }

        /// <summary>
        /// The id is set before `LoadRulesForSelectedPiece`, which reads it. Rules of the previous
        /// piece are not saved here; every edit has already saved them.
        /// </summary>
        private void SetSelectedPiece(RhinoObject obj)
        {
            _selectedPieceId = obj.Id;
            SelectedPieceTextBox.Text = GetObjectLabel(obj);
            PreviewHintTextBlock.Text = "Pieza capturada. Agrega reglas por cara.";
            LoadRulesForSelectedPiece();
            RefreshPreview();
            UpdateButtonStates();
            SetStatus($"Pieza seleccionada: {SelectedPieceTextBox.Text}.");
        }

        /// <summary>
        /// `_rulesByPiece` is left untouched, so picking the same piece again restores its rules.
        /// </summary>
        private void ClearSelectedPiece()
        {
            _selectedPieceId = Guid.Empty;
            _rules.Clear();
            RulesGrid.SelectedItem = null;
            SelectedPieceTextBox.Text = string.Empty;
            PreviewHintTextBlock.Text = "Previsualizacion en viewport Rhino";
            DisablePreview();
            UpdateButtonStates();
        }

        /// <summary>
        /// Falls back to the first 8 hex digits of the id in "N" format (no hyphens) when the
        /// object has no name.
        /// </summary>
        private static string GetObjectLabel(RhinoObject obj)
        {
            if (!string.IsNullOrWhiteSpace(obj.Name))
                return obj.Name.Trim();
            return obj.Id.ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// The index shown is 1-based. For example, face index 2 with normal (0,0,-1) becomes "Cara
        /// 3 (Bottom)"; if the normal cannot be unitized, the label is just "Cara 3".
        /// </summary>
        private static string BuildFaceLabel(RhinoObject owner, int faceIndex)
        {
            string dir = string.Empty;
            if (TryGetBrep(owner, out var brep) && faceIndex >= 0 && faceIndex < brep.Faces.Count)
            {
                var n = GetFaceNormal(brep.Faces[faceIndex]);
                if (n.IsValid && n.Unitize())
                    dir = GuessCardinalDirection(n);
            }

            return string.IsNullOrWhiteSpace(dir) ? $"Cara {faceIndex + 1}" : $"Cara {faceIndex + 1} ({dir})";
        }

        /// <summary>
        /// Picks the world axis with the largest absolute component, with ties going to Z, then X.
        /// For normal (0.6, 0.8, 0): az 0 loses, ax 0.6 &lt; ay 0.8, so the result is "Front". A
        /// zero component counts as the positive side.
        /// </summary>
        private static string GuessCardinalDirection(Vector3d normal)
        {
            var ax = Math.Abs(normal * Vector3d.XAxis);
            var ay = Math.Abs(normal * Vector3d.YAxis);
            var az = Math.Abs(normal * Vector3d.ZAxis);

            if (az >= ax && az >= ay)
                return normal.Z >= 0.0 ? "Top" : "Bottom";
            if (ax >= ay)
                return normal.X >= 0.0 ? "Right" : "Left";
            return normal.Y >= 0.0 ? "Front" : "Back";
        }

        /// <summary>
        /// Row order matters because preview, bake and the persisted list all follow `_rules`
        /// order. `idx &lt;= 0` covers both the top row and a row that is not found (-1).
        /// </summary>
        private void OnMoveUpRuleClick(object sender, System.Windows.RoutedEventArgs e)
        {
            if (RulesGrid.SelectedItem is not ArmaduraRuleRow row)
                return;
            int idx = _rules.IndexOf(row);
            if (idx <= 0)
                return;

            _rules.Move(idx, idx - 1);
            RulesGrid.SelectedItem = row;
            SaveRulesForSelectedPiece();
            RefreshPreview();
        }

        private void OnMoveDownRuleClick(object sender, System.Windows.RoutedEventArgs e)
        {
            if (RulesGrid.SelectedItem is not ArmaduraRuleRow row)
                return;
            int idx = _rules.IndexOf(row);
            // Stops at the last row and also when the row is not found.
            if (idx < 0 || idx >= _rules.Count - 1)
                return;

            _rules.Move(idx, idx + 1);
            RulesGrid.SelectedItem = row;
            SaveRulesForSelectedPiece();
            RefreshPreview();
        }

        /// <summary>
        /// The copy gets every editable field but is a separate row. It is inserted directly after
        /// the source, or appended when the source is last, which lands in the same place.
        /// </summary>
        private void OnDuplicateRuleClick(object sender, System.Windows.RoutedEventArgs e)
        {
            if (RulesGrid.SelectedItem is not ArmaduraRuleRow src)
                return;

            var copy = new ArmaduraRuleRow
            {
                FaceIndex = src.FaceIndex,
                FaceLabel = src.FaceLabel,
                Type = src.Type,
                DiameterMm = src.DiameterMm,
                SpacingCm = src.SpacingCm,
                CoverLevelCm = src.CoverLevelCm
            };

            int idx = _rules.IndexOf(src);
            if (idx < 0 || idx >= _rules.Count - 1)
                _rules.Add(copy);
            else
                _rules.Insert(idx + 1, copy);

            RulesGrid.SelectedItem = copy;
            SaveRulesForSelectedPiece();
            RefreshPreview();
        }

        private void OnDeleteRuleClick(object sender, System.Windows.RoutedEventArgs e)
        {
            if (RulesGrid.SelectedItem is not ArmaduraRuleRow row)
                return;
            _rules.Remove(row);
            SaveRulesForSelectedPiece();
            RefreshPreview();
            SetStatus("Regla eliminada.");
        }

        /// <summary>
        /// Needs a piece and at least one rule; the preview checkbox does not matter, because
        /// `BakeRules` builds its own geometry.
        /// </summary>
        private void OnBakeClick(object sender, System.Windows.RoutedEventArgs e)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                SetStatus("No hay documento activo.");
                return;
            }
            if (_selectedPieceId == Guid.Empty || _rules.Count == 0)
            {
                SetStatus("No hay reglas para Bake.");
                return;
            }

            int baked = BakeRules(doc);
            SetStatus(baked > 0 ? $"Bake completado: {baked} curva(s)." : "Bake sin resultados.");
        }

        /// <summary>
        /// The dialog receives the current map. On OK the map is cleared and refilled from
        /// `dialog.Algorithms`, so any type the dialog omits loses its entry and `IsAlgorithm`
        /// returns false for it.
        /// </summary>
        private void OnConfigClick(object sender, System.Windows.RoutedEventArgs e)
        {
            var dialog = new ArmaduraAlgorithmConfigWindow(AvailableTypes, _algorithmsByType)
            {
                Owner = System.Windows.Window.GetWindow(this)
            };
            if (dialog.ShowDialog() != true)
                return;

            _algorithmsByType.Clear();
            foreach (var kvp in dialog.Algorithms)
                _algorithmsByType[kvp.Key] = kvp.Value;

            // Saved even when no piece is selected, because the algorithms are document-wide
            // rather than per piece.
            SavePanelStateToDocument(RhinoDoc.ActiveDoc);
            RefreshPreview();
            SetStatus("Configuracion de algoritmos actualizada.");
        }

        private void OnPreviewCheckChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            RefreshPreview();
        }

        private void OnRulesSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateButtonStates();
        }

        private void OnPanelPreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Focus();
            // A click anywhere outside the grid's visual subtree drops the rule selection, which
            // disables the per-row buttons.
            if (e.OriginalSource is System.Windows.DependencyObject source && !IsDescendantOf(source, RulesGrid))
                ClearGridSelection();
        }

        private void OnPanelPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
                return;

            ClearGridSelection();
            e.Handled = true;
        }

        /// <summary>
        /// The edited value is not yet pushed into the row when this event fires. Deferring to
        /// Background priority lets the binding commit first, so save and preview see the new
        /// value.
        /// </summary>
        private void OnRulesGridCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                SaveRulesForSelectedPiece();
                RefreshPreview();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Detaching from removed rows and attaching to added ones keeps each row in the list wired
        /// to exactly one save-and-preview handler.
        /// </summary>
        private void OnRulesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (var row in e.OldItems.OfType<ArmaduraRuleRow>())
                    row.PropertyChanged -= OnRulePropertyChanged;
            }
            if (e.NewItems != null)
            {
                foreach (var row in e.NewItems.OfType<ArmaduraRuleRow>())
                    row.PropertyChanged += OnRulePropertyChanged;
            }
            UpdateButtonStates();
        }

        /// <summary>
        /// Any row property change re-snapshots all rules and redraws. The row setters raise this
        /// only for real changes.
        /// </summary>
        private void OnRulePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            SaveRulesForSelectedPiece();
            RefreshPreview();
        }
        #endregion

        #region UI helpers
        private void UpdateButtonStates()
        {
            bool hasPiece = _selectedPieceId != Guid.Empty;
            bool hasRules = _rules.Count > 0;
            bool hasSelectedRule = RulesGrid.SelectedItem is ArmaduraRuleRow;

            ClearPieceButton.IsEnabled = hasPiece;
            AddRuleButton.IsEnabled = hasPiece;
            BakeButton.IsEnabled = hasPiece && hasRules;
            MoveUpRuleButton.IsEnabled = hasSelectedRule;
            MoveDownRuleButton.IsEnabled = hasSelectedRule;
            DuplicateRuleButton.IsEnabled = hasSelectedRule;
            DeleteRuleButton.IsEnabled = hasSelectedRule;
        }

        /// <summary>
        /// Cell selection and row selection are both cleared, because the grid can hold either.
        /// </summary>
        private void ClearGridSelection()
        {
            RulesGrid.UnselectAllCells();
            RulesGrid.UnselectAll();
            RulesGrid.SelectedItem = null;
            UpdateButtonStates();
        }

        /// <summary>
        /// Walks up the visual tree from `source`, stopping at the root (null parent). It returns
        /// true when `parent` itself is reached.
        /// </summary>
        private static bool IsDescendantOf(System.Windows.DependencyObject source, System.Windows.DependencyObject parent)
        {
            var current = source;
            while (current != null)
            {
                if (ReferenceEquals(current, parent))
                    return true;
                current = System.Windows.Media.VisualTreeHelper.GetParent(current);
            }

            return false;
        }
        #endregion

        #region Preview
        /// <summary>
        /// Conduit contents are cleared first, so every exit path leaves no stale geometry. The
        /// preview is disabled when there is no document, the checkbox is off, no piece is
        /// selected, or the piece is deleted or not a Brep.
        /// </summary>
        private void RefreshPreview()
        {
            _previewConduit.Rules.Clear();
            _previewConduit.PieceBrep = null;

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null || PreviewCheckBox.IsChecked != true || _selectedPieceId == Guid.Empty)
            {
                DisablePreview();
                doc?.Views.Redraw();
                return;
            }

            var pieceObj = doc.Objects.FindId(_selectedPieceId);
            if (pieceObj == null || pieceObj.IsDeleted || !TryGetBrep(pieceObj, out var pieceBrep))
            {
                DisablePreview();
                doc.Views.Redraw();
                return;
            }

            // The conduit holds a duplicate, so what it draws is not the document object's own
            // geometry.
            _previewConduit.PieceBrep = pieceBrep.DuplicateBrep();
            _previewConduit.Rules.AddRange(BuildPreviewRules(doc, pieceBrep));
            _previewConduit.Enabled = true;
            doc.Views.Redraw();
        }

        private void DisablePreview()
        {
            _previewConduit.Rules.Clear();
            _previewConduit.PieceBrep = null;
            if (_previewConduit.Enabled)
                _previewConduit.Enabled = false;

            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        /// <summary>
        /// Keeps rule order, and silently skips rules whose geometry cannot be built.
        /// </summary>
        private List<PreviewRuleGeometry> BuildPreviewRules(RhinoDoc doc, Brep brep)
        {
            var previewRules = new List<PreviewRuleGeometry>();
            foreach (var rule in _rules)
            {
                var preview = BuildRuleGeometry(doc, brep, rule);
                if (preview != null)
                    previewRules.Add(preview);
            }
            return previewRules;
        }

        /// <summary>
        /// A stored face index can exceed the current face count if the piece's topology has
        /// changed; such rules produce nothing.
        /// </summary>
        private PreviewRuleGeometry? BuildRuleGeometry(RhinoDoc doc, Brep brep, ArmaduraRuleRow rule)
        {
            if (rule.FaceIndex < 0 || rule.FaceIndex >= brep.Faces.Count)
                return null;

            var face = brep.Faces[rule.FaceIndex];
            var facePlane = BuildFacePlane(face);
            if (!facePlane.IsValid)
                return null;

            // Only "Estribo" with the Distribuir algorithm produces real cross-sections. Every
            // other type or algorithm gets a symbolic shape centred on the face.
            if (IsAlgorithm(rule.Type, AlgorithmDistribuir) && rule.Type.Equals("Estribo", StringComparison.OrdinalIgnoreCase))
                return BuildDistributedStirrupGeometry(doc, brep, face, facePlane, rule);

            var extents = GetFaceExtentsOnPlane(face, facePlane);
            if (extents.U <= RhinoMath.ZeroTolerance || extents.V <= RhinoMath.ZeroTolerance)
                return null;

            double cmToModel = RhinoMath.UnitScale(UnitSystem.Centimeters, doc.ModelUnitSystem);
            double mmToModel = RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
            // Offset into the piece is the cover plus 20% of the diameter. With a model in
            // millimetres, 3 cm cover and an 8 mm bar give 30 + 1.6 = 31.6 units. Negative inputs
            // are treated as 0.
            double lift = Math.Max(0.0, rule.CoverLevelCm) * cmToModel + Math.Max(0.0, rule.DiameterMm) * mmToModel * 0.2;

            var plane = new Plane(facePlane);
            // The plane moves against the face normal, that is, to the side opposite the normal.
            plane.Origin = plane.Origin - plane.ZAxis * lift;

            // The margin is 12% of the shorter extent, and width and height never fall below 25%
            // of their extent. For U=100, V=40: margin 4.8, width 90.4, height 30.4.
            double margin = Math.Min(extents.U, extents.V) * 0.12;
            double width = Math.Max(extents.U - margin * 2.0, extents.U * 0.25);
            double height = Math.Max(extents.V - margin * 2.0, extents.V * 0.25);
            var result = new PreviewRuleGeometry { Type = rule.Type };

            // Matches exact strings. "Barra" is one line along the plane X axis through the
            // centre, "Refuerzo" is the two diagonals, and anything else, including "Estribo"
            // under the simple algorithm, is a closed rectangle.
            switch (rule.Type)
            {
                case "Barra":
                    result.Curves.Add(new LineCurve(plane.PointAt(-width * 0.5, 0.0), plane.PointAt(width * 0.5, 0.0)));
                    break;
                case "Refuerzo":
                    result.Curves.Add(new LineCurve(plane.PointAt(-width * 0.5, -height * 0.5), plane.PointAt(width * 0.5, height * 0.5)));
                    result.Curves.Add(new LineCurve(plane.PointAt(-width * 0.5, height * 0.5), plane.PointAt(width * 0.5, -height * 0.5)));
                    break;
                default:
                    var rect = new Rectangle3d(plane, new Interval(-width * 0.5, width * 0.5), new Interval(-height * 0.5, height * 0.5));
                    result.Curves.Add(rect.ToNurbsCurve());
                    break;
            }

            return result;
        }

        /// <summary>
        /// Steps section planes from the face into the piece along the reversed normal and collects
        /// the Brep/plane intersection curves at each step. Returns null when no section yields a
        /// usable curve.
        /// </summary>
        private PreviewRuleGeometry? BuildDistributedStirrupGeometry(
            RhinoDoc doc,
            Brep brep,
            BrepFace face,
            Plane facePlane,
            ArmaduraRuleRow rule)
        {
            var dir = -facePlane.ZAxis;
            if (!dir.Unitize())
                return null;

            double cmToModel = RhinoMath.UnitScale(UnitSystem.Centimeters, doc.ModelUnitSystem);
            double mmToModel = RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
            double lift = Math.Max(0.0, rule.CoverLevelCm) * cmToModel + Math.Max(0.0, rule.DiameterMm) * mmToModel * 0.2;
            // The lower bound of 10× the model tolerance keeps a zero spacing from producing an
            // unbounded section count.
            double spacing = Math.Max(doc.ModelAbsoluteTolerance * 10.0, rule.SpacingCm * cmToModel);

            var start = facePlane.Origin + dir * lift;
            double maxDepth = GetMaxDepthAlongDirection(brep, facePlane.Origin, dir);
            // `endDepth` never drops below `lift`, so `totalLength` is never negative. With
            // maxDepth 50 and lift 31.6: endDepth = max(31.6, 18.4) = 31.6, totalLength 0, and the
            // method returns null.
            double endDepth = Math.Max(lift, maxDepth - lift);
            double totalLength = endDepth - lift;
            if (totalLength <= doc.ModelAbsoluteTolerance)
                return null;

            var end = facePlane.Origin + dir * endDepth;
            // Both ends are included and the sections are spread evenly, so the real gap is
            // totalLength / floor(totalLength / spacing), never less than spacing. For length 95
            // and spacing 20: count 5, gap 23.75. When length is less than spacing, count is 1.
            int count = Math.Max(1, (int)Math.Floor(totalLength / spacing) + 1);
            var result = new PreviewRuleGeometry { Type = rule.Type };

            for (int i = 0; i < count; i++)
            {
                // A single section is placed at mid-depth rather than at the start.
                double t = count == 1 ? 0.5 : i / (double)(count - 1);
                var point = start + (end - start) * t;
                var cutPlane = new Plane(point, dir);
                if (!cutPlane.IsValid)
                    continue;

                // Only the intersection curves are used; intersection points are discarded.
                if (!Rhino.Geometry.Intersect.Intersection.BrepPlane(brep, cutPlane, doc.ModelAbsoluteTolerance, out var section, out _))
                    continue;

                // Null, invalid and tolerance-short curves are dropped, and the kept ones are
                // duplicated before they are stored in the preview.
                foreach (var curve in section.Where(c => c != null && c.IsValid && c.GetLength() > doc.ModelAbsoluteTolerance))
                    result.Curves.Add(curve.DuplicateCurve());
            }

            return result.Curves.Count > 0 ? result : null;
        }
        #endregion

        #region Bake
        /// <summary>
        /// Geometry is rebuilt from the current rules, not taken from the conduit, so baking works
        /// with the preview off. Returns the number of curves the document accepted.
        /// </summary>
        private int BakeRules(RhinoDoc doc)
        {
            var pieceObj = doc.Objects.FindId(_selectedPieceId);
            if (pieceObj == null || !TryGetBrep(pieceObj, out var brep))
                return 0;

            // The layer colour and the per-object colour are the same value.
            int layerIndex = EnsureLayer(doc, BakeLayerName, RhinoColor.FromArgb(0, 170, 255));
            int baked = 0;
            var previews = BuildPreviewRules(doc, brep);
            foreach (var preview in previews)
            {
                foreach (var curve in preview.Curves)
                {
                    var atts = new ObjectAttributes
                    {
                        LayerIndex = layerIndex,
                        ColorSource = ObjectColorSource.ColorFromObject,
                        ObjectColor = RhinoColor.FromArgb(0, 170, 255),
                        Name = "ARM_" + GetObjectLabel(pieceObj)
                    };
                    // Each baked curve records the piece id in "D" format and the rule type as
                    // user strings.
                    atts.SetUserString("CALSAVEX_ARM_PIECE", _selectedPieceId.ToString("D"));
                    atts.SetUserString("CALSAVEX_ARM_TYPE", preview.Type);

                    if (doc.Objects.AddCurve(curve, atts) != Guid.Empty)
                        baked++;
                }
            }

            doc.Views.Redraw();
            return baked;
        }
        #endregion

        #region Geometry helpers
        /// <summary>
        /// Uses the centre of the surface's parameter domain, not of the trimmed face. The normal
        /// is flipped for reversed faces so it follows the face orientation. Returns `Plane.Unset`
        /// when the normal cannot be unitized.
        /// </summary>
        private static Plane BuildFacePlane(BrepFace face)
        {
            double u = (face.Domain(0).Min + face.Domain(0).Max) * 0.5;
            double v = (face.Domain(1).Min + face.Domain(1).Max) * 0.5;
            var point = face.PointAt(u, v);
            var normal = face.NormalAt(u, v);
            if (face.OrientationIsReversed)
                normal.Reverse();
            if (!normal.IsValid || !normal.Unitize())
                return Plane.Unset;
            return new Plane(point, normal);
        }

        /// <summary>
        /// Same point and orientation rule as `BuildFacePlane`, but the vector is not unitized;
        /// callers do that.
        /// </summary>
        private static Vector3d GetFaceNormal(BrepFace face)
        {
            double u = (face.Domain(0).Min + face.Domain(0).Max) * 0.5;
            double v = (face.Domain(1).Min + face.Domain(1).Max) * 0.5;
            var n = face.NormalAt(u, v);
            if (face.OrientationIsReversed)
                n.Reverse();
            return n;
        }

        /// <summary>
        /// Projects the four domain corner points onto the plane and returns the span of their
        /// plane coordinates. `Plane(point, normal)` chooses its own X axis, so for a 2×1 face U
        /// may be either 2 or 1.
        /// </summary>
        private static (double U, double V) GetFaceExtentsOnPlane(BrepFace face, Plane plane)
        {
            var points = new[]
            {
                face.PointAt(face.Domain(0).Min, face.Domain(1).Min),
                face.PointAt(face.Domain(0).Max, face.Domain(1).Min),
                face.PointAt(face.Domain(0).Max, face.Domain(1).Max),
                face.PointAt(face.Domain(0).Min, face.Domain(1).Max),
            };

            var us = new List<double>();
            var vs = new List<double>();
            foreach (var pt in points)
            {
                plane.ClosestParameter(pt, out double pu, out double pv);
                us.Add(pu);
                vs.Add(pv);
            }

            return (us.Max() - us.Min(), vs.Max() - vs.Min());
        }

        /// <summary>
        /// A Brep is returned as the document's own geometry instance; an Extrusion is converted
        /// into a new Brep.
        /// </summary>
        private static bool TryGetBrep(RhinoObject obj, out Brep brep)
        {
            brep = null!;
            if (obj.Geometry is Brep b)
            {
                brep = b;
                return true;
            }
            if (obj.Geometry is Extrusion e)
            {
                brep = e.ToBrep();
                return brep != null;
            }
            return false;
        }

        #endregion

        #region Persistence
        /// <summary>
        /// Copies row values into persist rows, so later edits to `_rules` do not alter the
        /// snapshot. Each call also rewrites the whole document string.
        /// </summary>
        private void SaveRulesForSelectedPiece()
        {
            if (_selectedPieceId == Guid.Empty)
                return;
            _rulesByPiece[_selectedPieceId] = _rules.Select(row => new ArmaduraRulePersistRow
            {
                FaceIndex = row.FaceIndex,
                FaceLabel = row.FaceLabel,
                Type = row.Type,
                DiameterMm = row.DiameterMm,
                SpacingCm = row.SpacingCm,
                CoverLevelCm = row.CoverLevelCm
            }).ToList();

            SavePanelStateToDocument(RhinoDoc.ActiveDoc);
        }

        /// <summary>
        /// Builds fresh rows from the snapshot; a blank stored type becomes "Estribo".
        /// </summary>
        private void LoadRulesForSelectedPiece()
        {
            _rules.Clear();
            if (_selectedPieceId == Guid.Empty || !_rulesByPiece.TryGetValue(_selectedPieceId, out var rows))
                return;

            foreach (var row in rows)
            {
                _rules.Add(new ArmaduraRuleRow
                {
                    FaceIndex = row.FaceIndex,
                    FaceLabel = row.FaceLabel,
                    Type = string.IsNullOrWhiteSpace(row.Type) ? "Estribo" : row.Type,
                    DiameterMm = row.DiameterMm,
                    SpacingCm = row.SpacingCm,
                    CoverLevelCm = row.CoverLevelCm
                });
            }
        }

        /// <summary>
        /// Orphan entries are removed before serializing, so records of deleted pieces are also
        /// dropped from the stored JSON. Piece keys are written as "D"-format strings. Any failure
        /// is swallowed and the in-memory state stays as it was.
        /// </summary>
        private void SavePanelStateToDocument(RhinoDoc? doc)
        {
            if (doc == null)
                return;
            try
            {
                CleanupOrphanRecords(doc);
                var state = new ArmaduraPanelPersistState
                {
                    RulesByPiece = _rulesByPiece.ToDictionary(pair => pair.Key.ToString("D"), pair => pair.Value),
                    AlgorithmsByType = new Dictionary<string, string>(_algorithmsByType, StringComparer.OrdinalIgnoreCase)
                };
                var json = JsonSerializer.Serialize(state, JsonOptions);
                doc.Strings.SetString(ArmaduraDocKey, json);
            }
            catch
            {
                // Ignore persistence errors.
            }
        }

        /// <summary>
        /// Resets every piece of in-memory state and the algorithm defaults before reading, so a
        /// document without stored state starts clean. A parse failure leaves no rules and the
        /// default algorithms.
        /// </summary>
        private void LoadPanelStateFromDocument()
        {
            DisablePreview();
            _selectedPieceId = Guid.Empty;
            _rules.Clear();
            _rulesByPiece.Clear();
            ResetDefaultAlgorithms();
            SelectedPieceTextBox.Text = string.Empty;
            PreviewHintTextBlock.Text = "Previsualizacion en viewport Rhino";

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                UpdateButtonStates();
                return;
            }

            var json = doc.Strings.GetValue(ArmaduraDocKey);
            if (!string.IsNullOrWhiteSpace(json))
            {
                try
                {
                    LoadPersistedState(json);
                }
                catch
                {
                    _rulesByPiece.Clear();
                }
            }

            CleanupOrphanRecords(doc);
            UpdateButtonStates();
        }

        private void CleanupOrphanRecords(RhinoDoc doc)
        {
            // Keys are copied first, because removing from a dictionary while enumerating it is
            // not allowed.
            var ids = _rulesByPiece.Keys.ToList();
            foreach (var id in ids)
            {
                var obj = doc.Objects.FindId(id);
                if (obj == null || obj.IsDeleted)
                    _rulesByPiece.Remove(id);
            }
        }

        private static int EnsureLayer(RhinoDoc doc, string name, RhinoColor color)
        {
            // Looks up a top-level layer by full path and returns its index; when not found, a
            // visible, unlocked layer with the given colour is added.
            int index = doc.Layers.FindByFullPath(name, -1);
            if (index >= 0)
                return index;
            var layer = new Layer { Name = name, Color = color, IsVisible = true, IsLocked = false };
            return doc.Layers.Add(layer);
        }

        private void SetStatus(string text)
        {
            StatusTextBlock.Text = text;
        }
        #endregion

        #region Persist state helpers
        /// <summary>
        /// Grid row. The setters normalize input: a blank type becomes "Estribo" and other types
        /// are trimmed, and negative numbers clamp to 0. A change smaller than
        /// `RhinoMath.ZeroTolerance` raises no event, so it triggers no save or redraw. The
        /// defaults are 8 mm diameter, 20 cm spacing and 3 cm cover.
        /// </summary>
        private sealed class ArmaduraRuleRow : INotifyPropertyChanged
        {
            private string _type = "Estribo";
            private double _diameterMm = 8.0;
            private double _spacingCm = 20.0;
            private double _coverLevelCm = 3.0;

            public int FaceIndex { get; init; }
            public string FaceLabel { get; init; } = string.Empty;

            public string Type
            {
                get => _type;
                set
                {
                    var clean = string.IsNullOrWhiteSpace(value) ? "Estribo" : value.Trim();
                    if (_type == clean) return;
                    _type = clean;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Type)));
                }
            }

            public double DiameterMm
            {
                get => _diameterMm;
                set
                {
                    var clean = Math.Max(0.0, value);
                    if (Math.Abs(_diameterMm - clean) < RhinoMath.ZeroTolerance) return;
                    _diameterMm = clean;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DiameterMm)));
                }
            }

            public double SpacingCm
            {
                get => _spacingCm;
                set
                {
                    var clean = Math.Max(0.0, value);
                    if (Math.Abs(_spacingCm - clean) < RhinoMath.ZeroTolerance) return;
                    _spacingCm = clean;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SpacingCm)));
                }
            }

            public double CoverLevelCm
            {
                get => _coverLevelCm;
                set
                {
                    var clean = Math.Max(0.0, value);
                    if (Math.Abs(_coverLevelCm - clean) < RhinoMath.ZeroTolerance) return;
                    _coverLevelCm = clean;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CoverLevelCm)));
                }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
        }

        /// <summary>
        /// Plain settable shape for System.Text.Json. Fields missing from the JSON read back as 0,
        /// unlike the row defaults; only Type defaults to "Estribo".
        /// </summary>
        private sealed class ArmaduraRulePersistRow
        {
            public int FaceIndex { get; set; }
            public string FaceLabel { get; set; } = string.Empty;
            public string Type { get; set; } = "Estribo";
            public double DiameterMm { get; set; }
            public double SpacingCm { get; set; }
            public double CoverLevelCm { get; set; }
        }

        /// <summary>
        /// Root JSON object; RulesByPiece keys are piece ids as strings and are parsed back in
        /// `LoadRulesDictionary`.
        /// </summary>
        private sealed class ArmaduraPanelPersistState
        {
            public Dictionary<string, List<ArmaduraRulePersistRow>> RulesByPiece { get; set; } = new();
            public Dictionary<string, string> AlgorithmsByType { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        }

        private sealed class PreviewRuleGeometry
        {
            public string Type { get; init; } = string.Empty;
            public List<Curve> Curves { get; } = new();
        }

        /// <summary>
        /// Draws the piece as light wires of width 2, and every rule curve with width 3 in a colour
        /// chosen by its exact type string. "Estribo" and any unknown type are drawn green.
        /// </summary>
        private sealed class ArmaduraPreviewConduit : DisplayConduit
        {
            public List<PreviewRuleGeometry> Rules { get; } = new();
            public Brep? PieceBrep { get; set; }

            protected override void DrawOverlay(DrawEventArgs e)
            {
                if (PieceBrep != null)
                    e.Display.DrawBrepWires(PieceBrep, RhinoColor.FromArgb(255, 245, 210), 2);

                foreach (var rule in Rules)
                {
                    var color = rule.Type switch
                    {
                        "Barra" => RhinoColor.FromArgb(0, 220, 255),
                        "Refuerzo" => RhinoColor.FromArgb(255, 170, 0),
                        _ => RhinoColor.FromArgb(80, 255, 120)
                    };

                    foreach (var curve in rule.Curves)
                        e.Display.DrawCurve(curve, color, 3);
                }
            }
        }

        /// <summary>
        /// Tries the object format first. A legacy piece-to-rules map has neither property, so both
        /// dictionaries come back empty and the legacy parse is used instead. Loaded algorithms
        /// overwrite the defaults set by the caller, and `EnsureDefaultAlgorithms` then fills any
        /// type still missing.
        /// </summary>
        private void LoadPersistedState(string json)
        {
            // New format.
            var state = JsonSerializer.Deserialize<ArmaduraPanelPersistState>(json, JsonOptions);
            if (state != null && (state.RulesByPiece.Count > 0 || state.AlgorithmsByType.Count > 0))
            {
                LoadRulesDictionary(state.RulesByPiece);
                foreach (var kvp in state.AlgorithmsByType)
                    _algorithmsByType[kvp.Key] = kvp.Value;
                EnsureDefaultAlgorithms();
                return;
            }

            // Legacy format fallback (dictionary of piece -> rules).
            var legacy = JsonSerializer.Deserialize<Dictionary<string, List<ArmaduraRulePersistRow>>>(json, JsonOptions);
            if (legacy != null)
                LoadRulesDictionary(legacy);
        }

        /// <summary>
        /// Keys that are not valid Guids are skipped, and a null rule list becomes an empty one.
        /// </summary>
        private void LoadRulesDictionary(Dictionary<string, List<ArmaduraRulePersistRow>> rules)
        {
            foreach (var pair in rules)
            {
                if (!Guid.TryParse(pair.Key, out var key))
                    continue;
                _rulesByPiece[key] = pair.Value ?? new List<ArmaduraRulePersistRow>();
            }
        }

        /// <summary>
        /// Defaults: "Estribo" uses Distribuir, and "Barra" and "Refuerzo" use Simple.
        /// </summary>
        private void ResetDefaultAlgorithms()
        {
            _algorithmsByType.Clear();
            _algorithmsByType["Estribo"] = AlgorithmDistribuir;
            _algorithmsByType["Barra"] = AlgorithmSimple;
            _algorithmsByType["Refuerzo"] = AlgorithmSimple;
        }

        /// <summary>
        /// Adds entries only for types that have none, and never overwrites a loaded choice.
        /// </summary>
        private void EnsureDefaultAlgorithms()
        {
            foreach (var t in AvailableTypes)
            {
                if (!_algorithmsByType.ContainsKey(t))
                    _algorithmsByType[t] = t.Equals("Estribo", StringComparison.OrdinalIgnoreCase)
                        ? AlgorithmDistribuir
                        : AlgorithmSimple;
            }
        }

        /// <summary>
        /// A type with no map entry never matches any algorithm.
        /// </summary>
        private bool IsAlgorithm(string type, string algorithm)
        {
            return _algorithmsByType.TryGetValue(type, out var alg) &&
                   alg.Equals(algorithm, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Takes the largest projection of the eight bounding-box corners (relative to `origin`)
        /// onto `direction`, floored at 0. For a box spanning z 0..40 with origin at z=40 and
        /// direction (0,0,-1), the depth is 40.
        /// </summary>
        private static double GetMaxDepthAlongDirection(Brep brep, Point3d origin, Vector3d direction)
        {
            var bbox = brep.GetBoundingBox(true);
            if (!bbox.IsValid)
                return 0.0;

            double maxDepth = 0.0;
            foreach (var corner in bbox.GetCorners())
            {
                var diff = corner - origin;
                maxDepth = Math.Max(maxDepth, diff * direction);
            }
            return maxDepth;
        }
        #endregion
    }
}
