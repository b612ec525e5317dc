// Stand-in for the Unity engine: keyboard and mouse state, fed by the player's typed commands.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, KeypadEnter = 271, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Home = 278,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
        static readonly bool[] buttons = new bool[3], pressed = new bool[3], released = new bool[3];
        static Vector2 delta;
        static float wheel;

        // The pointer in screen pixels, top-left origin.
        internal static Vector2 Pointer { get; private set; }
        internal static bool AnyButton => buttons[0] || buttons[1] || buttons[2];

        public static Vector3 mousePosition => new Vector3(Pointer.x, Screen.height - Pointer.y, 0);
        public static Vector2 mouseScrollDelta => new Vector2(0, wheel);

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetMouseButton(int button) => button >= 0 && button < 3 && buttons[button];
        public static bool GetMouseButtonDown(int button) => button >= 0 && button < 3 && pressed[button];
        public static bool GetMouseButtonUp(int button) => button >= 0 && button < 3 && released[button];

        // The engine's default axes: mouse movement this frame at its 0.1 sensitivity, the wheel.
        public static float GetAxisRaw(string axis)
        {
            switch (axis)
            {
                case "Mouse X": return delta.x * .1f;
                case "Mouse Y": return -delta.y * .1f;
                case "Mouse ScrollWheel": return wheel * .1f;
                // An axis name not listed gives 0 here, where Unity raises an error for an axis
                // the input manager does not define.
                default: return 0;
            }
        }

        internal static void Move(Vector2 to)
        {
            delta += to - Pointer; Pointer = to;
            if (AnyButton)
            {
                int b = buttons[0] ? 0 : buttons[1] ? 1 : 2;
                GuiLoop.Queue(new Event(EventType.MouseDrag, to) { button = b });
            }
        }

        internal static void Press(int button)
        {
            if (buttons[button]) return;
            buttons[button] = pressed[button] = true;
            GuiLoop.Queue(new Event(EventType.MouseDown, Pointer) { button = button });
        }

        internal static void Release(int button)
        {
            if (!buttons[button]) return;
            buttons[button] = false; released[button] = true;
            GuiLoop.Queue(new Event(EventType.MouseUp, Pointer) { button = button });
        }

        internal static void Scroll(float amount)
        {
            wheel += amount;
            GuiLoop.Queue(new Event(GuiLoop.ScrollWheel, Pointer) { wheel = amount });
        }

        internal static void KeyDown(KeyCode key)
        {
            if (!held.Add(key)) return;
            down.Add(key);
            GuiLoop.Queue(new Event(EventType.KeyDown, Pointer) { keyCode = key });
        }

        /// <summary>
        /// Releasing a key only clears it from the held set and queues no event, unlike Unity,
        /// whose IMGUI also delivers key-up events.
        /// </summary>
        internal static void KeyUp(KeyCode key) { held.Remove(key); }

        internal static void Type(string text)
        {
            foreach (char c in text) GuiLoop.Queue(new Event(EventType.KeyDown, Pointer) { character = c });
        }

        // Called by the player after each frame: the one-frame flags and deltas end.
        internal static void EndFrame()
        {
            down.Clear();
            for (int i = 0; i < 3; i++) pressed[i] = released[i] = false;
            delta = Vector2.zero; wheel = 0;
        }
    }
}
