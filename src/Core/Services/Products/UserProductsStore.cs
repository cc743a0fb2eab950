/*
 * Saves and loads a UserProductsState as indented JSON in one file whose path is fixed at
 * construction. Load falls back to a new empty state when the file is absent, blank or holds JSON
 * null, while Save creates the parent folder first and then overwrites the whole file.
 */
using System;
using System.IO;
using System.Text.Json;

namespace NorviLin.Core.Services.Products
{
    public sealed class UserProductsStore
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true };

        private readonly string _path;

        public UserProductsStore(string path)
        {
            _path = path;
        }

        /// <summary>
        /// Builds the path without touching the disk; the products folder is only created by a
        /// later Save.
        /// </summary>
        public static string DefaultPath()
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorviLin", "products");
            return Path.Combine(root, "user_products_v1.json");
        }

        public UserProductsState Load()
        {
            if (!File.Exists(_path))
                return new UserProductsState();

            var raw = File.ReadAllText(_path);
            if (string.IsNullOrWhiteSpace(raw))
                return new UserProductsState();

            return JsonSerializer.Deserialize<UserProductsState>(raw) ?? new UserProductsState();
        }

        public void Save(UserProductsState state)
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);

            File.WriteAllText(_path, JsonSerializer.Serialize(state, JsonOptions));
        }
    }
}
