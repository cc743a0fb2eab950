/*
 * Runs the plug-in's Rhino commands headlessly through Host. Each test builds a document of four
 * centimetre boxes, queues the answers the command's prompts would ask for, and checks the
 * resulting names, dimensions or views. Document, Run and Name are the shared steps: build and
 * load, run with answers, and read an object's name back by its reference key.
 */
using NorviLin.Commands;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;

namespace NorviLin.Tests;

// Rhino's state (documents, commands, input queue, console) is static: these tests run alone, one at a time.
[CollectionDefinition("rhino", DisableParallelization = true)]
public sealed class RhinoCollection;

// The commands run as examples/RhinoHost runs them: a document from the input, the plug-in loaded, answers queued.
[Collection("rhino")]
public sealed class CommandTests
{
    /// <summary>
    /// Each box appears to be min x, y, z then max x, y, z. For example, losa spans 400 × 300 × 20
    /// cm, which matches the 400 and 300 dimensions and the 400x300 and 400x20 outlines checked
    /// below. Only muro starts with a name.
    /// </summary>
    private const string Pieces = """
        { "units": "Centimeters", "objects": [
          { "ref": "viga", "box": [0, 0, 300, 400, 30, 360] }, { "ref": "pilar", "box": [500, 0, 0, 530, 30, 300] },
          { "ref": "losa", "box": [0, 0, 360, 400, 300, 380] }, { "ref": "muro", "box": [0, 100, 0, 300, 115, 280], "name": "MURO-A" } ] }
        """;
    /// <summary>
    /// An objects answer that picks all four pieces for a selection prompt.
    /// </summary>
    private const string All = """{ "objects": ["viga", "pilar", "losa", "muro"] }""";

    /// <summary>
    /// Loads the plug-in with its output discarded. It then builds the document from Pieces and
    /// returns each reference key mapped to the object's id.
    /// </summary>
    private static Dictionary<string, Guid> Document()
    {
        Host.LoadPlugIn(TextWriter.Null);
        return Host.BuildDocument(Host.Parse<HostInput>(Pieces));
    }

    /// <summary>
    /// The answers are parsed into a queue that the command's prompts consume in order. The
    /// returned text is what the command printed to the command line.
    /// </summary>
    private static (Result Result, string CommandLine) Run(string command, Dictionary<string, Guid> refs, string answers) =>
        Host.Run(command, Host.Parse<List<InputAnswer>>(answers), refs);

    private static string Name(Dictionary<string, Guid> refs, string key) => RhinoDoc.ActiveDoc!.Objects.FindId(refs[key])!.Name;

    [Fact]
    public void IdPlusNamesPiecesByProportionsAndRenamesOnlyWhenForced()
    {
        var refs = Document();
        // The $$ raw string interpolates {{All}} while the single braces stay literal JSON.
        var (result, line) = Run("NorviLinIDPlus", refs, $$"""[{ "option": "ForzarNombre", "value": "No" }, {{All}}]""");
        Assert.Equal(Result.Success, result);
        Assert.Equal(new[] { "V101", "P101", "L101", "MURO-A" }, new[] { "viga", "pilar", "losa", "muro" }.Select(k => Name(refs, k)));
        // Without forcing, the wall that already had a name keeps it and is reported as skipped.
        Assert.Contains("Omitidas sin renombrar=1", line);

        RhinoDoc.ActiveDoc!.Objects.UnselectAll(); // picked objects stay selected and would be taken without asking
        // With forcing, the wall is renamed M101. The beam already holds V101 from the first run
        // and now becomes V102.
        Run("NorviLinIDPlusAuto", refs, $$"""[{ "option": "ForzarNombre", "value": "Si" }, {{All}}]""");
        Assert.Equal("M101", Name(refs, "muro"));
        Assert.Equal("V102", Name(refs, "viga"));
    }

    [Fact]
    public void IdPlusNamesABlockInstanceByTheSolidsOfItsDefinition()
    {
        var refs = Document();
        var doc = RhinoDoc.ActiveDoc!;
        var beam = Brep.CreateFromBox(new BoundingBox(new Point3d(0, 0, 0), new Point3d(400, 30, 60)));
        // The block definition is a 400 × 30 × 60 box, shaped like the beam. The instance placed
        // at y 1000 is named V101 from that solid, and "no solidas=0" shows the solid was counted.
        int index = doc.InstanceDefinitions.Add("VIGA-TIPO", string.Empty, Point3d.Origin, new GeometryBase[] { beam }, null);
        refs["bloque"] = doc.Objects.AddInstanceObject(index, Transform.Translation(0, 1000, 0));
        var (result, line) = Run("NorviLinIDPlus", refs, """[{ "option": "ForzarNombre", "value": "No" }, { "objects": ["bloque"] }]""");
        Assert.Equal(Result.Success, result);
        Assert.Equal("V101", Name(refs, "bloque"));
        Assert.Contains("no solidas=0", line);
    }

