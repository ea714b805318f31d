// Stands in for Unity's serialization of objects to text (ScriptableObject assets, prefabs) and for
// UnityEngine.Resources. Internal helper: the UnityEditor stand-in (AssetDatabase, PrefabUtility,
// SerializedObject) and Resources.Load use it; Object.Instantiate copies fields through it.
//
// Serialized fields follow Unity's rules: instance fields, public or [SerializeField], not
// [NonSerialized], not readonly/const/static, of a serializable type: primitives (ulong included),
// string, enums, Unity structs (Vector3, Color, Quaternion, Matrix4x4, Bounds, Rect...), Gradient,
// [Serializable] classes/structs, one-dimensional arrays and List<T> of those, and UnityEngine.Object
// references. Base-class fields come first. Reading matches a field by name, else by a
// [FormerlySerializedAs] name; fields absent from the text keep their initial value. As in Unity a null
// string reads back as "", a null array or list as empty, and a null [Serializable] class as a new one.
//
// The text is JSON, UTF-8:
//   ScriptableObject asset (or another non-GameObject object):
//     { "kind": "Object", "type": "<full type name>, <assembly>", "name": "<name>", "fields": { ... } }
//   Prefab (a GameObject hierarchy):
//     { "kind": "Prefab", "root": <gameObject> }
//     <gameObject> = { "id": <n>, "name": "...", "components": [ <component>, ... ], "children": [ <gameObject>, ... ] }
//     <component>  = { "id": <n>, "type": "<full type name>, <assembly>", "fields": { ... } }  (the Transform first)
//   Field values: true/false; numbers (floats in round-trip form; "NaN", "Infinity", "-Infinity" as
//   strings); strings; enums by member name; structs and [Serializable] classes as { "field": value };
//   arrays and lists as [ ... ]; Object references as null, { "ref": <id> } (an object of the same file),
//   { "asset": "<project-relative path>" } (an asset; read back through TextSerializer.LoadAsset) or
//   { "shader": "<name>" } (Shader.Find). References to anything else (scene objects outside the file,
//   objects made in code and never saved) are written as null, as Unity loses them too.
//   Children flagged HideFlags.DontSaveInEditor are not written.
//
// Hooks: TextSerializer.Write(Object) -> string; Read(string text) -> Object (a ScriptableObject after
// its fields are filled and Awake/OnEnable ran; a prefab root GameObject as an asset: out of the scene,
// no messages); Load(string assetPath) (reads the file and sets the object's asset path; the same
// object comes back while the file's text is unchanged);
// SerializedFields(Type); IsSerializableType(Type); CopyFields(src, dst, map);
// LoadAsset (Func<string, Type, Object>, replaceable by the editor stand-in).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using UnityEngine.Serialization;

