// Does Rhino's part for NorviLin: builds a document from an input file, loads the plug-in as Rhino does, runs one
// command found by its English name, and prints the document afterwards.
// Usage: RhinoHost <CommandEnglishName> <input.json>
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using NorviLin;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.PlugIns;

if (args.Length != 2)
{
    Console.Error.WriteLine("Usage: RhinoHost <CommandEnglishName> <input.json>");
    return 2;
}
var input = Host.Parse<HostInput>(File.ReadAllText(args[1]));
var refs = Host.BuildDocument(input);
Host.LoadPlugIn(Console.Out);
var type = Host.FindCommand(args[0]);
if (type == null)
{
    Console.Error.WriteLine($"No command named {args[0]}. The plug-in's command classes: {string.Join(", ", Host.CommandClasses())}");
    return 2;
}
Console.WriteLine($"Running {args[0]} ({type.FullName})");
var (result, commandLine) = Host.Run(args[0], input.Answers?.GetValueOrDefault(args[0]), refs);
Console.WriteLine("Command line:");
foreach (var line in commandLine.Split('\n', StringSplitOptions.RemoveEmptyEntries)) Console.WriteLine("  " + line.TrimEnd());
Console.WriteLine($"Result: {result}");
if (InputQueue.Count > 0) Console.WriteLine($"Answers left unused: {InputQueue.Count}");
Host.Print(RhinoDoc.ActiveDoc!, Console.Out);
return 0;

// The input file: units, objects (box as min and max corners, line as two points, point), and per command the answers
// to queue for its prompts ({"objects": [refs]}, {"face": ref, "index": n}, {"option": name, "value": v},
// {"point": [x,y,z]}, {"number": x}, {"string": s}, {"nothing": true}; an empty queue is Esc).
public sealed record HostInput(string? Units, List<InputObject> Objects, Dictionary<string, List<InputAnswer>>? Answers);
public sealed record InputObject(string? Ref, double[]? Box, double[]? Line, double[]? Point, string? Name, string? Layer,
    Dictionary<string, string>? User, bool Selected);
public sealed record InputAnswer(string[]? Objects, string? Face, int Index, string? Option, JsonElement? Value, double[]? Point,
    double? Number, string? String, bool Nothing);

