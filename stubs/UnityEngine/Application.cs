// Stands in for UnityEngine.Application, Debug, Time, SystemInfo, Screen/Resolution and PlayerPrefs.
// The Unity project folder is the process's current directory. Debug.Log* print one line to standard
// output with a level prefix ("[Log] ", "[Warning] ", "[Error] "); Debug.DrawLine/DrawRay draw in the
// scene view only and do nothing here. OpenURL prints "OpenURL: <url>". SystemInfo.graphicsMemorySize is
// a fixed 4096 MB and Screen.currentResolution a fixed 1920x1080. PlayerPrefs live in
// <project>/Library/PlayerPrefs.txt, one "<int|float|string> <key>\t<value>" line each (backslash,
// tab and newline escaped), rewritten on every change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public static class Application
    {
        internal static bool s_isPlaying;

        /// <summary>&lt;current directory&gt;/Assets, forward slashes, no trailing separator.</summary>
        public static string dataPath => Directory.GetCurrentDirectory().Replace('\\', '/').TrimEnd('/') + "/Assets";
        public static string streamingAssetsPath => dataPath + "/StreamingAssets";
        public static bool isEditor => true;
        public static bool isPlaying => s_isPlaying;

        public static void OpenURL(string url) => Console.Out.WriteLine("OpenURL: " + url);
    }

    public class Debug
    {
        public static void Log(object message) => Console.Out.WriteLine("[Log] " + message);
        public static void LogWarning(object message) => Console.Out.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.Out.WriteLine("[Error] " + message);
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
    }

    public static class Time
    {
        static readonly System.Diagnostics.Stopwatch s_clock = System.Diagnostics.Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;
    }

    public static class SystemInfo
    {
        /// <summary>Video memory in MB: a fixed plausible 4096.</summary>
        public static int graphicsMemorySize => 4096;
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public override string ToString() => $"{width} x {height}";
    }

    public static class Screen
    {
        public static Resolution currentResolution => new Resolution { width = 1920, height = 1080 };
    }

    public class PlayerPrefs
    {
        static Dictionary<string, object> s_values;
        static string s_loadedFrom;

        static string FilePath => Path.Combine(Directory.GetCurrentDirectory(), "Library", "PlayerPrefs.txt");

        static Dictionary<string, object> Values
        {
            get
            {
                string path = FilePath;
                if (s_values != null && s_loadedFrom == path) return s_values;
                s_values = new Dictionary<string, object>();
                s_loadedFrom = path;
                if (File.Exists(path))
                    foreach (string line in File.ReadAllLines(path))
                    {
                        int sp = line.IndexOf(' '), tab = line.IndexOf('\t');
                        if (sp < 0 || tab < sp) continue;
                        string kind = line.Substring(0, sp), key = Unescape(line.Substring(sp + 1, tab - sp - 1)), val = Unescape(line.Substring(tab + 1));
                        s_values[key] = kind == "int" ? int.Parse(val, CultureInfo.InvariantCulture)
                                      : kind == "float" ? (object)float.Parse(val, CultureInfo.InvariantCulture) : val;
                    }
                return s_values;
            }
        }

        static void Write()
        {
            var sb = new StringBuilder();
            foreach (var kv in Values)
            {
                string kind = kv.Value is int ? "int" : kv.Value is float ? "float" : "string";
                string val = kv.Value is float f ? f.ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
                sb.Append(kind).Append(' ').Append(Escape(kv.Key)).Append('\t').Append(Escape(val)).Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, sb.ToString());
        }

        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");

        static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c);
            }
            return sb.ToString();
        }

        /// <summary>The stored string, or "" when the key is missing or holds another type.</summary>
        public static string GetString(string key) => Values.TryGetValue(key, out object v) && v is string s ? s : "";
        /// <summary>The stored int, or 0 when the key is missing or holds another type.</summary>
        public static int GetInt(string key) => Values.TryGetValue(key, out object v) && v is int i ? i : 0;
        public static void SetString(string key, string value) { Values[key] = value ?? ""; Write(); }
        public static void SetInt(string key, int value) { Values[key] = value; Write(); }
        public static void DeleteKey(string key) { if (Values.Remove(key)) Write(); }
    }
}
