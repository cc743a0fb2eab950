// Stand-in for RhinoCommon (Rhino 8): Rhino.Input and Rhino.Input.Custom. Prompts answer from InputQueue and cancel when it is empty.
//
// Host hook: Rhino.Input.Custom.InputQueue holds, in order, what a user would give at Rhino's prompts:
//   InputQueue.Point(p)            a picked point (GetPoint; projected onto a constraint plane if one is set)
//   InputQueue.Objects(id, ...)    one pick of whole objects (GetObject.Get / GetMultiple)
//   InputQueue.Face(id, faceIndex) one pick of a Brep face as a sub-object
//   InputQueue.Option(name, value) a command-line option; value sets a number option or a toggle (no value flips a toggle)
//   InputQueue.Number(x)           a typed number (GetPoint with AcceptNumber)
//   InputQueue.String(s)           a typed string (RhinoGet.GetString)
//   InputQueue.Nothing()           Enter (GetResult.Nothing when the prompt accepts nothing, else Cancel)
//   InputQueue.Clear(), Count
// A prompt skips answers that do not fit it, as Rhino asks again; an empty queue is Esc (EscapeKeyPressed, Cancel).
// GetObject first takes the document's selected objects when pre-selection is on and they fit the filter; objects
// picked from the queue stay selected afterwards, as in Rhino. The queue and the documents are static (one Rhino).
using System.Globalization;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Input
{
    public enum GetResult { NoResult, Cancel, Nothing, Option, Number, Point, Object }

    public static class RhinoGet
    {
        /// <summary>
        /// The prompt is ignored in this stub, while Rhino shows it on the command line as it waits
        /// for the string.
        /// </summary>
        public static Result GetString(string prompt, bool acceptNothing, ref string outputString)
        {
            while (Custom.InputQueue.Next() is { } a)
                switch (a.Kind)
                {
                    case Custom.InputQueue.Kind.String: outputString = (string)a.Value!; return Result.Success;
                    case Custom.InputQueue.Kind.Number: outputString = ((double)a.Value!).ToString(CultureInfo.InvariantCulture); return Result.Success;
                    case Custom.InputQueue.Kind.Nothing: return acceptNothing ? Result.Nothing : Result.Cancel;
                }
            RhinoApp.PressEscape();
            return Result.Cancel;
        }
    }
}

namespace Rhino.Input.Custom
{
    public static class InputQueue
    {
        internal enum Kind { Point, Objects, Option, Number, String, Nothing }
        internal sealed record Answer(Kind Kind, object? Value = null, object? Extra = null);
        private static readonly Queue<Answer> _answers = new();
        internal static Answer? Next() => _answers.Count > 0 ? _answers.Dequeue() : null;
        public static int Count => _answers.Count;
        public static void Clear() => _answers.Clear();
        public static void Point(Point3d point) => _answers.Enqueue(new Answer(Kind.Point, point));
        public static void Objects(params Guid[] objectIds) => _answers.Enqueue(new Answer(Kind.Objects, objectIds.Select(id => (id, -1)).ToArray()));
        public static void Face(Guid objectId, int faceIndex) => _answers.Enqueue(new Answer(Kind.Objects, new[] { (objectId, faceIndex) }));
        public static void Option(string englishName, object? value = null) => _answers.Enqueue(new Answer(Kind.Option, englishName, value));
        public static void Number(double value) => _answers.Enqueue(new Answer(Kind.Number, value));
        public static void String(string value) => _answers.Enqueue(new Answer(Kind.String, value));
        public static void Nothing() => _answers.Enqueue(new Answer(Kind.Nothing));
    }

    public delegate bool GetObjectGeometryFilter(RhinoObject rhObject, GeometryBase geometry, ComponentIndex componentIndex);

    public class OptionDouble
    {
        private readonly double? _lower;
        public OptionDouble(double initialValue, bool setLowerLimit, double limit) { CurrentValue = initialValue; _lower = setLowerLimit ? limit : null; }
        public double CurrentValue { get; private set; }
        internal void Set(double v) { if (_lower == null || v >= _lower) CurrentValue = v; }
    }

    public class OptionInteger
    {
        private readonly int? _lower;
        public OptionInteger(int initialValue, bool setLowerLimit, int limit) { CurrentValue = initialValue; _lower = setLowerLimit ? limit : null; }
        public int CurrentValue { get; private set; }
        internal void Set(int v) { if (_lower == null || v >= _lower) CurrentValue = v; }
    }

    public class OptionToggle
    {
        internal readonly string Off, On;
        public OptionToggle(bool initialValue, string offValue, string onValue) { CurrentValue = initialValue; Off = offValue; On = onValue; }
        public bool CurrentValue { get; set; }
    }