public static class Host
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private static List<Type>? _commandTypes;

    public static T Parse<T>(string json) => JsonSerializer.Deserialize<T>(json, Json)!;

    // A new active document holding the input's objects; returns their ids by ref (or name).
    public static Dictionary<string, Guid> BuildDocument(HostInput input)
    {
        var doc = RhinoDoc.Create(null);
        if (input.Units != null) doc.ModelUnitSystem = Enum.Parse<UnitSystem>(input.Units, true);
        var refs = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        foreach (var o in input.Objects)
        {
            var attr = new ObjectAttributes { Name = o.Name ?? string.Empty };
            if (o.Layer != null)
            {
                int layer = doc.Layers.FindByFullPath(o.Layer, -1);
                attr.LayerIndex = layer >= 0 ? layer : doc.Layers.Add(new Layer { Name = o.Layer });
            }
            foreach (var kv in o.User ?? new()) attr.SetUserString(kv.Key, kv.Value);
            var id = o.Box is { Length: 6 } b ? doc.Objects.AddBrep(Brep.CreateFromBox(new BoundingBox(P(b, 0), P(b, 3))), attr)
                : o.Line is { Length: 6 } l ? doc.Objects.AddLine(P(l, 0), P(l, 3), attr)
                : o.Point is { Length: 3 } p ? doc.Objects.AddPoint(P(p, 0), attr)
                : throw new InvalidDataException($"Object {o.Ref ?? o.Name}: give a box (6 numbers), a line (6) or a point (3).");
            if (o.Selected) doc.Objects.Select(id);
            if ((o.Ref ?? o.Name) is { Length: > 0 } key) refs[key] = id;
        }
        return refs;
    }

    // Rhino creates the plug-in and loads it (OnLoad, then its commands). OnLoad names the WPF panel types and a Windows
    // icon, so where those cannot load it fails as it is compiled: say so and create the commands as Rhino would have.
    public static void LoadPlugIn(TextWriter log)
    {
        if (_commandTypes != null) return;
        var plugIn = new NorviLinPlugin();
        Type?[] types;
        try { types = plugIn.GetType().Assembly.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { types = ex.Types; }
        _commandTypes = types.OfType<Type>().Where(t => !t.IsAbstract && typeof(Command).IsAssignableFrom(t)).ToList();
        try
        {
            var rc = PlugIn.Load(plugIn, out var error);
            log.WriteLine($"NorviLin loaded: {rc}{(string.IsNullOrEmpty(error) ? "" : " " + error)}; panels: {string.Join(", ", Rhino.UI.Panels.Registered.Values)}");
        }
        catch (Exception ex)
        {
            log.WriteLine($"NorviLin: OnLoad failed ({ex.GetType().Name}: {ex.Message.Trim()})");
            log.WriteLine("NorviLin: OnLoad names the WPF panel types and a Windows icon, so it cannot be compiled here and none of its lines run; going on without the panels, creating the commands.");
            foreach (var t in _commandTypes)
                try { Activator.CreateInstance(t); }
                catch (Exception e) { log.WriteLine($"Command {t.Name} could not be created: {e.InnerException?.Message ?? e.Message}"); }
        }
    }

    public static Type? FindCommand(string englishName)
    {
        var id = Command.LookupCommandId(englishName, true);
        return id == Guid.Empty ? null : _commandTypes?.FirstOrDefault(t => t.GUID == id);
    }

    public static IEnumerable<string> CommandClasses() => _commandTypes!.Select(t => t.Name).Order();

    // Queues the answers, runs the command as Rhino's command line does, and returns its result and what it wrote.
    public static (Result Result, string CommandLine) Run(string englishName, IEnumerable<InputAnswer>? answers, IReadOnlyDictionary<string, Guid> refs)
    {
        InputQueue.Clear();
        foreach (var a in answers ?? Array.Empty<InputAnswer>())
        {
            if (a.Objects != null) InputQueue.Objects(a.Objects.Select(r => refs[r]).ToArray());
            else if (a.Face != null) InputQueue.Face(refs[a.Face], a.Index);
            else if (a.Option != null) InputQueue.Option(a.Option, a.Value is { } v ? v.ValueKind switch
            {
                JsonValueKind.Number => v.GetDouble(),
                JsonValueKind.True or JsonValueKind.False => v.GetBoolean(),
                _ => v.GetString()
            } : null);
            else if (a.Point is { Length: 3 } p) InputQueue.Point(P(p, 0));
            else if (a.Number is { } n) InputQueue.Number(n);
            else if (a.String != null) InputQueue.String(a.String);
            else if (a.Nothing) InputQueue.Nothing();
        }
        var result = Result.Failure;
        void OnEnd(object? s, CommandEventArgs e) => result = e.CommandResult;
        var console = Console.Out;
        var written = new StringWriter();
        Command.EndCommand += OnEnd;
        Console.SetOut(written);
        try
        {
            if (!RhinoApp.RunScript("_" + englishName, false)) written.WriteLine($"Unknown command: {englishName}");
        }
        finally
        {
            Console.SetOut(console);
            Command.EndCommand -= OnEnd;
        }
        return (result, written.ToString());
    }

    public static void Print(RhinoDoc doc, TextWriter o)
    {
        var objects = doc.Objects.ToList();
        o.WriteLine($"Document ({doc.ModelUnitSystem}): {objects.Count} objects");
        foreach (var obj in objects)
        {
            var box = obj.Geometry.GetBoundingBox(true);
            var what = obj.Geometry is Dimension d ? $"Dimension {F(d.NumericValue)}" : obj.ObjectType.ToString();
            var user = obj.Attributes.GetUserStrings();
            o.WriteLine($"  {what,-16} name={Quote(obj.Name),-10} layer={doc.Layers.FindIndex(obj.Attributes.LayerIndex)?.Name,-11} " +
                $"box={Pt(box.Min)}-{Pt(box.Max)}{(obj.IsSelected(false) > 0 ? " selected" : "")}" +
                string.Concat(user.AllKeys.Select(k => $" {k}={user[k]}")));
        }
    }

    private static Point3d P(double[] v, int i) => new(v[i], v[i + 1], v[i + 2]);
    private static string F(double x) => x.ToString("0.##", CultureInfo.InvariantCulture);
    private static string Pt(Point3d p) => $"({F(p.X)},{F(p.Y)},{F(p.Z)})";
    private static string Quote(string s) => "\"" + s + "\"";
}
