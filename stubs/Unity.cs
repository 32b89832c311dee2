// Stand-in for the parts of the Unity engine that the plugin calls. It is no engine: the host sets
// the input of each frame, and the immediate-mode GUI is a text renderer that records what a window
// draws, a line for each control, so that the host can print it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None, Escape, LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public enum EventType { Layout, Repaint, KeyDown, Used }

    public enum HideFlags { None, HideAndDontSave }

    public enum CursorLockMode { None, Locked }

    public struct Vector2
    {
        public static readonly Vector2 zero = new Vector2(0f, 0f);
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public override string ToString() => "(" + x + ", " + y + ")";
    }

    public struct Color
    {
        public static readonly Color white = new Color(1f, 1f, 1f);
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public bool Contains(Vector2 point) => point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
    }

    public struct Matrix4x4
    {
        public static readonly Matrix4x4 identity = new Matrix4x4();
    }

    // Nothing is uploaded or drawn: there is no graphics card.
    public class Texture2D
    {
        public HideFlags hideFlags;

        public Texture2D(int width, int height) { }

        public void SetPixel(int x, int y, Color color) { }

        public void Apply() { }
    }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    // The keyboard of the current frame, set by the host: the key pressed in it and the keys held.
    public static class Input
    {
        public static KeyCode pressed;
        public static KeyCode[] held = new KeyCode[0];

        public static bool GetKeyDown(KeyCode key) => key != KeyCode.None && key == pressed;

        public static bool GetKey(KeyCode key) => GetKeyDown(key) || Array.IndexOf(held, key) >= 0;
    }

    public class Event
    {
        public static Event current;
        public EventType type;
        public KeyCode keyCode;
        public bool shift, control, alt;

        public void Use() => type = EventType.Used;
    }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public bool wordWrap;
        public int fontSize;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }

        // The text renderer draws no style, so there is nothing to copy.
        public GUIStyle(GUIStyle other) { }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public class GUILayoutOption { }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        // Every control takes a line of its own, this wide; y is the line's number.
        public const float lineWidth = 100f;
        // What was drawn since the host last cleared it.
        public static readonly List<string> drawn = new List<string>();
        // Set by the host for one frame: the caption of the button clicked, and a drag of a window
        // from a point of the screen by an offset.
        public static string clicked;
        public static Vector2? dragFrom;
        public static Vector2 dragBy;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static Color color = Color.white;
        public static GUISkin skin = new GUISkin();
        private static Rect window;

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            window = clientRect;
            drawn.Add("== " + text + " at " + clientRect.x + ", " + clientRect.y + " ==");
            func(id);
            return window;
        }

        public static void DragWindow(Rect position)
        {
            if (dragFrom == null) return;
            if (position.Contains(new Vector2(dragFrom.Value.x - window.x, dragFrom.Value.y - window.y)))
            {
                window.x += dragBy.x;
                window.y += dragBy.y;
            }
            dragFrom = null;
        }

        // A texture over a whole line is a bar; one drawn over it later shows how much is filled.
        public static void DrawTexture(Rect position, Texture2D image)
        {
            float filled = position.width / lineWidth;
            int marks = (int)Math.Round(filled * 20);
            string bar = "[" + new string('#', marks) + new string('.', 20 - marks) + "] " + Math.Round(filled * 100) + "%";
            if (position.y < drawn.Count) drawn[(int)position.y] = bar;
            else drawn.Add(bar);
        }
    }

    public static class GUILayout
    {
        public static void BeginHorizontal() { }

        public static void EndHorizontal() { }

        public static void Label(string text, GUIStyle style) => GUI.drawn.Add(text);

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            GUI.drawn.Add("[" + text + "]");
            if (text != GUI.clicked) return false;
            GUI.clicked = null;
            return true;
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption();

        public static void Space(float pixels) => GUI.drawn.Add("");

        public static Vector2 BeginScrollView(Vector2 scrollPosition)
        {
            GUI.drawn.Add("-- list scrolled to " + scrollPosition.y + " --");
            return scrollPosition;
        }

        public static void EndScrollView() { }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height) => new Rect(0f, GUI.drawn.Count, GUI.lineWidth, height);
    }
}

namespace UnityEngine.InputSystem
{
    public class Vector2Control
    {
        public Vector2 value;

        public Vector2 ReadValue() => value;
    }

    // The mouse of the current frame, set by the host. Its position counts y from the screen's bottom.
    public class Mouse
    {
        public static Mouse current = new Mouse();
        public readonly Vector2Control position = new Vector2Control();
        public readonly Vector2Control delta = new Vector2Control();
        public readonly Vector2Control scroll = new Vector2Control();
        // Buttons held in this frame and in the one before: 0 left, 1 right, 2 middle.
        public bool[] held = new bool[3];
        public bool[] heldBefore = new bool[3];
    }
}
