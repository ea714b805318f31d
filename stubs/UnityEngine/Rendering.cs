// Stands in for UnityEngine's rendering objects: Mesh, MeshFilter, Renderer/MeshRenderer, Material,
// Shader, ComputeBuffer and the UnityEngine.Rendering enums. Nothing is drawn: each object keeps what
// is set on it so that a test can read it back.
//
// Shader.Find(name) returns the one Shader object of that name (made on first use) when a ShaderLab
// file (*.shader under the project's Assets/ or Packages/ folders) has that `Shader "name"`, or for a
// built-in shader ("Standard"); null otherwise, as in Unity. A shader "declares" the properties listed
// in the Properties block of its file; a built-in one declares none. Material.HasProperty(name) is
// true when the material's shader declares the property or when a value was set on the material
// under that name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public enum ComputeBufferType { Default = 0 }

    public sealed class Mesh : Object
    {
        Vector3[] m_vertices = new Vector3[0];
        Vector3[] m_normals = new Vector3[0];
        Color32[] m_colors = new Color32[0];
        int[] m_indices = new int[0];
        MeshTopology m_topology = MeshTopology.Triangles;
        Bounds m_bounds;

        public Mesh() { }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;

        /// <summary>The getter returns a copy. With 16-bit indices more than 65535 vertices are refused
        /// with an error, as in Unity.</summary>
        public Vector3[] vertices
        {
            get => (Vector3[])m_vertices.Clone();
            set
            {
                value = value ?? new Vector3[0];
                if (indexFormat == IndexFormat.UInt16 && value.Length > 65535)
                {
                    Debug.LogError($"Mesh.vertices is too large. A mesh may not have more than 65535 vertices when using the 16 bit index format ({value.Length} given).");
                    return;
                }
                m_vertices = (Vector3[])value.Clone();
            }
        }

        public Vector3[] normals { get => (Vector3[])m_normals.Clone(); set => m_normals = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Color32[] colors32 { get => (Color32[])m_colors.Clone(); set => m_colors = (Color32[])(value ?? new Color32[0]).Clone(); }

        /// <summary>The triangle list (empty unless the indices were given as triangles).</summary>
        public int[] triangles
        {
            get => m_topology == MeshTopology.Triangles ? (int[])m_indices.Clone() : new int[0];
            set => SetIndices(value ?? new int[0], MeshTopology.Triangles, 0);
        }

        public int vertexCount => m_vertices.Length;
        public Bounds bounds { get => m_bounds; set => m_bounds = value; }
        public bool isReadable => true;

        public void SetIndices(int[] indices, MeshTopology topology, int submesh)
        {
            if (submesh != 0) throw new ArgumentException("This mesh has a single submesh.");
            if (indices.Any(i => i < 0 || i >= m_vertices.Length))
            {
                Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                return;
            }
            m_indices = (int[])indices.Clone();
            m_topology = topology;
        }

        public int[] GetIndices(int submesh) => (int[])m_indices.Clone();

        public void MarkDynamic() { }

        /// <summary>Removes the vertex data and the indices (the index format stays).</summary>
        public void Clear()
        {
            m_vertices = new Vector3[0]; m_normals = new Vector3[0]; m_colors = new Color32[0];
            m_indices = new int[0];
            m_bounds = new Bounds();
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { m_bounds = new Bounds(); return; }
            Vector3 min = m_vertices[0], max = m_vertices[0];
            foreach (Vector3 v in m_vertices)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            m_bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        public void GetVertices(List<Vector3> vertices) { vertices.Clear(); vertices.AddRange(m_vertices); }
        public void GetColors(List<Color32> colors) { colors.Clear(); colors.AddRange(m_colors); }
    }

    public sealed class MeshFilter : Component
    {
        [SerializeField] Mesh m_Mesh;

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
    }

    public class Renderer : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] ShadowCastingMode m_CastShadows = ShadowCastingMode.On;
        [SerializeField] bool m_ReceiveShadows = true;
        [SerializeField] Material m_Material;
        bool m_instanced;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public ShadowCastingMode shadowCastingMode { get => m_CastShadows; set => m_CastShadows = value; }
        public bool receiveShadows { get => m_ReceiveShadows; set => m_ReceiveShadows = value; }

        public Material sharedMaterial
        {
            get => m_Material;
            set { m_Material = value; m_instanced = false; }
        }

        /// <summary>On first access, replaces the shared material by a copy named "&lt;name&gt; (Instance)"
        /// that only this renderer uses, and returns it from then on.</summary>
        public Material material
        {
            get
            {
                if (!m_instanced && m_Material != null)
                {
                    m_Material = new Material(m_Material) { name = m_Material.name + " (Instance)" };
                    m_instanced = true;
                }
                return m_Material;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        static readonly Dictionary<int, object> s_globals = new Dictionary<int, object>();
        internal HashSet<string> m_declared = new HashSet<string>();

        Shader() { }

        /// <summary>The shader of that name: one object per name, made on first use from a matching
        /// *.shader file in the project (its declared properties), or the built-in "Standard"; null for
        /// an unknown name.</summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (s_shaders.TryGetValue(name, out Shader s) && s) return s;
            HashSet<string> declared = DeclaredProperties(name);
            if (declared == null && name != "Standard") return null;
            s = new Shader { name = name };
            s.m_declared = declared ?? new HashSet<string>();
            s_shaders[name] = s;
            return s;
        }

        /// <summary>The properties of the project's shader file of that name; null when there is none.</summary>
        static HashSet<string> DeclaredProperties(string name)
        {
            var result = new HashSet<string>();
            foreach (string dir in new[] { "Assets", "Packages" })
            {
                if (!Directory.Exists(dir)) continue;
                foreach (string file in Directory.EnumerateFiles(dir, "*.shader", SearchOption.AllDirectories))
                {
                    string text = File.ReadAllText(file);
                    Match m = Regex.Match(text, "^\\s*Shader\\s+\"([^\"]*)\"", RegexOptions.Multiline);
                    if (!m.Success || m.Groups[1].Value != name) continue;
                    Match props = Regex.Match(text, "Properties\\s*\\{((?:[^{}]|\\{[^{}]*\\})*)\\}");
                    foreach (Match p in Regex.Matches(props.Groups[1].Value, "^\\s*(?:\\[[^\\]]*\\]\\s*)*(\\w+)\\s*\\(", RegexOptions.Multiline))
                        result.Add(p.Groups[1].Value);
                    return result;
                }
            }
            return null;
        }

        /// <summary>A stable id per property name for the whole run.</summary>
        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1;
            return id;
        }

        internal static string IDToName(int id) => s_ids.FirstOrDefault(kv => kv.Value == id).Key;

        public static void SetGlobalInt(int nameID, int value) => s_globals[nameID] = (float)value;
        public static void SetGlobalVector(int nameID, Vector4 value) => s_globals[nameID] = value;
        public static int GetGlobalInt(string name) => s_globals.TryGetValue(PropertyToID(name), out object v) && v is float f ? (int)f : 0;
        public static Vector4 GetGlobalVector(string name) => s_globals.TryGetValue(PropertyToID(name), out object v) && v is Vector4 w ? w : new Vector4();
    }

    public class Material : Object
    {
        [SerializeField] Shader m_Shader;
        readonly HashSet<string> m_keywords = new HashSet<string>();
        readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

        public Material(Shader shader) { m_Shader = shader; }

        /// <summary>A copy of the material: shader, keywords and values.</summary>
        public Material(Material source)
        {
            m_Shader = source.m_Shader;
            name = source.name;
            m_keywords.UnionWith(source.m_keywords);
            foreach (var kv in source.m_values) m_values[kv.Key] = kv.Value;
        }

        public Shader shader { get => m_Shader; set => m_Shader = value; }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);

        public bool HasProperty(string name) =>
            m_values.ContainsKey(Shader.PropertyToID(name)) || (m_Shader != null && m_Shader.m_declared.Contains(name));

        // Ints are kept as floats, as Unity does.
        public void SetInt(string name, int value) => m_values[Shader.PropertyToID(name)] = (float)value;
        public void SetInt(int nameID, int value) => m_values[nameID] = (float)value;
        public void SetFloat(string name, float value) => m_values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => m_values[nameID] = value;
        public void SetVector(string name, Vector4 value) => m_values[Shader.PropertyToID(name)] = value;
        public void SetVector(int nameID, Vector4 value) => m_values[nameID] = value;
        public void SetMatrix(string name, Matrix4x4 value) => m_values[Shader.PropertyToID(name)] = value;
        public void SetMatrix(int nameID, Matrix4x4 value) => m_values[nameID] = value;
        public void SetColor(string name, Color value) => m_values[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => m_values[nameID] = value;
        public void SetTexture(string name, Texture value) => m_values[Shader.PropertyToID(name)] = value;
        public void SetBuffer(string name, ComputeBuffer value) => m_values[Shader.PropertyToID(name)] = value;
        public void SetBuffer(int nameID, ComputeBuffer value) => m_values[nameID] = value;

        T Get<T>(string name) => m_values.TryGetValue(Shader.PropertyToID(name), out object v) && v is T t ? t : default;
        public int GetInt(string name) => (int)Get<float>(name);
        public float GetFloat(string name) => Get<float>(name);
        public Vector4 GetVector(string name) => Get<Vector4>(name);
        public Matrix4x4 GetMatrix(string name) => Get<Matrix4x4>(name);
        public Color GetColor(string name) => Get<Color>(name);
        public Texture GetTexture(string name) => Get<Texture>(name);
        /// <summary>Stand-in getter (Unity has no such public member): the buffer set under that name.</summary>
        internal ComputeBuffer GetBuffer(string name) => Get<ComputeBuffer>(name);
    }

    public sealed class ComputeBuffer : IDisposable
    {
        Array m_data;

        public ComputeBuffer(int count, int stride) : this(count, stride, ComputeBufferType.Default) { }

        public ComputeBuffer(int count, int stride, ComputeBufferType type)
        {
            if (count <= 0) throw new ArgumentException("Attempting to create a zero length compute buffer", nameof(count));
            if (stride <= 0) throw new ArgumentException("Attempting to create a compute buffer with a non-positive stride", nameof(stride));
            this.count = count;
            this.stride = stride;
        }

        public int count { get; }
        public int stride { get; }
        /// <summary>The counter value last set (stand-in getter; Unity reads it with CopyCount).</summary>
        internal uint m_counter;
        internal bool m_released;

        /// <summary>Keeps a copy of the data.</summary>
        public void SetData(Array data) => m_data = (Array)data.Clone();

        /// <summary>Copies the data last set into <paramref name="data"/>.</summary>
        public void GetData(Array data)
        {
            if (m_data != null) Array.Copy(m_data, data, Math.Min(m_data.Length, data.Length));
        }

        public void SetCounterValue(uint counterValue) => m_counter = counterValue;
        public void Release() => m_released = true;
        public void Dispose() => Release();
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public class Texture2D : Texture
    {
        Color[] m_pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => m_pixels[y * width + x] = color;
        public Color GetPixel(int x, int y) => m_pixels[y * width + x];
        /// <summary>Uploads the pixels to the GPU in Unity; here they are already where GetPixel reads.</summary>
        public void Apply() { }
    }

    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text ?? ""; }
        public string text { get; }
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    /// <summary>Colour keys and alpha keys blended linearly, each set on its own (Unity's Blend mode).
    /// A new gradient goes from opaque white to opaque white.</summary>
    [Serializable]
    public class Gradient
    {
        [SerializeField] GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        [SerializeField] GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public Gradient() { }

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])m_ColorKeys.Clone();
            set => m_ColorKeys = value.OrderBy(k => k.time).ToArray();
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])m_AlphaKeys.Clone();
            set => m_AlphaKeys = value.OrderBy(k => k.time).ToArray();
        }

        public Color Evaluate(float time)
        {
            time = Mathf.Clamp01(time);
            Vector4 rgb = Blend(m_ColorKeys.Select(k => new KeyValuePair<float, Vector4>(k.time, new Vector4(k.color.r, k.color.g, k.color.b, 0f))).ToArray(), time);
            Vector4 a = Blend(m_AlphaKeys.Select(k => new KeyValuePair<float, Vector4>(k.time, new Vector4(k.alpha, 0f, 0f, 0f))).ToArray(), time);
            return new Color(rgb.x, rgb.y, rgb.z, a.x);
        }

        static Vector4 Blend(KeyValuePair<float, Vector4>[] keys, float t)
        {
            if (keys.Length == 0) return new Vector4(1f, 1f, 1f, 1f);
            if (t <= keys[0].Key) return keys[0].Value;
            for (int i = 1; i < keys.Length; i++)
            {
                if (t > keys[i].Key) continue;
                float span = keys[i].Key - keys[i - 1].Key;
                float f = span > 0f ? (t - keys[i - 1].Key) / span : 1f;
                Vector4 p = keys[i - 1].Value, q = keys[i].Value;
                return new Vector4(p.x + (q.x - p.x) * f, p.y + (q.y - p.y) * f, p.z + (q.z - p.z) * f, p.w + (q.w - p.w) * f);
            }
            return keys[keys.Length - 1].Value;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }

    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }

    /// <summary>Stands in for the project's graphics settings asset (ProjectSettings/GraphicsSettings.asset),
    /// whose always-included shaders the editor edits through SerializedObject.</summary>
    public sealed class GraphicsSettings : Object
    {
        [SerializeField] Shader[] m_AlwaysIncludedShaders = new Shader[0];
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>Stands in for a scene handle (the editor's scene events pass one).</summary>
    public struct Scene
    {
        internal int m_handle;
    }
}
