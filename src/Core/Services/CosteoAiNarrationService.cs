/*
 * Asks an OpenAI-style responses endpoint to write a Spanish technical narrative for a
 * construction costing table and returns that text. GenerateNarrationAsync checks the rows and API
 * key, builds a payload with a fixed system prompt and a user prompt, posts it with a bearer
 * header, then reads either an error message or the output text from the reply. The user prompt
 * carries totals computed from the rows and the rows themselves as JSON. The endpoint, key and
 * model are read from OpenAiSettingsService on each call. One static HttpClient is shared by every
 * request.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorviLin.Core.Services
{
    /// <summary>
    /// One costing table row as it is embedded in the prompt. It is serialized with its C# property
    /// names and no naming policy. Null budget fields are dropped from the JSON, but
    /// BudgetUnitPriceAsDash is a plain bool and is always written.
    /// </summary>
    public sealed record CosteoNarrationRow(
        int Item,
        string Elemento,
        double A,
        double B,
        double H,
        int Cantidad,
        double VolumenM3,
        string Ratio,
        string? BudgetSource = null,
        string? BudgetPiece = null,
        double? BudgetUnitPrice = null,
        double? BudgetTotal = null,
        bool BudgetUnitPriceAsDash = false,
        double? BudgetWeightKg = null,
        double? BudgetVolumeM3 = null,
        double? BudgetDiscount = null);

    internal sealed record CosteoNarrationRequest(
        string ProjectName,
        IReadOnlyList<CosteoNarrationRow> Rows,
        string UserInstructions);

    internal sealed record CosteoNarrationResult(
        string Model,
        string Text);

    internal static class CosteoAiNarrationService
    {
        /// <summary>
        /// Expression-bodied, so the endpoint is read again on every access and a changed setting
        /// applies to the next request.
        /// </summary>
        private static string Endpoint => OpenAiSettingsService.GetEndpoint();

        /// <summary>
        /// Shared by all calls to the service. Each request builds its own HttpRequestMessage, so
        /// no per-request headers are stored on this client.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient();

        /// <summary>
        /// Throws InvalidOperationException when there are no rows, no API key, a non-success
        /// status or no usable text. The token cancels both the send and the body read.
        /// </summary>
        public static async Task<CosteoNarrationResult> GenerateNarrationAsync(
            CosteoNarrationRequest request,
            CancellationToken cancellationToken)
        {
            // Checked before the API key, so an empty table fails without touching settings or the
            // network.
            if (request.Rows.Count == 0)
            {
                throw new InvalidOperationException("No hay filas de costeo para redactar.");
            }

            string? apiKey = OpenAiSettingsService.GetApiKey();
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                throw new InvalidOperationException("Configura tu API key de OpenAI en Config. > APIs antes de generar texto.");
            }

            // Kept in a local so the same model name is sent in the payload and returned in the
            // result.
            string model = OpenAiSettingsService.GetModel();
            var payload = new ResponseRequestPayload
            {
                Model = model,
                Input = new[]
                {
                    new ResponseInputMessage
                    {
                        // The system message goes first and the user message second. The prompts
                        // are built fresh on each call.
                        Role = "system",
                        Content = new[]
                        {
                            new ResponseInputText
                            {
                                Type = "input_text",
                                Text = BuildSystemPrompt()
                            }
                        }
                    },
                    new ResponseInputMessage
                    {
                        Role = "user",
                        Content = new[]
                        {
                            new ResponseInputText
                            {
                                Type = "input_text",
                                Text = BuildUserPrompt(request)
                            }
                        }
                    }
                }
            };

            // Disposed after the call. A request message cannot be sent twice, so each call
            // creates a new one.
            using var message = new HttpRequestMessage(HttpMethod.Post, Endpoint);
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            message.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");

            using HttpResponseMessage response = await HttpClient.SendAsync(message, cancellationToken).ConfigureAwait(false);
            // The body is read before the status check so that an error reply's JSON can be mined
            // for its message.
            string json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // If the error body has no error.message string, the status code and reason phrase
                // are used instead, e.g. "Error OpenAI: 401 Unauthorized".
                throw new InvalidOperationException(ExtractErrorMessage(json) ?? $"Error OpenAI: {(int)response.StatusCode} {response.ReasonPhrase}");
            }

            // A success body that is not valid JSON makes JsonDocument.Parse throw here, because
            // this path has no catch.
            string? outputText = ExtractOutputText(json);
            if (string.IsNullOrWhiteSpace(outputText))
            {
                throw new InvalidOperationException("La respuesta de OpenAI no devolvio texto utilizable.");
            }

            // Trimmed so surrounding whitespace from the model does not reach the caller.
            return new CosteoNarrationResult(model, outputText.Trim());
        }

        private static string BuildSystemPrompt()
        {
            return "Eres un asistente de redaccion tecnica para informes de costeo en construccion. " +
                   "Debes escribir en espanol claro y profesional, usando exclusivamente los datos entregados. " +
                   "No inventes costos unitarios, precios, rendimientos ni datos ausentes. " +
                   "Si faltan valores economicos, enfocate en describir cantidades, dimensiones, volumenes, repeticiones, patrones y observaciones tecnicas. " +
                   "Entrega un texto listo para pegar en un informe o memoria tecnica, con buena redaccion y sin listas innecesarias salvo que la instruccion del usuario lo pida.";
        }

        /// <summary>
        /// Negative Cantidad and VolumenM3 values count as zero in the totals. For example,
        /// quantities 3, -2 and 5 sum to 8.
        /// </summary>
        private static string BuildUserPrompt(CosteoNarrationRequest request)
        {
            int totalRows = request.Rows.Count;
            int totalQuantity = request.Rows.Sum(row => Math.Max(row.Cantidad, 0));
            double totalVolume = request.Rows.Sum(row => Math.Max(row.VolumenM3, 0));
            // Indented and without null members, so a row with no budget data shows only its base
            // fields plus BudgetUnitPriceAsDash.
            string rowsJson = JsonSerializer.Serialize(request.Rows, new JsonSerializerOptions
            {
                WriteIndented = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            });

            var builder = new StringBuilder();
            builder.AppendLine("Genera una redaccion tecnica para el costeo del proyecto.");
            builder.AppendLine($"Proyecto: {request.ProjectName}");
            builder.AppendLine($"Filas de tabla: {totalRows}");
            builder.AppendLine($"Cantidad total de unidades: {totalQuantity}");
            // Formatted with the invariant culture and at most three decimals, so 12.34567 prints
            // as 12.346 and 2.5 stays 2.5, always with a dot.
            builder.AppendLine($"Volumen total aproximado [m3]: {totalVolume.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}");
            builder.AppendLine();
            builder.AppendLine("Instrucciones adicionales del usuario:");
            // Blank or whitespace-only instructions become a fixed placeholder sentence. Any other
            // instructions are trimmed.
            builder.AppendLine(string.IsNullOrWhiteSpace(request.UserInstructions) ? "Sin instrucciones adicionales." : request.UserInstructions.Trim());
            builder.AppendLine();
            builder.AppendLine("Tabla de costeo en JSON:");
            builder.Append(rowsJson);
            builder.AppendLine();
            builder.AppendLine();
            builder.AppendLine("Redacta un texto coherente, util y concreto. Si detectas agrupaciones repetidas o patrones dimensionales, mencionarlos.");
            return builder.ToString();
        }

        /// <summary>
        /// Returns the string at error.message, or null if the body is not JSON or lacks that
        /// shape. The empty catch turns parse failures into null, so the caller falls back to the
        /// status text.
        /// </summary>
        private static string? ExtractErrorMessage(string json)
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(json);
                if (document.RootElement.TryGetProperty("error", out JsonElement errorElement)
                    && errorElement.ValueKind == JsonValueKind.Object
                    && errorElement.TryGetProperty("message", out JsonElement messageElement)
                    && messageElement.ValueKind == JsonValueKind.String)
                {
                    return messageElement.GetString();
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Prefers a top-level output_text string. Otherwise it walks output[].content[] and keeps
        /// the entries whose type equals output_text, ignoring case. Returns an empty string when
        /// neither is found, and the caller treats that as a failure.
        /// </summary>
        private static string? ExtractOutputText(string json)
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;

            if (root.TryGetProperty("output_text", out JsonElement outputTextElement)
                && outputTextElement.ValueKind == JsonValueKind.String)
            {
                // GetString on a string element does not return null, so the fallback here only
                // guards the nullable signature.
                return outputTextElement.GetString() ?? string.Empty;
            }

            if (!root.TryGetProperty("output", out JsonElement outputElement)
                || outputElement.ValueKind != JsonValueKind.Array)
            {
                return string.Empty;
            }

            var textParts = new List<string>();
            foreach (JsonElement outputItem in outputElement.EnumerateArray())
            {
                if (!outputItem.TryGetProperty("content", out JsonElement contentElement)
                    || contentElement.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }

                foreach (JsonElement contentItem in contentElement.EnumerateArray())
                {
                    if (!contentItem.TryGetProperty("type", out JsonElement typeElement)
                        || typeElement.ValueKind != JsonValueKind.String
                        || !string.Equals(typeElement.GetString(), "output_text", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (contentItem.TryGetProperty("text", out JsonElement valueElement)
                        && valueElement.ValueKind == JsonValueKind.String)
                    {
                        // Whitespace-only parts are skipped, and the kept parts are trimmed.
                        string value = valueElement.GetString() ?? string.Empty;
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            textParts.Add(value.Trim());
                        }
                    }
                }
            }

            // Parts are joined with a blank line. For example, "A " and " B" become "A", two
            // newlines, then "B", using the platform's newline.
            return string.Join(Environment.NewLine + Environment.NewLine, textParts);
        }

        /// <summary>
        /// These request DTOs pin the wire names model, input, role, content, type and text,
        /// whatever the C# property names are.
        /// </summary>
        private sealed class ResponseRequestPayload
        {
            [JsonPropertyName("model")]
            public string Model { get; set; } = string.Empty;

            [JsonPropertyName("input")]
            public IReadOnlyList<ResponseInputMessage> Input { get; set; } = Array.Empty<ResponseInputMessage>();
        }

        private sealed class ResponseInputMessage
        {
            [JsonPropertyName("role")]
            public string Role { get; set; } = string.Empty;

            [JsonPropertyName("content")]
            public IReadOnlyList<ResponseInputText> Content { get; set; } = Array.Empty<ResponseInputText>();
        }

        private sealed class ResponseInputText
        {
            /// <summary>
            /// The default matches the value GenerateNarrationAsync sets explicitly, so an omitted
            /// Type still serializes as input_text.
            /// </summary>
            [JsonPropertyName("type")]
            public string Type { get; set; } = "input_text";

            [JsonPropertyName("text")]
            public string Text { get; set; } = string.Empty;
        }
    }
}
