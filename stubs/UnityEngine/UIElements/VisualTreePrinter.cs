// Stand-in-only: prints a UI Toolkit element tree as text, the "screen" of an editor window (Unity
// draws it instead). Internal; the editor stand-in calls VisualTreePrinter.Print(root) when a window
// is shown. One line per element, indented two spaces per depth:
//   Type #name "text or field label" = value (image name) [read-only] [disabled] [hidden]
// Values: strings quoted, toggles [x] / [ ], objects as name (Type) or None (objectType). A hidden element
// (display None) is printed with [hidden] and without its children.
using System;
using System.Globalization;
using System.Text;

namespace UnityEngine.UIElements
{
    internal static class VisualTreePrinter
    {
        internal static string Print(VisualElement p_root, bool p_includeRoot = true)
        {
            var l_text = new StringBuilder();
            if (p_includeRoot)
                Append(l_text, p_root, 0);
            else
                foreach (var l_child in p_root.Children())
                    Append(l_text, l_child, 0);
            return l_text.ToString();
        }

        static void Append(StringBuilder p_text, VisualElement p_element, int p_depth)
        {
            var l_indent = new string(' ', 2 * p_depth);
            var l_line = new StringBuilder(l_indent).Append(TypeName(p_element.GetType()));
            if (!string.IsNullOrEmpty(p_element.name))
                l_line.Append(" #").Append(p_element.name);
            if (p_element is TextElement l_textElement && !string.IsNullOrEmpty(l_textElement.text))
                l_line.Append(' ').Append(Quote(l_textElement.text));
            if (p_element is IFieldView l_field)
            {
                if (!string.IsNullOrEmpty(l_field.label))
                    l_line.Append(' ').Append(Quote(l_field.label));
                l_line.Append(" = ").Append(l_field.valueText ?? Value(l_field.boxedValue ?? (p_element is TextField ? "" : null)));
                if (l_field.readOnly)
                    l_line.Append(" [read-only]");
            }
            if (p_element is Image l_image && l_image.image != null)
                l_line.Append(" (").Append(l_image.image.name).Append(')');
            if (!p_element.enabledSelf)
                l_line.Append(" [disabled]");
            var l_hidden = p_element.style.display.value == DisplayStyle.None;
            if (l_hidden)
                l_line.Append(" [hidden]");
            // Continuation lines of multi-line text stay under their element.
            p_text.Append(l_line.ToString().Replace("\n", "\n" + l_indent + "    ")).Append('\n');
            if (!l_hidden)
                foreach (var l_child in p_element.Children())
                    Append(p_text, l_child, p_depth + 1);
        }

        static string Value(object p_value)
        {
            switch (p_value)
            {
                case null: return "None";
                case string l_string: return Quote(l_string);
                case bool l_bool: return l_bool ? "[x]" : "[ ]";
                case float l_float: return l_float.ToString("R", CultureInfo.InvariantCulture);
                case Object l_object when l_object == null: return "None";
                case Object l_object: return l_object.name + " (" + l_object.GetType().Name + ")";
                default: return Convert.ToString(p_value, CultureInfo.InvariantCulture);
            }
        }

        static string Quote(string p_text) => "\"" + p_text + "\"";

        static string TypeName(Type p_type)
        {
            if (!p_type.IsGenericType)
                return p_type.Name;
            var l_name = p_type.Name.Substring(0, p_type.Name.IndexOf('`'));
            return l_name + "<" + string.Join(", ", Array.ConvertAll(p_type.GetGenericArguments(), TypeName)) + ">";
        }
    }
}