    public abstract class GetBaseClass : IDisposable
    {
        private readonly List<(string Name, object? Option)> _options = new();
        private bool _acceptNothing, _acceptNumber, _acceptZero;
        private int _optionIndex;
        private double _number;
        internal GetResult Last = GetResult.NoResult;
        /// <summary>
        /// The prompt text is dropped here, while Rhino shows it on the command line during the
        /// Get.
        /// </summary>
        public void SetCommandPrompt(string prompt) { }
        public void AcceptNothing(bool enable) => _acceptNothing = enable;
        public void AcceptNumber(bool enable, bool acceptZero) { _acceptNumber = enable; _acceptZero = acceptZero; }
        private int AddOpt(string name, object? option) { _options.Add((name, option)); return _options.Count; }
        public int AddOption(string englishOption) => AddOpt(englishOption, null);
        public int AddOptionDouble(string englishName, ref OptionDouble numberValue) => AddOpt(englishName, numberValue);
        public int AddOptionInteger(string englishName, ref OptionInteger intValue) => AddOpt(englishName, intValue);
        public int AddOptionToggle(string englishName, ref OptionToggle toggleValue) => AddOpt(englishName, toggleValue);
        public int OptionIndex() => _optionIndex;
        public double Number() => _number;
        public Result CommandResult() => Last switch
        {
            GetResult.Cancel or GetResult.NoResult => Result.Cancel,
            GetResult.Nothing => Result.Nothing,
            _ => Result.Success
        };
        /// <summary>
        /// Dispose does nothing in this stub, while the Rhino class releases its native getter
        /// here.
        /// </summary>
        public void Dispose() { }

        // Takes answers until one fits this prompt (accept returns its result, or null to ask again).
        internal GetResult Take(Func<InputQueue.Answer, GetResult?> accept)
        {
            while (InputQueue.Next() is { } a)
            {
                if (a.Kind == InputQueue.Kind.Nothing) return Last = _acceptNothing ? GetResult.Nothing : GetResult.Cancel;
                if (a.Kind == InputQueue.Kind.Option && ChooseOption((string)a.Value!, a.Extra)) return Last = GetResult.Option;
                if (a.Kind == InputQueue.Kind.Number && _acceptNumber && ((double)a.Value! != 0 || _acceptZero))
                {
                    _number = (double)a.Value!;
                    return Last = GetResult.Number;
                }
                if (accept(a) is { } r) return Last = r;
            }
            RhinoApp.PressEscape();
            return Last = GetResult.Cancel;
        }

        private bool ChooseOption(string name, object? value)
        {
            int i = _options.FindIndex(o => string.Equals(o.Name, name.TrimStart('_'), StringComparison.OrdinalIgnoreCase));
            if (i < 0) return false;
            _optionIndex = i + 1;
            var inv = CultureInfo.InvariantCulture;
            switch (_options[i].Option)
            {
                case OptionToggle t:
                    t.CurrentValue = value switch
                    {
                        null => !t.CurrentValue,
                        bool b => b,
                        string s when string.Equals(s, t.On, StringComparison.OrdinalIgnoreCase) => true,
                        string s when string.Equals(s, t.Off, StringComparison.OrdinalIgnoreCase) => false,
                        _ => t.CurrentValue
                    };
                    break;
                case OptionDouble d when value != null: d.Set(Convert.ToDouble(value, inv)); break;
                case OptionInteger n when value != null: n.Set(Convert.ToInt32(value, inv)); break;
            }
            return true;
        }
    }

