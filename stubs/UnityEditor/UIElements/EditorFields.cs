// Stands in for the UI Toolkit fields Unity 2021.3 keeps in UnityEditor.UIElements: ObjectField,
// EnumField, FloatField and PopupField<T> (each is declared here only, so files importing both
// UIElements namespaces see one of each). They share UnityEngine's BaseField<T>: a value setter
// notifies its callbacks only when the value changes. UXML names them uie:ObjectField and so on.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace UnityEditor.UIElements
{
    public class ObjectField : BaseField<Object>
    {
        public ObjectField() : base(null)
        {
            allowSceneObjects = true;
            // Shown as Unity shows it: "name (Type)", or "None (objectType)" when empty.
            format = () => value == null ? $"None ({objectType?.Name})" : $"{value.name} ({value.GetType().Name})";
        }

        public bool allowSceneObjects { get; set; }

        public Type objectType { get; set; } = typeof(Object);

        /// <summary>
        /// As in Unity, a GameObject given to a field whose objectType is a Component type is
        /// replaced by its component of that type (null when it has none).
        /// </summary>
        public override Object value
        {
            get => base.value;
            set => base.value = value is GameObject l_gameObject && objectType != null && typeof(Component).IsAssignableFrom(objectType)
                ? l_gameObject.GetComponent(objectType)
                : value;
        }
    }

    public class EnumField : BaseField<Enum>
    {
        Type m_enumType;

        public EnumField() : base(null) => parse = ParseName;

        public EnumField(Enum defaultValue) : this() => Init(defaultValue);

        /// <summary>Sets the enum type and the value, without notifying.</summary>
        public void Init(Enum defaultValue)
        {
            m_enumType = defaultValue?.GetType();
            SetValueWithoutNotify(defaultValue);
        }

        Enum ParseName(string p_text)
        {
            if (m_enumType == null || !Enum.IsDefined(m_enumType, p_text.Trim()))
                throw new FormatException(p_text);
            return (Enum)Enum.Parse(m_enumType, p_text.Trim());
        }
    }

    public class FloatField : BaseField<float>
    {
        public FloatField() : base(0f) =>
            parse = p_text => float.Parse(p_text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    public class PopupField<T> : BaseField<T>
    {
        readonly List<T> m_choices;

        public PopupField(List<T> choices, int defaultIndex) : base(choices[defaultIndex])
        {
            m_choices = choices;
            // A choice is typed as its text or its index.
            parse = p_text =>
            {
                var l_index = m_choices.FindIndex(c => c?.ToString() == p_text);
                return m_choices[l_index >= 0 ? l_index : int.Parse(p_text.Trim(), CultureInfo.InvariantCulture)];
            };
        }
    }
}
