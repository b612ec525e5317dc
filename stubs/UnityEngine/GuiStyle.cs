// Stand-in for the Unity engine: IMGUI styles, content, skin, fonts, events and the screen.
using System;

namespace UnityEngine
{
    public enum FontStyle { Normal = 0, Bold = 1 }
    public enum TextAnchor { MiddleLeft = 3, MiddleCenter = 4 }
    public enum TextAlignment { Center = 1 }
    public enum ScaleMode { StretchToFill = 0, ScaleToFit = 2 }
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, Repaint = 7 }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed at 1280 by 720 unless set from inside this assembly, where Unity
        /// reports the real window or display size.
        /// </summary>
        public static int width { get; internal set; } = 1280;
        public static int height { get; internal set; } = 720;
    }

    public sealed class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; internal set; }
        public int button { get; internal set; }
        public KeyCode keyCode { get; internal set; }
        // The pointer in screen pixels (top-left origin); read back in the current GUI space.
        internal Vector2 screen;
        internal char character;
        internal float wheel;
        public Vector2 mousePosition => GuiLoop.ToLocal(screen);

        internal const EventType Used = (EventType)12;

        internal Event(EventType type, Vector2 screen) { this.type = type; this.screen = screen; }

        public void Use() { type = Used; }
    }

    public sealed class GUIContent
    {
        internal readonly string text;
        public GUIContent(string text) { this.text = text ?? ""; }
        public static GUIContent none { get; } = new GUIContent("");
    }

    public sealed class GUIStyleState
    {
        public Color textColor = new Color(0, 0, 0);
        internal GUIStyleState() { }
    }

    public sealed class GUIStyle
    {
        public TextAnchor alignment;
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public bool wordWrap;
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();

        internal GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment; font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle;
            wordWrap = other.wordWrap; padding = other.padding;
            normal.textColor = other.normal.textColor; onNormal.textColor = other.onNormal.textColor;
        }

        public static GUIStyle none { get; } = new GUIStyle();

        float Size => fontSize > 0 ? fontSize : 13;
        float LineHeight => Mathf.Round(Size * 1.4f);

        // Text width estimate: CJK and full-width characters an em wide, others about half.
        float TextWidth(string line)
        {
            float w = 0;
            // Widths come from character counts and the font size, not from the font's glyphs as
            // in Unity, so measured text can differ from what the engine gives.
            foreach (char c in line) w += c >= 0x2E80 ? Size : Size * .55f;
            return w;
        }

        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = content.text.Split('\n');
            float w = 0;
            foreach (string line in lines) w = Math.Max(w, TextWidth(line));
            return new Vector2(Mathf.Ceil(w) + padding.horizontal, lines.Length * LineHeight + padding.vertical);
        }

        // Height for the content in the given width, wrapping when wordWrap is on.
        internal float CalcHeight(GUIContent content, float width)
        {
            if (content.text.Length == 0) return LineHeight + padding.vertical;
            float inner = Math.Max(1, width - padding.horizontal);
            int lines = 0;
            foreach (string line in content.text.Split('\n'))
                lines += wordWrap ? Math.Max(1, (int)Math.Ceiling(TextWidth(line) / inner)) : 1;
            return lines * LineHeight + padding.vertical;
        }
    }

    public sealed class GUISkin
    {
        public Font font;
        public GUIStyle box = new GUIStyle { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(4, 4, 4, 4) };
        public GUIStyle button = new GUIStyle { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3) };
        public GUIStyle label = new GUIStyle { wordWrap = true, padding = new RectOffset(2, 2, 1, 2) };
        public GUIStyle toggle = new GUIStyle { padding = new RectOffset(15, 0, 3, 3) };
        internal GUIStyle textField = new GUIStyle { padding = new RectOffset(3, 3, 3, 3) };
        internal GUISkin() { }
    }

    public sealed class Font : Object
    {
        Material atlas;

        internal Font() { }

        public static event Action<Font> textureRebuilt;

        public Material material => atlas ?? (atlas = new Material(Shader.Find("GUI/Text Shader")));

        /// <summary>
        /// The size argument is ignored and only the first name is kept, while Unity builds the
        /// font at that size with the other names as fallbacks.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontNames, int size) =>
            new Font { name = fontNames.Length > 0 ? fontNames[0] : "" };
    }
}