    public class GetObject : GetBaseClass
    {
        private readonly List<ObjRef> _objects = new();
        private bool _preSelect = true, _postSelect = true;
        private GetObjectGeometryFilter? _customFilter;
        public ObjectType GeometryFilter { get; set; }
        public bool SubObjectSelect { get; set; } = true;
        public bool GroupSelect { get; set; }
        public bool DeselectAllBeforePostSelect { get; set; } = true;
        /// <summary>
        /// The flag is ignored, and GetMultiple here always empties the picked list first. In
        /// Rhino, turning this off keeps the objects from an earlier Get when the getter is reused.
        /// </summary>
        public void EnableClearObjectsOnEntry(bool enable) { }
        public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) => _preSelect = enable;
        public void EnablePostSelect(bool enable) => _postSelect = enable;
        public void SetCustomGeometryFilter(GetObjectGeometryFilter filter) => _customFilter = filter;
        public int ObjectCount => _objects.Count;
        public ObjRef? Object(int index) => index >= 0 && index < _objects.Count ? _objects[index] : null;
        public GetResult Get() => GetMultiple(1, 1);

        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            _objects.Clear();
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return Last = GetResult.Cancel;
            bool Fits(int n) => n >= Math.Max(1, minimumNumber) && (maximumNumber <= 0 || n <= maximumNumber);
            if (_preSelect)
            {
                var pre = doc.Objects.GetSelectedObjects(false, false).Select(o => new ObjRef(o, default))
                    .Concat(doc.Objects.SelectMany(o => o.SubSelected.Select(ci => new ObjRef(o, ci)))).Where(Accepts).ToList();
                if (Fits(pre.Count)) { _objects.AddRange(pre); return Last = GetResult.Object; }
            }
            if (!_postSelect) return Last = GetResult.Cancel;
            return Take(a =>
            {
                if (a.Kind != InputQueue.Kind.Objects) return null;
                var picks = ((IEnumerable<(Guid Id, int Face)>)a.Value!).Select(p => (Obj: doc.Objects.FindId(p.Id), p.Face))
                    .Where(p => p.Obj != null && !p.Obj.IsDeleted)
                    .Select(p => new ObjRef(p.Obj!, p.Face >= 0 ? new ComponentIndex(ComponentIndexType.BrepFace, p.Face) : default)).ToList();
                if (!picks.All(Accepts) || !Fits(picks.Count)) return null;
                if (DeselectAllBeforePostSelect) doc.Objects.UnselectAll();
                foreach (var r in picks)
                    if (r.GeometryComponentIndex.ComponentIndexType == ComponentIndexType.InvalidType) r.Object().Select(true);
                    else r.Object().SelectSubObject(r.GeometryComponentIndex, true, true, true);
                _objects.AddRange(picks);
                return GetResult.Object;
            });
        }

        // Rhino's filter rules: faces need sub-object selection and a surface filter; extrusions pass surface and
        // polysurface filters; PolysrfFilter takes surfaces and polysurfaces.
        private bool Accepts(ObjRef r)
        {
            var o = r.Object();
            if (o.IsDeleted || !o.Visible || o.IsLocked) return false;
            var f = GeometryFilter;
            var t = o.ObjectType;
            bool ok;
            if (r.GeometryComponentIndex.ComponentIndexType == ComponentIndexType.BrepFace)
                ok = SubObjectSelect && (f == 0 || (f & ObjectType.Surface) != 0) && r.Face() != null;
            else
                ok = f == 0 || (t & f) != 0
                    || ((f & ObjectType.PolysrfFilter) != 0 && (t & (ObjectType.Surface | ObjectType.Brep | ObjectType.Extrusion)) != 0)
                    || (t == ObjectType.Extrusion && (f & (ObjectType.Surface | ObjectType.Brep)) != 0);
            return ok && (_customFilter?.Invoke(o, o.Geometry, r.GeometryComponentIndex) ?? true);
        }
    }

    public class GetPointDrawEventArgs : DrawEventArgs
    {
        internal GetPointDrawEventArgs(RhinoViewport viewport, Point3d point) : base(viewport) => CurrentPoint = point;
        public Point3d CurrentPoint { get; }
    }

    public class GetPoint : GetBaseClass
    {
        private Point3d _point = Point3d.Unset, _basePoint = Point3d.Unset;
        private Plane? _constraint;
        public event EventHandler<GetPointDrawEventArgs>? DynamicDraw;
        protected virtual void OnDynamicDraw(GetPointDrawEventArgs e) => DynamicDraw?.Invoke(this, e);
        public Point3d Point() => _point;
        public void SetBasePoint(Point3d basePoint, bool showDistanceInStatusBar) => _basePoint = basePoint;
        public bool Constrain(Plane plane, bool allowElevator)
        {
            _constraint = plane.IsValid ? plane : null;
            return plane.IsValid;
        }
        public void ConstrainToConstructionPlane(bool throughBasePoint)
        {
            var cp = RhinoDoc.ActiveDoc?.Views.ActiveView?.ActiveViewport.ConstructionPlane();
            if (cp is not { } p) return;
            if (throughBasePoint && _basePoint.IsValid) p.Origin = _basePoint;
            _constraint = p;
        }
        // Snapping and rubber-band lines only affect what Rhino shows while the mouse moves.
        public void DrawLineFromPoint(Point3d startPoint, bool showDistanceInStatusBar) { }
        public void EnableObjectSnapCursors(bool enable) { }
        public void EnableSnapToCurves(bool enable) { }
        public void PermitObjectSnap(bool permit) { }
        public void PermitOrthoSnap(bool permit) { }

        // The dynamic preview is drawn once at the picked point, as Rhino draws it while the mouse reaches it.
        public GetResult Get() => Take(a =>
        {
            if (a.Kind != InputQueue.Kind.Point) return null;
            var p = (Point3d)a.Value!;
            _point = _constraint is { } c ? c.ClosestPoint(p) : p;
            if (RhinoDoc.ActiveDoc?.Views.ActiveView?.ActiveViewport is { } vp) OnDynamicDraw(new GetPointDrawEventArgs(vp, _point));
            return GetResult.Point;
        });
    }
}
