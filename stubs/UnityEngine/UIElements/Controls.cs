// Stands in for UI Toolkit's built-in controls (UnityEngine.UIElements): TextElement, Label, Button
// with its Clickable, Image, and the fields BaseField<T>, TextField and Toggle. A value setter stores
// the value and notifies the registered callbacks only when the value changes.
// Stand-in-only hooks (internal, for the editor host and tests): Button.Click() runs the clicked
// actions as a user's click would (refused while disabled); IFieldView lets the host read a field's
// label and value and set it from typed text (refused while read-only).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = "";
    }

    public class Label : TextElement
    {
        public Label()
        {
        }

        public Label(string text) => this.text = text;
    }

    public class Clickable
    {
        public event Action clicked;

        internal Clickable()
        {
        }

        internal void Invoke()
        {
            try
            {
                clicked?.Invoke();
            }
            catch (Exception e)
            {
                // As in Unity, an exception in a handler is logged, not passed to the caller.
                Debug.LogError(e);
            }
        }
    }

    public class Button : TextElement
    {
        public Clickable clickable { get; } = new Clickable();

        public event Action clicked
        {
            add => clickable.clicked += value;
            remove => clickable.clicked -= value;
        }

        /// <summary>A user's click: runs the clicked actions unless the button is disabled.</summary>
        internal bool Click()
        {
            if (!enabledInHierarchy)
                return false;
            clickable.Invoke();
            return true;
        }
    }

    public class Image : VisualElement
    {
        public Texture image { get; set; }
    }

    /// <summary>What the printer and the host need from a field whatever its value type.</summary>
    internal interface IFieldView
    {
        string label { get; set; }
        object boxedValue { get; }
        string valueText { get; }
        bool readOnly { get; }
        bool TrySetValueFromString(string p_text, bool p_notify);
    }

    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>, IFieldView
    {
        TValueType m_value;

        /// <summary>Turns typed text into a value; set by each field type (null: not typeable).</summary>
        internal Func<string, TValueType> parse;

        /// <summary>How the field shows its value, when a field type sets it (else the printer's form).</summary>
        internal Func<string> format;

        internal BaseField(TValueType p_initial) => m_value = p_initial;

        internal string label { get; set; }

        public virtual TValueType value
        {
            get => m_value;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(m_value, value))
                    return;
                var l_previous = m_value;
                m_value = value;
                ChangeEventQueue.Send(this, new ChangeEvent<TValueType>(l_previous, value));
            }
        }

        internal void SetValueWithoutNotify(TValueType p_value) => m_value = p_value;

        internal virtual bool readOnly => false;

        string IFieldView.label { get => label; set => label = value; }
        object IFieldView.boxedValue => value;
        string IFieldView.valueText => format?.Invoke();
        bool IFieldView.readOnly => readOnly;

        bool IFieldView.TrySetValueFromString(string p_text, bool p_notify)
        {
            if (parse == null || (p_notify && readOnly))
                return false;
            TValueType l_value;
            try
            {
                l_value = parse(p_text);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                return false;
            }
            if (p_notify)
                value = l_value;
            else
                SetValueWithoutNotify(l_value);
            return true;
        }
    }

    public class TextField : BaseField<string>
    {
        public TextField() : base("") => parse = p_text => p_text;

        public bool isReadOnly { get; set; }

        internal override bool readOnly => isReadOnly;
    }

    public class Toggle : BaseField<bool>
    {
        public Toggle() : base(false) => parse = ParseBool;

        static bool ParseBool(string p_text)
        {
            switch (p_text.Trim().ToLowerInvariant())
            {
                case "true": case "1": case "on": case "x": return true;
                case "false": case "0": case "off": case "": return false;
                default: throw new FormatException(p_text);
            }
        }
    }
}
