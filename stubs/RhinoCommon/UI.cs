// Stand-in for RhinoCommon (Rhino 8): Rhino.UI (panels, dialogs, toolbar files), Rhino.FileIO, and namespaces only named in using lines.
//
// Host hooks:
//   Panels.Registered                panel types registered by plug-ins, with their captions
//   RhinoApp.ToolbarFiles.Open(path) a toolbar (.rui) file that Rhino has loaded
using System.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;

namespace Rhino.UI
{
    public enum ShowMessageButton { OK }
    public enum ShowMessageIcon { Information }
    public enum ShowMessageResult { OK }

    // No windows here: a message box is written to the command line and answered OK.
    public static class Dialogs
    {
        public static ShowMessageResult ShowMessage(string message, string title, ShowMessageButton buttons, ShowMessageIcon icon)
        {
            RhinoApp.WriteLine($"{title}: {message}");
            return ShowMessageResult.OK;
        }
    }

    // Panels are WPF controls in the plug-in; here only their type is recorded. Icons (System.Drawing.Icon, Windows-only) are not kept.
    public static class Panels
    {
        private static readonly Dictionary<Type, string> _registered = new();
        public static IReadOnlyDictionary<Type, string> Registered => _registered;
        public static void RegisterPanel(PlugIn plugin, Type panelType, string caption, object? icon) => _registered[panelType] = caption;
        public static void ChangePanelIcon(Type panelType, object? icon) { }
    }

    public class ToolbarFile
    {
        private readonly ToolbarFileCollection _owner;
        internal ToolbarFile(ToolbarFileCollection owner, string path) { _owner = owner; Path = path; }
        public string Path { get; }
        public bool Close(bool prompt) => _owner.Files.Remove(this);
    }

    public class ToolbarFileCollection
    {
        internal readonly List<ToolbarFile> Files = new();
        public int Count => Files.Count;
        public ToolbarFile this[int index] => Files[index];
        public ToolbarFile Open(string path)
        {
            var f = new ToolbarFile(this, path);
            Files.Add(f);
            return f;
        }
    }
}

namespace Rhino.UI.Controls { internal static class NamespaceMarker { } }
namespace Rhino.UI.Gumball { internal static class NamespaceMarker { } }
namespace Rhino.UI.PropertiesPanel { internal static class NamespaceMarker { } }
namespace Rhino.Render { internal static class NamespaceMarker { } }

namespace Rhino.FileIO
{
    // There is no .3dm reader here: Read answers null, as RhinoCommon does for a file it cannot read.
    public class File3dm : IDisposable
    {
        private File3dm() { }
        public static File3dm? Read(string path) => null;
        public File3dmObjectTable Objects { get; } = new();
        public File3dmSettings Settings { get; } = new();
        public IEnumerable<InstanceDefinitionGeometry> AllInstanceDefinitions => Array.Empty<InstanceDefinitionGeometry>();
        // Looked up by name through reflection by the plug-in.
        public IEnumerable<DimensionStyle> AllDimStyles => Array.Empty<DimensionStyle>();
        public void Dispose() { }
    }

    public class File3dmObject
    {
        private File3dmObject(Guid id, GeometryBase geometry, ObjectAttributes attributes) { Id = id; Geometry = geometry; Attributes = attributes; }
        internal Guid Id { get; }
        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; }
    }

    public class File3dmObjectTable : IEnumerable<File3dmObject>
    {
        private readonly List<File3dmObject> _items = new();
        internal File3dmObjectTable() { }
        public File3dmObject? FindId(Guid id) => _items.FirstOrDefault(o => o.Id == id);
        public IEnumerator<File3dmObject> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class File3dmSettings
    {
        internal File3dmSettings() { }
        public UnitSystem ModelUnitSystem { get; } = UnitSystem.Millimeters;
    }
}
