// Stand-in for RhinoCommon (Rhino 8): Rhino.DocObjects.Tables, the document's tables held in memory.
using System.Collections;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables
{
    /// <summary>
    /// These event arguments carry nothing here; Rhino's tell which instance definition changed and
    /// what kind of change it was.
    /// </summary>
    public class InstanceDefinitionTableEventArgs : EventArgs { internal InstanceDefinitionTableEventArgs() { } }

    public class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly RhinoDoc _doc;
        internal readonly List<RhinoObject> All = new();
        internal ObjectTable(RhinoDoc doc) => _doc = doc;
        private IEnumerable<RhinoObject> Live => All.Where(o => !o.IsDeleted);
        public IEnumerator<RhinoObject> GetEnumerator() => Live.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private Guid AddObject(RhinoObject obj) { All.Add(obj); return obj.Id; }
        private ObjectAttributes Attrs(ObjectAttributes? a) => a?.Duplicate() ?? new ObjectAttributes { LayerIndex = _doc.Layers.CurrentLayerIndex };
        // The document keeps its own copy of the geometry, as Rhino does; invalid geometry is refused.
        public Guid Add(GeometryBase geometry, ObjectAttributes? attributes) =>
            geometry == null || !geometry.IsValid ? Guid.Empty : AddObject(new RhinoObject(_doc, geometry.Duplicate(), Attrs(attributes)));
        public Guid AddBrep(Brep brep, ObjectAttributes? attributes) => Add(brep, attributes);
        public Guid AddCurve(Curve curve, ObjectAttributes? attributes) => Add(curve, attributes);
        public Guid AddPoint(Point3d point, ObjectAttributes? attributes) => Add(new Point(point), attributes);
        public Guid AddLine(Point3d from, Point3d to, ObjectAttributes? attributes) => Add(new LineCurve(from, to), attributes);
        public Guid AddLinearDimension(LinearDimension dimension) => Add(dimension, null);
        public Guid AddText(TextEntity text, ObjectAttributes? attributes) => Add(text, attributes);
        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform) => AddInstanceObject(instanceDefinitionIndex, instanceXform, null);
        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes? attributes)
        {
            var def = _doc.InstanceDefinitions[instanceDefinitionIndex];
            return def == null || def.IsDeleted ? Guid.Empty : AddObject(new InstanceObject(_doc, def, instanceXform, Attrs(attributes)));
        }

        public RhinoObject? FindId(Guid id) => All.FirstOrDefault(o => o.Id == id) ?? _doc.InstanceDefinitions.Objects().FirstOrDefault(o => o.Id == id);
        private RhinoObject? FindLive(Guid id) => Live.FirstOrDefault(o => o.Id == id);
        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings) => Live.Where(settings.Accepts).ToList();
        public IEnumerable<RhinoObject> GetObjectList(ObjectType typeFilter) =>
            Live.Where(o => o.Visible && (typeFilter == ObjectType.AnyObject || (o.ObjectType & typeFilter) != 0)).ToList();
        /// <summary>
        /// Both flags are ignored here, so selected lights and grips are returned like any other
        /// selected object; Rhino leaves them out unless includeLights or includeGrips is true.
        /// </summary>
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) => Live.Where(o => o.Selected).ToList();

        public bool Delete(Guid objectId, bool quiet)
        {
            var o = FindLive(objectId);
            if (o == null) return false;
            o.Select(false);
            o.IsDeleted = true;
            return true;
        }
        public bool Replace(Guid objectId, GeometryBase geometry, bool ignoreModes)
        {
            var o = FindLive(objectId);
            if (o == null || geometry == null || !geometry.IsValid || (o.IsLocked && !ignoreModes)) return false;
            o.Geometry = geometry.Duplicate();
            return true;
        }
        public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet) => obj != null && ModifyAttributes(obj.Id, newAttributes, quiet);
        public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet)
        {
            var o = FindLive(objectId);
            if (o == null || newAttributes == null) return false;
            o.Attributes = newAttributes.Duplicate();
            return true;
        }
        private bool SetMode(Guid id, Action<RhinoObject> change)
        {
            var o = FindLive(id);
            if (o == null) return false;
            change(o);
            if (!o.Visible || o.IsLocked) o.Select(false);
            return true;
        }
        /// <summary>
        /// ignoreLayerMode is ignored by Hide, Show, Lock and Unlock here, so an object on an off
        /// or locked layer changes like any other; in Rhino the flag decides whether the layer's
        /// state blocks the change.
        /// </summary>
        public bool Hide(RhinoObject obj, bool ignoreLayerMode) => obj != null && SetMode(obj.Id, o => o.Attributes.Visible = false);
        public bool Show(RhinoObject obj, bool ignoreLayerMode) => obj != null && SetMode(obj.Id, o => o.Attributes.Visible = true);
        public bool Lock(Guid objectId, bool ignoreLayerMode) => SetMode(objectId, o => o.Attributes.Locked = true);
        public bool Unlock(Guid objectId, bool ignoreLayerMode) => SetMode(objectId, o => o.Attributes.Locked = false);
        public bool Select(Guid objectId) => FindLive(objectId)?.Select(true) > 0;
        public int UnselectAll()
        {
            var selected = Live.Where(o => o.Selected || o.SubSelected.Count > 0).ToList();
            foreach (var o in selected) o.Select(false);
            return selected.Count;
        }
    }

    public class LayerTable : IEnumerable<Layer>
    {
        private readonly List<Layer> _layers = new();
        internal LayerTable() => Add(new Layer { Name = "Default" });
        public IEnumerator<Layer> GetEnumerator() => _layers.Where(l => !l.IsDeleted).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public Layer this[int index] => _layers[index];
        public int CurrentLayerIndex { get; private set; }
        public bool SetCurrentLayerIndex(int layerIndex, bool quiet)
        {
            if (FindIndex(layerIndex) == null) return false;
            CurrentLayerIndex = layerIndex;
            return true;
        }
        // Layer names are unique (case-insensitive); a taken or empty name is refused with -1.
        public int Add(Layer layer)
        {
            if (layer == null || string.IsNullOrWhiteSpace(layer.Name) || FindByFullPath(layer.Name, -1) >= 0) return -1;
            layer.Index = _layers.Count;
            _layers.Add(layer);
            return layer.Index;
        }
        public int FindByFullPath(string layerPath, int notFoundReturnValue) =>
            _layers.FirstOrDefault(l => !l.IsDeleted && string.Equals(l.FullPath, layerPath, StringComparison.OrdinalIgnoreCase))?.Index ?? notFoundReturnValue;
        public Layer? FindIndex(int index) => index >= 0 && index < _layers.Count && !_layers[index].IsDeleted ? _layers[index] : null;
    }

    // Seeded with the linetypes of Rhino's default template.
    public class LinetypeTable
    {
        private readonly List<Linetype> _items = new[] { "Continuous", "Border", "Center", "DashDot", "Dashed", "Dots", "Hidden" }
            .Select((n, i) => new Linetype(n) { Index = i }).ToList();
        public int Count => _items.Count;
        public Linetype this[int index] => _items[index];
        public Linetype? FindName(string name) => _items.FirstOrDefault(l => !l.IsDeleted && string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public class MaterialTable
    {
        private readonly List<Material> _items = new();
        public int Add(Material material)
        {
            material.Index = _items.Count;
            _items.Add(material);
            return material.Index;
        }
        public bool DeleteAt(int materialIndex)
        {
            if (materialIndex < 0 || materialIndex >= _items.Count || _items[materialIndex].IsDeleted) return false;
            return _items[materialIndex].IsDeleted = true;
        }
    }

    public class DimStyleTable : IEnumerable<DimensionStyle>
    {
        private readonly List<DimensionStyle> _items = new();
        internal DimStyleTable() => Add(new DimensionStyle("Default"));
        public IEnumerator<DimensionStyle> GetEnumerator() => _items.Where(s => !s.IsDeleted).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Current is always the first style, the Default one added by the constructor, because
        /// this table has no way to make another style current; in Rhino it follows the document's
        /// current dimension style.
        /// </summary>
        public DimensionStyle Current => _items[0];
        public DimensionStyle this[int index] => _items[index];
        // Found by the plug-in through reflection.
        public int Add(DimensionStyle dimstyle)
        {
            if (dimstyle == null || _items.Any(s => !s.IsDeleted && string.Equals(s.Name, dimstyle.Name, StringComparison.OrdinalIgnoreCase))) return -1;
            var s = dimstyle.Duplicate();
            if (s.Id == Guid.Empty || _items.Any(x => x.Id == s.Id)) s.Id = Guid.NewGuid();
            s.Index = _items.Count;
            _items.Add(s);
            return s.Index;
        }
    }

    public class InstanceDefinitionTable
    {
        private readonly RhinoDoc _doc;
        private readonly List<InstanceDefinition> _items = new();
        internal InstanceDefinitionTable(RhinoDoc doc) => _doc = doc;
        internal IEnumerable<RhinoObject> Objects() => _items.SelectMany(d => d.Objects);
        public InstanceDefinition? this[int index] => index >= 0 && index < _items.Count ? _items[index] : null;
        public InstanceDefinition? Find(string instanceDefinitionName) =>
            _items.FirstOrDefault(d => !d.IsDeleted && string.Equals(d.Name, instanceDefinitionName, StringComparison.OrdinalIgnoreCase));
        // The geometry is stored relative to basePoint, which becomes the definition's origin.
        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes>? attributes)
        {
            if (string.IsNullOrWhiteSpace(name) || Find(name) != null) return -1;
            var def = new InstanceDefinition { Name = name, Index = _items.Count };
            if (!SetGeometry(def, geometry, attributes, Transform.Translation(-basePoint.X, -basePoint.Y, -basePoint.Z))) return -1;
            _items.Add(def);
            RhinoDoc.RaiseInstanceDefinitionTableEvent(_doc);
            return def.Index;
        }
        public bool ModifyGeometry(int idefIndex, IEnumerable<GeometryBase> newGeometry, IEnumerable<ObjectAttributes>? newAttributes)
        {
            var def = this[idefIndex];
            if (def == null || def.IsDeleted || !SetGeometry(def, newGeometry, newAttributes, Transform.Identity)) return false;
            RhinoDoc.RaiseInstanceDefinitionTableEvent(_doc);
            return true;
        }
        private bool SetGeometry(InstanceDefinition def, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes>? attributes, Transform xform)
        {
            var geo = geometry?.Where(g => g != null && g.IsValid).ToList() ?? new();
            if (geo.Count == 0) return false;
            var atts = attributes?.ToList() ?? new();
            def.Objects = geo.Select((g, i) =>
            {
                var copy = g.Duplicate();
                copy.Transform(xform);
                return new RhinoObject(_doc, copy, (i < atts.Count ? atts[i] : null)?.Duplicate() ?? new ObjectAttributes());
            }).ToList();
            return true;
        }
    }

    // Document user text. A key "section\entry" belongs to that section.
    public class StringTable
    {
        private readonly Dictionary<string, string> _values = new();
        public string? GetValue(string key) => _values.TryGetValue(key, out var v) ? v : null;
        public string? GetValue(string section, string entry) => GetValue(section + "\\" + entry);
        public string? SetString(string key, string? value)
        {
            var old = GetValue(key);
            if (value == null) _values.Remove(key); else _values[key] = value;
            return old;
        }
        public void Delete(string key) => _values.Remove(key);
        public string[] GetSectionNames() => _values.Keys.Where(k => k.Contains('\\')).Select(k => k[..k.IndexOf('\\')]).Distinct().ToArray();
        public string[] GetEntryNames(string section) => _values.Keys.Where(k => k.StartsWith(section + "\\", StringComparison.Ordinal))
            .Select(k => k[(section.Length + 1)..]).ToArray();
    }

    public class ViewTable : IEnumerable<RhinoView>
    {
        private readonly RhinoDoc _doc;
        private readonly List<RhinoView> _views = new();
        private RhinoView? _active;
        // A new document has the four views of Rhino's default template; Perspective is active.
        internal ViewTable(RhinoDoc doc)
        {
            _doc = doc;
            _views.Add(new RhinoView(doc, "Top", Plane.WorldXY));
            _views.Add(new RhinoView(doc, "Front", new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.ZAxis)));
            _views.Add(new RhinoView(doc, "Right", new Plane(Point3d.Origin, Vector3d.YAxis, Vector3d.ZAxis)));
            _views.Add(_active = new RhinoView(doc, "Perspective", Plane.WorldXY));
        }
        public IEnumerator<RhinoView> GetEnumerator() => _views.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public RhinoView? ActiveView
        {
            get => _active;
            set { if (value != null && _views.Contains(value)) _active = value; }
        }
        internal void Remove(RhinoView view)
        {
            _views.Remove(view);
            if (_active == view) _active = _views.FirstOrDefault();
        }
        public RhinoPageView AddPageView(string title, double pageWidth, double pageHeight)
        {
            var page = new RhinoPageView(_doc, title, pageWidth, pageHeight);
            _views.Add(page);
            return page;
        }
        public RhinoPageView[] GetPageViews() => _views.OfType<RhinoPageView>().ToArray();
        /// <summary>
        /// Only the active view is redrawn here, while Rhino's ViewTable.Redraw redraws every view.
        /// </summary>
        public void Redraw() => _active?.Redraw();
    }
}
