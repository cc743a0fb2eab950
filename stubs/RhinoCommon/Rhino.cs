// Stand-in for RhinoCommon (Rhino 8): namespace Rhino (application, documents, settings, math) and Rhino.ApplicationSettings.
//
// Host hooks:
//   RhinoDoc.Create(path)     a new document (path null: NewDocument; else as if opened: EndOpenDocument), made active
//   RhinoDoc.ActiveDoc = doc  switch the active document (ActiveDocumentChanged)
//   doc.Save(path)            BeginSaveDocument, then the document takes the path (no file is written)
//   doc.Close()               the document leaves the open list; another open one becomes active
//   doc.ModelUnitSystem, PageUnitSystem, ModelAbsoluteTolerance are settable (defaults: millimeters, 0.001)
//   RhinoApp.WriteLine        writes the line to Console.Out (redirect it with Console.SetOut to read it)
//   RhinoApp.RunScript        runs a registered command (see Command) by its English name
using System.Drawing;
using System.Globalization;
using Rhino.Commands;
using Rhino.DocObjects.Tables;
using Rhino.UI;

namespace Rhino
{
    public class DocumentEventArgs : EventArgs { internal DocumentEventArgs() { } }
    public class DocumentOpenEventArgs : DocumentEventArgs { internal DocumentOpenEventArgs() { } }
    public class DocumentSaveEventArgs : DocumentEventArgs { internal DocumentSaveEventArgs() { } }

    public enum UnitSystem { None = 0, Millimeters = 2, Centimeters = 3, Meters = 4, Kilometers = 5, Inches = 8, Feet = 9, Yards = 19, Unset = 255 }

    public static class RhinoSystem { }

    public static class RhinoMath
    {
        public const double ZeroTolerance = 2.3283064365386963e-10;
        internal const double UnsetValue = -1.23432101234321e+308;
        internal static bool IsValidDouble(double x) => x != UnsetValue && !double.IsNaN(x) && !double.IsInfinity(x);
        public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;
        public static double ToDegrees(double radians) => radians * 180.0 / Math.PI;
        private static double Meters(UnitSystem u) => u switch
        {
            UnitSystem.Millimeters => 0.001, UnitSystem.Centimeters => 0.01, UnitSystem.Meters => 1.0, UnitSystem.Kilometers => 1000.0,
            UnitSystem.Inches => 0.0254, UnitSystem.Feet => 0.3048, UnitSystem.Yards => 0.9144, _ => 1.0
        };
        // Factor that turns a length in 'from' units into 'to' units (1 when either has no units).
        public static double UnitScale(UnitSystem from, UnitSystem to) =>
            from is UnitSystem.None or UnitSystem.Unset || to is UnitSystem.None or UnitSystem.Unset ? 1.0 : Meters(from) / Meters(to);
    }

    // Plug-in settings, kept in memory as invariant strings (as Rhino keeps them in its settings file).
    public class PersistentSettings
    {
        private readonly Dictionary<string, string> _values = new();
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        public string GetString(string key, string defaultValue) => _values.TryGetValue(key, out var v) ? v : defaultValue;
        public bool GetBool(string key, bool defaultValue) => _values.TryGetValue(key, out var v) && bool.TryParse(v, out var b) ? b : defaultValue;
        public int GetInteger(string key, int defaultValue) => _values.TryGetValue(key, out var v) && int.TryParse(v, NumberStyles.Integer, Inv, out var i) ? i : defaultValue;
        public double GetDouble(string key, double defaultValue) => _values.TryGetValue(key, out var v) && double.TryParse(v, NumberStyles.Float, Inv, out var d) ? d : defaultValue;
        public void SetString(string key, string value) => _values[key] = value ?? string.Empty;
        public void SetBool(string key, bool value) => _values[key] = value.ToString();
        public void SetInteger(string key, int value) => _values[key] = value.ToString(Inv);
        public void SetDouble(string key, double value) => _values[key] = value.ToString("R", Inv);
    }

