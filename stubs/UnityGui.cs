// Stand-in for Unity's immediate-mode GUI (UnityEngine's GUI, GUILayout, GUIStyle, GUIUtility): nothing is
// rendered here. Each frame records what was drawn (windows, labels, buttons with their enabled state, boxes,
// text fields, sliders) so the host can print it, and answers the host's clicks and typing on the next frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        /// <summary>
        /// Copies nothing from the other style, unlike Unity, which copies all its settings.
        /// </summary>
        public GUIStyle(GUIStyle other) { }
        public int fontSize;
        public FontStyle fontStyle;
        public RectOffset padding;
        public bool wordWrap, richText;
        public TextClipping clipping;
        public TextAnchor alignment;
        public GUIStyleState normal = new GUIStyleState(), onNormal = new GUIStyleState(),
            hover = new GUIStyleState(), active = new GUIStyleState();
    }

    public class GUISkin
    {
        public GUIStyle box = new GUIStyle(), label = new GUIStyle(), button = new GUIStyle(), window = new GUIStyle();
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent();
    }

    public sealed class GUILayoutOption { }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static Color color = Color.white, contentColor = Color.white;
        public static bool enabled = true;
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>What the last whole frame drew, one line per element.</summary>
        public static IReadOnlyList<string> Drawn { get; private set; } = new List<string>();
        private static List<string> _drawing = new List<string>();
        private static string _click, _typeAfter, _typeText, _nextName, _focused;
        private static string _pendingClick, _pendingTypeAfter, _pendingTypeText;
        private static bool _armed;

        /// <summary>The host clicks the first enabled button with this label on the next frame.</summary>
        public static void Click(string label) => _pendingClick = label;

        /// <summary>The host types into the first text field drawn after this label on the next frame.</summary>
        public static void Type(string label, string text) { _pendingTypeAfter = label; _pendingTypeText = text; }

        internal static void BeginFrame()
        {
            _drawing = new List<string>();
            _click = _pendingClick; _pendingClick = null;
            _typeAfter = _pendingTypeAfter; _typeText = _pendingTypeText; _pendingTypeAfter = null;
            _armed = false;
            enabled = true;
        }

        internal static void EndFrame() => Drawn = _drawing;

        internal static void Record(string kind, string text)
        {
            _drawing.Add(kind + ": " + text);
            if (kind == "label" && _typeAfter != null && text == _typeAfter) _armed = true;
        }

        internal static bool Clicked(string label)
        {
            Record("button", label + (enabled ? "" : " [disabled]"));
            if (!enabled || _click == null || label != _click) return false;
            _click = null;
            return true;
        }

        internal static string Field(string current)
        {
            string name = _nextName;
            _nextName = null;
            if (_armed)
            {
                _armed = false;
                _typeAfter = null;
                current = _typeText;
                _focused = name;
            }
            Record("field", current);
            return current;
        }

        public static void Box(Rect r, string text, GUIStyle style) => Record("box", text);
        public static void Box(Rect r, GUIContent content, GUIStyle style) => Record("box", "");
        public static void Label(Rect r, string text, GUIStyle style) => Record("label", text);
        public static void DrawTexture(Rect r, Texture t) { }
        public static void DragWindow() { }
        public static void SetNextControlName(string name) => _nextName = name;
        public static string GetNameOfFocusedControl() => _focused ?? "";
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float w) => new GUILayoutOption();
        public static GUILayoutOption Height(float h) => new GUILayoutOption();

        public static Rect Window(int id, Rect rect, GUI.WindowFunction func, string title, GUIStyle style)
        {
            GUI.Record("window", title);
            func(id);
            GUI.Record("end", title);
            return rect;
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Record("label", text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Clicked(text);
        public static string TextField(string text, params GUILayoutOption[] options) => GUI.Field(text);

        /// <summary>
        /// The value is returned unchanged, so the host cannot move a slider, unlike Unity, which
        /// returns the dragged value.
        /// </summary>
        public static float HorizontalSlider(float value, float min, float max, params GUILayoutOption[] options)
        {
            GUI.Record("slider", $"{value:0.###} ({min:0.###} to {max:0.###})");
            return value;
        }

        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static Vector2 BeginScrollView(Vector2 scroll, params GUILayoutOption[] options) => scroll;
        public static void EndScrollView() { }
        public static void FlexibleSpace() { }
        public static void Space(float pixels) { }
        public static void BeginArea(Rect r) { }
        public static void EndArea() { }
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// The rect always sits at 0,0 here, unlike Unity, which places it in the current layout.
        /// </summary>
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => new Rect(0, 0, width, height);
    }
}
