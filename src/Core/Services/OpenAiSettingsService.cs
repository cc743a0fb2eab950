/*
 * Stores an API key and a model choice in a JSON settings file under local application data, and
 * resolves the request endpoint. Each getter rereads the file, and any read or parse failure gives
 * empty settings, so the defaults apply.
 */
using System.Text.Json;

namespace NorviLin.Core.Services;

internal static class OpenAiSettingsService
{
    public const string DefaultModel = "gpt-5-mini";
    public const string DefaultEndpoint = "https://api.openai.com/v1/responses";
    public const string EndpointEnvironmentVariable = "NORVILIN_OPENAI_ENDPOINT";

    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorviLin", "openai_settings_v1.json");

    public static string GetApiKey() => Load().ApiKey ?? string.Empty;

    /// <summary>
    /// A blank or missing model gives DefaultModel; any other value is trimmed.
    /// </summary>
    public static string GetModel()
    {
        var model = Load().Model;
        return string.IsNullOrWhiteSpace(model) ? DefaultModel : model.Trim();
    }

    /// <summary>
    /// Order of precedence: a non-blank environment variable, then the stored Endpoint, then
    /// DefaultEndpoint. The winning value is trimmed.
    /// </summary>
    public static string GetEndpoint()
    {
        var endpoint = Environment.GetEnvironmentVariable(EndpointEnvironmentVariable);
        endpoint = string.IsNullOrWhiteSpace(endpoint) ? Load().Endpoint : endpoint;
        return string.IsNullOrWhiteSpace(endpoint) ? DefaultEndpoint : endpoint.Trim();
    }

    public static bool HasApiKey() => !string.IsNullOrWhiteSpace(GetApiKey());

    /// <summary>
    /// Loads first, so a stored Endpoint survives the rewrite. The key is stored trimmed and a
    /// blank model is stored as DefaultModel. Write errors are not caught, unlike read errors.
    /// </summary>
    public static void Save(string apiKey, string model)
    {
        var state = Load();
        state.ApiKey = (apiKey ?? string.Empty).Trim();
        state.Model = string.IsNullOrWhiteSpace(model) ? DefaultModel : model.Trim();
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(state));
    }

    private static SettingsState Load()
    {
        try
        {
            return File.Exists(SettingsPath)
                ? JsonSerializer.Deserialize<SettingsState>(File.ReadAllText(SettingsPath)) ?? new SettingsState()
                : new SettingsState();
        }
        catch
        {
            return new SettingsState();
        }
    }

    private sealed class SettingsState
    {
        public string? ApiKey { get; set; }
        public string? Model { get; set; }
        public string? Endpoint { get; set; }
    }
}
