/*
 * Copies a plan PDF into a hidden backup folder and finds that folder again later. The folder sits
 * next to the saved Rhino document, or next to the PDF (or in My Documents) when the document is
 * unsaved, with one subfolder per piece and file names that carry the version. A plugin setting
 * switches backups on or off; TryCreateBackupIfEnabled checks it before delegating to
 * TryCreateBackup. Creation and lookup both resolve the root through ResolveBackupRootFolder and
 * sanitize names the same way, so TryGetBackupPieceFolder reaches the folders the copy created.
 * Failures return false with an empty out path instead of throwing.
 */
using System;
using System.IO;

namespace NorviLin.Core.Services;

internal static class AdvancePlanBackupService
{
    private const string SaveBackupsSettingKey = "NorviLin.AdvancePlans.SaveBackupsEnabled";

    public static bool GetSaveBackupsEnabled()
    {
        try
        {
            // A missing setting defaults to enabled, and any settings exception is also treated as
            // enabled.
            return NorviLinPlugin.Instance.Settings.GetBool(SaveBackupsSettingKey, true);
        }
        catch
        {
            return true;
        }
    }

    public static void SetSaveBackupsEnabled(bool enabled)
    {
        try
        {
            NorviLinPlugin.Instance.Settings.SetBool(SaveBackupsSettingKey, enabled);
        }
        catch
        {
            // Ignore settings errors.
        }
    }

    public static bool TryCreateBackupIfEnabled(Rhino.RhinoDoc? doc, string pieceName, string sourcePdfPath, int version, out string backupPath)
    {
        backupPath = string.Empty;
        if (!GetSaveBackupsEnabled())
            return false;

        return TryCreateBackup(doc, pieceName, sourcePdfPath, version, out backupPath);
    }

    public static bool TryCreateBackup(Rhino.RhinoDoc? doc, string pieceName, string sourcePdfPath, int version, out string backupPath)
    {
        backupPath = string.Empty;
        // A blank or missing source returns false before any folder is created.
        if (string.IsNullOrWhiteSpace(sourcePdfPath) || !File.Exists(sourcePdfPath))
            return false;

        try
        {
            var rootBackupFolder = EnsureBackupRootFolder(doc, sourcePdfPath);
            if (string.IsNullOrWhiteSpace(rootBackupFolder))
                return false;

            var pieceFolderName = SanitizePathSegment(pieceName, "Pieza");
            var pieceBackupFolder = Path.Combine(rootBackupFolder, pieceFolderName);
            Directory.CreateDirectory(pieceBackupFolder);

            var sourceName = SanitizePathSegment(Path.GetFileNameWithoutExtension(sourcePdfPath), "Plano");
            // Versions below 1 are clamped; for example, version 0 produces a "_[V1]" file name.
            var safeVersion = Math.Max(1, version);
            var backupFile = GetNextBackupFilePath(pieceBackupFolder, sourceName, safeVersion);
            // Never replaces an existing backup. The name was chosen as unused, and if a file
            // appears there meanwhile, Copy throws and the catch returns false.
            File.Copy(sourcePdfPath, backupFile, overwrite: false);
            backupPath = backupFile;
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static bool TryGetBackupPieceFolder(Rhino.RhinoDoc? doc, string pieceName, string referencePdfPath, bool createIfMissing, out string pieceFolder)
    {
        pieceFolder = string.Empty;
        try
        {
            // With createIfMissing false nothing is created, and a missing root or piece folder
            // returns false.
            var root = ResolveBackupRootFolder(doc, referencePdfPath, createIfMissing);
            if (string.IsNullOrWhiteSpace(root))
                return false;

            var pieceFolderName = SanitizePathSegment(pieceName, "Pieza");
            pieceFolder = Path.Combine(root, pieceFolderName);
            if (Directory.Exists(pieceFolder))
                return true;

            if (!createIfMissing)
            {
                pieceFolder = string.Empty;
                return false;
            }

            Directory.CreateDirectory(pieceFolder);
            return true;
        }
        catch
        {
            pieceFolder = string.Empty;
            return false;
        }
    }

    private static string EnsureBackupRootFolder(Rhino.RhinoDoc? doc, string sourcePdfPath)
    {
        return ResolveBackupRootFolder(doc, sourcePdfPath, createIfMissing: true);
    }

    private static string ResolveBackupRootFolder(Rhino.RhinoDoc? doc, string sourcePdfPath, bool createIfMissing)
    {
        string baseRoot;
        string docBaseName;
        // A saved document uses its own folder and file name. An unsaved one uses the PDF's
        // folder, or My Documents when no PDF path is given, with a fixed base name.
        if (doc is not null && !string.IsNullOrWhiteSpace(doc.Path))
        {
            baseRoot = Path.GetDirectoryName(doc.Path) ?? string.Empty;
            docBaseName = Path.GetFileNameWithoutExtension(doc.Path);
        }
        else
        {
            baseRoot = string.IsNullOrWhiteSpace(sourcePdfPath)
                ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                : Path.GetDirectoryName(sourcePdfPath) ?? string.Empty;
            docBaseName = "DocumentoSinGuardar";
        }

        if (string.IsNullOrWhiteSpace(baseRoot))
            return string.Empty;

        // For example, a document at C:\Jobs\Mesa.3dm gives the backup root C:\Jobs\Mesa
        // [H.Planos].
        var folderName = $"{SanitizePathSegment(docBaseName, "Documento")} [H.Planos]";
        var backupFolder = Path.Combine(baseRoot, folderName);
        if (!createIfMissing && !Directory.Exists(backupFolder))
            return string.Empty;

        // The Hidden attribute is reapplied on every resolve, including folders that already
        // existed.
        var folderInfo = createIfMissing ? Directory.CreateDirectory(backupFolder) : new DirectoryInfo(backupFolder);
        EnsureHidden(folderInfo);
        return backupFolder;
    }

    private static void EnsureHidden(DirectoryInfo directory)
    {
        try
        {
            // Adds Hidden while keeping the folder's other attributes.
            if ((directory.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                directory.Attributes |= FileAttributes.Hidden;
        }
        catch
        {
            // Ignore attribute errors.
        }
    }

    private static string GetNextBackupFilePath(string pieceFolder, string baseName, int version)
    {
        // For base "Plano" and version 3, tries Plano_[V3].pdf first, then Plano_[V3.1].pdf,
        // Plano_[V3.2].pdf and so on. The loop has no upper bound and stops at the first free
        // name.
        var first = Path.Combine(pieceFolder, $"{baseName}_[V{version}].pdf");
        if (!File.Exists(first))
            return first;

        var counter = 1;
        while (true)
        {
            var candidate = Path.Combine(pieceFolder, $"{baseName}_[V{version}.{counter}].pdf");
            if (!File.Exists(candidate))
                return candidate;
            counter++;
        }
    }


    private static string SanitizePathSegment(string? value, string fallback)
    {
        // Blank input takes the fallback. Each invalid file-name character becomes an underscore,
        // so for example "A/B" becomes "A_B".
        var prepared = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        foreach (var invalid in Path.GetInvalidFileNameChars())
            prepared = prepared.Replace(invalid, '_');
        return string.IsNullOrWhiteSpace(prepared) ? fallback : prepared;
    }
}
