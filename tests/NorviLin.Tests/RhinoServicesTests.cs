/*
 * Tests Rhino-bound services against in-process Rhino documents: the SQLite store of raw APU state
 * keyed by project, object search by name, layer, type and user text, and tracking sync. Tracking
 * sync exports a project folder holding project.json and per-piece GLB models, and applies change
 * requests read from that folder. AddBox adds a named cube brep from the origin to size on a
 * chosen layer and returns its id. Tracking settings are static, so each tracking test points the
 * folder at a fresh directory first.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using NorviLin.Core.Services;
using NorviLin.Core.Services.Apu;
using NorviLin.UI.Models;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using SharpGLTF.Schema2;

namespace NorviLin.Tests;

// The Rhino stand-in keeps the active document in static state: these tests run one after another.
[Collection("rhino")]
public class RhinoServicesTests
{
    private static Guid AddBox(RhinoDoc doc, string name, double size, int layerIndex = 0) =>
        doc.Objects.AddBrep(Brep.CreateFromBox(new BoundingBox(Point3d.Origin, new Point3d(size, size, size))),
            new ObjectAttributes { Name = name, LayerIndex = layerIndex });

    [Fact]
    public void ApuStateStore_keeps_the_state_in_sqlite_per_saved_and_unsaved_document()
    {
        // A new folder gives each run its own database file.
        var dbPath = Path.Combine(TestEnvironment.NewFolder(), "apu_state.db");
        var saved = RhinoDoc.Create("/obras/Torre.3dm");
        // A null path creates an unsaved document.
        var unsaved = RhinoDoc.Create(null);
        var store = new SqliteBackedApuStateStore(dbPath);
        store.SaveRawState("{\"Proyecto\":\"Torre\"}", saved);
        store.SaveRawState("{\"Proyecto\":\"Nuevo\"}", unsaved);

        // A second store over the same file shows that the state comes from SQLite and not from
        // memory.
        var reopened = new SqliteBackedApuStateStore(dbPath);
        Assert.Equal("{\"Proyecto\":\"Torre\"}", reopened.LoadRawState(saved));
        Assert.Equal("{\"Proyecto\":\"Nuevo\"}", reopened.LoadRawState(unsaved));
        // A fresh unsaved document carries no stored project id, so the lookup returns null.
        Assert.Null(reopened.LoadRawState(RhinoDoc.Create(null)));

        // For unsaved documents the store keeps a generated id, prefixed "rhino:unsaved:", in the
        // document strings under this key.
        var unsavedId = unsaved.Strings.GetValue("NORVILIN_APU_PROJECT_ID_V1");
        Assert.StartsWith("rhino:unsaved:", unsavedId);
        // Pooling=False makes the connection really close on dispose, so the database file is not
        // held open.
        using var con = new SqliteConnection($"Data Source={dbPath};Pooling=False");
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT project_id FROM apu_raw_state ORDER BY project_id";
        using var reader = cmd.ExecuteReader();
        var ids = new List<string>();
        while (reader.Read())
            ids.Add(reader.GetString(0));
        // The saved document is keyed by its lower-cased path; ordering by project_id puts
        // "/obras/…" first because '/' sorts before 'r'.
        Assert.Equal(new[] { "/obras/torre.3dm", unsavedId }, ids);
    }

    [Fact]
    public void ObjectSearch_finds_named_boxes_by_name_layer_and_user_text()
    {
        var doc = RhinoDoc.Create(null);
        var muros = doc.Layers.Add(new Layer { Name = "Muros" });
        var losas = doc.Layers.Add(new Layer { Name = "Losas" });
        // The two M-01 boxes share a name, which gives them the ratios "1 | 2" and "2 | 2".
        AddBox(doc, "M-01", 1, muros);
        AddBox(doc, "M-01", 2, muros);
        AddBox(doc, "M-02", 1, muros);
        var slab = doc.Objects.FindId(AddBox(doc, "L-01", 1, losas))!;
        slab.Attributes.SetUserString("MARCA", "A1");
        // The line on the same layer is left out by the Brep type filter but is counted by the
        // layer search further down.
        doc.Objects.AddLine(Point3d.Origin, new Point3d(1, 0, 0), new ObjectAttributes { Name = "M-03", LayerIndex = muros });
        var service = new RhinoObjectSearchService();

        // Name matching ignores case, so "m-0" finds M-01 and M-02.
        var byName = service.Search(new ObjectSearchCriteria { NameContains = "m-0", ObjectTypeEquals = ObjectType.Brep });
        // NameRatio numbers objects that share a name as "index | count"; M-02 is alone, so it
        // gets "1 | 1".
        Assert.Equal(new[] { "M-01 1 | 2", "M-01 2 | 2", "M-02 1 | 1" }, byName.Select(r => $"{r.Name} {r.NameRatio}"));
        // NameExact requires the whole name, so "M-0" matches nothing.
        Assert.Empty(service.Search(new ObjectSearchCriteria { NameContains = "M-0", NameExact = true }));

        var byLayer = Assert.Single(service.Search(new ObjectSearchCriteria { LayerContains = "Losas" }));
        Assert.Equal(("L-01", "Losas"), (byLayer.Name, byLayer.LayerPath));
        // Without LayerUseContains the layer text must match the full name, so "Mur" finds
        // nothing; with it, "mur" finds all four objects on Muros, the line included.
        Assert.Empty(service.Search(new ObjectSearchCriteria { LayerContains = "Mur" }));
        Assert.Equal(4, service.Search(new ObjectSearchCriteria { LayerContains = "mur", LayerUseContains = true }).Count);
        // User text is matched as "key=value" without regard to case.
        Assert.Equal("L-01", Assert.Single(service.Search(new ObjectSearchCriteria { UserTextContains = "marca=a1" })).Name);
    }

    [Fact]
    public void TrackingSync_exports_the_project_and_a_piece_model_in_meters_y_up()
    {
        var folder = TestEnvironment.NewFolder();
        // The folder and the enabled flag are static settings shared by every tracking test.
        TrackingSyncExportService.SetTrackingFolderPath(folder);
        TrackingSyncExportService.SetTrackingExportEnabled(true);
        var doc = RhinoDoc.Create(null);
        var id = AddBox(doc, "P-01", 2000);
        // The piece export fails while the document has no project name or advance data.
        Assert.False(TrackingSyncExportService.TryExportPieceModel(doc, id, out _));
        doc.Strings.SetString(TrackingSyncExportService.DocumentProjectUserTextKey, "Obra Norte");
        // The advance list gives the piece status 2, which project.json is expected to show as
        // "Terminado".
        doc.Strings.SetString(TrackingSyncExportService.AdvanceDocKey, JsonSerializer.Serialize(new[] { new { Id = id, Name = "P-01", CurrentStatus = 2 } }));

        Assert.True(TrackingSyncExportService.TryExportPieceModel(doc, id, out var summary), summary);
        Assert.True(TrackingSyncExportService.HasPieceModelExport(doc, id));
        // The model is written to <folder>/<project>/models/<id>.glb.
        var primitives = ModelRoot.Load(Path.Combine(folder, "Obra Norte", "models", id + ".glb")).LogicalMeshes.Single().Primitives;
        // A box has 6 faces of 2 triangles each, 12 in all.
        Assert.Equal(12, primitives.Sum(p => p.GetTriangleIndices().Count()));
        var points = primitives.SelectMany(p => p.GetVertexAccessor("POSITION").AsVector3Array()).ToList();
        // The 2000-unit cube comes out 2 m wide, and Rhino's Z-up axes become glTF's Y-up: Rhino Y
        // ends up on negative Z, so the lowest Z is -2.
        Assert.Equal((2f, 2f, -2f), (points.Max(p => p.X), points.Max(p => p.Y), points.Min(p => p.Z)));

        using var project = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "Obra Norte", "project.json")));
        var piece = project.RootElement.GetProperty("pieces")[0];
        Assert.Equal(("P-01", "Terminado", $"models/{id}.glb"),
            (piece.GetProperty("name").GetString(), piece.GetProperty("status").GetString(), piece.GetProperty("model").GetString()));

        TrackingSyncExportService.SetTrackingExportEnabled(false);
        // With export disabled even the project export refuses; the flag is switched back on for
        // the tests that follow.
        Assert.False(TrackingSyncExportService.TryExportTrackingProject(doc, out _));
        TrackingSyncExportService.SetTrackingExportEnabled(true);
    }

    [Fact]
    public void TrackingSync_applies_a_field_change_request_to_the_piece_history_once_and_closes_it()
    {
        var folder = TestEnvironment.NewFolder();
        TrackingSyncExportService.SetTrackingFolderPath(folder);
        var doc = RhinoDoc.Create(null);
        doc.Strings.SetString(TrackingSyncExportService.DocumentProjectUserTextKey, "Obra Sur");
        var id = AddBox(doc, "P-07", 1000);
        // Change requests are read from the requests folder inside the project folder.
        var requestPath = Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "Obra Sur", "requests")).FullName, "r1.json");
        File.WriteAllText(requestPath, $$"""
            {"requestId":"r1","pieceId":"{{id}}","pieceName":"P-07","requestedBy":"Ana","priority":"alta","title":"Fisura",
             "comment":"Fisura en la cara norte","requestedAt":"2025-03-01T12:00:00Z","status":"open",
             "attachments":[{"fileId":"f1","fileName":"foto.jpg"}]}
            """);

        var pending = Assert.Single(TrackingSyncExportService.GetPendingChangeRequests(doc, out _));
        // The single attachment in the request gives AttachmentsCount 1.
        Assert.Equal(("r1", "P-07", "Ana", "alta", 1), (pending.RequestId, pending.PieceName, pending.RequestedBy, pending.Priority, pending.AttachmentsCount));

        Assert.True(TrackingSyncExportService.TryApplyPendingChangeRequests(doc, out var summary), summary);
        // A second apply finds nothing pending, so each request is applied only once.
        Assert.False(TrackingSyncExportService.TryApplyPendingChangeRequests(doc, out _));
        var attributes = doc.Objects.FindId(id)!.Attributes;
        // Applying a request sets the piece's status user text to "Modificar".
        Assert.Equal("Modificar", attributes.GetUserString(TrackingSyncExportService.AdvanceStatusKey));
        var history = JsonDocument.Parse(attributes.GetUserString(TrackingSyncExportService.AdvanceHistoryKey)!).RootElement;
        // The request id and user are recovered by parsing the history entry's Notes through
        // AdvanceHistoryEntry.
        var entry = new AdvanceHistoryEntry { Notes = history[0].GetProperty("Notes").GetString()! };
        Assert.Equal((1, "Modificar", "r1", "Ana"), (history.GetArrayLength(), history[0].GetProperty("Status").GetString(), entry.RequestId, entry.RequestUser));

        // Moving the request to "resolved" removes it from the pending list and writes the new
        // status back into its JSON file.
        Assert.True(TrackingSyncExportService.TryTransitionPendingChangeRequestById(doc, "r1", "resolved", "jefe", "listo", out _));
        Assert.Empty(TrackingSyncExportService.GetPendingChangeRequests(doc, out _));
        Assert.Equal("resolved", JsonDocument.Parse(File.ReadAllText(requestPath)).RootElement.GetProperty("status").GetString());
    }
}
