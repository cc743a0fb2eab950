/*
 * Two stores that keep the project state as a raw JSON string. The in-memory store holds a single
 * string and ignores the document argument. The SQLite store keeps one row per project id in a
 * file-backed table. It derives that id from the Rhino document on every load and save, and opens
 * a fresh connection for each operation.
 */
using System;
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;
using Rhino;

namespace NorviLin.Core.Services.Apu
{
    public sealed class InMemoryApuStateStore : IApuStateStore
    {
        /// <summary>
        /// Null until the first save, so a load before any save returns null.
        /// </summary>
        private string _rawJson;

        public string LoadRawState(RhinoDoc doc = null)
        {
            return _rawJson;
        }

        public void SaveRawState(string json, RhinoDoc doc = null)
        {
            _rawJson = json;
        }
    }

    public sealed class SqliteBackedApuStateStore : IApuStateStore
    {
        private const string DocIdentityKey = "NORVILIN_APU_PROJECT_ID_V1";
        private readonly string _dbPath;

        /// <summary>
        /// Creates the folder, database file and table at construction, so later loads and saves
        /// can assume the table exists.
        /// </summary>
        public SqliteBackedApuStateStore(string dbPath)
        {
            _dbPath = dbPath;
            EnsureRawStateTable();
        }

        public string LoadRawState(RhinoDoc doc = null)
        {
            var projectId = ResolveProjectId(doc);
            var fromSqlite = LoadRawFromSqlite(projectId);
            // A missing row yields null from the scalar query, and a blank stored string is also
            // reported as null.
            if (!string.IsNullOrWhiteSpace(fromSqlite))
            {
                return fromSqlite;
            }
            return null;
        }

        public void SaveRawState(string json, RhinoDoc doc = null)
        {
            var projectId = ResolveProjectId(doc);
            SaveRawToSqlite(projectId, json);
        }

        /// <summary>
        /// Resolution order: a null doc means the active document, and with none open all state
        /// shares "default". A document with a path uses its trimmed, lower-cased path. A document
        /// without a path gets a generated id stored in its string table, so repeated calls on it
        /// return the same id. Because the path is tried first, a document that later gains a path
        /// resolves to the path rather than the stored id.
        /// </summary>
        private string ResolveProjectId(RhinoDoc doc)
        {
            if (doc == null)
            {
                doc = RhinoDoc.ActiveDoc;
            }
            if (doc == null)
            {
                return "default";
            }

            var docPath = doc.Path ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(docPath))
            {
                return docPath.Trim().ToLowerInvariant();
            }

            var existing = doc.Strings.GetValue(DocIdentityKey);
            if (!string.IsNullOrWhiteSpace(existing))
            {
                return existing;
            }

            var name = (doc.Name ?? "untitled").Trim().ToLowerInvariant();
            var runtime = doc.RuntimeSerialNumber;
            var newId = $"rhino:unsaved:{name}:{runtime}:{Guid.NewGuid():N}";
            doc.Strings.SetString(DocIdentityKey, newId);
            return newId;
        }

        private void EnsureRawStateTable()
        {
            using (var con = Open())
            using (var cmd = con.CreateCommand())
            {
                cmd.CommandText =
                    "\nCREATE TABLE IF NOT EXISTS apu_raw_state(\n" +
                    "  project_id TEXT PRIMARY KEY,\n" +
                    "  raw_json TEXT NOT NULL,\n" +
                    "  updated_at_utc TEXT NOT NULL\n" +
                    ");";
                cmd.ExecuteNonQuery();
            }
        }

        private string LoadRawFromSqlite(string projectId)
        {
            using (var con = Open())
            using (var cmd = con.CreateCommand())
            {
                cmd.CommandText = "SELECT raw_json FROM apu_raw_state WHERE project_id = $p;";
                cmd.Parameters.AddWithValue("$p", projectId);
                return cmd.ExecuteScalar() as string;
            }
        }

        private void SaveRawToSqlite(string projectId, string json)
        {
            using (var con = Open())
            using (var cmd = con.CreateCommand())
            {
                // Inserts a row or, if one exists, overwrites it, keyed on project_id. Each
                // project therefore keeps one row and the last save wins. The timestamp is written
                // in round-trip "O" format.
                cmd.CommandText =
                    "\nINSERT INTO apu_raw_state(project_id, raw_json, updated_at_utc)\n" +
                    "VALUES($p, $j, $u)\n" +
                    "ON CONFLICT(project_id) DO UPDATE SET raw_json = excluded.raw_json, updated_at_utc = excluded.updated_at_utc;";
                cmd.Parameters.AddWithValue("$p", projectId);
                cmd.Parameters.AddWithValue("$j", json);
                cmd.Parameters.AddWithValue("$u", DateTime.UtcNow.ToString("O"));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Creates the database folder if needed. The caller owns and disposes the returned open
        /// connection.
        /// </summary>
        private SqliteConnection Open()
        {
            var dir = Path.GetDirectoryName(_dbPath);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var csb = new SqliteConnectionStringBuilder
            {
                DataSource = _dbPath
            };
            var con = new SqliteConnection(csb.ToString());
            con.Open();
            return con;
        }

        public static string DefaultDbPath()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var dir = Path.Combine(appData, "NorviLin", "apu");
            return Path.Combine(dir, "apu_state.db");
        }
    }
}
