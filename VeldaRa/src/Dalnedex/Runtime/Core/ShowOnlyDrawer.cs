/*
 * Shows any field marked with ShowOnlyAttribute in the inspector as a plain label rather than an
 * editable control. The value is turned into text according to its serialized type, and
 * unsupported types show a fixed placeholder.
 */
using System.Globalization;
using Dalnedex.Runtime.Core;
using UnityEditor;
using UnityEngine;

namespace Dalnedex.Runtime.Core
{
    [CustomPropertyDrawer(typeof(ShowOnlyAttribute))]
    public class ShowOnlyDrawer : PropertyDrawer
    {
        public override void OnGUI(Rect p_position, SerializedProperty p_prop, GUIContent p_label)
        {
            string l_text;
            switch (p_prop.propertyType)
            {
                case SerializedPropertyType.Boolean:
                    l_text = p_prop.boolValue.ToString();
                    break;

                case SerializedPropertyType.Integer:
                    // Integers are read through longValue so that 64-bit fields are shown in full.
                    l_text = p_prop.longValue.ToString();
                    break;

                case SerializedPropertyType.Float:
                    // With the invariant culture the decimal separator is always a dot, so 0.5
                    // never appears as 0,5 on other locales.
                    l_text = p_prop.floatValue.ToString(CultureInfo.InvariantCulture);
                    break;

                case SerializedPropertyType.String:
                    l_text = p_prop.stringValue;
                    break;

                default:
                    l_text = "( Not Supported )";
                    break;
            }

            EditorGUI.LabelField(p_position, p_label.text, l_text);
        }
    }
}
