// Stands in for UnityEditor.PackageManager.PackageInfo: FindForAssetPath("Packages/<folder>/...")
// reads Packages/<folder>/package.json (its top-level "name", "displayName" and "version"); null for
// a path outside a package or a package without a readable package.json.
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEditor.PackageManager
{
    public sealed class PackageInfo
    {
        PackageInfo() { }

        /// <summary>
        /// Only these three properties are given here; Unity's PackageInfo also has others, such as
        /// resolvedPath and source.
        /// </summary>
        public string name { get; private set; }
        public string displayName { get; private set; }
        public string version { get; private set; }

        public static PackageInfo FindForAssetPath(string assetPath)
        {
            string[] l_parts = AssetDatabase.Normalize(assetPath).Split('/');
            if (l_parts.Length < 2 || l_parts[0] != "Packages") return null;
            // Only a package folder directly under Packages in the working directory is read here.
            // Unity resolves Packages/<name> paths through the package manager, so it also finds
            // packages stored elsewhere, such as in the package cache, which give null in this
            // stub.
            string l_manifest = "Packages/" + l_parts[1] + "/package.json";
            if (!File.Exists(l_manifest)) return null;
            Dictionary<string, string> l_fields;
            try { l_fields = TopLevelStrings(File.ReadAllText(l_manifest)); }
            catch (System.Exception e) when (e is System.FormatException || e is System.IndexOutOfRangeException) { return null; }
            l_fields.TryGetValue("name", out string l_name);
            l_fields.TryGetValue("displayName", out string l_displayName);
            l_fields.TryGetValue("version", out string l_version);
            return new PackageInfo { name = l_name, displayName = l_displayName, version = l_version };
        }

        /// <summary>The string members of the JSON document's top-level object.</summary>
        static Dictionary<string, string> TopLevelStrings(string p_json)
        {
            var l_fields = new Dictionary<string, string>();
            int i = p_json.IndexOf('{') + 1;
            if (i == 0) throw new System.FormatException("no JSON object");
            while (true)
            {
                SkipSpace(p_json, ref i);
                if (p_json[i] == '}') return l_fields;
                if (p_json[i] == ',') { i++; continue; }
                string l_key = ReadString(p_json, ref i);
                SkipSpace(p_json, ref i);
                i++; // ':'
                SkipSpace(p_json, ref i);
                if (p_json[i] == '"') l_fields[l_key] = ReadString(p_json, ref i);
                else SkipValue(p_json, ref i);
            }
        }

        static void SkipSpace(string p_json, ref int i) { while (char.IsWhiteSpace(p_json[i])) i++; }

        static string ReadString(string p_json, ref int i)
        {
            if (p_json[i] != '"') throw new System.FormatException("string expected at " + i);
            var l_text = new StringBuilder();
            for (i++; p_json[i] != '"'; i++)
            {
                if (p_json[i] != '\\') { l_text.Append(p_json[i]); continue; }
                char c = p_json[++i];
                if (c == 'u') { l_text.Append((char)System.Convert.ToInt32(p_json.Substring(i + 1, 4), 16)); i += 4; }
                else l_text.Append(c == 'n' ? '\n' : c == 't' ? '\t' : c == 'r' ? '\r' : c == 'b' ? '\b' : c == 'f' ? '\f' : c);
            }
            i++;
            return l_text.ToString();
        }

        /// <summary>Skips a number, literal, object or array (strings inside are read, so brackets in
        /// them do not count).</summary>
        static void SkipValue(string p_json, ref int i)
        {
            int l_depth = 0;
            while (true)
            {
                char c = p_json[i];
                if (c == '"') { ReadString(p_json, ref i); if (l_depth == 0) return; continue; }
                if (c == '{' || c == '[') l_depth++;
                else if (c == '}' || c == ']') { if (l_depth == 0) return; l_depth--; if (l_depth == 0) { i++; return; } }
                else if (c == ',' && l_depth == 0) return;
                i++;
            }
        }
    }
}
