// Stand-in for OpenAI's Responses API (POST /v1/responses): no model is run; the answer is written from the costing rows the request carries.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Servers;

public static class OpenAiResponses
{
    const string RowsMarker = "Tabla de costeo en JSON:";

    public static void Map(WebApplication app) => app.MapPost("/v1/responses", async (HttpContext ctx) =>
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        var key = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : string.Empty;
        if (key.Length == 0)
            return Error(401, "You didn't provide an API key. You need to provide your API key in an Authorization header using Bearer auth (i.e. Authorization: Bearer YOUR_KEY).", null);
        // Any key that begins with sk- is accepted here, whatever follows; the real service checks
        // the key itself and refuses one it has not issued.
        if (!key.StartsWith("sk-", StringComparison.Ordinal))
            return Error(401, $"Incorrect API key provided: {key[..Math.Min(4, key.Length)]}****.", "invalid_api_key");

        var body = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject;
        var model = body?["model"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(model))
            return Error(400, "Missing required parameter: 'model'.", "missing_required_parameter");

        var userText = string.Join("\n", (body!["input"] as JsonArray ?? [])
            .Where(m => m?["role"]?.GetValue<string>() == "user")
            .SelectMany(m => m!["content"] as JsonArray ?? [])
            .Select(c => c?["text"]?.GetValue<string>() ?? string.Empty));
        var text = Write(userText);
        // This reply has no usage counts of input and output tokens, which the real service
        // includes in a completed response.
        return Results.Json(new
        {
            id = "resp_" + Guid.NewGuid().ToString("N"), @object = "response", created_at = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), status = "completed", model,
            output = new[]
            {
                new { type = "message", id = "msg_" + Guid.NewGuid().ToString("N"), status = "completed", role = "assistant",
                      content = new[] { new { type = "output_text", text, annotations = Array.Empty<object>() } } }
            }
        });
    });

    static IResult Error(int status, string message, string? code) =>
        Results.Json(new { error = new { message, type = "invalid_request_error", param = (string?)null, code } }, statusCode: status);

    // Describes the rows: project, counts, volume and each element with its dimensions.
    static string Write(string userText)
    {
        var project = userText.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("Proyecto:"))?[9..].Trim() ?? string.Empty;
        var start = userText.IndexOf(RowsMarker, StringComparison.Ordinal);
        var end = userText.LastIndexOf(']');
        if (start < 0 || end < start)
            return "La solicitud no trae filas de costeo.";

        var rows = JsonNode.Parse(userText[(start + RowsMarker.Length)..(end + 1)])!.AsArray();
        string N(JsonNode? v) => (v?.GetValue<double>() ?? 0).ToString("0.###", CultureInfo.InvariantCulture);
        var units = rows.Sum(r => Math.Max(r?["Cantidad"]?.GetValue<int>() ?? 0, 0));
        var volume = rows.Sum(r => Math.Max(r?["VolumenM3"]?.GetValue<double>() ?? 0, 0));
        var items = rows.Select(r => $"{r?["Elemento"]?.GetValue<string>()}: {r?["Cantidad"]} u de {N(r?["A"])} x {N(r?["B"])} x {N(r?["H"])} ({N(r?["VolumenM3"])} m3)");
        return $"El costeo del proyecto {project} reúne {rows.Count} filas, con {units} unidades y un volumen aproximado de " +
               $"{volume.ToString("0.###", CultureInfo.InvariantCulture)} m3. Elementos: {string.Join("; ", items)}.";
    }
}
