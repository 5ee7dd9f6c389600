// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUIContent): what is drawn each frame is recorded, not shown.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip, Ellipsis }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class GUIContent
    {
        public string text, tooltip;
        public Texture image;
        public static GUIContent none => new GUIContent("");
        public GUIContent() : this("") { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public GUIContent(Texture image) { this.image = image; text = ""; }
        public GUIContent(GUIContent src) { text = src.text; tooltip = src.tooltip; image = src.image; }
    }

    public class GUIStyleState
    {
        public Color textColor = Color.black;
        public Texture2D background;
    }

    public class GUIStyle
    {
        public string name = "";
        public int fontSize;
        public FontStyle fontStyle;
        public Font font;
        public TextAnchor alignment;
        public bool wordWrap, richText = true, stretchWidth = true, stretchHeight;
        public TextClipping clipping;
        public float fixedWidth, fixedHeight;
        public RectOffset padding, margin, border, overflow;
        public Vector2 contentOffset;
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            name = other.name; fontSize = other.fontSize; fontStyle = other.fontStyle; font = other.font; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
            clipping = other.clipping; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            padding = other.padding; margin = other.margin; border = other.border; overflow = other.overflow; contentOffset = other.contentOffset;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            hover = new GUIStyleState { textColor = other.hover.textColor, background = other.hover.background };
        }
        public static GUIStyle none => new GUIStyle();
        /// <summary>A plain measure: about half the font size per character, one line high per line.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = (content?.text ?? "").Split('\n');
            int longest = 0;
            foreach (string l in lines) longest = Mathf.Max(longest, l.Length);
            float size = fontSize > 0 ? fontSize : 13f;
            return new Vector2(longest * size * 0.5f, lines.Length * size * 1.2f);
        }
        public float CalcHeight(GUIContent content, float width) => CalcSize(content).y;
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label = new GUIStyle { name = "label", wordWrap = true };
        public GUIStyle box = new GUIStyle { name = "box", alignment = TextAnchor.UpperCenter };
        public GUIStyle button = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter };
        public GUIStyle textField = new GUIStyle { name = "textfield" };
        public GUIStyle window = new GUIStyle { name = "window" };
        public Font font;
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
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get; set; } = ScriptableObject.CreateInstance<GUISkin>();

        internal static void BeginFrame() => drawn.Clear();
        internal static void ResetAll()
        {
            drawn.Clear(); color = backgroundColor = contentColor = Color.white; enabled = true; depth = 0; matrix = Matrix4x4.identity;
            skin = ScriptableObject.CreateInstance<GUISkin>();
        }
        internal static void Record(string kind, Rect position, string text, Texture image, GUIStyle style)
            => drawn.Add(new Drawn { Kind = kind, Position = position, Text = text, Image = image, Style = style, Color = color });

        public static void DrawTexture(Rect position, Texture image) => Record("DrawTexture", position, null, image, null);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image);
        public static void Label(Rect position, string text) => Label(position, text, skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Record("Label", position, text, null, style);
        public static void Label(Rect position, GUIContent content) => Label(position, content, skin.label);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Record("Label", position, content?.text, content?.image, style);
        public static void Box(Rect position, string text) => Box(position, text, skin.box);
        public static void Box(Rect position, string text, GUIStyle style) => Record("Box", position, text, null, style);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Record("Box", position, content?.text, content?.image, style);
        public static bool Button(Rect position, string text) => Button(position, text, skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) { Record("Button", position, text, null, style); return false; }
    }

    public static class GUILayout
    {
        public sealed class Option { }
        public static Option Width(float width) => new Option();
        public static Option Height(float height) => new Option();
        public static void Label(string text, params Option[] options) => GUI.Record("Label", default, text, null, GUI.skin.label);
        public static void Label(string text, GUIStyle style, params Option[] options) => GUI.Record("Label", default, text, null, style);
        public static bool Button(string text, params Option[] options) { GUI.Record("Button", default, text, null, GUI.skin.button); return false; }
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static void BeginVertical(params Option[] options) { }
        public static void EndVertical() { }
        public static void BeginHorizontal(params Option[] options) { }
        public static void EndHorizontal() { }
        public static void Space(float pixels) { }
    }
}