    public static class RhinoApp
    {
        public static event EventHandler? EscapeKeyPressed;
        internal static void PressEscape() => EscapeKeyPressed?.Invoke(null, EventArgs.Empty);
        public static void WriteLine(string message) => Console.WriteLine(message);
        // There is no separate UI thread here: the call runs at once on the caller's thread, and its exception reaches the caller.
        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            try { method.DynamicInvoke(args); }
            catch (System.Reflection.TargetInvocationException ex) when (ex.InnerException != null)
            { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(ex.InnerException); }
        }
        // No main window: a null handle (WPF owners set to it are left without owner).
        public static nint MainWindowHandle() => 0;
        public static ToolbarFileCollection ToolbarFiles { get; } = new();
        // "[!] _[-]Name ..." runs the registered command Name; false when no command has that English name.
        // Words after the name are not passed to the command's prompts (use InputQueue for its input).
        public static bool RunScript(string script, bool echo)
        {
            var words = (script ?? string.Empty).TrimStart().TrimStart('!').Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return false;
            var name = words[0].TrimStart('_', '-');
            return Command.Run(name, words[0].Contains('-') ? RunMode.Scripted : RunMode.Interactive);
        }
    }

    public sealed class RhinoDoc
    {
        private static readonly List<RhinoDoc> _open = new();
        private static RhinoDoc? _active;
        private static uint _serials;
        private RhinoDoc(string? path)
        {
            Path = path;
            RuntimeSerialNumber = ++_serials;
            Objects = new ObjectTable(this);
            Views = new ViewTable(this);
            InstanceDefinitions = new InstanceDefinitionTable(this);
        }
        public static event EventHandler<DocumentEventArgs>? ActiveDocumentChanged;
        public static event EventHandler<DocumentEventArgs>? NewDocument;
        public static event EventHandler<DocumentOpenEventArgs>? EndOpenDocument;
        public static event EventHandler<DocumentSaveEventArgs>? BeginSaveDocument;
        public static event EventHandler<InstanceDefinitionTableEventArgs>? InstanceDefinitionTableEvent;
        internal static void RaiseInstanceDefinitionTableEvent(RhinoDoc doc) => InstanceDefinitionTableEvent?.Invoke(doc, new InstanceDefinitionTableEventArgs());

        public static RhinoDoc Create(string? path = null)
        {
            var doc = new RhinoDoc(path);
            _open.Add(doc);
            if (path == null) NewDocument?.Invoke(doc, new DocumentEventArgs());
            else EndOpenDocument?.Invoke(doc, new DocumentOpenEventArgs());
            ActiveDoc = doc;
            return doc;
        }
        public void Save(string path)
        {
            BeginSaveDocument?.Invoke(this, new DocumentSaveEventArgs());
            Path = path;
        }
        public void Close()
        {
            _open.Remove(this);
            if (_active == this) ActiveDoc = _open.LastOrDefault();
        }
        public static RhinoDoc? ActiveDoc
        {
            get => _active;
            set
            {
                if (_active == value) return;
                _active = value;
                ActiveDocumentChanged?.Invoke(value, new DocumentEventArgs());
            }
        }
        public static RhinoDoc? FromRuntimeSerialNumber(uint serialNumber) => _open.FirstOrDefault(d => d.RuntimeSerialNumber == serialNumber);

        public uint RuntimeSerialNumber { get; }
        public string? Path { get; private set; }
        public string? Name => string.IsNullOrEmpty(Path) ? null : System.IO.Path.GetFileName(Path);
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
        public UnitSystem PageUnitSystem { get; set; } = UnitSystem.Millimeters;
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public ObjectTable Objects { get; }
        public ViewTable Views { get; }
        public InstanceDefinitionTable InstanceDefinitions { get; }
        public LayerTable Layers { get; } = new();
        public LinetypeTable Linetypes { get; } = new();
        public MaterialTable Materials { get; } = new();
        public DimStyleTable DimStyles { get; } = new();
        public StringTable Strings { get; } = new();
    }
}

namespace Rhino.ApplicationSettings
{
    // Values 20, 21 and 23, which the plug-in casts from numbers, are the colours it names there
    // (control background, grid line, header background).
    public enum PaintColor
    {
        NormalStart, NormalBorder, TextEnabled, TextDisabled, ActiveCaption, PanelBackground, ActiveViewportTitle, EditBoxBackground,
        PanelLabel, PanelLabelText, PanelText, StandardControlBackground, ButtonShadow, ButtonFace, Button, DarkShadow, PanelFill,
        ListItemBackgroundHot, PanelBorder, WindowBackground, ControlBackground, GroupBorder, HighlightFill, ContentHeaderBackground,
        WireframeColor, CommandPromptBackground, StatusBarBackground, ButtonFill, ListItemBackgroundDisabled, PanelBackgroundEmphasized
    }

    public static class AppearanceSettings
    {
        // Rhino's light theme, in PaintColor order.
        private static readonly int[] Rgb =
        {
            0xF0F0F0, 0xA0A0A0, 0x000000, 0xA0A0A0, 0x99B4D1, 0xF0F0F0, 0x3C3C3C, 0xFFFFFF, 0xE1E1E1, 0x000000, 0x000000, 0xF0F0F0,
            0xA0A0A0, 0xF0F0F0, 0xE1E1E1, 0x696969, 0xF5F5F5, 0xE5F3FF, 0xCCCCCC, 0xFFFFFF, 0xFAFAFA, 0xD5DFE5, 0x0078D7, 0xE6E6E6,
            0x000000, 0xFFFFFF, 0xF0F0F0, 0xE1E1E1, 0xF0F0F0, 0xFAFAFA
        };
        public static Color GetPaintColor(PaintColor whichColor) =>
            Color.FromArgb(unchecked((int)0xFF000000) | ((int)whichColor >= 0 && (int)whichColor < Rgb.Length ? Rgb[(int)whichColor] : 0xF0F0F0));
        public static Color ViewportBackgroundColor { get; set; } = Color.FromArgb(190, 190, 190);
    }

    public static class ModelAidSettings
    {
        public static bool Ortho { get; set; }
        public static bool Osnap { get; set; }
        public static bool Planar { get; set; }
    }
}
