// Stand-in for RhinoCommon (Rhino 8): Rhino.DocObjects, the document's objects, attributes and components, kept in memory.
using System.Collections.Specialized;
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public abstract class ModelComponent
    {
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public int Index { get; internal set; } = -1;
        public bool IsDeleted { get; internal set; }
        public virtual string Name { get; set; } = string.Empty;
    }

    public class Layer : ModelComponent
    {
        /// <summary>
        /// FullPath here is only the layer's own name, while in Rhino it joins the names of the
        /// layer's parents and the layer with "::".
        /// </summary>
        public string FullPath => Name;
        public Color Color { get; set; } = Color.Black;
        public bool IsLocked { get; set; }
        public bool IsVisible { get; set; } = true;
    }

    public class Linetype : ModelComponent { internal Linetype(string name) => Name = name; }

    public class Material : ModelComponent
    {
        public Color DiffuseColor { get; set; } = Color.White;
        public double Transparency { get; set; }
    }

    public class DimensionStyle : ModelComponent
    {
        internal DimensionStyle(string name) => Name = name;
        public DimensionStyle Duplicate() => (DimensionStyle)MemberwiseClone();
        public void ClearId() => Id = Guid.Empty;
    }

    public class InstanceDefinitionGeometry : ModelComponent
    {
        internal List<RhinoObject> Objects = new();
        internal InstanceDefinitionGeometry() { }
        public Guid[] GetObjectIds() => Objects.Select(o => o.Id).ToArray();
    }

    public class InstanceDefinition : InstanceDefinitionGeometry
    {
        internal InstanceDefinition() { }
        public RhinoObject[] GetObjects() => Objects.ToArray();
    }

    public class ObjectAttributes
    {
        private Dictionary<string, string> _user = new();
        private string? _name;
        internal bool Locked;
        public string Name { get => _name ?? string.Empty; set => _name = value; }
        public int LayerIndex { get; set; }
        public int LinetypeIndex { get; set; } = -1;
        public ObjectLinetypeSource LinetypeSource { get; set; }
        public int MaterialIndex { get; set; } = -1;
        public ObjectMaterialSource MaterialSource { get; set; }
        public ObjectColorSource ColorSource { get; set; }
        public Color ObjectColor { get; set; } = Color.Black;
        public ActiveSpace Space { get; set; }
        public Guid ViewportId { get; set; }
        public bool Visible { get; set; } = true;
        public ObjectAttributes Duplicate()
        {
            var a = (ObjectAttributes)MemberwiseClone();
            a._user = new Dictionary<string, string>(_user);
            return a;
        }
        public string? GetUserString(string key) => _user.TryGetValue(key, out var v) ? v : null;
        public NameValueCollection GetUserStrings()
        {
            var c = new NameValueCollection();
            foreach (var kv in _user) c.Add(kv.Key, kv.Value);
            return c;
        }
        public bool SetUserString(string key, string? value)
        {
            if (string.IsNullOrEmpty(key)) return false;
            if (value == null) return _user.Remove(key);
            _user[key] = value;
            return true;
        }
        public bool DeleteUserString(string key) => _user.Remove(key);
    }

    public class RhinoObject : ModelComponent
    {
        private static uint _serials;
        internal bool Selected;
        internal readonly HashSet<ComponentIndex> SubSelected = new();
        internal RhinoObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes)
        {
            Document = doc; Geometry = geometry; Attributes = attributes;
            RuntimeSerialNumber = ++_serials;
        }
        public RhinoDoc Document { get; }
        public GeometryBase Geometry { get; internal set; }
        public ObjectAttributes Attributes { get; internal set; }
        public uint RuntimeSerialNumber { get; }
        public override string Name { get => Attributes.Name; set => Attributes.Name = value; }
        private Layer? Layer => Document.Layers.FindIndex(Attributes.LayerIndex);
        public bool IsLocked => Attributes.Locked || Layer?.IsLocked == true;
        public bool Visible => Attributes.Visible && Layer?.IsVisible != false;
        public ObjectType ObjectType => Geometry switch
        {
            Brep b => b.F.Count == 1 ? ObjectType.Surface : ObjectType.Brep,
            Rhino.Geometry.Point => ObjectType.Point,
            Extrusion => ObjectType.Extrusion,
            Curve => ObjectType.Curve,
            Mesh => ObjectType.Mesh,
            AnnotationBase => ObjectType.Annotation,
            InstanceReferenceGeometry => ObjectType.InstanceReference,
            _ => 0
        };
        // 0 not selected, 1 selected, 3 only sub-objects selected (when asked for).
        public int IsSelected(bool checkSubObjects) => Selected ? 1 : checkSubObjects && SubSelected.Count > 0 ? 3 : 0;
        public int Select(bool on)
        {
            if (on && (IsDeleted || !Visible || IsLocked)) return 0;
            Selected = on;
            if (!on) SubSelected.Clear();
            return on ? 1 : 0;
        }
        public int SelectSubObject(ComponentIndex componentIndex, bool select, bool syncHighlight, bool persistentSelect)
        {
            if (select && (IsDeleted || !Visible || IsLocked)) return 0;
            if (select) SubSelected.Add(componentIndex); else SubSelected.Remove(componentIndex);
            return select ? 1 : 0;
        }
    }

    public class InstanceObject : RhinoObject
    {
        internal InstanceObject(RhinoDoc doc, InstanceDefinition definition, Transform xform, ObjectAttributes attributes)
            : base(doc, new InstanceReferenceGeometry(definition, xform), attributes) { }
        public InstanceDefinition InstanceDefinition => ((InstanceReferenceGeometry)Geometry).Definition;
        public Transform InstanceXform => ((InstanceReferenceGeometry)Geometry).Xf;
    }

    public class DetailViewObject : RhinoObject
    {
        private DetailViewObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes) : base(doc, geometry, attributes) { }
    }

    public class ObjRef
    {
        private readonly RhinoObject _object;
        internal ObjRef(RhinoObject obj, ComponentIndex componentIndex) { _object = obj; GeometryComponentIndex = componentIndex; }
        public ComponentIndex GeometryComponentIndex { get; }
        public RhinoObject Object() => _object;
        public Brep? Brep() => _object.Geometry as Brep ?? (_object.Geometry as Extrusion)?.ToBrep();
        // The picked face, or the only face of a one-face Brep.
        public BrepFace? Face()
        {
            var b = Brep();
            if (b == null) return null;
            var ci = GeometryComponentIndex;
            if (ci.ComponentIndexType == ComponentIndexType.BrepFace) return ci.Index >= 0 && ci.Index < b.Faces.Count ? b.Faces[ci.Index] : null;
            return b.Faces.Count == 1 ? b.Faces[0] : null;
        }
        public Surface? Surface() => Face() ?? _object.Geometry as Surface;
    }

    public class ObjectEnumeratorSettings
    {
        public bool ActiveObjects { get; set; } = true;
        public bool HiddenObjects { get; set; }
        public bool LockedObjects { get; set; } = true;
        public bool NormalObjects { get; set; } = true;
        public bool ReferenceObjects { get; set; } = true;
        internal bool Accepts(RhinoObject o) => ActiveObjects && (!o.Visible ? HiddenObjects : o.IsLocked ? LockedObjects : NormalObjects);
    }

    // Only parallel views are kept: the camera's direction and up (hidden-line drawing reads them).
    public class ViewportInfo
    {
        internal Vector3d CameraDirection = -Vector3d.ZAxis, CameraUp = Vector3d.YAxis;
        /// <summary>
        /// This stub stores neither the camera location nor the frustum. ChangeToParallelProjection
        /// reports success without doing anything, and SetFrustum and SetFrustumNearFar only check
        /// their arguments. In Rhino these calls change the viewport's projection, camera location
        /// and frustum.
        /// </summary>
        public bool ChangeToParallelProjection(bool symmetricFrustum) => true;
        public bool SetCameraLocation(Point3d location) => location.IsValid;
        public bool SetCameraDirection(Vector3d direction) { if (direction.IsZero) return false; CameraDirection = direction.Unit(); return true; }
        public bool SetCameraUp(Vector3d up) { if (up.IsZero) return false; CameraUp = up.Unit(); return true; }
        public bool SetFrustum(double left, double right, double bottom, double top, double nearDistance, double farDistance) =>
            left < right && bottom < top && nearDistance < farDistance;
        public bool SetFrustumNearFar(BoundingBox box) => box.IsValid;
    }

    public class ConstructionPlane
    {
        internal Plane Plane;
        internal ConstructionPlane(Plane plane) => Plane = plane;
        public bool ShowAxes { get; set; } = true;
        public bool ShowGrid { get; set; } = true;
        public bool ShowZAxis { get; set; } = true;
        internal ConstructionPlane Copy() => (ConstructionPlane)MemberwiseClone();
    }

    public enum ActiveSpace { ModelSpace, PageSpace }
    public enum ObjectColorSource { ColorFromLayer, ColorFromObject }
    public enum ObjectLinetypeSource { LinetypeFromLayer, LinetypeFromObject }
    public enum ObjectMaterialSource { MaterialFromLayer, MaterialFromObject }
    public enum TextHorizontalAlignment { Center = 1 }
    public enum TextVerticalAlignment { Middle = 3 }

    [Flags]
    public enum ObjectType : uint
    {
        Point = 1, Curve = 4, Surface = 8, Brep = 0x10, Mesh = 0x20, Annotation = 0x200, InstanceReference = 0x1000,
        PolysrfFilter = 0x200000, Extrusion = 0x40000000, AnyObject = 0xFFFFFFFF
    }
}

namespace Rhino.DocObjects.Custom
{
    // Only named in a using line of the plug-in.
    internal static class NamespaceMarker { }
}
