// Stand-in for Unity's immediate-mode GUI (GUI, GUIStyle, GUISkin): what is drawn each frame is recorded, not shown.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class GUIStyleState
    {
        public Color textColor = new Color(0f, 0f, 0f, 1f);
        public Texture2D background;
    }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public RectOffset padding;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; padding = other.padding;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
        }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label = new GUIStyle { wordWrap = true };
        public GUIStyle box = new GUIStyle { alignment = TextAnchor.UpperCenter };
    }

    public static class GUI
    {
        /// <summary>Stand-in only: one thing drawn by OnGUI this frame.</summary>
        public sealed class Drawn
        {
            public string Kind, Text;
            public Rect Position;
            public Color Color;
            public Texture Image;
            public GUIStyle Style;
        }
        private static readonly List<Drawn> drawn = new List<Drawn>();
        /// <summary>Stand-in only: what OnGUI drew in the current (or last) frame, in order.</summary>
        public static IReadOnlyList<Drawn> DrawnThisFrame => drawn;

        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; set; } = ScriptableObject.CreateInstance<GUISkin>();

        internal static void BeginFrame() => drawn.Clear();
        internal static void ResetAll()
        {
            drawn.Clear(); color = Color.white;
            skin = ScriptableObject.CreateInstance<GUISkin>();
        }
        internal static void Record(string kind, Rect position, string text, Texture image, GUIStyle style)
            => drawn.Add(new Drawn { Kind = kind, Position = position, Text = text, Image = image, Style = style, Color = color });

        /// <summary>
        /// These only append to the record, with the GUI.color in force at the call; unlike Unity,
        /// nothing is drawn to the screen.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) => Record("DrawTexture", position, null, image, null);
        public static void Label(Rect position, string text, GUIStyle style) => Record("Label", position, text, null, style);
        public static void Box(Rect position, string text, GUIStyle style) => Record("Box", position, text, null, style);
    }
}
