// Stands in for UnityEditor.AssetDatabase, AssetPostprocessor and PrefabUtility over the project folder
// (the current directory). Paths are project-relative ("Assets/...", "Packages/<name>/...",
// "ProjectSettings/..."), with '\' or '/' and doubled separators accepted.
// LoadAssetAtPath loads by extension and returns the same object while it lives: .asset and .prefab
// through UnityEngine's TextSerializer (a prefab root comes back as an asset: out of the scene, no
// messages), .uxml as VisualTreeAsset and .uss as StyleSheet (UI Toolkit's loaders), .png as a
// Texture2D of the size in its header, .txt/.json/.xml/.csv/.bytes/.yaml/.html/.htm/.fnt as TextAsset;
// anything else (folders included) gives null. ProjectSettings/GraphicsSettings.asset is created
// (empty always-included shader list) on its first load when missing.
// CreateAsset writes the object's text at once (replacing what is at the path, as Unity documents);
// SaveAssets rewrites the loaded or created .asset objects whose text changed.
// FindAssets(filter) searches Assets/ and Packages/ (files and folders; no .meta, no hidden or "~"
// entries) for names without extension containing every word of the filter (case-insensitive;
// "t:"/"l:" words are ignored) and returns their GUIDs in path order. A GUID is the MD5 of the path.
// DeleteAsset deletes the file or folder and its .meta, destroys the loaded object, then calls every
// AssetPostprocessor subclass's static OnPostprocessAllAssets(imported, deleted, moved, movedFrom)
// with the path as deleted; CreateAsset and SaveAsPrefabAsset report the path as imported.
// { "asset": path } references in serialized text are resolved through LoadAssetAtPath.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace UnityEditor
{
    public sealed class AssetDatabase
    {
        const string GraphicsSettingsPath = "ProjectSettings/GraphicsSettings.asset";
        static readonly string[] TextExtensions = { ".txt", ".json", ".xml", ".csv", ".bytes", ".yaml", ".html", ".htm", ".fnt" };
        static readonly Dictionary<string, Object> s_loaded = new Dictionary<string, Object>();
        static readonly Dictionary<string, string> s_paths = new Dictionary<string, string>();

        static AssetDatabase() => TextSerializer.LoadAsset = Load;

        internal static string Normalize(string p_path) => TextSerializer.Normalize(p_path ?? "").TrimEnd('/');

        public static T LoadAssetAtPath<T>(string assetPath) where T : Object => Load(assetPath, typeof(T)) as T;

        internal static Object Load(string p_path, Type p_type)
        {
            string l_path = Normalize(p_path);
            if (!s_loaded.TryGetValue(l_path, out Object l_asset) || !l_asset)
            {
                l_asset = Read(l_path);
                if (l_asset == null) return null;
                l_asset.m_assetPath = l_path;
                s_loaded[l_path] = l_asset;
            }
            return p_type.IsInstanceOfType(l_asset) ? l_asset : null;
        }

        static Object Read(string p_path)
        {
            if (p_path == GraphicsSettingsPath && !File.Exists(p_path))
            {
                Directory.CreateDirectory("ProjectSettings");
                File.WriteAllText(p_path, TextSerializer.Write(new GraphicsSettings { name = "GraphicsSettings" }));
            }
            if (!File.Exists(p_path)) return null;
            string l_name = Path.GetFileNameWithoutExtension(p_path);
            Object l_asset;
            switch (Path.GetExtension(p_path).ToLowerInvariant())
            {
                case ".asset":
                case ".prefab":
                    try { l_asset = TextSerializer.Read(File.ReadAllText(p_path)); }
                    catch (FormatException e)
                    {
                        Debug.LogError($"Could not read {p_path}: {e.Message}");
                        return null;
                    }
                    break;
                case ".uxml": l_asset = VisualTreeAsset.FromFile(p_path); break;
                case ".uss": l_asset = StyleSheet.FromFile(p_path); break;
                case ".png": l_asset = ReadPng(p_path); break;
                default:
                    l_asset = TextExtensions.Contains(Path.GetExtension(p_path).ToLowerInvariant()) ? new TextAsset(File.ReadAllText(p_path)) : null;
                    break;
            }
            if (l_asset != null) l_asset.name = l_name;
            return l_asset;
        }

        /// <summary>The width and height of the IHDR chunk (big-endian, bytes 16-23); null if not a PNG.</summary>
        static Texture2D ReadPng(string p_path)
        {
            var l_header = new byte[24];
            using (FileStream l_file = File.OpenRead(p_path))
                if (l_file.Read(l_header, 0, 24) < 24 || l_header[1] != 'P' || l_header[2] != 'N' || l_header[3] != 'G') return null;
            Func<int, int> l_int = p_at => (l_header[p_at] << 24) | (l_header[p_at + 1] << 16) | (l_header[p_at + 2] << 8) | l_header[p_at + 3];
            return new Texture2D(l_int(16), l_int(20));
        }

        public static void CreateAsset(Object asset, string path)
        {
            string l_path = Normalize(path);
            if (asset == null) throw new ArgumentNullException(nameof(asset));
            if (asset.m_assetPath != null)
            {
                Debug.LogError($"Couldn't create asset file at {l_path}: the object is already an asset ({asset.m_assetPath}).");
                return;
            }
            string l_folder = Path.GetDirectoryName(l_path);
            if (string.IsNullOrEmpty(l_folder) || !Directory.Exists(l_folder))
            {
                Debug.LogError($"Couldn't create asset file at {l_path}: the folder does not exist.");
                return;
            }
            if (Directory.Exists(l_path) || File.Exists(l_path)) Delete(l_path);
            asset.name = Path.GetFileNameWithoutExtension(l_path);
            File.WriteAllText(l_path, TextSerializer.Write(asset));
            asset.m_assetPath = l_path;
            s_loaded[l_path] = asset;
            Postprocess(new[] { l_path }, new string[0]);
        }

        public static void SaveAssets()
        {
            foreach (KeyValuePair<string, Object> l_entry in s_loaded.ToArray())
            {
                if (!l_entry.Value || l_entry.Value is GameObject || Path.GetExtension(l_entry.Key) != ".asset") continue;
                string l_text = TextSerializer.Write(l_entry.Value);
                if (File.Exists(l_entry.Key) && File.ReadAllText(l_entry.Key) == l_text) continue;
                try { File.WriteAllText(l_entry.Key, l_text); }
                catch (IOException e) { Debug.LogError($"Couldn't save {l_entry.Key}: {e.Message}"); }
            }
        }

        /// <summary>Reads the file again (after PrefabUtility rewrote it).</summary>
        internal static T Reload<T>(string p_path) where T : Object
        {
            s_loaded.Remove(Normalize(p_path));
            return LoadAssetAtPath<T>(p_path);
        }

        /// <summary>Forgets loaded assets whose file is gone.</summary>
        public static void Refresh()
        {
            foreach (string l_path in s_loaded.Keys.ToArray())
                if (!File.Exists(l_path)) s_loaded.Remove(l_path);
        }

        public static bool IsValidFolder(string path)
        {
            string l_path = Normalize(path);
            return (l_path == "Assets" || l_path.StartsWith("Assets/") || l_path.StartsWith("Packages/")) && Directory.Exists(l_path);
        }

        /// <summary>The new folder's GUID, "" when the parent folder does not exist.</summary>
        public static string CreateFolder(string parentFolder, string newFolderName)
        {
            string l_parent = Normalize(parentFolder);
            if (!IsValidFolder(l_parent)) return "";
            string l_path = l_parent + "/" + newFolderName;
            for (int i = 1; Directory.Exists(l_path) || File.Exists(l_path); i++) l_path = $"{l_parent}/{newFolderName} {i}";
            Directory.CreateDirectory(l_path);
            return AssetPathToGUID(l_path);
        }

        public static string[] FindAssets(string filter)
        {
            string[] l_words = (filter ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Where(p_word => !p_word.Contains(":")).ToArray();
            return AllAssetPaths()
                .Where(p_path => l_words.All(p_word => Path.GetFileNameWithoutExtension(p_path).IndexOf(p_word, StringComparison.OrdinalIgnoreCase) >= 0))
                .Select(AssetPathToGUID).ToArray();
        }

        static IEnumerable<string> AllAssetPaths()
        {
            var l_paths = new List<string>();
            foreach (string l_root in new[] { "Assets", "Packages" })
                if (Directory.Exists(l_root)) Walk(l_root, l_paths);
            l_paths.Sort(StringComparer.Ordinal);
            return l_paths;
        }

        static void Walk(string p_folder, List<string> p_paths)
        {
            foreach (string l_entry in Directory.GetFileSystemEntries(p_folder))
            {
                string l_name = Path.GetFileName(l_entry);
                if (l_name.StartsWith(".") || l_name.EndsWith("~") || l_name.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)) continue;
                string l_path = p_folder + "/" + l_name;
                p_paths.Add(l_path);
                if (Directory.Exists(l_path)) Walk(l_path, p_paths);
            }
        }

        public static string GUIDToAssetPath(string guid)
        {
            if (guid == null) return "";
            if (!s_paths.ContainsKey(guid)) foreach (string l_path in AllAssetPaths()) AssetPathToGUID(l_path);
            return s_paths.TryGetValue(guid, out string l_found) ? l_found : "";
        }

        public static string AssetPathToGUID(string path)
        {
            string l_path = Normalize(path);
            using (MD5 l_md5 = MD5.Create())
            {
                string l_guid = string.Concat(l_md5.ComputeHash(Encoding.UTF8.GetBytes(l_path)).Select(p_byte => p_byte.ToString("x2")));
                s_paths[l_guid] = l_path;
                return l_guid;
            }
        }

        public static bool DeleteAsset(string path)
        {
            string l_path = Normalize(path);
            if (l_path == "" || (!File.Exists(l_path) && !Directory.Exists(l_path))) return false;
            Delete(l_path);
            Postprocess(new string[0], new[] { l_path });
            return true;
        }

        static void Delete(string p_path)
        {
            if (Directory.Exists(p_path)) Directory.Delete(p_path, true);
            else File.Delete(p_path);
            if (File.Exists(p_path + ".meta")) File.Delete(p_path + ".meta");
            foreach (string l_loaded in s_loaded.Keys.Where(p_key => p_key == p_path || p_key.StartsWith(p_path + "/")).ToArray())
            {
                Object l_asset = s_loaded[l_loaded];
                s_loaded.Remove(l_loaded);
                if (l_asset) Object.DestroyImmediate(l_asset);
            }
        }

        /// <summary>Calls OnPostprocessAllAssets(imported, deleted, moved, movedFrom) on each
        /// AssetPostprocessor subclass that declares it (any accessibility), by type name.</summary>
        internal static void Postprocess(string[] p_imported, string[] p_deleted)
        {
            var l_arguments = new object[] { p_imported, p_deleted, new string[0], new string[0] };
            foreach (Type l_type in EditorTypes.All().Where(p_type => p_type.IsSubclassOf(typeof(AssetPostprocessor))).OrderBy(p_type => p_type.FullName, StringComparer.Ordinal))
            {
                MethodInfo l_method = l_type.GetMethod("OnPostprocessAllAssets", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null,
                    new[] { typeof(string[]), typeof(string[]), typeof(string[]), typeof(string[]) }, null);
                try { l_method?.Invoke(null, l_arguments); }
                catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
            }
        }
    }

    public class AssetPostprocessor { }

    public sealed class PrefabUtility
    {
        /// <summary>Writes the hierarchy as a text prefab and returns the saved prefab asset's root
        /// (a new asset object, not the scene instance); null if the path is not a .prefab in an
        /// existing folder.</summary>
        public static GameObject SaveAsPrefabAsset(GameObject instanceRoot, string assetPath)
        {
            string l_path = AssetDatabase.Normalize(assetPath);
            string l_folder = Path.GetDirectoryName(l_path);
            if (instanceRoot == null || !l_path.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(l_folder) || !Directory.Exists(l_folder))
            {
                Debug.LogError($"Can't save the prefab at {l_path}: the path must be a .prefab file in an existing folder.");
                return null;
            }
            File.WriteAllText(l_path, TextSerializer.Write(instanceRoot));
            GameObject l_prefab = AssetDatabase.Reload<GameObject>(l_path);
            AssetDatabase.Postprocess(new[] { l_path }, new string[0]);
            return l_prefab;
        }
    }
}