    [Fact]
    public void IdPlusManualNumbersAlongTheQueuedRoute()
    {
        var refs = Document();
        // The answers are: route mode on, all pieces, the prefix "pz", three points, and an empty
        // answer that ends the route. The upper-cased prefix then numbers pilar, viga and losa in
        // that order, and the wall keeps MURO-A.
        var (result, _) = Run("NorviLinIDPlusManual", refs, $$"""
            [{ "option": "UsarRecorrido", "value": "Si" }, {{All}}, { "string": "pz" },
             { "point": [600, 0, 0] }, { "point": [0, 0, 0] }, { "point": [0, 0, 400] }, { "nothing": true }]
            """);
        Assert.Equal(Result.Success, result);
        Assert.Equal(new[] { "PZ101", "PZ102", "PZ103", "MURO-A" }, new[] { "pilar", "viga", "losa", "muro" }.Select(k => Name(refs, k)));
    }

    [Fact]
    public void AcotarSrfDimensionsTheFaceInThreeRowsAtTheSetDistances()
    {
        var refs = Document();
        var slab = (Brep)RhinoDoc.ActiveDoc!.Objects.FindId(refs["losa"])!.Geometry;
        // The top face is the one whose normal points up (Z above 0.99), evaluated at parameter
        // (0, 0).
        int top = Enumerable.Range(0, slab.Faces.Count).Single(i => slab.Faces[i].NormalAt(0, 0).Z > 0.99);
        // The first row sits 20 from the face and each further row 15 beyond the last, so the rows
        // lie at 20, 35 and 50.
        var (result, _) = Run("NorviLinAcotarSRF", refs, $$"""
            [{ "option": "DistPrimeraCota", "value": 20 }, { "option": "DistEntreFilas", "value": 15 }, { "face": "losa", "index": {{top}} }]
            """);
        Assert.Equal(Result.Success, result);
        // Each dimension's offset is taken as the shorter side of its bounding box.
        var dims = RhinoDoc.ActiveDoc.Objects.Select(o => o.Geometry).OfType<LinearDimension>()
            .Select(d => (Value: Math.Round(d.NumericValue), Offset: Math.Round(Math.Min(Extent(d).X, Extent(d).Y)))).ToList();
        Assert.Equal(12, dims.Count);
        // Each of the three rows holds four dimensions: two of 300 and two of 400, the sides of
        // the slab's 400 × 300 top.
        Assert.All(new[] { 20.0, 35.0, 50.0 }, off => Assert.Equal(new[] { 300.0, 300, 400, 400 }, dims.Where(d => d.Offset == off).Select(d => d.Value).Order()));
    }

    private static Vector3d Extent(GeometryBase g) => Extent(g.GetBoundingBox(true));
    private static Vector3d Extent(BoundingBox b) => b.Max - b.Min;

    [Fact]
    public void Make2DPlusComputesTheSixOrthoViewsOfABox()
    {
        var refs = Document();
        // Asks for all six orthographic views of the slab.
        var faces = new[] { "Front", "Back", "Right", "Left", "Top", "Bottom" }.ToDictionary(f => f, _ => true);
        Assert.True(Make2DPlusCommand.TryComputeOrthoViewsForPanel(refs["losa"], "Top", faces,
            new Dictionary<string, Make2DPlusCommand.PanelCurveStyleRequest>(), out var views, out var status));
        Assert.Equal("Vistas calculadas: 6.", status);
        // The extent of each view's silhouette start points is written as longer x shorter side.
        // The 400 × 300 × 20 slab gives two views each of 400x300, 400x20 and 300x20.
        var outlines = views.Values
            .Select(curves => Extent(new BoundingBox(curves.Where(c => c.StyleKey == "SilhouetteBoundary").Select(c => c.Curve.PointAtStart))))
            .Select(e => $"{Math.Round(Math.Max(e.X, e.Y))}x{Math.Round(Math.Min(e.X, e.Y))}").Order();
        Assert.Equal(new[] { "300x20", "300x20", "400x20", "400x20", "400x300", "400x300" }, outlines);
    }

    [Fact]
    public void CloudAccountFailsWithItsMessageWhenTheConnectorIsAbsent()
    {
        // No answers are queued. The failure and its connector message appear in the command-line
        // text.
        var (result, line) = Run("NorviLinCloudAccount", Document(), "[]");
        Assert.Equal(Result.Failure, result);
        Assert.Contains("[Calsavex Cloud] No se pudo abrir el conector", line);
    }

    [Fact]
    public void CommandCancelledAtItsFirstPromptReturnsCancel()
    {
        // With an empty answer queue the first prompt cancels, and the command adds no dimensions
        // to the document.
        var (result, _) = Run("NorviLinAcotarSRF", Document(), "[]");
        Assert.Equal(Result.Cancel, result);
        Assert.DoesNotContain(RhinoDoc.ActiveDoc!.Objects, o => o.Geometry is LinearDimension);
    }
}
