// Stand-in for the Unity engine: immediate-mode GUI. Nothing is drawn; the repaint pass records
// each control with its screen rect so the player can list and click them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static class GUI
    {
        static GUISkin defaultSkin;

        public static GUISkin skin => defaultSkin ?? (defaultSkin = new GUISkin());
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static void Label(Rect position, string text) => Label(position, text, skin.label);
        /// <summary>
        /// Unlike Unity, which draws the label in the given style, this stub ignores the style.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => GuiLoop.Record("Label", text, position, false);

        public static void Box(Rect position, string text) => Box(position, text, skin.box);
        /// <summary>
        /// Only the content's text is used here. Its image and tooltip are dropped, whereas Unity
        /// shows the image and tracks the tooltip.
        /// </summary>
        public static void Box(Rect position, GUIContent content) => Box(position, content.text, skin.box);
        public static void Box(Rect position, string text, GUIStyle style) => GuiLoop.Record("Box", text, position, false);

        /// <summary>
        /// These overloads have empty bodies. The texture is neither drawn, as Unity would draw it,
        /// nor recorded the way labels and buttons are.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }

        public static bool Button(Rect position, string text) => GuiLoop.Button(position, text);
        public static bool Button(Rect position, string text, GUIStyle style) => GuiLoop.Button(position, text);
        /// <summary>
        /// The style argument is ignored in these overloads. For the content forms, only the text
        /// is kept, so any image or tooltip that Unity would use is lost.
        /// </summary>
        public static bool Button(Rect position, GUIContent content) => GuiLoop.Button(position, content.text);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => GuiLoop.Button(position, content.text);

        public static bool RepeatButton(Rect position, string text, GUIStyle style) => GuiLoop.RepeatButton(position, text);

        /// <summary>
        /// Only the view rect's height reaches the scroll state. The vertical position is clamped
        /// against it, but the horizontal position is only kept at zero or more. Unity clamps both
        /// axes to the view rect.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) =>
            GuiLoop.BeginScroll(position, scrollPosition, viewRect.height, null);
        public static void EndScrollView() => GuiLoop.EndScroll();

        public static void SetNextControlName(string name) => GuiLoop.NextName = name;
        public static string GetNameOfFocusedControl() => GuiLoop.FocusedName();
    }

    public static class GUIUtility
    {
        public static int hotControl { get; set; }
        public static void ExitGUI() => throw new ExitGuiException();
    }

    sealed class ExitGuiException : Exception { }

    // The frame's GUI passes (the frame loop calls Run) and the state they share.
    internal static class GuiLoop
    {
        internal sealed class Drawn { internal string kind, text, flags; internal Rect rect; }
        internal sealed class Group
        {
            internal Rect rect;
            internal bool horizontal, started;
            internal float cursor, thickness;
            // Scroll views that fill the rest of this group: their ids and bottoms.
            internal List<(int id, float bottom)> fills;

            // At its end the group notes what came below each filling scroll view, so the next
            // pass leaves room for it.
            internal void End()
            {
                if (fills != null) foreach (var f in fills) Below[f.id] = cursor - f.bottom;
            }
        }
        sealed class Clip { internal Vector2 origin; internal Rect visible; }
        sealed class Scroll { internal int id; internal Rect visible; internal Vector2 position; internal float height, content; internal Group group; }

        const float WheelStep = 40;
        static readonly Queue<Event> queued = new Queue<Event>();
        static readonly Stack<Clip> clips = new Stack<Clip>();
        internal static readonly Stack<Group> Groups = new Stack<Group>();
        static readonly Stack<Scroll> scrolls = new Stack<Scroll>();
        internal static readonly Dictionary<int, float> ContentHeights = new Dictionary<int, float>(), Below = new Dictionary<int, float>();
        static readonly Dictionary<int, Vector2> scrollTo = new Dictionary<int, Vector2>();
        static Dictionary<int, string> names = new Dictionary<int, string>(), naming = new Dictionary<int, string>();
        static List<Drawn> recording;
        // Control ids are numbered per OnGUI owner, so they hold from frame to frame while other
        // behaviours come and go.
        static readonly ConditionalWeakTable<object, StrongBox<int>> owners = new ConditionalWeakTable<object, StrongBox<int>>();
        static int owned, owner, count, focus;
        // The wheel's event: the engine's ScrollWheel, a type the game never names.
        internal const EventType ScrollWheel = (EventType)6;
        // The engine's Layout event, sent before the repaint: a pass that records nothing, so the
        // repaint lays out with what this frame's events and updates changed.
        const EventType Layout = (EventType)8;
        internal static string NextName;
        // The controls recorded by the last repaint pass, in drawing order.
        internal static List<Drawn> Last { get; private set; } = new List<Drawn>();

        internal static void Queue(Event e) => queued.Enqueue(e);

        internal static void Run(List<Action> onGuis)
        {
            var events = new List<Event>(queued); queued.Clear();
            // This stub sends a single Layout pass, and only before the repaint. Unity sends a
            // Layout event ahead of every event, input events included, so GUILayout code here
            // sees mouse and key events laid out with the previous repaint's sizes.
            events.Add(new Event(Layout, Input.Pointer));
            events.Add(new Event(EventType.Repaint, Input.Pointer));
            foreach (Event e in events)
            {
                bool repaint = e.type == EventType.Repaint, mouseUp = e.type == EventType.MouseUp;
                if (repaint) recording = new List<Drawn>();
                foreach (Action onGui in onGuis)
                {
                    if (!repaint && e.type == Event.Used) break;
                    if (repaint) e.type = EventType.Repaint;
                    Event.current = e; Reset();
                    owner = owners.GetValue(onGui.Target ?? onGui.Method, _ => new StrongBox<int>(++owned)).Value;
                    try { onGui(); }
                    catch (ExitGuiException) { }
                    catch (Exception error) { Debug.LogException(error); }
                }
                if (repaint) { Last = recording; recording = null; }
                if (mouseUp) GUIUtility.hotControl = 0;
                names = naming; naming = new Dictionary<int, string>();
            }
            Event.current = null;
        }

        static void Reset()
        {
            GUI.matrix = Matrix4x4.identity; GUI.color = GUI.backgroundColor = Color.white; GUI.enabled = true; GUI.depth = 0;
            clips.Clear(); Groups.Clear(); scrolls.Clear();
            clips.Push(new Clip { visible = new Rect(-1e6f, -1e6f, 2e6f, 2e6f) });
            Groups.Push(new Group { rect = new Rect(0, 0, Screen.width, Screen.height) });
            count = 0; NextName = null;
        }

        internal static int NextId()
        {
            int id = owner * 100000 + ++count;
            if (NextName != null) { naming[id] = NextName; NextName = null; }
            return id;
        }

        internal static int PeekId() => owner * 100000 + count + 1;

        internal static string FocusedName() =>
            focus != 0 && (naming.TryGetValue(focus, out string name) || names.TryGetValue(focus, out name)) ? name : "";

        // Screen pixels to GUI space (before the areas and scroll views), through GUI.matrix.
        static Vector2 GuiPoint(Vector2 screen)
        {
            Vector3 p = GUI.matrix.inverse.MultiplyPoint3x4(new Vector3(screen.x, screen.y, 0));
            return new Vector2(p.x, p.y);
        }

        internal static Vector2 ToLocal(Vector2 screen) => GuiPoint(screen) - (clips.Count > 0 ? clips.Peek().origin : Vector2.zero);

        static Rect Offset(Rect r, Vector2 by) => new Rect(r.x + by.x, r.y + by.y, r.width, r.height);

        static Rect Intersect(Rect a, Rect b)
        {
            float x = Math.Max(a.xMin, b.xMin), y = Math.Max(a.yMin, b.yMin);
            return new Rect(x, y, Math.Max(0, Math.Min(a.xMax, b.xMax) - x), Math.Max(0, Math.Min(a.yMax, b.yMax) - y));
        }

        // Whether the current event's pointer is over the rect and inside the visible clip.
        internal static bool Hit(Rect r)
        {
            Vector2 p = GuiPoint(Event.current.screen);
            return clips.Peek().visible.Contains(p) && r.Contains(p - clips.Peek().origin);
        }

        static void PushClip(Rect r, Vector2 scroll)
        {
            Clip parent = clips.Peek();
            Rect gui = Offset(r, parent.origin);
            clips.Push(new Clip { origin = new Vector2(gui.x - scroll.x, gui.y - scroll.y), visible = Intersect(parent.visible, gui) });
        }

        internal static void Record(string kind, string text, Rect r, bool always, string flags = "")
        {
            if (recording == null || (!always && string.IsNullOrEmpty(text))) return;
            Rect gui = Intersect(clips.Peek().visible, Offset(r, clips.Peek().origin));
            if (gui.width <= 0 || gui.height <= 0) return;
            Vector3 a = GUI.matrix.MultiplyPoint3x4(new Vector3(gui.xMin, gui.yMin, 0)), b = GUI.matrix.MultiplyPoint3x4(new Vector3(gui.xMax, gui.yMax, 0));
            Rect screen = Intersect(new Rect(0, 0, Screen.width, Screen.height),
                new Rect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Abs(b.x - a.x), Math.Abs(b.y - a.y)));
            if (screen.width <= 0 || screen.height <= 0) return;
            if (!GUI.enabled) flags += " disabled";
            recording.Add(new Drawn { kind = kind, text = text ?? "", rect = screen, flags = flags });
        }

        internal static void BeginArea(Rect r)
        {
            PushClip(r, Vector2.zero);
            Groups.Push(new Group { rect = new Rect(0, 0, r.width, r.height) });
        }

        internal static void EndArea()
        {
            if (clips.Count < 2 || Groups.Count < 2) return;
            clips.Pop(); Groups.Pop().End();
        }

        // A scroll view; group is the layout group of its content for GUILayout's, else null.
        internal static Vector2 BeginScroll(Rect view, Vector2 position, float content, Group group)
        {
            int id = NextId();
            if (scrollTo.TryGetValue(id, out Vector2 to)) { position = to; scrollTo.Remove(id); }
            if (content < 0 && ContentHeights.TryGetValue(id, out float known)) content = known;
            if (content >= 0) position.y = Mathf.Clamp(position.y, 0, Math.Max(0, content - view.height));
            position.x = Math.Max(0, position.x);
            PushClip(view, position);
            scrolls.Push(new Scroll { id = id, height = view.height, visible = clips.Peek().visible, position = position, content = content, group = group });
            if (group != null) Groups.Push(group);
            return position;
        }

        internal static void EndScroll()
        {
            if (scrolls.Count == 0) return;
            Scroll s = scrolls.Pop();
            clips.Pop();
            if (s.group != null) { Groups.Pop().End(); s.content = ContentHeights[s.id] = s.group.cursor; }
            Event e = Event.current;
            if (e.type == ScrollWheel && s.content > s.height && s.visible.Contains(GuiPoint(e.screen)))
            {
                scrollTo[s.id] = new Vector2(s.position.x, Mathf.Clamp(s.position.y - e.wheel * WheelStep, 0, s.content - s.height));
                e.Use();
            }
        }

        internal static bool Button(Rect r, string text)
        {
            int id = NextId(); Event e = Event.current;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (GUI.enabled && e.button == 0 && Hit(r)) { GUIUtility.hotControl = id; e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl != id) break;
                    GUIUtility.hotControl = 0; e.Use();
                    return GUI.enabled && Hit(r);
                case EventType.Repaint:
                    Record("Button", text, r, true);
                    break;
            }
            return false;
        }

        // True in every pass while the left button, pressed on it, is held over it.
        internal static bool RepeatButton(Rect r, string text)
        {
            int id = NextId(); Event e = Event.current;
            if (e.type == EventType.MouseDown && GUI.enabled && e.button == 0 && Hit(r)) { GUIUtility.hotControl = id; e.Use(); return true; }
            if (e.type == EventType.MouseUp && GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); return false; }
            if (e.type == EventType.Repaint) Record("RepeatButton", text, r, true);
            return GUIUtility.hotControl == id && GUI.enabled && Hit(r);
        }

        internal static bool Toggle(Rect r, bool value, string text)
        {
            int id = NextId(); Event e = Event.current;
            if (e.type == EventType.MouseDown && GUI.enabled && e.button == 0 && Hit(r)) { GUIUtility.hotControl = id; e.Use(); }
            else if (e.type == EventType.MouseUp && GUIUtility.hotControl == id)
            {
                GUIUtility.hotControl = 0; e.Use();
                if (GUI.enabled && Hit(r)) value = !value;
            }
            else if (e.type == EventType.Repaint) Record("Toggle", text, r, true, value ? " on" : "");
            return value;
        }

        internal static string TextField(Rect r, string text)
        {
            int id = NextId(); Event e = Event.current;
            if (e.type == EventType.MouseDown)
            {
                if (GUI.enabled && Hit(r)) { focus = id; e.Use(); }
                else if (focus == id) focus = 0;
            }
            else if (e.type == EventType.KeyDown && focus == id && GUI.enabled)
            {
                // Only Backspace and printable characters change the text in this stub. Unity's
                // text field also handles Delete, the arrow keys, a caret, selection and the
                // clipboard.
                if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); e.Use(); }
                else if (e.character >= ' ') { text += e.character; e.Use(); }
            }
            else if (e.type == EventType.Repaint) Record("TextField", text, r, true, focus == id ? " focused" : "");
            return text;
        }

        internal static float Slider(Rect r, float value, float left, float right)
        {
            int id = NextId(); Event e = Event.current;
            bool follow = false;
            if (e.type == EventType.MouseDown && GUI.enabled && e.button == 0 && Hit(r)) { GUIUtility.hotControl = id; follow = true; }
            else if (e.type == EventType.MouseDrag && GUIUtility.hotControl == id) follow = true;
            else if (e.type == EventType.MouseUp && GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
            else if (e.type == EventType.Repaint) Record("Slider", value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), r, true);
            if (follow) { value = Mathf.Lerp(left, right, (e.mousePosition.x - r.x) / r.width); e.Use(); }
            return value;
        }

        internal static int SelectionGrid(Rect[] cells, int selected, string[] texts)
        {
            int id = NextId(); Event e = Event.current;
            int under = -1;
            if (e.type == EventType.MouseDown || e.type == EventType.MouseUp)
                for (int i = 0; i < cells.Length; i++) if (Hit(cells[i])) under = i;
            if (e.type == EventType.MouseDown && GUI.enabled && e.button == 0 && under >= 0) { GUIUtility.hotControl = id; e.Use(); }
            else if (e.type == EventType.MouseUp && GUIUtility.hotControl == id)
            {
                GUIUtility.hotControl = 0; e.Use();
                if (GUI.enabled && under >= 0) selected = under;
            }
            else if (e.type == EventType.Repaint)
                for (int i = 0; i < cells.Length; i++) Record("SelectionGrid", texts[i], cells[i], true, i == selected ? " on" : "");
            return selected;
        }
    }
}
