// Stand-in for Unity's immediate-mode GUI: nothing is rendered. Each control drawn inside OnGUI is
// written as a text line to StandIn.Screen, and the player's input queued there (a click on a
// button by its text, a value for the Nth control of a window) is returned as Unity would.
using System;
using System.Collections.Generic;
using System.Globalization;
using StandIn;

namespace UnityEngine
{
    public class GUIStyleState
    {
        public Color textColor = Color.white;
    }

    public class GUIStyle
    {
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public GUIStyleState normal = new GUIStyleState();
    }

    public class GUIContent
    {
        public string text;
        public string tooltip;
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
    }

    public class GUILayoutOption
    {
        internal readonly float Width;
        internal GUILayoutOption(float width) { Width = width; }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static bool enabled = true;

        /// <summary>
        /// This does nothing, while in Unity it lets the player drag the window with the mouse.
        /// </summary>
        public static void DragWindow() { }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(width); }

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            Screen.BeginWindow(text);
            try { func(id); }
            finally { Screen.EndWindow(); }
            // The rect comes back unchanged, while Unity returns it resized to fit the laid-out
            // controls and moved by any drag.
            return screenRect;
        }

        public static void BeginHorizontal(params GUILayoutOption[] options) { Screen.Begin("Horizontal"); }
        public static void EndHorizontal() { Screen.End(); }
        public static void BeginVertical(params GUILayoutOption[] options) { Screen.Begin("Vertical"); }
        public static void EndVertical() { Screen.End(); }
        /// <summary>
        /// The position comes back unchanged because nothing scrolls, while Unity returns the
        /// position the player scrolled to; layout options such as Width are ignored by every
        /// control here.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { Screen.Begin("ScrollView"); return scrollPosition; }
        public static void EndScrollView() { Screen.End(); }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            Screen.Control("Label", Quote(text) + Describe(style));
        }

        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            string input;
            var index = Screen.Control("TextBox", Quote(text) + Describe(style));
            return Screen.TakeValue(index, out input) ? input : text;
        }

        public static bool Button(GUIContent content, params GUILayoutOption[] options)
        {
            Screen.Control("Button", Quote(content.text));
            return Screen.TakeClick(content.text);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            string input;
            var index = Screen.Control("Toggle", Quote(text) + (value ? " [x]" : " [ ]"));
            return Screen.TakeValue(index, out input) ? bool.Parse(input) : value;
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            string input;
            var index = Screen.Control("Slider", string.Format(CultureInfo.InvariantCulture, "{0} ({1}..{2})", value, leftValue, rightValue));
            if (!Screen.TakeValue(index, out input)) return value;
            return Math.Min(Math.Max(float.Parse(input, CultureInfo.InvariantCulture), leftValue), rightValue);
        }

        private static string Quote(string text) { return "\"" + (text ?? string.Empty).Replace("\r\n", "\\n").Replace("\n", "\\n") + "\""; }

        private static string Describe(GUIStyle style)
        {
            return style == null ? string.Empty : " " + style.normal.textColor + (style.fontStyle != FontStyle.Normal ? " " + style.fontStyle : string.Empty);
        }
    }
}

namespace StandIn
{
    using UnityEngine;

    /// <summary>
    /// What the GUI drew in the last frame, and the player's queued input for the next one.
    /// </summary>
    public static class Screen
    {
        private static readonly List<string> Current = new List<string>();
        private static readonly List<Input> Pending = new List<Input>();
        private static string _window;
        private static int _controlIndex;
        private static int _depth;

        /// <summary>Lines drawn in the last completed GUI frame.</summary>
        public static List<string> LastFrame { get; private set; } = new List<string>();

        /// <summary>True while the host runs OnGUI; Unity draws GUI nowhere else.</summary>
        public static bool InOnGUI { get; private set; }

        private sealed class Input
        {
            public string Window;
            public string ButtonText;
            public int Index;
            public string Value;
        }

        /// <summary>Queues a click on the button with that text in the window whose title starts with window.</summary>
        public static void Click(string window, string buttonText) { Pending.Add(new Input { Window = window, ButtonText = buttonText }); }

        /// <summary>Queues typed text, a slider value or a toggle (True/False) for the index-th control of the window.</summary>
        public static void Set(string window, int index, string value) { Pending.Add(new Input { Window = window, Index = index, Value = value }); }

        /// <summary>Input that no drawn control took in the last frame.</summary>
        public static IList<string> Unused { get; private set; } = new List<string>();

        public static bool IsShown(string window) { return LastFrame.Contains("[" + window + "]") || LastFrame.Exists(x => x.StartsWith("[" + window + " (")); }

        internal static void BeginFrame()
        {
            Current.Clear();
            InOnGUI = true;
        }

        internal static void EndFrame()
        {
            InOnGUI = false;
            LastFrame = new List<string>(Current);
            Unused = Pending.ConvertAll(x => x.Window + " | " + (x.ButtonText ?? x.Index + " | " + x.Value));
            Pending.Clear();
        }

        internal static void BeginWindow(string title)
        {
            if (!InOnGUI) throw new ArgumentException("You can only call GUI functions from inside OnGUI.");
            _window = title;
            _controlIndex = 0;
            _depth = 1;
            Current.Add("[" + title + "]");
        }

        internal static void EndWindow() { _window = null; }

        internal static void Begin(string kind) { Current.Add(new string(' ', _depth * 2) + kind); _depth++; }
        internal static void End() { _depth--; }

        internal static int Control(string kind, string text)
        {
            if (_window == null) throw new ArgumentException("You can only call GUI functions from inside OnGUI.");
            _controlIndex++;
            Current.Add(string.Format("{0}{1} {2} {3}{4}", new string(' ', _depth * 2), _controlIndex, kind, text, GUI.enabled ? string.Empty : " (disabled)"));
            return _controlIndex;
        }

        private static Input Take(Predicate<Input> match)
        {
            if (!GUI.enabled) return null;
            var input = Pending.Find(x => _window.StartsWith(x.Window) && match(x));
            if (input != null) Pending.Remove(input);
            return input;
        }

        internal static bool TakeClick(string text) { return Take(x => x.ButtonText == text) != null; }

        internal static bool TakeValue(int index, out string value)
        {
            var input = Take(x => x.ButtonText == null && x.Index == index);
            value = input != null ? input.Value : null;
            return input != null;
        }
    }
}