namespace UnityEngine
{
    public static class Resources
    {
        /// <summary>The asset at &lt;path&gt;.* (any extension but .meta) inside any folder named Resources
        /// under Assets/ or Packages/ of the project folder, loaded through TextSerializer.LoadAsset;
        /// null when there is none.</summary>
        public static Object Load(string path)
        {
            string rel = TextSerializer.Normalize(path);
            foreach (string top in new[] { "Assets", "Packages" })
            {
                if (!Directory.Exists(top)) continue;
                foreach (string dir in Directory.EnumerateDirectories(top, "Resources", SearchOption.AllDirectories).OrderBy(d => d, StringComparer.Ordinal))
                {
                    string full = Path.Combine(dir, rel);
                    string folder = Path.GetDirectoryName(full);
                    if (!Directory.Exists(folder)) continue;
                    string file = Directory.GetFiles(folder, Path.GetFileName(full) + ".*")
                        .Where(f => !f.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)).OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
                    if (file != null) return TextSerializer.LoadAsset(TextSerializer.Normalize(file), typeof(Object));
                }
            }
            return null;
        }
    }

    internal static class TextSerializer
    {
        const int MaxDepth = 10;

        /// <summary>Resolves an { "asset": path } reference; the editor stand-in may replace it.</summary>
        internal static Func<string, Type, Object> LoadAsset = DefaultLoadAsset;

        static readonly Dictionary<string, KeyValuePair<Object, string>> s_loaded = new Dictionary<string, KeyValuePair<Object, string>>();

        /// <summary>'\\' to '/', doubled separators collapsed, no leading "./".</summary>
        internal static string Normalize(string path)
        {
            string p = path.Replace('\\', '/');
            while (p.Contains("//")) p = p.Replace("//", "/");
            return p.StartsWith("./") ? p.Substring(2) : p;
        }

        static Object DefaultLoadAsset(string path, Type type)
        {
            path = Normalize(path);
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".asset" || ext == ".prefab") return Load(path);
            // Any extension other than .asset or .prefab, images and .mat files included, gives a
            // TextAsset holding the file's raw text in this stub, unlike Unity, which returns the
            // imported asset (a Texture2D for an image, a Material for a .mat file);
            // Resources.Load goes through here unless LoadAsset has been replaced.
            return Cached(path, text => new TextAsset(text) { name = Path.GetFileNameWithoutExtension(path) });
        }

        /// <summary>Reads the asset file; while the file's text stays the same, later calls return the
        /// same object (as long as it lives).</summary>
        internal static Object Load(string assetPath) => Cached(Normalize(assetPath), Read);

        static Object Cached(string path, Func<string, Object> make)
        {
            if (!File.Exists(path)) return null;
            string text = File.ReadAllText(path);
            // Each call reads the file from disk again, and a cached object is reused only while
            // the text is identical, so editing the file between two loads yields a second,
            // separate object in this stub; a Unity player instead loads Resources from the built
            // data and never sees later disk edits.
            if (s_loaded.TryGetValue(path, out var cached) && cached.Key && cached.Value == text) return cached.Key;
            Object o = make(text);
            if (o == null) return null;
            o.m_assetPath = path;
            s_loaded[path] = new KeyValuePair<Object, string>(o, text);
            return o;
        }

        // ---- which fields ----

        internal static bool IsSerializableType(Type t) => IsSerializableType(t, true);

        static bool IsSerializableType(Type t, bool allowCollection)
        {
            if (t.IsPrimitive) return t != typeof(IntPtr) && t != typeof(UIntPtr);
            if (t == typeof(string) || t.IsEnum || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return allowCollection && t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType(), false);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
                return allowCollection && IsSerializableType(t.GetGenericArguments()[0], false);
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsAbstract || t.IsInterface || t.IsPointer) return false;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        static bool IsUnityStruct(Type t) => t.IsValueType && t.Assembly == typeof(Object).Assembly;

        static readonly Dictionary<Type, List<FieldInfo>> s_fields = new Dictionary<Type, List<FieldInfo>>();

        /// <summary>The serialized fields of the type, base-class fields first.</summary>
        internal static List<FieldInfo> SerializedFields(Type type)
        {
            if (s_fields.TryGetValue(type, out var list)) return list;
            list = new List<FieldInfo>();
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType) chain.Insert(0, t);
            bool all = IsUnityStruct(type);
            foreach (Type t in chain)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    if (!all && !f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                    if (!IsSerializableType(f.FieldType)) continue;
                    list.Add(f);
                }
            return s_fields[type] = list;
        }

        // ---- copying (Instantiate) ----

        /// <summary>Copies the serialized fields of src into dst (same type), deep-copying values;
        /// references to objects found in map point to their counterparts.</summary>
        internal static void CopyFields(Object src, Object dst, Dictionary<Object, Object> map)
        {
            Func<Object, object> enc = o => new RefBox { obj = o };
            Func<object, Type, Object> dec = (node, type) =>
            {
                Object o = ((RefBox)node).obj;
                return o != null && map.TryGetValue(o, out Object m) ? m : o;
            };
            foreach (FieldInfo f in SerializedFields(src.GetType()))
                f.SetValue(dst, Decode(Encode(f.GetValue(src), f.FieldType, enc, 0), f.FieldType, dec, 0));
        }

        sealed class RefBox { public Object obj; }

        // ---- writing ----

        internal static string Write(Object obj)
        {
            var ids = new Dictionary<Object, int>();
            JObj doc;
            if (obj is GameObject go)
            {
                Number(go, ids);
                Func<Object, object> enc = o => RefNode(o, ids);
                doc = new JObj { { "kind", "Prefab" }, { "root", WriteGameObject(go, ids, enc) } };
            }
            else
            {
                ids[obj] = 1;
                Func<Object, object> enc = o => RefNode(o, ids);
                doc = new JObj { { "kind", "Object" }, { "type", TypeName(obj.GetType()) }, { "name", obj.name }, { "fields", WriteFields(obj, enc) } };
            }
            var sb = new StringBuilder();
            Json.Write(sb, doc, 0);
            return sb.Append('\n').ToString();
        }

        static void Number(GameObject go, Dictionary<Object, int> ids)
        {
            ids[go] = ids.Count + 1;
            foreach (Component c in go.m_components.Where(c => !c.m_destroyed)) ids[c] = ids.Count + 1;
            foreach (Transform child in SavedChildren(go)) Number(child.gameObject, ids);
        }

        static IEnumerable<Transform> SavedChildren(GameObject go) =>
            go.transform.m_children.Where(t => !t.gameObject.m_destroyed && (t.gameObject.hideFlags & HideFlags.DontSaveInEditor) == 0);

        static JObj WriteGameObject(GameObject go, Dictionary<Object, int> ids, Func<Object, object> enc) => new JObj
        {
            { "id", new JNum(ids[go].ToString(CultureInfo.InvariantCulture)) },
            { "name", go.name },
            { "components", go.m_components.Where(c => !c.m_destroyed).Select(c => (object)new JObj
                {
                    { "id", new JNum(ids[c].ToString(CultureInfo.InvariantCulture)) },
                    { "type", TypeName(c.GetType()) },
                    { "fields", WriteFields(c, enc) },
                }).ToList() },
            { "children", SavedChildren(go).Select(t => (object)WriteGameObject(t.gameObject, ids, enc)).ToList() },
        };

        static object RefNode(Object o, Dictionary<Object, int> ids)
        {
            if (!o) return null;
            if (ids.TryGetValue(o, out int id)) return new JObj { { "ref", new JNum(id.ToString(CultureInfo.InvariantCulture)) } };
            if (o.m_assetPath != null) return new JObj { { "asset", o.m_assetPath } };
            if (o is Shader) return new JObj { { "shader", o.name } };
            return null;
        }

        static JObj WriteFields(object target, Func<Object, object> enc)
        {
            var fields = new JObj();
            foreach (FieldInfo f in SerializedFields(target.GetType()))
                fields.Add(f.Name, Encode(f.GetValue(target), f.FieldType, enc, 0));
            return fields;
        }

        static string TypeName(Type t) => t.FullName + ", " + t.Assembly.GetName().Name;

        static object Encode(object value, Type type, Func<Object, object> enc, int depth)
        {
            if (typeof(Object).IsAssignableFrom(type)) return enc((Object)value);
            if (type == typeof(string)) return (string)value ?? "";
            if (type == typeof(bool)) return value;
            if (type.IsEnum) return value.ToString();
            if (type == typeof(float) || type == typeof(double))
            {
                double d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                if (double.IsNaN(d) || double.IsInfinity(d)) return d.ToString(CultureInfo.InvariantCulture);
                return new JNum(type == typeof(float) ? ((float)value).ToString("R", CultureInfo.InvariantCulture) : d.ToString("R", CultureInfo.InvariantCulture));
            }
            if (type.IsPrimitive) return new JNum(Convert.ToString(type == typeof(char) ? (int)(char)value : value, CultureInfo.InvariantCulture));
            if (type.IsArray || type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type et = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var list = new List<object>();
                if (value != null) foreach (object e in (IEnumerable)value) list.Add(Encode(e, et, enc, depth + 1));
                return list;
            }
            // struct or [Serializable] class
            var obj = new JObj();
            // Past MaxDepth nesting levels, a struct or [Serializable] class is written as an
            // empty object with no message in this stub, whereas Unity logs a serialization depth
            // limit warning; on reading, Decode likewise stops filling fields past that depth and
            // leaves a freshly made instance.
            if (depth > MaxDepth) return obj;
            if (value == null) value = New(type);
            foreach (FieldInfo f in SerializedFields(type)) obj.Add(f.Name, Encode(f.GetValue(value), f.FieldType, enc, depth + 1));
            return obj;
        }

        static object New(Type type)
        {
            try { return Activator.CreateInstance(type, true); }
            catch (MissingMethodException) { return FormatterServices.GetUninitializedObject(type); }
        }

        // ---- reading ----

        internal static Object Read(string text)
        {
            var doc = (JObj)Json.Parse(text);
            string kind = (string)doc.Get("kind");
            if (kind == "Prefab") return ReadPrefab((JObj)doc.Get("root"));
            Type type = FindType((string)doc.Get("type"));
            if (type == null) { Debug.LogError("Unknown type in serialized object: " + doc.Get("type")); return null; }
            var fields = (JObj)doc.Get("fields");
            string name = (string)doc.Get("name") ?? "";
            Object self = null;
            Func<object, Type, Object> dec = (node, t) => Resolve(node, t, id => id == 1 ? self : null);
            if (typeof(ScriptableObject).IsAssignableFrom(type))
                return ScriptableObject.CreateInstance(type, so => { self = so; so.name = name; ReadFields(so, fields, dec); });
            self = (Object)New(type);
            self.name = name;
            ReadFields(self, fields, dec);
            return self;
        }

        static GameObject ReadPrefab(JObj root)
        {
            var byId = new Dictionary<int, Object>();
            var pending = new List<KeyValuePair<Object, JObj>>();
            GameObject go = CreateNode(root, byId, pending);
            Func<object, Type, Object> dec = (node, t) => Resolve(node, t, id => byId.TryGetValue(id, out Object o) ? o : null);
            foreach (var p in pending) ReadFields(p.Key, p.Value, dec);
            go.MakeAsset();
            return go;
        }

        static GameObject CreateNode(JObj node, Dictionary<int, Object> byId, List<KeyValuePair<Object, JObj>> pending)
        {
            var go = new GameObject((string)node.Get("name") ?? "");
            byId[ToInt(node.Get("id"))] = go;
            foreach (JObj cn in ((List<object>)node.Get("components") ?? new List<object>()).Cast<JObj>())
            {
                Type type = FindType((string)cn.Get("type"));
                // The component is dropped entirely in this stub, while Unity keeps a
                // missing-script placeholder on the GameObject; because its id is never entered in
                // byId, any { "ref": id } pointing at it resolves to null when the other
                // components' fields are read.
                if (type == null) { Debug.LogWarning("The referenced script is missing: " + cn.Get("type")); continue; }
                Component c = type == typeof(Transform) ? go.transform : go.AddComponent(type, false);
                byId[ToInt(cn.Get("id"))] = c;
                pending.Add(new KeyValuePair<Object, JObj>(c, (JObj)cn.Get("fields") ?? new JObj()));
            }
            foreach (JObj child in ((List<object>)node.Get("children") ?? new List<object>()).Cast<JObj>())
                CreateNode(child, byId, pending).transform.SetParentRaw(go.transform);
            return go;
        }

        static Object Resolve(object node, Type type, Func<int, Object> byId)
        {
            if (!(node is JObj j)) return null;
            Object o = null;
            if (j.Get("ref") != null) o = byId(ToInt(j.Get("ref")));
            else if (j.Get("asset") is string path) o = LoadAsset(path, type);
            else if (j.Get("shader") is string shader) o = Shader.Find(shader);
            return type.IsInstanceOfType(o) ? o : null;
        }

        static void ReadFields(object target, JObj fields, Func<object, Type, Object> dec)
        {
            foreach (FieldInfo f in SerializedFields(target.GetType()))
            {
                if (!fields.TryGet(f.Name, out object node))
                {
                    string old = f.GetCustomAttributes(typeof(FormerlySerializedAsAttribute), false)
                        .Cast<FormerlySerializedAsAttribute>().Select(a => a.oldName).FirstOrDefault(n => fields.TryGet(n, out _));
                    if (old == null) continue;
                    fields.TryGet(old, out node);
                }
                try { f.SetValue(target, Decode(node, f.FieldType, dec, 0)); }
                catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException || e is ArgumentException)
                {
                    Debug.LogWarning($"Could not read field {f.Name} of {target.GetType().Name}: {e.Message}");
                }
            }
        }

        static object Decode(object node, Type type, Func<object, Type, Object> dec, int depth)
        {
            if (typeof(Object).IsAssignableFrom(type)) return node == null ? null : dec(node, type);
            if (type == typeof(string)) return node as string ?? (node is JNum n0 ? n0.text : "");
            if (type == typeof(bool)) return node is bool b && b;
            if (type.IsEnum)
                return node is string s ? Enum.Parse(type, s) : Enum.ToObject(type, node is JNum en ? long.Parse(en.text, CultureInfo.InvariantCulture) : 0L);
            if (type == typeof(float) || type == typeof(double))
            {
                string t = node is JNum fn ? fn.text : node as string ?? "0";
                return type == typeof(float) ? (object)float.Parse(t, CultureInfo.InvariantCulture) : double.Parse(t, CultureInfo.InvariantCulture);
            }
            if (type.IsPrimitive)
            {
                string t = node is JNum pn ? pn.text : "0";
                if (type == typeof(ulong)) return ulong.Parse(t, CultureInfo.InvariantCulture);
                long l = long.Parse(t, CultureInfo.InvariantCulture);
                return type == typeof(char) ? (object)(char)l : Convert.ChangeType(l, type, CultureInfo.InvariantCulture);
            }
            if (type.IsArray)
            {
                Type et = type.GetElementType();
                var items = node as List<object> ?? new List<object>();
                Array a = Array.CreateInstance(et, items.Count);
                for (int i = 0; i < items.Count; i++) a.SetValue(Decode(items[i], et, dec, depth + 1), i);
                return a;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type et = type.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(type);
                foreach (object e in node as List<object> ?? new List<object>()) list.Add(Decode(e, et, dec, depth + 1));
                return list;
            }
            object value = New(type);
            if (node is JObj obj && depth <= MaxDepth)
                foreach (FieldInfo f in SerializedFields(type))
                    if (obj.TryGet(f.Name, out object fn2)) f.SetValue(value, Decode(fn2, f.FieldType, dec, depth + 1));
            return value;
        }

        static int ToInt(object node) => node is JNum n ? int.Parse(n.text, CultureInfo.InvariantCulture) : 0;

        static Type FindType(string name)
        {
            if (name == null) return null;
            Type t = Type.GetType(name, false);
            if (t != null) return t;
            string full = name.Split(',')[0].Trim();
            return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(full, false)).FirstOrDefault(x => x != null);
        }

        // ---- minimal JSON ----

        /// <summary>A JSON number kept as its text, so that ulong and float values round-trip exactly.</summary>
        internal sealed class JNum
        {
            public readonly string text;
            public JNum(string text) { this.text = text; }
        }

        /// <summary>A JSON object, keys in order.</summary>
        internal sealed class JObj : List<KeyValuePair<string, object>>
        {
            public void Add(string key, object value) => Add(new KeyValuePair<string, object>(key, value));
            public object Get(string key) => TryGet(key, out object v) ? v : null;
            public bool TryGet(string key, out object value)
            {
                foreach (var kv in this)
                    if (kv.Key == key) { value = kv.Value; return true; }
                value = null;
                return false;
            }
        }

        static class Json
        {
            static bool IsScalar(object v) => !(v is JObj) && !(v is List<object>);

            internal static void Write(StringBuilder sb, object v, int indent)
            {
                switch (v)
                {
                    case null: sb.Append("null"); break;
                    case bool b: sb.Append(b ? "true" : "false"); break;
                    case JNum n: sb.Append(n.text); break;
                    case string s: WriteString(sb, s); break;
                    case JObj o:
                        if (o.Count == 0) { sb.Append("{}"); break; }
                        bool inlineObj = o.Count <= 16 && o.All(kv => IsScalar(kv.Value));
                        sb.Append('{');
                        for (int i = 0; i < o.Count; i++)
                        {
                            if (i > 0) sb.Append(',');
                            if (inlineObj) sb.Append(' '); else NewLine(sb, indent + 1);
                            WriteString(sb, o[i].Key);
                            sb.Append(": ");
                            Write(sb, o[i].Value, indent + 1);
                        }
                        if (inlineObj) sb.Append(" }"); else { NewLine(sb, indent); sb.Append('}'); }
                        break;
                    case List<object> l:
                        if (l.Count == 0) { sb.Append("[]"); break; }
                        bool inlineArr = l.All(IsScalar);
                        sb.Append('[');
                        for (int i = 0; i < l.Count; i++)
                        {
                            if (i > 0) sb.Append(inlineArr ? ", " : ",");
                            if (!inlineArr) NewLine(sb, indent + 1);
                            Write(sb, l[i], indent + 1);
                        }
                        if (!inlineArr) NewLine(sb, indent);
                        sb.Append(']');
                        break;
                }
            }

            static void NewLine(StringBuilder sb, int indent) => sb.Append('\n').Append(' ', 2 * indent);

            static void WriteString(StringBuilder sb, string s)
            {
                sb.Append('"');
                foreach (char c in s)
                {
                    switch (c)
                    {
                        case '"': sb.Append("\\\""); break;
                        case '\\': sb.Append("\\\\"); break;
                        case '\n': sb.Append("\\n"); break;
                        case '\r': sb.Append("\\r"); break;
                        case '\t': sb.Append("\\t"); break;
                        default:
                            if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c);
                            break;
                    }
                }
                sb.Append('"');
            }

            internal static object Parse(string text)
            {
                int i = 0;
                object v = Value(text, ref i);
                Skip(text, ref i);
                if (i != text.Length) throw new FormatException("Unexpected text after the JSON value at " + i);
                return v;
            }

            static void Skip(string t, ref int i) { while (i < t.Length && char.IsWhiteSpace(t[i])) i++; }

            static object Value(string t, ref int i)
            {
                Skip(t, ref i);
                if (i >= t.Length) throw new FormatException("Unexpected end of JSON text");
                char c = t[i];
                if (c == '{')
                {
                    var o = new JObj();
                    i++; Skip(t, ref i);
                    if (t[i] == '}') { i++; return o; }
                    while (true)
                    {
                        Skip(t, ref i);
                        string key = Str(t, ref i);
                        Skip(t, ref i);
                        Expect(t, ref i, ':');
                        o.Add(key, Value(t, ref i));
                        Skip(t, ref i);
                        if (t[i] == ',') { i++; continue; }
                        Expect(t, ref i, '}');
                        return o;
                    }
                }
                if (c == '[')
                {
                    var l = new List<object>();
                    i++; Skip(t, ref i);
                    if (t[i] == ']') { i++; return l; }
                    while (true)
                    {
                        l.Add(Value(t, ref i));
                        Skip(t, ref i);
                        if (t[i] == ',') { i++; continue; }
                        Expect(t, ref i, ']');
                        return l;
                    }
                }
                if (c == '"') return Str(t, ref i);
                if (t.Length - i >= 4 && string.CompareOrdinal(t, i, "true", 0, 4) == 0) { i += 4; return true; }
                if (t.Length - i >= 5 && string.CompareOrdinal(t, i, "false", 0, 5) == 0) { i += 5; return false; }
                if (t.Length - i >= 4 && string.CompareOrdinal(t, i, "null", 0, 4) == 0) { i += 4; return null; }
                int start = i;
                while (i < t.Length && "+-0123456789.eE".IndexOf(t[i]) >= 0) i++;
                if (i == start) throw new FormatException($"Unexpected character '{c}' at {i}");
                return new JNum(t.Substring(start, i - start));
            }

            static void Expect(string t, ref int i, char c)
            {
                if (i >= t.Length || t[i] != c) throw new FormatException($"Expected '{c}' at {i}");
                i++;
            }

            static string Str(string t, ref int i)
            {
                Expect(t, ref i, '"');
                var sb = new StringBuilder();
                while (t[i] != '"')
                {
                    char c = t[i++];
                    if (c != '\\') { sb.Append(c); continue; }
                    char e = t[i++];
                    switch (e)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u': sb.Append((char)Convert.ToInt32(t.Substring(i, 4), 16)); i += 4; break;
                        default: sb.Append(e); break;
                    }
                }
                i++;
                return sb.ToString();
            }
        }
    }
}
