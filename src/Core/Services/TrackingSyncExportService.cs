/*
 * Moves Advance data between a Rhino document and a per-project folder under the tracking folder.
 * Advance items come from a document string. Each piece's history and plans come from its object's
 * user text, with id-keyed document strings as fallback, and SaveHistory writes to both. Writes of
 * project.json and models pass through ExportFolder, which needs the export setting and a project
 * name. Request files are read and rewritten through ProjectFolder, which needs only the name.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using NorviLin.UI;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using SharpGLTF.Memory;
using SharpGLTF.Schema2;
using Mesh = Rhino.Geometry.Mesh;

namespace NorviLin.Core.Services;

/// <summary>
/// Sincroniza el Avance del documento con la carpeta Calsavex_Tracking que lee la app de terreno:
/// {carpeta}/{PROYECTO}/project.json (piezas, estados, historial, planos), models/{idPieza}.glb (modelo 3D)
/// y requests/*.json (solicitudes de cambio que escribe la app; Rhino les agrega appliedAt y el estado de revision).
/// </summary>
public static class TrackingSyncExportService
{
    /// <summary>
    /// Document-string keys for the project name; ProjectName tries PROYECTO first, then the
    /// tracking name.
    /// </summary>
    public const string DocumentProjectUserTextKey = "PROYECTO";
    public const string TrackingProjectNameDocKey = "NorviLin.Tracking.ProjectName";
    /// <summary>
    /// The whole Advance item list sits as JSON in one document string under this key.
    /// </summary>
    public const string AdvanceDocKey = "NorviLin.Advance.Items";
    /// <summary>
    /// History, status and plans keys serve twice: as user-string keys on each object and, followed
    /// by a dot and the object id, as document-string keys.
    /// </summary>
    public const string AdvanceHistoryKey = "NorviLin.Advance.History";
    public const string AdvanceStatusKey = "NorviLin.Advance.Status";
    public const string AdvancePlansKey = "NorviLin.Advance.Plans";

    /// <summary>
    /// Requests in these statuses are listed as pending and picked up by
    /// TryApplyPendingChangeRequests; resolved and rejected requests are not.
    /// </summary>
    private static readonly string[] ActiveStatuses = { "open", "acknowledged", "in_review" };
    /// <summary>
    /// A transition must target one of these; the requested status is trimmed and lower-cased
    /// before the check.
    /// </summary>
    private static readonly string[] KnownStatuses = { "open", "acknowledged", "in_review", "resolved", "rejected" };
    /// <summary>
    /// Reads and writes AdvanceStatus values by name in the history JSON and the Advance item JSON.
    /// </summary>
    private static readonly JsonSerializerOptions HistoryJsonOptions = new() { Converters = { new JsonStringEnumConverter() } };
    /// <summary>
    /// Shapes project.json: indented output with camelCase property names.
    /// </summary>
    private static readonly JsonSerializerOptions WriteJsonOptions = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorviLin", "tracking_settings_v1.json");

    /// <summary>
    /// One request file as Rhino sees it. Text fields missing from the file become empty, Status
    /// becomes open, and RequestedAtLocal becomes the file's write time.
    /// </summary>
    public sealed class PendingChangeRequestInfo
    {
        public string RequestId { get; set; } = string.Empty;
        public string PieceName { get; set; } = string.Empty;
        public string RequestedBy { get; set; } = string.Empty;
        public string Priority { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Comment { get; set; } = string.Empty;
        public int AttachmentsCount { get; set; }
        public DateTime RequestedAtLocal { get; set; }
        public string Status { get; set; } = "open";
        public string RequestFilePath { get; set; } = string.Empty;
    }

    /// <summary>
    /// With no settings file, export is on.
    /// </summary>
    public static bool GetTrackingExportEnabled() => LoadSettings().ExportEnabled;

    public static void SetTrackingExportEnabled(bool enabled) => UpdateSettings(s => s.ExportEnabled = enabled);

    /// <summary>
    /// A blank stored path means a Calsavex_Tracking folder under the user's Documents.
    /// </summary>
    public static string GetTrackingFolderPath()
    {
        var path = LoadSettings().FolderPath;
        return string.IsNullOrWhiteSpace(path)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Calsavex_Tracking")
            : path;
    }

    public static void SetTrackingFolderPath(string path) => UpdateSettings(s => s.FolderPath = (path ?? string.Empty).Trim());

    /// <summary>
    /// Builds one entry per Advance item and overwrites project.json. Any exception returns false
    /// with the error in the message; on success the message holds the written path.
    /// </summary>
    public static bool TryExportTrackingProject(RhinoDoc doc, out string message)
    {
        var folder = ExportFolder(doc, out message);
        if (folder == null)
            return false;

        try
        {
            // A piece's status is its last history entry, or the item's CurrentStatus when the
            // history is empty or the object is not found. Model is filled only if the piece's
            // .glb already exists, so the model export methods call this after writing.
            var pieces = ReadAdvanceItems(doc).Select(item =>
            {
                var obj = doc.Objects.FindId(item.Id);
                var history = obj == null ? new List<HistoryItem>() : LoadHistory(doc, obj) ?? new List<HistoryItem>();
                var status = history.Count > 0 ? history[^1].Status : item.CurrentStatus;
                return new
                {
                    item.Id,
                    Name = obj?.Name ?? item.Name,
                    Status = status.ToString(),
                    StatusLabel = StatusLabel(status),
                    History = history.Select(h => new { Status = h.Status.ToString(), StatusLabel = StatusLabel(h.Status), h.Date, h.Notes }),
                    Plans = LoadPlans(doc, item.Id).Select(p => new { File = Path.GetFileName(p.Path), p.Version, p.Comments, p.AddedOn }),
                    Model = File.Exists(ModelPath(folder, item.Id)) ? $"models/{item.Id}.glb" : null
                };
            }).ToList();

            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "project.json");
            var project = new { Project = ProjectName(doc), Document = doc.Path ?? string.Empty, ExportedAt = DateTime.UtcNow, Pieces = pieces };
            File.WriteAllText(path, JsonSerializer.Serialize(project, WriteJsonOptions));
            message = path;
            return true;
        }
        catch (Exception ex)
        {
            message = "No se pudo sincronizar Calsavex_Tracking: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Checks only the project name and the file, not the export setting, so an existing model is
    /// still reported while export is disabled.
    /// </summary>
    public static bool HasPieceModelExport(RhinoDoc? doc, Guid objectId)
    {
        var folder = ProjectFolder(doc, out _);
        return folder != null && File.Exists(ModelPath(folder, objectId));
    }

    /// <summary>
    /// Fails without writing when export is disabled, no project name is set, or the piece has no
    /// exportable geometry. The result of the project.json refresh is ignored.
    /// </summary>
    public static bool TryExportPieceModel(RhinoDoc doc, Guid objectId, out string summary)
    {
        var folder = ExportFolder(doc, out summary);
        if (folder == null || !WritePieceModel(doc, objectId, folder, out summary))
            return false;

        TryExportTrackingProject(doc, out _);
        return true;
    }

    /// <summary>
    /// Returns true when at least one model was written. For example, 5 items with 2 failures
    /// report 3 of 5 and return true, while 5 failures return false. Failed pieces are listed by
    /// their stored Advance name.
    /// </summary>
    public static bool TryExportAllPieceModels(RhinoDoc doc, out string summary)
    {
        var folder = ExportFolder(doc, out summary);
        if (folder == null)
            return false;

        var items = ReadAdvanceItems(doc);
        if (items.Count == 0)
        {
            summary = "No hay piezas en Avance para exportar 3D.";
            return false;
        }

        var failed = items.Where(item => !WritePieceModel(doc, item.Id, folder, out _)).Select(item => item.Name).ToList();
        TryExportTrackingProject(doc, out _);
        summary = $"Modelos 3D exportados: {items.Count - failed.Count} de {items.Count}."
            + (failed.Count > 0 ? " Sin exportar: " + string.Join(", ", failed) + "." : string.Empty);
        return failed.Count < items.Count;
    }

    /// <summary>
    /// Rereads the request files on each call and does not depend on the export setting; the newest
    /// requests come first.
    /// </summary>
    public static IReadOnlyList<PendingChangeRequestInfo> GetPendingChangeRequests(RhinoDoc? doc, out string message)
    {
        var folder = ProjectFolder(doc, out message);
        if (folder == null)
            return Array.Empty<PendingChangeRequestInfo>();

        var pending = ReadRequests(folder)
            .Where(r => ActiveStatuses.Contains(r.Info.Status))
            .Select(r => r.Info)
            .OrderByDescending(info => info.RequestedAtLocal)
            .ToList();
        message = pending.Count == 0 ? "Sin solicitudes activas." : $"{pending.Count} solicitud(es) activas.";
        return pending;
    }

    /// <summary>
    /// Each active request without appliedAt is added to its piece's history, and its file is
    /// rewritten with appliedAt, so a second run skips it. A request whose piece is missing or
    /// whose history is unreadable counts as missing. Its file is left untouched, so it is retried
    /// next time.
    /// </summary>
    public static bool TryApplyPendingChangeRequests(RhinoDoc doc, out string summary)
    {
        var folder = ProjectFolder(doc, out summary);
        if (folder == null)
            return false;

        int applied = 0, missing = 0;
        foreach (var request in ReadRequests(folder).Where(r => ActiveStatuses.Contains(r.Info.Status) && r.Node["appliedAt"] == null))
        {
            if (ApplyToPiece(doc, request))
            {
                WriteRequest(request);
                applied++;
            }
            else
            {
                missing++;
            }
        }

        // project.json is refreshed only after changes, and only while export is enabled.
        if (applied > 0)
            TryExportTrackingProject(doc, out _);
        summary = applied + missing == 0
            ? "Sin solicitudes nuevas para aplicar."
            : $"Solicitudes aplicadas al modelo: {applied}." + (missing > 0 ? $" Sin pieza en el modelo: {missing}." : string.Empty);
        return applied > 0;
    }

    /// <summary>
    /// Sets status, reviewer, notes and a UTC review time on one request file. The request is
    /// matched by exact, case-sensitive id against the trimmed requestId.
    /// </summary>
    public static bool TryTransitionPendingChangeRequestById(RhinoDoc doc, string requestId, string status, string reviewer, string notes, out string message)
    {
        var folder = ProjectFolder(doc, out message);
        if (folder == null)
            return false;

        var target = (status ?? string.Empty).Trim().ToLowerInvariant();
        if (!KnownStatuses.Contains(target))
        {
            message = "Estado de solicitud no valido: " + status;
            return false;
        }

        var request = ReadRequests(folder).FirstOrDefault(r => string.Equals(r.Info.RequestId, requestId?.Trim(), StringComparison.Ordinal));
        if (request == null)
        {
            message = $"No se encontro la solicitud {requestId}.";
            return false;
        }

        // Una solicitud aceptada en cualquier etapa queda en el historial de su pieza (una sola vez).
        if (target != "rejected" && request.Node["appliedAt"] == null)
            ApplyToPiece(doc, request);
        // ApplyToPiece's result is ignored. The status changes even when no piece is found, and
        // appliedAt then stays unset, so a later non-rejected transition tries again.
        request.Node["status"] = target;
        request.Node["reviewedBy"] = reviewer ?? string.Empty;
        request.Node["reviewNotes"] = notes ?? string.Empty;
        request.Node["reviewedAt"] = DateTime.UtcNow.ToString("O");
        // One write saves both the review fields and any appliedAt set above.
        WriteRequest(request);
        message = $"Solicitud {request.Info.RequestId} actualizada a {target}.";
        return true;
    }

    /// <summary>
    /// Writes one .glb per piece, named by object id and replaced on each export. Each collected
    /// mesh becomes one primitive of a single glTF mesh, attached to one node.
    /// </summary>
    private static bool WritePieceModel(RhinoDoc doc, Guid objectId, string folder, out string summary)
    {
        var obj = doc.Objects.FindId(objectId);
        if (obj == null || obj.IsDeleted)
        {
            summary = "No se encontro la pieza en el modelo.";
            return false;
        }

        // Unnamed pieces use their id as the mesh name, the node name and the name in the summary.
        var name = string.IsNullOrWhiteSpace(obj.Name) ? obj.Id.ToString() : obj.Name;
        var meshes = new List<Mesh>();
        CollectMeshes(obj, Transform.Identity, meshes);
        if (meshes.Count == 0)
        {
            summary = $"La pieza {name} no tiene geometria exportable a 3D.";
            return false;
        }

        // glTF: metros y eje Y hacia arriba (Rhino: unidades del modelo y Z hacia arriba).
        var scale = (float)RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);
        var model = ModelRoot.CreateModel();
        var gltfMesh = model.CreateMesh(name);
        var triangles = 0;
        foreach (var mesh in meshes)
        {
            var vertices = mesh.Vertices.ToPoint3dArray();
            // Passing true asks for triangles, so quads are split and the index count is a
            // multiple of three.
            var indices = mesh.Faces.ToIntArray(true);
            // Twelve bytes per vertex: three 4-byte floats.
            var positions = new byte[vertices.Length * 12];
            for (var i = 0; i < vertices.Length; i++)
            {
                var p = vertices[i];
                // Each vertex maps to (X, Z, -Y) times the unit scale, e.g. in millimetres (1, 2,
                // 3) becomes (0.001, 0.003, -0.002). This is a rotation, so the handedness is
                // kept.
                BitConverter.TryWriteBytes(positions.AsSpan(i * 12), (float)p.X * scale);
                BitConverter.TryWriteBytes(positions.AsSpan(i * 12 + 4), (float)p.Z * scale);
                BitConverter.TryWriteBytes(positions.AsSpan(i * 12 + 8), -(float)p.Y * scale);
            }

            var indexBytes = new byte[indices.Length * 4];
            // Copies the raw bytes of the int array to match the UNSIGNED_INT index encoding used
            // below.
            System.Buffer.BlockCopy(indices, 0, indexBytes, 0, indexBytes.Length);
            var positionAccessor = model.CreateAccessor("POSITION");
            positionAccessor.SetVertexData(model.UseBufferView(positions, 0, null, 0, BufferMode.ARRAY_BUFFER), 0, vertices.Length, AttributeFormat.Float3);
            var indexAccessor = model.CreateAccessor("INDICES");
            indexAccessor.SetIndexData(model.UseBufferView(indexBytes, 0, null, 0, BufferMode.ELEMENT_ARRAY_BUFFER), 0, indices.Length, IndexEncodingType.UNSIGNED_INT);
            var primitive = gltfMesh.CreatePrimitive();
            primitive.SetVertexAccessor("POSITION", positionAccessor);
            primitive.SetIndexAccessor(indexAccessor);
            triangles += indices.Length / 3;
        }

        model.UseScene("Default").CreateNode(name).Mesh = gltfMesh;
        Directory.CreateDirectory(Path.Combine(folder, "models"));
        model.SaveGLB(ModelPath(folder, objectId));
        summary = $"Modelo 3D de {name} exportado ({triangles} triangulos).";
        return true;
    }

    /// <summary>
    /// Walks block instances recursively and composes the outer transform with each instance
    /// transform, so nested parts land in world position. Breps and extrusions are meshed with
    /// default parameters, meshes are taken as they are, and other geometry adds nothing.
    /// </summary>
    private static void CollectMeshes(RhinoObject obj, Transform xform, List<Mesh> meshes)
    {
        if (obj is InstanceObject instance)
        {
            foreach (var part in instance.InstanceDefinition.GetObjects())
                CollectMeshes(part, xform * instance.InstanceXform, meshes);
            return;
        }

        var brep = obj.Geometry switch { Brep b => b, Extrusion e => e.ToBrep(), _ => null };
        // Geometry that is neither a mesh nor brep-like leaves found null, which is treated as no
        // meshes.
        var found = obj.Geometry is Mesh m ? new[] { m } : brep == null ? null : Mesh.CreateFromBrep(brep, MeshingParameters.Default);
        foreach (var mesh in found ?? Array.Empty<Mesh>())
        {
            // Transforms a duplicate, so the document's own geometry is left unchanged.
            var copy = (Mesh)mesh.Duplicate();
            copy.Transform(xform);
            meshes.Add(copy);
        }
    }

    /// <summary>
    /// Adds a Modificar entry, dated at the request time, to the piece's history and stamps
    /// appliedAt on the request node only; the caller must write the file. Returns false and
    /// changes nothing when no piece is found or its history JSON is malformed.
    /// </summary>
    private static bool ApplyToPiece(RhinoDoc doc, RequestFile request)
    {
        var info = request.Info;
        // Looks up pieceId first. If the id is missing, unparsable or points to a deleted object,
        // the first object whose name equals pieceName, ignoring case, is used.
        var obj = Guid.TryParse(Text(request.Node, "pieceId"), out var pieceId) ? doc.Objects.FindId(pieceId) : null;
        if (obj == null || obj.IsDeleted)
            obj = doc.Objects.FirstOrDefault(o => string.Equals(o.Name, info.PieceName, StringComparison.OrdinalIgnoreCase));
        var history = obj == null ? null : LoadHistory(doc, obj);
        if (history == null)
            return false;

        // Formato que AdvanceHistoryEntry reconoce como solicitud de la app: "Solicitud app [id] (usuario): comentario".
        var user = string.IsNullOrWhiteSpace(info.RequestedBy) ? "app" : info.RequestedBy.Replace(")", string.Empty);
        var comment = string.IsNullOrWhiteSpace(info.Comment) ? (string.IsNullOrWhiteSpace(info.Title) ? "Sin detalle." : info.Title) : info.Comment;
        // The user text loses ')' and the id loses ']', and line breaks in the comment become
        // spaces, so the delimiters and the single-line note stay parseable. An empty comment
        // falls back to the title, then to Sin detalle.
        history.Add(new HistoryItem
        {
            Status = AdvanceStatus.Modificar,
            Date = info.RequestedAtLocal,
            Notes = $"Solicitud app [{info.RequestId.Replace("]", string.Empty)}] ({user}): {comment.ReplaceLineEndings(" ")}"
        });
        // obj cannot be null here, because a null obj gives a null history and the method returns
        // above.
        SaveHistory(doc, obj!, history);
        request.Node["appliedAt"] = DateTime.UtcNow.ToString("O");
        return true;
    }

    /// <summary>
    /// Blank text gives an empty list. Malformed JSON gives null; the project export treats null as
    /// empty, and ApplyToPiece treats it as a reason to refuse.
    /// </summary>
    private static List<HistoryItem>? LoadHistory(RhinoDoc doc, RhinoObject obj)
    {
        var raw = obj.Attributes.GetUserString(AdvanceHistoryKey);
        if (string.IsNullOrWhiteSpace(raw))
            raw = doc.Strings.GetValue($"{AdvanceHistoryKey}.{obj.Id}");
        try
        {
            return string.IsNullOrWhiteSpace(raw) ? new List<HistoryItem>() : JsonSerializer.Deserialize<List<HistoryItem>>(raw, HistoryJsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Needs a non-empty history, because the status label comes from the last entry. Writes the
    /// same JSON and label to the object's user text and to the id-keyed document strings.
    /// </summary>
    private static void SaveHistory(RhinoDoc doc, RhinoObject obj, List<HistoryItem> history)
    {
        var json = JsonSerializer.Serialize(history, HistoryJsonOptions);
        var label = StatusLabel(history[^1].Status);
        var attributes = obj.Attributes.Duplicate();
        attributes.SetUserString(AdvanceHistoryKey, json);
        attributes.SetUserString(AdvanceStatusKey, label);
        doc.Objects.ModifyAttributes(obj, attributes, true);
        doc.Strings.SetString($"{AdvanceHistoryKey}.{obj.Id}", json);
        doc.Strings.SetString($"{AdvanceStatusKey}.{obj.Id}", label);
    }

    /// <summary>
    /// Uses the same object-then-document fallback as LoadHistory, but malformed JSON gives an
    /// empty list.
    /// </summary>
    private static List<PlanItem> LoadPlans(RhinoDoc doc, Guid objectId)
    {
        var raw = doc.Objects.FindId(objectId)?.Attributes.GetUserString(AdvancePlansKey);
        if (string.IsNullOrWhiteSpace(raw))
            raw = doc.Strings.GetValue($"{AdvancePlansKey}.{objectId}");
        try
        {
            return string.IsNullOrWhiteSpace(raw) ? new List<PlanItem>() : JsonSerializer.Deserialize<List<PlanItem>>(raw) ?? new List<PlanItem>();
        }
        catch (JsonException)
        {
            return new List<PlanItem>();
        }
    }

    /// <summary>
    /// Blank or malformed data gives an empty list, so an export then writes a project with no
    /// pieces.
    /// </summary>
    private static List<AdvanceItemState> ReadAdvanceItems(RhinoDoc doc)
    {
        var raw = doc.Strings.GetValue(AdvanceDocKey);
        try
        {
            return string.IsNullOrWhiteSpace(raw)
                ? new List<AdvanceItemState>()
                : JsonSerializer.Deserialize<List<AdvanceItemState>>(raw, HistoryJsonOptions) ?? new List<AdvanceItemState>();
        }
        catch (JsonException)
        {
            return new List<AdvanceItemState>();
        }
    }

    /// <summary>
    /// A missing requests folder gives no requests. Files that fail to parse, fail with an IO
    /// error, or are not JSON objects are skipped; other exceptions propagate.
    /// </summary>
    private static List<RequestFile> ReadRequests(string projectFolder)
    {
        var folder = Path.Combine(projectFolder, "requests");
        var requests = new List<RequestFile>();
        if (!Directory.Exists(folder))
            return requests;

        foreach (var path in Directory.GetFiles(folder, "*.json"))
        {
            JsonObject? node;
            try
            {
                node = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
                continue;
            }

            if (node == null)
                continue;

            var status = Text(node, "status").ToLowerInvariant();
            // requestedAt is converted to local time; when it is absent or unparsable, the file's
            // last write time is used instead.
            var requestedAt = DateTimeOffset.TryParse(Text(node, "requestedAt"), out var at) ? at.LocalDateTime : File.GetLastWriteTime(path);
            var id = Text(node, "requestId");
            // Status is lower-cased and blank becomes open, a blank requestId falls back to the
            // file name, and only attachments with a non-blank fileId are counted.
            requests.Add(new RequestFile(path, node, new PendingChangeRequestInfo
            {
                RequestId = string.IsNullOrWhiteSpace(id) ? Path.GetFileNameWithoutExtension(path) : id,
                PieceName = Text(node, "pieceName"),
                RequestedBy = Text(node, "requestedBy"),
                Priority = Text(node, "priority"),
                Title = Text(node, "title"),
                Comment = Text(node, "comment"),
                AttachmentsCount = (node["attachments"] as JsonArray)?.Count(a => !string.IsNullOrWhiteSpace(Text(a as JsonObject, "fileId"))) ?? 0,
                RequestedAtLocal = requestedAt,
                Status = string.IsNullOrWhiteSpace(status) ? "open" : status,
                RequestFilePath = path
            }));
        }

        return requests;
    }

    /// <summary>
    /// Rewrites the whole node, so the fields the app wrote are kept next to the ones added here.
    /// </summary>
    private static void WriteRequest(RequestFile request) =>
        File.WriteAllText(request.Path, request.Node.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));

    /// <summary>
    /// String values come back trimmed. Other scalar values use their JSON text, e.g. 42 becomes
    /// "42". Missing keys, objects and arrays give an empty string.
    /// </summary>
    private static string Text(JsonObject? node, string key) =>
        node?[key] is JsonValue value ? (value.TryGetValue<string>(out var s) ? s : value.ToJsonString()).Trim() : string.Empty;

    /// <summary>
    /// A value counts only when it is longer than three characters and is not *, e.g. ABC is
    /// skipped and ABCD is accepted.
    /// </summary>
    private static string? ProjectName(RhinoDoc doc)
    {
        foreach (var key in new[] { DocumentProjectUserTextKey, TrackingProjectNameDocKey })
        {
            var value = (doc.Strings.GetValue(key) ?? string.Empty).Trim();
            if (value.Length > 3 && value != "*")
                return value;
        }

        return null;
    }

    /// <summary>
    /// Each character that is invalid in a file name becomes an underscore, e.g. A/B 12 becomes A_B
    /// 12.
    /// </summary>
    private static string? ProjectFolder(RhinoDoc? doc, out string message)
    {
        message = string.Empty;
        var name = doc == null ? null : ProjectName(doc);
        if (name != null)
            return Path.Combine(GetTrackingFolderPath(), string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)));

        message = doc == null
            ? "No hay documento activo en Rhino."
            : "Define PROYECTO en DocumentUserText para sincronizar con Calsavex_Tracking.";
        return null;
    }

    /// <summary>
    /// Puts the export-setting check in front of ProjectFolder.
    /// </summary>
    private static string? ExportFolder(RhinoDoc doc, out string message)
    {
        if (GetTrackingExportEnabled())
            return ProjectFolder(doc, out message);

        message = "Sincronizacion Calsavex_Tracking deshabilitada.";
        return null;
    }

    private static string ModelPath(string projectFolder, Guid objectId) => Path.Combine(projectFolder, "models", objectId + ".glb");

    /// <summary>
    /// Labels stored as the status user string and written to project.json; values not listed read
    /// Vacio.
    /// </summary>
    private static string StatusLabel(AdvanceStatus status) => status switch
    {
        AdvanceStatus.EnEjecucion => "Plano de fabricación",
        AdvanceStatus.Terminado => "Terminado",
        AdvanceStatus.Atrasado => "Solicitado",
        AdvanceStatus.Modificar => "Modificar",
        _ => "Vacio"
    };

    /// <summary>
    /// JSON and IO errors give default settings; other exceptions propagate.
    /// </summary>
    private static TrackingSettings LoadSettings()
    {
        try
        {
            return File.Exists(SettingsPath)
                ? JsonSerializer.Deserialize<TrackingSettings>(File.ReadAllText(SettingsPath)) ?? new TrackingSettings()
                : new TrackingSettings();
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            return new TrackingSettings();
        }
    }

    /// <summary>
    /// Loads, changes and saves with no lock. A failed load means the defaults are written along
    /// with the change.
    /// </summary>
    private static void UpdateSettings(Action<TrackingSettings> change)
    {
        var settings = LoadSettings();
        change(settings);
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings));
    }

    /// <summary>
    /// Node is the mutable parsed file that WriteRequest saves back to Path.
    /// </summary>
    private sealed record RequestFile(string Path, JsonObject Node, PendingChangeRequestInfo Info);

    private sealed class TrackingSettings
    {
        public string? FolderPath { get; set; }
        public bool ExportEnabled { get; set; } = true;
    }

    /// <summary>
    /// Only these properties are read from the Advance JSON; any others are ignored.
    /// </summary>
    private sealed class AdvanceItemState
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public AdvanceStatus CurrentStatus { get; set; }
    }

    private sealed class HistoryItem
    {
        public AdvanceStatus Status { get; set; }
        public DateTime Date { get; set; }
        public string Notes { get; set; } = string.Empty;
    }

    private sealed class PlanItem
    {
        public string Path { get; set; } = string.Empty;
        /// <summary>
        /// Version is 1 when the stored JSON leaves it out.
        /// </summary>
        public int Version { get; set; } = 1;
        public string Comments { get; set; } = string.Empty;
        public DateTime? AddedOn { get; set; }
    }
}
