// Stand-in for Unity's immediate-mode GUI: GUI, GUILayout, GUILayoutOption, GUILayoutUtility and GUIUtility (UnityEngine).
// The frame loop calls OnGUI once a frame (after LateUpdate). Drawing is plain text: the texts of the controls drawn this frame
// are kept in order (Engine.GuiText); nothing is clicked through IMGUI (buttons return false). Characters typed through
// Engine.TypeText go into the focused text field (with none focused, the first one drawn takes the focus, as a click on it
// would); keys reach OnGUI through Event.current. Colours, skin, control names and focus are kept as set. A window's function is called, as Unity does.
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        static GUISkin _skin;
        static string _nextControlName;
        static string _focusedControl = "";

        /// <summary>The skin in use; setting null goes back to the built-in skin.</summary>
        public static GUISkin skin
        {
            get => _skin ??= new GUISkin { name = "GameSkin" };
            set => _skin = value;
        }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;

        public static void Label(Rect position, string text, GUIStyle style) => Draw(text);
        public static void DrawTexture(Rect position, Texture image) { }

        public static void SetNextControlName(string name) => _nextControlName = name;
        public static string GetNameOfFocusedControl() => _focusedControl ?? "";
        public static void FocusControl(string name) => _focusedControl = name ?? "";

        /// <summary>The name given by SetNextControlName applies to the next control only.</summary>
        internal static string TakeControlName() { var name = _nextControlName; _nextControlName = null; return name; }

        /// <summary>The texts drawn this frame, in order.</summary>
        internal static readonly List<string> Drawn = new List<string>();
        internal static void BeginFrame() => Drawn.Clear();
        internal static void Draw(string text) { TakeControlName(); if (!string.IsNullOrEmpty(text)) Drawn.Add(text); }

        internal static void Reset()
        {
            _skin = null; _nextControlName = null; _focusedControl = ""; Drawn.Clear();
            color = Color.white; backgroundColor = Color.white;
        }
    }

    public sealed class GUILayoutOption
    {
        internal enum Kind { Width, Height, MaxHeight, ExpandWidth }
        internal readonly Kind kind;
        internal readonly float value;
        internal GUILayoutOption(Kind kind, float value) { this.kind = kind; this.value = value; }
    }

    public static class GUILayout
    {
        // ── Options ──
        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.Width, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);
        public static GUILayoutOption MaxHeight(float maxHeight) => new GUILayoutOption(GUILayoutOption.Kind.MaxHeight, maxHeight);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1f : 0f);

        // ── Controls ──
        public static void Label(string text, params GUILayoutOption[] options) => GUI.Draw(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Draw(text);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Draw(text);
        public static bool Button(string text, params GUILayoutOption[] options) { GUI.Draw("[" + text + "]"); return false; }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.Draw("[" + text + "]"); return false; }

        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            string name = GUI.TakeControlName() ?? "";
            string focused = GUI.GetNameOfFocusedControl();
            if (InputState.Text.Length > 0 && (focused == name || focused == ""))
            {
                GUI.FocusControl(name);
                text += InputState.Text;
                InputState.Text = "";
            }
            GUI.Drawn.Add("> " + text + "_");
            return text;
        }
        public static void Space(float pixels) { }

        // ── Groups ──
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginArea(Rect screenRect) { }
        public static void BeginArea(Rect screenRect, string text, GUIStyle style) { }
        public static void EndArea() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }

        /// <summary>Draws the title, calls the window's function (its controls run) and returns the window's rectangle.</summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.Draw(text);
            func?.Invoke(id);
            return screenRect;
        }
    }

    public static class GUILayoutUtility
    {
        /// <summary>Reserves layout space: the rectangle of the requested size at the origin (there is no layout pass).</summary>
        public static Rect GetRect(float width, float height) => new Rect(0f, 0f, width, height);
    }

    public static class GUIUtility
    {
        /// <summary>The system clipboard, kept in memory.</summary>
        public static string systemCopyBuffer { get => _copyBuffer; set => _copyBuffer = value ?? ""; }
        static string _copyBuffer = "";
        internal static void Reset() => _copyBuffer = "";
    }
}
