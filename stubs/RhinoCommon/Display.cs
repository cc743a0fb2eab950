// Stand-in for RhinoCommon (Rhino 8): Rhino.Display. Views and viewports are kept; pipelines draw nothing.
// A redraw runs the enabled conduits' callbacks (as Rhino does), with a pipeline whose drawing calls do nothing.
using System.Drawing;
using Rhino.DocObjects;
using Rhino.Geometry;
using Point = System.Drawing.Point;

namespace Rhino.Display
{
    /// <summary>
    /// Color4f is an empty struct in this stub, unlike RhinoCommon's Color4f, which carries red,
    /// green, blue and alpha as floats.
    /// </summary>
    public struct Color4f { }

    public class DisplayPipeline
    {
        internal DisplayPipeline() { }
        public void Draw2dLine(Point from, Point to, Color color, float thickness) { }
        public void Draw2dRectangle(Rectangle rectangle, Color strokeColor, int thickness, Color fillColor) { }
        public void Draw2dText(string text, Color color, Point2d screenCoordinate, bool middleJustified, int height, string fontface) { }
        public void Draw3dText(string text, Color color, Plane textPlane, double height, string fontface, bool bold, bool italic,
            TextHorizontalAlignment horizontalAlignment, TextVerticalAlignment verticalAlignment) { }
        public void DrawBox(BoundingBox box, Color color, int thickness) { }
        public void DrawBrepWires(Brep brep, Color color, int wireDensity) { }
        public void DrawCurve(Curve curve, Color color, int thickness) { }
        public void DrawDot(Point3d worldPosition, string text, Color dotColor, Color textColor) { }
        public void DrawLine(Point3d from, Point3d to, Color color, int thickness) { }
        public void DrawPolygon(IEnumerable<Point3d> points, Color color, bool filled) { }
        public void DrawLineNoClip(Point3d from, Point3d to, Color color, int thickness) { }
        public void DrawText(TextEntity text, Color color) { }
        public void PushDepthTesting(bool enable) { }
        public void PopDepthTesting() { }
        public void PushDepthWriting(bool enable) { }
        public void PopDepthWriting() { }
        // No fonts here: the text box is estimated at 0.6 x height per character.
        public Rectangle Measure2dText(string text, Point2d definitionPoint, bool middleJustified, double rotationRadians, int height, string fontFace)
        {
            int w = (int)Math.Ceiling((text ?? string.Empty).Length * height * 0.6);
            int x = (int)definitionPoint.X, y = (int)definitionPoint.Y;
            return middleJustified ? new Rectangle(x - w / 2, y - height / 2, w, height) : new Rectangle(x, y, w, height);
        }
    }

    public class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(RhinoViewport viewport) => Viewport = viewport;
        public DisplayPipeline Display { get; } = new();
        public RhinoViewport Viewport { get; }
    }

    public class CalculateBoundingBoxEventArgs : DrawEventArgs
    {
        internal BoundingBox Box = BoundingBox.Empty;
        internal CalculateBoundingBoxEventArgs(RhinoViewport viewport) : base(viewport) { }
        public void IncludeBoundingBox(BoundingBox box) => Box.Union(box);
    }

    public class DisplayConduit
    {
        private static readonly List<DisplayConduit> _enabled = new();
        public bool Enabled
        {
            get => _enabled.Contains(this);
            set { if (!value) _enabled.Remove(this); else if (!Enabled) _enabled.Add(this); }
        }
        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
        protected virtual void CalculateBoundingBoxZoomExtents(CalculateBoundingBoxEventArgs e) { }
        protected virtual void PostDrawObjects(DrawEventArgs e) { }
        protected virtual void DrawForeground(DrawEventArgs e) { }
        protected virtual void DrawOverlay(DrawEventArgs e) { }
        // Like Rhino, an exception in a conduit is reported on the command line and does not stop the redraw.
        internal static void DrawAll(RhinoViewport viewport)
        {
            foreach (var c in _enabled.ToList())
                try
                {
                    // The box a conduit adds here is never read: DrawAll builds new arguments and
                    // discards them. In Rhino, the box gathered from CalculateBoundingBox widens
                    // the view's clipping range so that the conduit's geometry is not clipped.
                    c.CalculateBoundingBox(new CalculateBoundingBoxEventArgs(viewport));
                    var e = new DrawEventArgs(viewport);
                    c.PostDrawObjects(e); c.DrawForeground(e); c.DrawOverlay(e);
                }
                catch (Exception ex) { RhinoApp.WriteLine("Display conduit error: " + ex.Message); }
        }
    }

    public class RhinoViewport
    {
        private ConstructionPlane _cplane;
        internal RhinoViewport(RhinoView parent, string name, Plane cplane) { ParentView = parent; Name = name; _cplane = new ConstructionPlane(cplane); }
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; internal set; }
        public RhinoView ParentView { get; }
        // No window: the viewport keeps Rhino's default view size.
        public Size Size => new(800, 600);
        public Plane ConstructionPlane() => _cplane.Plane;
        public ConstructionPlane GetConstructionPlane() => _cplane.Copy();
        public void SetConstructionPlane(ConstructionPlane cplane) { if (cplane != null) _cplane = cplane.Copy(); }
        // Nothing is shown, so zooming only checks the box.
        public bool ZoomBoundingBox(BoundingBox box) => box.IsValid;
    }

    public class RhinoView
    {
        internal readonly RhinoDoc Doc;
        internal RhinoView(RhinoDoc doc, string name, Plane cplane) { Doc = doc; ActiveViewport = new RhinoViewport(this, name, cplane); }
        public RhinoViewport ActiveViewport { get; }
        public void Redraw() => DisplayConduit.DrawAll(ActiveViewport);
    }

    public class RhinoPageView : RhinoView
    {
        internal RhinoPageView(RhinoDoc doc, string title, double width, double height) : base(doc, title, Plane.WorldXY)
        {
            PageWidth = width; PageHeight = height;
        }
        public string PageName { get => ActiveViewport.Name; set => ActiveViewport.Name = value; }
        // No detail is ever made active here, so the page's own viewport is the active one.
        public RhinoViewport MainViewport => ActiveViewport;
        public double PageWidth { get; }
        public double PageHeight { get; }
        public Guid ActiveViewportID => ActiveViewport.Id;
        private IEnumerable<RhinoObject> PageObjects() => Doc.Objects.Where(o => o.Attributes.Space == ActiveSpace.PageSpace && o.Attributes.ViewportId == ActiveViewportID);
        public DetailViewObject[] GetDetailViews() => PageObjects().OfType<DetailViewObject>().ToArray();
        public bool SetPageAsActive() { Doc.Views.ActiveView = this; return Doc.Views.ActiveView == this; }
        // The copy gets its own viewport; with duplicatePageGeometry the page's objects are copied onto it.
        public RhinoPageView Duplicate(bool duplicatePageGeometry)
        {
            var page = Doc.Views.AddPageView(PageName, PageWidth, PageHeight);
            if (duplicatePageGeometry)
                foreach (var o in PageObjects().ToList())
                {
                    var a = o.Attributes.Duplicate();
                    a.ViewportId = page.ActiveViewportID;
                    Doc.Objects.Add(o.Geometry, a);
                }
            return page;
        }
        // Closing a layout removes it and the objects that lie on it.
        public void Close()
        {
            foreach (var o in PageObjects().ToList()) Doc.Objects.Delete(o.Id, true);
            Doc.Views.Remove(this);
        }
    }
}
