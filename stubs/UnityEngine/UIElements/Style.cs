// Stands in for UI Toolkit's inline style (UnityEngine.UIElements.IStyle) and the style value types
// the project sets: display, colours and background image are stored, nothing is laid out or drawn.
using System;

namespace UnityEngine.UIElements
{
    public enum DisplayStyle
    {
        Flex = 0,
        None = 1
    }

    public interface IStyle
    {
        StyleEnum<DisplayStyle> display { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleColor color { get; set; }
        StyleColor backgroundColor { get; set; }
    }

    public struct StyleEnum<T> where T : struct, IConvertible
    {
        internal T value { get; }

        internal StyleEnum(T v) => value = v;

        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);

        public override string ToString() => value.ToString();
    }

    public struct StyleColor
    {
        internal Color value { get; }

        public StyleColor(Color v) => value = v;

        public override string ToString() => value.ToString();
    }

    public struct StyleBackground
    {
        internal Texture2D texture { get; }

        internal StyleBackground(Texture2D v) => texture = v;

        public static implicit operator StyleBackground(Texture2D v) => new StyleBackground(v);
    }

    /// <summary>The values set on one element; inline "display: none|flex" from UXML included.</summary>
    internal class InlineStyle : IStyle
    {
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleBackground backgroundImage { get; set; }
        public StyleColor color { get; set; }
        public StyleColor backgroundColor { get; set; }

        internal void ApplyInline(string p_style)
        {
            foreach (var l_rule in p_style.Split(';'))
            {
                var l_parts = l_rule.Split(':');
                if (l_parts.Length == 2 && l_parts[0].Trim() == "display")
                    display = l_parts[1].Trim() == "none" ? DisplayStyle.None : DisplayStyle.Flex;
            }
        }
    }
}
