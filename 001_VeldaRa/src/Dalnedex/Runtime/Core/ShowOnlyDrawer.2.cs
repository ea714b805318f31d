using UnityEditor;
using UnityEngine;

namespace Dalnedex.Runtime.Core {

    [CustomPropertyDrawer(typeof(ShowOnlyAttribute))]
    public class ShowOnlyDrawer : PropertyDrawer {

        public override void OnGUI(Rect p_position, SerializedProperty p_prop, GUIContent p_label) {
            string l_text;

            switch(p_prop.propertyType) {
                case SerializedPropertyType.Boolean:
                    l_text = p_prop.boolValue.ToString();
                    break;
                case SerializedPropertyType.Integer:
                    l_text = p_prop.longValue.ToString();
                    break;
                case SerializedPropertyType.Float:
                    l_text = p_prop.floatValue.ToString();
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
