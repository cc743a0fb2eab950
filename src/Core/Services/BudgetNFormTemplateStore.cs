/*
 * Stores form-mode templates as one indented JSON file each under the user's application-data
 * folder, naming each file from its sanitized template name. Save and Delete both reach a file
 * through Sanitize, so the same name always maps to the same file. List reads every matching file
 * back and skips any that fail to parse.
 */
using System.IO;
using System.Text.Json;

namespace NorviLin.Core.Services;

/// <summary>
/// Persiste plantillas reutilizables del modo formulario.
/// La carpeta es local de la aplicación.
/// </summary>
internal static class BudgetNFormTemplateStore
{
    /// <summary>
    /// Reads and writes share these options; case-insensitive property matching lets files whose
    /// keys differ only in case still load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "NorviLin", "FormTemplates");

    public static IReadOnlyList<BudgetNFormTemplate> List()
    {
        Directory.CreateDirectory(Root);
        // The folder is created first so that enumeration finds an empty folder instead of a
        // missing one; TryLoad turns unreadable files into nulls, which are filtered out before
        // sorting by Name.
        return [.. Directory
            .EnumerateFiles(Root, "*.oriolform.json")
            .Select(TryLoad)
            .Where(x => x is not null)
            .Cast<BudgetNFormTemplate>()
            .OrderBy(x => x.Name)];
    }

    public static void Save(BudgetNFormTemplate template)
    {
        if (string.IsNullOrWhiteSpace(template.Name))
            throw new ArgumentException("El tipo de formulario necesita un nombre.", nameof(template));

        Directory.CreateDirectory(Root);
        template.UpdatedAt = DateTimeOffset.UtcNow;
        // Names that sanitize to the same text share one file, so the later save replaces the
        // earlier one.
        var path = Path.Combine(Root, Sanitize(template.Name) + ".oriolform.json");
        File.WriteAllText(path, JsonSerializer.Serialize(template, JsonOptions));
    }

    public static void Delete(string name)
    {
        var path = Path.Combine(Root, Sanitize(name) + ".oriolform.json");
        if (File.Exists(path))
            File.Delete(path);
    }

    private static BudgetNFormTemplate? TryLoad(string path)
    {
        try { return JsonSerializer.Deserialize<BudgetNFormTemplate>(File.ReadAllText(path), JsonOptions); }
        catch { return null; }
    }

    /// <summary>
    /// Trims the value, turns each invalid file-name character into '_' ("a/b" becomes "a_b"), and
    /// falls back to "Formulario" when nothing is left.
    /// </summary>
    private static string Sanitize(string value)
    {
        var invalid = new string(Path.GetInvalidFileNameChars());
        var clean = new string(value.Trim().Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
        return string.IsNullOrWhiteSpace(clean) ? "Formulario" : clean;
    }
}
