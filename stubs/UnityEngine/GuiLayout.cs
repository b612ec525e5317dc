// Stand-in for the Unity engine: automatic IMGUI layout, in one pass. Controls go top to bottom
// in the current area or scroll view (left to right in a horizontal group), sized by the options
// or by their style and text.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
        internal enum Kind { Width, Height, MinHeight, MaxHeight, ExpandWidth }
        internal readonly Kind kind;
        internal readonly float value;
        internal GUILayoutOption(Kind kind, float value) { this.kind = kind; this.value = value; }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.Width, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);
        public static GUILayoutOption MinHeight(float height) => new GUILayoutOption(GUILayoutOption.Kind.MinHeight, height);
        public static GUILayoutOption MaxHeight(float height) => new GUILayoutOption(GUILayoutOption.Kind.MaxHeight, height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1 : 0);

        public static void BeginArea(Rect screenRect) => GuiLoop.BeginArea(screenRect);
        public static void EndArea() => GuiLoop.EndArea();

        /// <summary>
        /// The options are ignored in this stub, so the row always spans the rest of the parent.
        /// Unity applies width and height options to a horizontal group.
        /// </summary>
        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
            GuiLoop.Group parent = GuiLoop.Groups.Peek();
            Vector2 at = GUILayoutUtility.Next(parent);
            float width = parent.horizontal ? Math.Max(0, parent.rect.xMax - at.x) : parent.rect.width;
            GuiLoop.Groups.Push(new GuiLoop.Group { rect = new Rect(at.x, at.y, width, 0), horizontal = true, cursor = at.x });
        }

        public static void EndHorizontal()
        {
            // An unmatched call returns quietly here, whereas Unity logs a layout error for an End
            // without its Begin.
            if (GuiLoop.Groups.Count < 2 || !GuiLoop.Groups.Peek().horizontal) return;
            GuiLoop.Group g = GuiLoop.Groups.Pop(), parent = GuiLoop.Groups.Peek();
            GUILayoutUtility.Place(parent, parent.horizontal ? g.cursor - g.rect.x : g.rect.width, g.thickness);
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) =>
            BeginScrollView(scrollPosition, false, false, options);

        /// <summary>
        /// The alwaysShowHorizontal argument is ignored, and this stub never reserves room for a
        /// horizontal bar.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options)
        {
            GuiLoop.Group parent = GuiLoop.Groups.Peek();
            Vector2 at = GUILayoutUtility.Next(parent);
            float? height = GUILayoutUtility.Option(options, GUILayoutOption.Kind.Height), min = GUILayoutUtility.Option(options, GUILayoutOption.Kind.MinHeight),
                max = GUILayoutUtility.Option(options, GUILayoutOption.Kind.MaxHeight);
            int id = GuiLoop.PeekId();
            // The content height of the previous pass, for sizing and the scroll bar.
            float content = GuiLoop.ContentHeights.TryGetValue(id, out float known) ? known : -1;
            float h;
            bool fill = false;
            if (height.HasValue) h = height.Value;
            else if (min.HasValue || max.HasValue) h = Mathf.Clamp(content >= 0 ? content : min ?? 0, min ?? 0, max ?? float.MaxValue);
            else
            {
                // Without options a scroll view fills the rest of its area, less what the last
                // pass put below it.
                float rest = (parent.horizontal ? parent.rect.height : parent.rect.yMax - at.y) - (GuiLoop.Below.TryGetValue(id, out float below) ? below : 0);
                h = rest > 20 ? rest : content >= 0 ? content : 100;
                fill = !parent.horizontal;
            }
            Rect view = GUILayoutUtility.Place(parent, GUILayoutUtility.Available(parent, GUILayoutUtility.Option(options, GUILayoutOption.Kind.Width)), h);
            if (fill) (parent.fills ?? (parent.fills = new List<(int, float)>())).Add((id, view.yMax));
            float bar = alwaysShowVertical || content > h ? 16 : 0;
            var inner = new GuiLoop.Group { rect = new Rect(0, 0, Math.Max(0, view.width - bar), h) };
            return GuiLoop.BeginScroll(view, scrollPosition, -1, inner);
        }

        public static void EndScrollView() => GuiLoop.EndScroll();

        public static bool Button(string text, params GUILayoutOption[] options) => Button(text, GUI.skin.button, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) =>
            GuiLoop.Button(GUILayoutUtility.Reserve(new GUIContent(text), style, options, true), text);

        public static bool RepeatButton(string text, GUIStyle style, params GUILayoutOption[] options) =>
            GuiLoop.RepeatButton(GUILayoutUtility.Reserve(new GUIContent(text), style, options, true), text);

        public static void Label(string text, params GUILayoutOption[] options) => Label(text, GUI.skin.label, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) =>
            GuiLoop.Record("Label", text, GUILayoutUtility.Reserve(new GUIContent(text), style, options, true), false);

        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) =>
            GuiLoop.Toggle(GUILayoutUtility.Reserve(new GUIContent(text), style, options, true), value, text);

        public static string TextField(string text, params GUILayoutOption[] options) =>
            GuiLoop.TextField(GUILayoutUtility.Reserve(new GUIContent(text), GUI.skin.textField, options, true), text ?? "");

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) =>
            GuiLoop.Slider(GUILayoutUtility.Reserve(50, 16, options, true), value, leftValue, rightValue);

        public static int SelectionGrid(int selected, string[] texts, int xCount, GUIStyle style, params GUILayoutOption[] options)
        {
            xCount = Math.Max(1, xCount);
            int rows = (texts.Length + xCount - 1) / xCount;
            GuiLoop.Group g = GuiLoop.Groups.Peek();
            float width = GUILayoutUtility.Available(g, GUILayoutUtility.Option(options, GUILayoutOption.Kind.Width));
            float cellWidth = (width - (xCount - 1) * GUILayoutUtility.Spacing) / xCount, cellHeight = 0;
            foreach (string text in texts) cellHeight = Math.Max(cellHeight, style.CalcHeight(new GUIContent(text), cellWidth));
            Rect all = GUILayoutUtility.Reserve(width, rows * cellHeight + Math.Max(0, rows - 1) * GUILayoutUtility.Spacing, options, true);
            var cells = new Rect[texts.Length];
            for (int i = 0; i < cells.Length; i++)
                cells[i] = new Rect(all.x + i % xCount * (cellWidth + GUILayoutUtility.Spacing), all.y + i / xCount * (cellHeight + GUILayoutUtility.Spacing), cellWidth, cellHeight);
            return GuiLoop.SelectionGrid(cells, selected, texts);
        }

        public static void Space(float pixels) => GuiLoop.Groups.Peek().cursor += pixels;
    }

    public static class GUILayoutUtility
    {
        internal const float Spacing = 4;

        public static Rect GetRect(float width, float height) => Reserve(width, height, null, false);
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => Reserve(width, height, options, false);
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => Reserve(content, style, options, false);

        internal static float? Option(GUILayoutOption[] options, GUILayoutOption.Kind kind)
        {
            float? found = null;
            if (options != null) foreach (GUILayoutOption o in options) if (o.kind == kind) found = o.value;
            return found;
        }

        // Where the next item of the group goes.
        internal static Vector2 Next(GuiLoop.Group g)
        {
            float cursor = g.cursor + (g.started ? Spacing : 0);
            return g.horizontal ? new Vector2(cursor, g.rect.y) : new Vector2(g.rect.x, cursor);
        }

        // The width an item may take: the group's width, or what is left of a horizontal row.
        internal static float Available(GuiLoop.Group g, float? width)
        {
            if (width.HasValue) return width.Value;
            return g.horizontal ? Math.Max(0, g.rect.xMax - Next(g).x) : g.rect.width;
        }

        internal static Rect Place(GuiLoop.Group g, float width, float height)
        {
            Vector2 at = Next(g);
            g.started = true;
            if (g.horizontal) { g.cursor = at.x + width; g.thickness = Math.Max(g.thickness, height); }
            else g.cursor = at.y + height;
            return new Rect(at.x, at.y, width, height);
        }

        // An item of natural size width x height (height is re-measured for text in its width).
        static Rect Reserve(float width, float height, GUIContent content, GUIStyle style, GUILayoutOption[] options, bool stretch)
        {
            GuiLoop.Group g = GuiLoop.Groups.Peek();
            float room = Available(g, null);
            float? fixedWidth = Option(options, GUILayoutOption.Kind.Width), expand = Option(options, GUILayoutOption.Kind.ExpandWidth);
            float w;
            if (fixedWidth.HasValue) w = fixedWidth.Value;
            else if (expand.HasValue ? expand.Value != 0 : stretch && !g.horizontal) w = room;
            else w = room > 0 ? Math.Min(width, room) : width;
            float h = Option(options, GUILayoutOption.Kind.Height) ?? (content != null ? style.CalcHeight(content, w) : height);
            h = Math.Max(h, Option(options, GUILayoutOption.Kind.MinHeight) ?? 0);
            h = Math.Min(h, Option(options, GUILayoutOption.Kind.MaxHeight) ?? float.MaxValue);
            return Place(g, w, h);
        }

        internal static Rect Reserve(float width, float height, GUILayoutOption[] options, bool stretch) =>
            Reserve(width, height, null, null, options, stretch);

        internal static Rect Reserve(GUIContent content, GUIStyle style, GUILayoutOption[] options, bool stretch)
        {
            Vector2 size = style.CalcSize(content);
            return Reserve(size.x, size.y, content, style, options, stretch);
        }
    }
}
