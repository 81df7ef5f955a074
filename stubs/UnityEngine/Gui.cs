// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, styles, skins, events). Windows call
// their functions at once; every control is numbered in draw order and what the Repaint pass
// draws is recorded as text, which is what the host prints as the screen. Input queued by the
// host is delivered in one event pass of the next frame; a mouse drag, in one pass an event,
// reaches the window under the point.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }
    public enum ScaleMode { StretchToFill, ScaleToFit }
    public enum TextClipping { Overflow, Clip }

    public class Event
    {
        public static Event current = new Event(EventType.Layout);
        public EventType type, rawType;
        public int button;
        /// <summary>Far outside every window, so nothing is hovered.</summary>
        public Vector2 mousePosition = new Vector2(-10000, -10000);
        public Vector2 delta;
        internal Event(EventType type) { this.type = rawType = type; }
        public void Use() { type = EventType.Used; }
    }

    public class GUIStyleState
    {
        public Color textColor = Color.white;
        public Texture2D background;
    }

    public class GUIStyle
    {
        public TextAnchor alignment;
        public bool wordWrap, richText = true;
        public int fontSize;
        public FontStyle fontStyle;
        public TextClipping clipping;
        public RectOffset padding = new RectOffset();
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText; fontSize = other.fontSize;
            fontStyle = other.fontStyle; clipping = other.clipping;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
        }
        public static GUIStyle none => new GUIStyle();
        private float Size => fontSize > 0 ? fontSize : 13;
        /// <summary>Estimated from the font size: 0.55 of it a character, 1.25 of it a line.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = (content?.text ?? "").Split('\n');
            return new Vector2(lines.Max(l => l.Length) * Size * .55f + padding.left + padding.right, lines.Length * Size * 1.25f + padding.top + padding.bottom);
        }
        public float CalcHeight(GUIContent content, float width)
        {
            string[] paragraphs = (content?.text ?? "").Split('\n');
            int perLine = Math.Max(1, (int)((width - padding.left - padding.right) / (Size * .55f)));
            int lines = wordWrap ? paragraphs.Sum(p => Math.Max(1, (p.Length + perLine - 1) / perLine)) : paragraphs.Length;
            return lines * Size * 1.25f + padding.top + padding.bottom;
        }
    }

    public class GUIContent
    {
        public string text = "", tooltip = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip ?? ""; }
        public static GUIContent none => new GUIContent();
    }

    public class GUISkin : Object
    {
        public GUIStyle label = new GUIStyle(), button = new GUIStyle { alignment = TextAnchor.MiddleCenter }, toggle = new GUIStyle();
    }

    /// <summary>Layout options do not change what is recorded.</summary>
    public sealed class GUILayoutOption { internal GUILayoutOption() { } }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        private static GUISkin defaultSkin;
        public static GUISkin skin { get { return defaultSkin ?? (defaultSkin = new GUISkin()); } set { defaultSkin = value; } }
        public static Color color = Color.white;
        public static bool enabled = true;

        internal sealed class Input { internal string Caption; internal int Number; internal EventType Type; internal bool Done; }
        internal static Input pending;
        internal static readonly Queue<Event> mouse = new Queue<Event>();
        internal static readonly List<string> record = new List<string>();
        private static readonly List<(int id, Rect rect)> windows = new List<(int, Rect)>();
        private static int control, depth, window;
        /// <summary>The window under the mouse-down, and the window that DragWindow is moving.</summary>
        private static int? target, dragged;

        internal static void RunPasses(Action onGui)
        {
            Pass(new Event(EventType.Layout), onGui);
            if (pending != null)
            {
                Pass(new Event(pending.Type), onGui);
                EngineHost.LastInputFound = pending.Done;
                pending = null;
            }
            while (mouse.Count > 0)
            {
                Event e = mouse.Dequeue();
                if (e.type == EventType.MouseDown)
                {
                    target = windows.Where(w => w.rect.Contains(e.mousePosition)).Select(w => (int?)w.id).LastOrDefault();
                    EngineHost.LastInputFound = target != null;
                }
                Pass(e, onGui);
                if (e.rawType == EventType.MouseUp) target = dragged = null;
            }
            record.Clear();
            Pass(new Event(EventType.Repaint), onGui);
            EngineHost.screen = record.ToList();
        }
        private static void Pass(Event e, Action onGui)
        {
            Event.current = e; control = 0; depth = 0; color = Color.white; enabled = true;
            windows.Clear();
            onGui();
        }
        private static bool Repainting => Event.current.rawType == EventType.Repaint;
        internal static void Record(string line) { if (Repainting) record.Add(new string(' ', depth * 2) + line); }
        internal static string Quote(string text) => "\"" + (text ?? "").Replace("\r", "").Replace("\n", " / ") + "\"";
        /// <summary>Numbers the next control and tells whether the queued input is for it.</summary>
        internal static int Next() => ++control;
        internal static bool Hit(int number, string caption, EventType type)
        {
            Input input = pending;
            if (input == null || input.Done || !enabled || Event.current.rawType != type || input.Type != type) return false;
            if (input.Number != number && (input.Number != 0 || input.Caption == null || input.Caption != caption)) return false;
            input.Done = true;
            Event.current.Use();
            return true;
        }
        internal static string State => enabled ? "" : " (disabled)";
        /// <summary>
        /// Mouse events reach the window under the mouse-down with window-local positions; other
        /// windows see them as Ignore, with their raw type kept.
        /// </summary>
        internal static Rect DrawWindow(int id, Rect rect, WindowFunction function, string title)
        {
            windows.Add((id, rect));
            Record("== " + title + string.Format(CultureInfo.InvariantCulture, " at {0:0},{1:0} size {2:0}x{3:0}", rect.x, rect.y, rect.width, rect.height) +
                (color.a < .995f ? " (opacity " + color.a.ToString("F2", CultureInfo.InvariantCulture) + ")" : ""));
            Event e = Event.current;
            EventType type = e.type;
            Vector2 point = e.mousePosition;
            bool pointer = e.rawType == EventType.MouseDown || e.rawType == EventType.MouseDrag || e.rawType == EventType.MouseUp;
            if (pointer && id == target) e.mousePosition = point - new Vector2(rect.x, rect.y);
            else if (pointer) e.type = EventType.Ignore;
            depth++; window = id;
            try { function(id); }
            finally { depth--; e.mousePosition = point; if (pointer && id != target) e.type = type; }
            if (e.rawType == EventType.MouseDrag && id == dragged) { rect.x += e.delta.x; rect.y += e.delta.y; }
            return rect;
        }
        public static Rect Window(int id, Rect clientRect, WindowFunction function, string text) => DrawWindow(id, clientRect, function, text);
        public static void Label(Rect position, string text) => Label(position, new GUIContent(text), skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);
        /// <summary>
        /// Position and style are ignored: only the text is recorded.
        /// </summary>
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Record("label " + Quote(content.text));
        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), skin.button);
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int n = Next();
            Record("[" + n + "] button" + (content.text.Length > 0 ? " " + Quote(content.text) : "") + State);
            return Hit(n, content.text, EventType.MouseUp);
        }
        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image, scaleMode, true);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            // Plain tints use the white texture and are not listed.
            if (image == null || image == Texture2D.whiteTexture) return;
            Record("image " + (string.IsNullOrEmpty(image.name) ? "" : Quote(image.name) + " ") + image.width + "x" + image.height);
        }
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical) =>
            ScrollView(scrollPosition, Mathf.Max(0, viewRect.height - position.height));
        /// <summary>Numbered like a control; the host sets its vertical position, kept within the content.</summary>
        internal static Vector2 ScrollView(Vector2 scroll, float max)
        {
            int n = Next();
            Record("[" + n + "] scroll view at " + scroll.y.ToString("0", CultureInfo.InvariantCulture) + (float.IsInfinity(max) ? "" : " of " + max.ToString("0", CultureInfo.InvariantCulture)));
            if (Hit(n, null, EventType.ScrollWheel)) scroll.y = Mathf.Clamp(EngineHost.ScrollValue, 0, max);
            return scroll;
        }
        public static void EndScrollView() { }
        /// <summary>A mouse-down in the window that no control used starts moving the window.</summary>
        public static void DragWindow() { if (Event.current.type == EventType.MouseDown) { dragged = window; Event.current.Use(); } }
        /// <summary>
        /// Does nothing here, so windows keep the order in which they are drawn, unlike Unity,
        /// which raises the window above the others.
        /// </summary>
        public static void BringWindowToFront(int windowID) { }
        /// <summary>
        /// Keyboard focus is not moved in this stub; only the queued KeyDown input reaches a field.
        /// </summary>
        public static void FocusControl(string name) { }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static GUILayoutOption MinHeight(float height) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption();
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options) => GUI.DrawWindow(id, screenRect, func, text);
        public static void Label(string text, params GUILayoutOption[] options) => GUI.Label(new Rect(), text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Label(new Rect(), text, style);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => GUI.Label(new Rect(), content, GUI.skin.label);
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Button(new Rect(), text);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Toggle(value, text, GUI.skin.toggle, options);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            int n = GUI.Next();
            GUI.Record("[" + n + "] toggle " + (value ? "[x] " : "[ ] ") + GUI.Quote(text) + GUI.State);
            return GUI.Hit(n, text, EventType.MouseUp) ? !value : value;
        }
        private static int Items(string kind, int selected, string[] texts)
        {
            int result = selected;
            for (int i = 0; i < texts.Length; i++)
            {
                int n = GUI.Next();
                GUI.Record("[" + n + "] " + kind + " " + GUI.Quote(texts[i]) + (i == selected ? " (selected)" : "") + GUI.State);
                if (GUI.Hit(n, texts[i], EventType.MouseUp)) result = i;
            }
            return result;
        }
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options) => Items("tab", selected, texts);
        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options) => Items("choice", selected, texts);
        public static string TextField(string text, params GUILayoutOption[] options) => TextField(text, -1, options);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => Field("field", text, maxLength);
        public static string TextArea(string text, params GUILayoutOption[] options) => Field("text area", text, -1);
        private static string Field(string kind, string text, int maxLength)
        {
            int n = GUI.Next();
            GUI.Record("[" + n + "] " + kind + " " + GUI.Quote(text) + GUI.State);
            if (!GUI.Hit(n, null, EventType.KeyDown)) return text;
            // The typed text replaces the whole field rather than being inserted at a cursor as in
            // Unity; a maxLength of 3 turns a typed "abcdef" into "abc".
            string typed = EngineHost.TypedText ?? "";
            return maxLength >= 0 && typed.Length > maxLength ? typed.Substring(0, maxLength) : typed;
        }
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            int n = GUI.Next();
            GUI.Record("[" + n + "] slider " + value.ToString("0.###", CultureInfo.InvariantCulture) + " (" +
                leftValue.ToString(CultureInfo.InvariantCulture) + " to " + rightValue.ToString(CultureInfo.InvariantCulture) + ")" + GUI.State);
            return GUI.Hit(n, null, EventType.MouseDrag) ? Mathf.Clamp(EngineHost.SliderValue, Math.Min(leftValue, rightValue), Math.Max(leftValue, rightValue)) : value;
        }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => GUI.ScrollView(scrollPosition, float.PositiveInfinity);
        public static void EndScrollView() { }
        /// <summary>
        /// Spacing and the scopes below do nothing, so controls are only listed in draw order with
        /// no layout.
        /// </summary>
        public static void FlexibleSpace() { }
        public static void Space(float pixels) { }
        public class HorizontalScope : IDisposable
        {
            public HorizontalScope(params GUILayoutOption[] options) { }
            public void Dispose() { }
        }
        public class VerticalScope : IDisposable
        {
            public VerticalScope(params GUILayoutOption[] options) { }
            public void Dispose() { }
        }
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// Always returns a rect at the origin of the requested size, whereas Unity places the rect
        /// in the current layout group.
        /// </summary>
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => new Rect(0, 0, width, height);
    }

    public static partial class EngineHost
    {
        internal static List<string> screen = new List<string>();
        internal static string TypedText;
        internal static float SliderValue, ScrollValue;
        /// <summary>What the last Repaint pass drew, one line a control.</summary>
        public static IReadOnlyList<string> Screen => screen;
        /// <summary>Whether the last input found its control.</summary>
        public static bool LastInputFound { get; internal set; }
        public static void Press(string caption) => GUI.pending = new GUI.Input { Caption = caption, Type = EventType.MouseUp };
        public static void PressNumber(int number) => GUI.pending = new GUI.Input { Number = number, Type = EventType.MouseUp };
        public static void TypeInto(int number, string text) { TypedText = text; GUI.pending = new GUI.Input { Number = number, Type = EventType.KeyDown }; }
        public static void Slide(int number, float value) { SliderValue = value; GUI.pending = new GUI.Input { Number = number, Type = EventType.MouseDrag }; }
        public static void Scroll(int number, float y) { ScrollValue = y; GUI.pending = new GUI.Input { Number = number, Type = EventType.ScrollWheel }; }
        /// <summary>Presses the left button at a screen point, drags it by the delta and releases it.</summary>
        public static void Drag(Vector2 at, Vector2 by)
        {
            GUI.mouse.Enqueue(new Event(EventType.MouseDown) { mousePosition = at });
            GUI.mouse.Enqueue(new Event(EventType.MouseDrag) { mousePosition = at + by, delta = by });
            GUI.mouse.Enqueue(new Event(EventType.MouseUp) { mousePosition = at + by });
        }
    }
}
