// Stand-in for RhinoCommon (Rhino 8): temporary minimal members for the issue-2 files; replaced by the full stand-in.
namespace Rhino.DocObjects
{

public enum ObjectType { None = 0 }

public class RhinoObject
{
    public Guid Id { get; set; }
    public string? Name { get; set; }
    public ObjectType ObjectType { get; set; }
}
}

namespace Rhino.ApplicationSettings
{
    public enum PaintColor { PanelBackground, TextEnabled, TextDisabled, PanelBackgroundEmphasized, NormalBorder, NormalStart, GroupBorder }

    public static class AppearanceSettings
    {
        public static System.Drawing.Color GetPaintColor(PaintColor color) => System.Drawing.Color.White;
    }
}

namespace Rhino
{
    public static class RhinoApp
    {
        public static nint MainWindowHandle() => 0;
    }
}
