// Stands in for UnityEditor.SerializedObject / SerializedProperty: an editable copy of the serialized
// fields of one or more objects of the same type (UnityEngine's TextSerializer decides which fields:
// public or [SerializeField], not static/readonly, of a serializable type). FindProperty(name) finds a
// top-level field by name and returns null for an unknown one. Update() re-reads the objects,
// dropping unapplied edits; a setter changes the copy of every target; ApplyModifiedProperties()
// writes the changed fields back to every target, then calls their OnValidate (UnityEngine's
// HostLoop.Validate) and returns whether anything was written. Array elements are reached with
// GetArrayElementAtIndex ("name.Array.data[i]").
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UnityEditor
{
    public class SerializedObject
    {
        internal readonly Object[] m_targets;
        internal readonly Dictionary<string, FieldInfo> m_fields = new Dictionary<string, FieldInfo>();
        internal readonly List<FieldInfo> m_fieldList;
        internal readonly Dictionary<string, object[]> m_values = new Dictionary<string, object[]>();
        readonly HashSet<string> m_modified = new HashSet<string>();

        public SerializedObject(Object obj) : this(new[] { obj }) { }

        internal SerializedObject(Object[] objs)
        {
            for (int i = 0; i < (objs?.Length ?? 0); i++)
                if (objs[i] == null) throw new ArgumentException($"Object at index {i} is null");
            if (objs == null || objs.Length == 0) throw new ArgumentException("Object at index 0 is null");
            m_targets = objs;
            m_fieldList = TextSerializer.SerializedFields(objs[0].GetType());
            foreach (FieldInfo f in m_fieldList) m_fields[f.Name] = f;
            Update();
        }

        /// <summary>
        /// This is internal here, while Unity's SerializedObject.targetObject is public, so script
        /// code that reads it will not compile against this stub.
        /// </summary>
        internal Object targetObject => m_targets[0];

        /// <summary>
        /// Only a top-level field name is found here. Unity also resolves nested paths such as
        /// "a.b" and array paths such as "name.Array.data[0]" or "name.Array.size", which give null
        /// in this stub.
        /// </summary>
        public SerializedProperty FindProperty(string propertyPath) =>
            propertyPath != null && m_fields.TryGetValue(propertyPath, out FieldInfo f) ? new SerializedProperty(this, f, -1) : null;

        public void Update()
        {
            m_modified.Clear();
            foreach (FieldInfo f in m_fieldList)
                m_values[f.Name] = m_targets.Select(t => Copy(f.GetValue(t))).ToArray();
        }

        public bool ApplyModifiedProperties()
        {
            if (m_modified.Count == 0) return false;
            // The changed fields are written without recording an undo step, unlike Unity, where
            // ApplyModifiedProperties registers an undo operation.
            for (int i = 0; i < m_targets.Length; i++)
                foreach (string name in m_modified) m_fields[name].SetValue(m_targets[i], Copy(m_values[name][i]));
            m_modified.Clear();
            foreach (Object t in m_targets) HostLoop.Validate(t);
            return true;
        }

        internal void MarkModified(string name) => m_modified.Add(name);

        /// <summary>The fields the inspector shows: not [HideInInspector], and not the engine's own base
        /// class fields (such as Behaviour.m_Enabled) of a script.</summary>
        internal IEnumerable<SerializedProperty> VisibleProperties()
        {
            Assembly engine = typeof(Object).Assembly;
            bool script = m_targets[0].GetType().Assembly != engine;
            return m_fieldList.Where(f => !f.IsDefined(typeof(HideInInspector), false) && !(script && f.DeclaringType.Assembly == engine))
                .Select(f => new SerializedProperty(this, f, -1));
        }

        /// <summary>Arrays and lists are copied so that edits stay in the copy until applied.</summary>
        internal static object Copy(object value)
        {
            if (value is Array a) return a.Clone();
            if (value is IList l && value.GetType().IsGenericType) return Activator.CreateInstance(value.GetType(), l);
            return value;
        }
    }

    public enum SerializedPropertyType
    {
        Generic = -1, Integer = 0, Boolean = 1, Float = 2, String = 3, Color = 4, ObjectReference = 5, Enum = 7,
        Vector2 = 8, Vector3 = 9, Vector4 = 10, Gradient = 16, Quaternion = 17,
    }

    public class SerializedProperty
    {
        readonly SerializedObject m_object;
        internal readonly FieldInfo m_field;
        readonly int m_index;

        internal SerializedProperty(SerializedObject obj, FieldInfo field, int index)
        {
            m_object = obj;
            m_field = field;
            m_index = index;
        }

        /// <summary>
        /// name, propertyPath, displayName and isArray are internal here; in Unity they are public
        /// properties of SerializedProperty.
        /// </summary>
        internal string name => m_index < 0 ? m_field.Name : $"data[{m_index}]";
        internal string propertyPath => m_index < 0 ? m_field.Name : $"{m_field.Name}.Array.data[{m_index}]";
        internal string displayName => m_index < 0 ? ObjectNames.NicifyVariableName(m_field.Name) : "Element " + m_index;

        /// <summary>The type of the value: the field's, or the element type for an array element.</summary>
        internal Type valueType
        {
            get
            {
                Type t = m_field.FieldType;
                if (m_index < 0) return t;
                return t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
            }
        }

        public SerializedPropertyType propertyType
        {
            get
            {
                Type t = valueType;
                if (t == typeof(bool)) return SerializedPropertyType.Boolean;
                if (t.IsEnum) return SerializedPropertyType.Enum;
                if (t == typeof(float) || t == typeof(double)) return SerializedPropertyType.Float;
                if (t.IsPrimitive && t != typeof(char)) return SerializedPropertyType.Integer;
                if (t == typeof(string)) return SerializedPropertyType.String;
                if (t == typeof(Color)) return SerializedPropertyType.Color;
                if (typeof(Object).IsAssignableFrom(t)) return SerializedPropertyType.ObjectReference;
                if (t == typeof(Vector2)) return SerializedPropertyType.Vector2;
                if (t == typeof(Vector3)) return SerializedPropertyType.Vector3;
                if (t == typeof(Vector4)) return SerializedPropertyType.Vector4;
                if (t == typeof(Quaternion)) return SerializedPropertyType.Quaternion;
                if (t == typeof(Gradient)) return SerializedPropertyType.Gradient;
                // Types not listed above, such as Rect, Bounds, LayerMask or char, give Generic
                // here, while Unity reports their own kinds; the enum above leaves those members
                // out.
                return SerializedPropertyType.Generic;
            }
        }

        internal bool isArray => m_index < 0 && (m_field.FieldType.IsArray || m_field.FieldType.IsGenericType);

        object Get(int target)
        {
            object v = m_object.m_values[m_field.Name][target];
            return m_index < 0 ? v : ((IList)v)[m_index];
        }

        internal object boxedValue
        {
            get => Get(0);
            set
            {
                object[] values = m_object.m_values[m_field.Name];
                for (int i = 0; i < values.Length; i++)
                    if (m_index < 0) values[i] = SerializedObject.Copy(value);
                    else if (m_index < ((IList)values[i]).Count) ((IList)values[i])[m_index] = value;
                m_object.MarkModified(m_field.Name);
            }
        }

        /// <summary>Converts a host's input (a value, a number, or text such as an enum or option name)
        /// to the property's type and stores it.</summary>
        internal void SetFromInput(object input)
        {
            Type t = valueType;
            if (typeof(Object).IsAssignableFrom(t))
            {
                Object o = input as Object;
                if (o is GameObject go && typeof(Component).IsAssignableFrom(t)) o = go.GetComponent(t);
                objectReferenceValue = o;
            }
            else if (t.IsEnum) boxedValue = ToEnum(t, input);
            else if (t.IsInstanceOfType(input)) boxedValue = input;
            else boxedValue = Convert.ChangeType(input, t, CultureInfo.InvariantCulture);
        }

        internal static object ToEnum(Type t, object input)
        {
            if (!(input is string s)) return Enum.ToObject(t, Convert.ToInt64(input, CultureInfo.InvariantCulture));
            FieldInfo named = t.GetFields(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(f => f.Name == s || f.GetCustomAttribute<InspectorNameAttribute>()?.displayName == s);
            return named != null ? named.GetValue(null) : Enum.Parse(t, s, true);
        }

        static long ToLong(object v) =>
            v is ulong u ? unchecked((long)u) : v is Enum ? Convert.ToInt64(v, CultureInfo.InvariantCulture) : Convert.ToInt64(v, CultureInfo.InvariantCulture);

        object FromLong(long v)
        {
            Type t = valueType;
            if (t.IsEnum) return Enum.ToObject(t, v);
            switch (Type.GetTypeCode(t))
            {
                case TypeCode.Byte: return unchecked((byte)v);
                case TypeCode.SByte: return unchecked((sbyte)v);
                case TypeCode.Int16: return unchecked((short)v);
                case TypeCode.UInt16: return unchecked((ushort)v);
                case TypeCode.Int32: return unchecked((int)v);
                case TypeCode.UInt32: return unchecked((uint)v);
                case TypeCode.UInt64: return unchecked((ulong)v);
                case TypeCode.Single: return (float)v;
                case TypeCode.Double: return (double)v;
                default: return v;
            }
        }

        public int intValue { get => unchecked((int)ToLong(Get(0))); set => boxedValue = FromLong(value); }
        public long longValue { get => ToLong(Get(0)); set => boxedValue = FromLong(value); }

        public float floatValue
        {
            get => Convert.ToSingle(Get(0), CultureInfo.InvariantCulture);
            set => boxedValue = valueType == typeof(double) ? (object)(double)value : value;
        }

        public bool boolValue { get => (bool)Get(0); set => boxedValue = value; }
        public string stringValue { get => (string)Get(0) ?? ""; set => boxedValue = value ?? ""; }
        public Color colorValue { get => (Color)Get(0); set => boxedValue = value; }

        public Object objectReferenceValue
        {
            get => Get(0) as Object;
            set => boxedValue = valueType.IsInstanceOfType(value) ? value : null;
        }

        /// <summary>Position of the value in the enum's declaration order (-1 when it has no name).</summary>
        public int enumValueIndex
        {
            get => Array.IndexOf(EnumValues(), Get(0));
            set => boxedValue = EnumValues()[value];
        }

        object[] EnumValues() => valueType.GetFields(BindingFlags.Public | BindingFlags.Static).Select(f => f.GetValue(null)).ToArray();

        public bool hasMultipleDifferentValues
        {
            get
            {
                for (int i = 1; i < m_object.m_targets.Length; i++)
                    if (!Same(Get(0), Get(i))) return true;
                return false;
            }
        }

        static bool Same(object a, object b)
        {
            if (a is IList la && b is IList lb)
                return la.Count == lb.Count && Enumerable.Range(0, la.Count).All(i => Same(la[i], lb[i]));
            return Equals(a, b);
        }

        /// <summary>
        /// This is read-only here; Unity's arraySize also has a setter that resizes the array.
        /// </summary>
        public int arraySize => ((IList)Get(0))?.Count ?? 0;

        public SerializedProperty GetArrayElementAtIndex(int index) => isArray ? new SerializedProperty(m_object, m_field, index) : null;

        /// <summary>Inserts an empty element (default value, or a new instance of a [Serializable]
        /// class) at index in every target's copy.</summary>
        public void InsertArrayElementAtIndex(int index)
        {
            if (!isArray) return;
            Type et = m_field.FieldType.IsArray ? m_field.FieldType.GetElementType() : m_field.FieldType.GetGenericArguments()[0];
            object empty = et.IsValueType ? Activator.CreateInstance(et)
                : et.IsClass && et != typeof(string) && !typeof(Object).IsAssignableFrom(et) ? Activator.CreateInstance(et, true) : et == typeof(string) ? "" : null;
            object[] values = m_object.m_values[m_field.Name];
            for (int i = 0; i < values.Length; i++)
            {
                var items = new ArrayList((ICollection)values[i] ?? new object[0]);
                items.Insert(Math.Min(Math.Max(index, 0), items.Count), empty);
                if (m_field.FieldType.IsArray) values[i] = items.ToArray(et);
                else
                {
                    var list = (IList)Activator.CreateInstance(m_field.FieldType);
                    foreach (object o in items) list.Add(o);
                    values[i] = list;
                }
            }
            m_object.MarkModified(m_field.Name);
        }
    }
}
