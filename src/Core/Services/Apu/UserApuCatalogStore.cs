/*
 * Reads and writes the user's APU catalog as one indented JSON file that wraps the definitions
 * with a version and a timestamp. Load records whether the last read failed. Save refuses to run
 * while that flag is set, so a file that could not be read is never replaced with new content. A
 * later successful Load clears the flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using NorviLin.Core.Dto;

namespace NorviLin.Core.Services.Apu
{
    public sealed class UserApuCatalogStore
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true
        };

        private readonly string _path;
        private bool _loadFailed;

        public UserApuCatalogStore(string path)
        {
            _path = path;
        }

        public static string DefaultPath()
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var dir = Path.Combine(localAppData, "NorviLin", "apu");
            return Path.Combine(dir, "user_apu_catalog_v1.json");
        }

        public List<ApuDefinition> Load()
        {
            _loadFailed = false;
            try
            {
                // A missing or blank file counts as an empty catalog, not as a failure.
                if (!File.Exists(_path))
                {
                    return new List<ApuDefinition>();
                }

                var raw = File.ReadAllText(_path);
                if (string.IsNullOrWhiteSpace(raw))
                {
                    return new List<ApuDefinition>();
                }

                var envelope = JsonSerializer.Deserialize<Envelope>(raw);
                return envelope?.Apus ?? new List<ApuDefinition>();
            }
            catch
            {
                // Any read or parse error sets the flag, then the error is rethrown to the caller.
                _loadFailed = true;
                throw;
            }
        }

        public void Save(IEnumerable<ApuDefinition> apus)
        {
            if (_loadFailed)
                throw new InvalidOperationException("El catálogo APU de usuario no se pudo leer; no se sobrescribe: " + _path);

            // Entries with null or blank codes are dropped. Duplicates, compared by trimmed code
            // and ignoring case, keep the last one in input order. Example: "A1" followed by "a1 "
            // saves only the second, with its code still untrimmed.
            var list = (apus ?? Enumerable.Empty<ApuDefinition>())
                .Where(a => !string.IsNullOrWhiteSpace(a?.Codigo))
                .GroupBy(a => a.Codigo.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.Last())
                .OrderBy(a => a.Codigo, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var envelope = new Envelope
            {
                Version = 1,
                UpdatedAtUtc = DateTime.UtcNow,
                Apus = list
            };

            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var json = JsonSerializer.Serialize(envelope, JsonOptions);
            // Content goes to a ".tmp" file first and then replaces or is moved onto the target,
            // so the catalog file is not left half written. No backup copy is kept.
            var tempPath = _path + ".tmp";
            File.WriteAllText(tempPath, json);
            if (File.Exists(_path))
            {
                File.Replace(tempPath, _path, destinationBackupFileName: null, ignoreMetadataErrors: true);
            }
            else
            {
                File.Move(tempPath, _path);
            }
        }

        private sealed class Envelope
        {
            public int Version { get; set; } = 1;
            public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
            public List<ApuDefinition> Apus { get; set; } = new List<ApuDefinition>();
        }
    }
}
