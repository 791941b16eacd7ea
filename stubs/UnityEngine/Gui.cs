// Stands in for the engine's immediate-mode GUI (GUI, GUILayout, styles, events); GuiRecorder keeps what each frame drew.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FontStyle
    {
        Bold
    }

    public enum TextAnchor
    {
        UpperLeft, MiddleCenter, LowerLeft
    }

    public enum TextClipping
    {
        Clip
    }

    public enum ScaleMode
    {
        StretchToFill
    }

    public enum FocusType
    {
        Passive
    }

    public enum EventType
    {
        MouseDown, MouseUp, MouseDrag, Repaint, Used
    }

    public partial class GUIContent
    {
        public GUIContent()
        {
        }

        public GUIContent(string text) => this.text = text;

        public string text { get; set; } = string.Empty;
        public static GUIContent none => new GUIContent();
    }

    public partial class RectOffset
    {
        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public partial class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public partial class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            name = other.name;
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            focused = other.focused.Copy();
            onNormal = other.onNormal.Copy();
            onHover = other.onHover.Copy();
            onActive = other.onActive.Copy();
            onFocused = other.onFocused.Copy();
            border = other.border.Copy();
            margin = other.margin.Copy();
            padding = other.padding.Copy();
            fontStyle = other.fontStyle;
            fontSize = other.fontSize;
            alignment = other.alignment;
            clipping = other.clipping;
            wordWrap = other.wordWrap;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
        }

        public string name { get; set; } = string.Empty;
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset(4, 4, 2, 2);
        public RectOffset padding { get; set; } = new RectOffset(4, 4, 3, 3);
        public FontStyle fontStyle { get; set; }
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public bool wordWrap { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }

        /// <summary>Estimates the wrapped text height from a fixed character size.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            int perLine = Math.Max(1, (int)((width - padding.horizontal) / Gui.CharWidth));
            int lines = (content?.text ?? string.Empty).Split('\n').Sum(line => wordWrap ? Math.Max(1, (line.Length + perLine - 1) / perLine) : 1);
            return lines * Gui.LineHeight + padding.vertical;
        }
    }

    public sealed partial class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle toggle { get; set; } = new GUIStyle();
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle textField { get; set; } = new GUIStyle();
        public GUIStyle textArea { get; set; } = new GUIStyle();
        public GUIStyle window { get; set; } = new GUIStyle();
        public GUIStyle scrollView { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbarThumb { get; set; } = new GUIStyle();
    }

    public sealed partial class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; set; } = EventType.Repaint;
        public int button { get; set; }
        public Vector2 mousePosition { get; set; }
        public void Use() => type = EventType.Used;
        /// <summary>
        /// The controlId is ignored in this stub, so every control sees the raw event type, unlike
        /// Unity, which filters mouse events by GUIUtility.hotControl and can return Ignore for a
        /// control that does not hold it.
        /// </summary>
        public EventType GetTypeForControl(int controlId) => type;
    }

    public static partial class GUIUtility
    {
        private static int _nextControlId;

        public static int hotControl { get; set; }
        /// <summary>
        /// The hint, focus and position are ignored in this stub, so an id is just the next number
        /// in drawing order, unlike Unity, which uses the hint and focus type when it hands out
        /// ids.
        /// </summary>
        public static int GetControlID(int hint, FocusType focus, Rect position) => ++_nextControlId;
        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) => guiPoint + Gui.Offset;
        internal static void ResetIds() => _nextControlId = 0;
    }

    public sealed partial class GUILayoutOption
    {
        internal readonly string kind;
        internal readonly float value;

        internal GUILayoutOption(string kind, float value)
        {
            this.kind = kind;
            this.value = value;
        }
    }

    /// <summary>One control drawn in a frame, numbered from 1 in drawing order.</summary>
    public sealed class GuiControl
    {
        public int Index { get; internal set; }
        public string Kind { get; internal set; }
        public string Text { get; internal set; }
        public bool Enabled { get; internal set; }
        /// <summary>Screen rect.</summary>
        public Rect Rect { get; internal set; }
        /// <summary>A toggle's state as drawn.</summary>
        public bool On { get; internal set; }
        /// <summary>The visible part of the enclosing window or scroll view.</summary>
        internal Rect clip;

        public override string ToString() => Index + ". [" + Kind + (Kind == "toggle" && On ? " on" : string.Empty) + (Enabled ? string.Empty : ", disabled") + "] " + Text;
    }

    /// <summary>The host's view of the IMGUI: what the last frame drew, and presses/typing that the next frame answers.</summary>
    public static class GuiRecorder
    {
        private static readonly object Gate = new object();
        private static List<GuiControl> _frame = new List<GuiControl>();
        private static IReadOnlyList<GuiControl> _controls = Array.Empty<GuiControl>();
        private static int _pressNext;
        private static int _pressNow;
        private static readonly Dictionary<int, string> TypedNext = new Dictionary<int, string>();
        private static Dictionary<int, string> _typedNow = new Dictionary<int, string>();

        public static IReadOnlyList<GuiControl> Controls
        {
            get
            {
                lock (Gate) return _controls;
            }
        }

        public static void Press(int index)
        {
            lock (Gate) _pressNext = index;
        }

        public static void Type(int index, string value)
        {
            lock (Gate) TypedNext[index] = value;
        }

        internal static void BeginFrame()
        {
            lock (Gate)
            {
                _pressNow = _pressNext;
                _pressNext = 0;
                _typedNow = new Dictionary<int, string>(TypedNext);
                TypedNext.Clear();
            }
            _frame = new List<GuiControl>();
            Gui.Reset();
        }

        internal static void EndFrame()
        {
            lock (Gate) _controls = _frame;
            Event.current = null;
        }

        /// <summary>Text drawn over an earlier button (a label on an item button) joins that button's text and is not listed apart.</summary>
        internal static GuiControl Record(string kind, string text, Rect local, bool on = false)
        {
            Rect rect = new Rect(local.x + Gui.Offset.x, local.y + Gui.Offset.y, local.width, local.height);
            if (kind is "label" or "box")
            {
                Vector2 corner = new Vector2(rect.x + 1f, rect.y + 1f);
                GuiControl under = _frame.LastOrDefault(c => c.Kind is "button" or "toggle" && c.Rect.Contains(corner) && c.clip.Contains(corner));
                if (under != null)
                {
                    if (!string.IsNullOrEmpty(text)) under.Text = string.IsNullOrEmpty(under.Text) ? text : under.Text + " " + text;
                    return under;
                }
            }
            GuiControl control = new GuiControl { Index = _frame.Count + 1, Kind = kind, Text = text ?? string.Empty, Enabled = GUI.enabled, Rect = rect, On = on, clip = Gui.Clip };
            _frame.Add(control);
            return control;
        }

        internal static bool Pressed(GuiControl control) => control.Index == _pressNow && control.Enabled;

        internal static bool Typed(GuiControl control, out string value) => _typedNow.TryGetValue(control.Index, out value) && control.Enabled;
    }

    /// <summary>Shared state of GUI and GUILayout: the coordinate offset and a one-pass layout of nested groups.</summary>
    internal static class Gui
    {
        internal const float CharWidth = 8f;
        internal const float LineHeight = 18f;
        private const float Spacing = 4f;

        private sealed class Group
        {
            public bool horizontal;
            public float x;
            public float y;
            public float width;
            public float cursor;
            public float extent;
            public GUILayoutOption[] options;
            public Vector2 savedOffset;
            public Rect savedClip;
            public bool scope;
        }

        private static readonly Stack<Group> Groups = new Stack<Group>();
        internal static Vector2 Offset;
        internal static Rect Clip;

        internal static void Reset()
        {
            Offset = Vector2.zero;
            Clip = new Rect(0f, 0f, Screen.width, Screen.height);
            Groups.Clear();
            Groups.Push(new Group { width = Screen.width });
            GUI.enabled = true;
            GUI.color = Color.white;
            GUI.skin = null;
            GUIUtility.ResetIds();
            Event.current = new Event();
        }

        internal static float? Option(GUILayoutOption[] options, string kind)
        {
            GUILayoutOption option = options?.LastOrDefault(o => o.kind == kind);
            return option?.value;
        }

        internal static float TextWidth(string text) => (text ?? string.Empty).Split('\n').Max(line => line.Length) * CharWidth + 16f;
        internal static float TextHeight(string text) => (text ?? string.Empty).Split('\n').Length * LineHeight + 4f;

        internal static Rect Allocate(float preferredWidth, float preferredHeight, GUILayoutOption[] options)
        {
            Group group = Groups.Peek();
            float? width = Option(options, "width");
            float height = Option(options, "height") ?? preferredHeight;
            bool expand = Option(options, "expandWidth") is float e ? e > 0f : !group.horizontal;
            Rect rect;
            if (group.horizontal)
            {
                float remaining = Math.Max(group.width - group.cursor, 10f);
                rect = new Rect(group.x + group.cursor, group.y, width ?? (expand ? remaining : Math.Min(preferredWidth, remaining)), height);
                group.cursor += rect.width + Spacing;
                group.extent = Math.Max(group.extent, height);
            }
            else
            {
                rect = new Rect(group.x, group.y + group.cursor, width ?? (expand ? group.width : Math.Min(preferredWidth, group.width)), height);
                group.cursor += height + Spacing;
                group.extent = Math.Max(group.extent, rect.width);
            }
            return rect;
        }

        internal static void Space(float pixels)
        {
            Groups.Peek().cursor += pixels;
        }

        internal static void BeginGroup(bool horizontal, GUILayoutOption[] options)
        {
            Group parent = Groups.Peek();
            Groups.Push(new Group
            {
                horizontal = horizontal,
                x = parent.horizontal ? parent.x + parent.cursor : parent.x,
                y = parent.horizontal ? parent.y : parent.y + parent.cursor,
                width = Option(options, "width") ?? (parent.horizontal ? Math.Max(parent.width - parent.cursor, 10f) : parent.width),
                options = options
            });
        }

        internal static void EndGroup()
        {
            if (Groups.Count < 2) return;
            Group group = Groups.Pop();
            Group parent = Groups.Peek();
            float height = Option(group.options, "height") ?? (group.horizontal ? group.extent : group.cursor);
            float width = group.horizontal ? group.cursor : Option(group.options, "width") ?? (parent.horizontal ? group.extent : group.width);
            if (parent.horizontal)
            {
                parent.cursor += width + Spacing;
                parent.extent = Math.Max(parent.extent, height);
            }
            else
            {
                parent.cursor += height + Spacing;
                parent.extent = Math.Max(parent.extent, width);
            }
        }

        /// <summary>Starts a new coordinate space (window, scroll view) at screen offset + origin, with its own vertical layout, shown only inside area.</summary>
        internal static void BeginScope(Vector2 origin, float x, float y, float width, Rect area)
        {
            Groups.Push(new Group { x = x, y = y, width = width, savedOffset = Offset, savedClip = Clip, scope = true });
            Rect screenArea = new Rect(area.x + Offset.x, area.y + Offset.y, area.width, area.height);
            Clip = Rect.MinMaxRect(Math.Max(Clip.xMin, screenArea.xMin), Math.Max(Clip.yMin, screenArea.yMin), Math.Min(Clip.xMax, screenArea.xMax), Math.Min(Clip.yMax, screenArea.yMax));
            Offset += origin;
        }

        internal static void EndScope()
        {
            while (Groups.Count > 1)
            {
                Group group = Groups.Pop();
                if (!group.scope) continue;
                Offset = group.savedOffset;
                Clip = group.savedClip;
                return;
            }
        }
    }

    public static partial class GUI
    {
        public delegate void WindowFunction(int id);

        private static GUISkin _skin;
        private static readonly GUISkin DefaultSkin = new GUISkin { name = "DefaultSkin" };

        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }

        public static GUISkin skin
        {
            get => _skin ?? DefaultSkin;
            set => _skin = value;
        }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            GuiRecorder.Record("window", text, clientRect);
            Gui.BeginScope(clientRect.position, 6f, 22f, clientRect.width - 12f, clientRect);
            try
            {
                func(id);
            }
            finally
            {
                Gui.EndScope();
            }
            return clientRect;
        }

        /// <summary>No mouse here, so a window never moves.</summary>
        public static void DragWindow(Rect position)
        {
        }

        public static void Label(Rect position, string text, GUIStyle style) => GuiRecorder.Record("label", text, position);
        public static void Box(Rect position, string text) => GuiRecorder.Record("box", text, position);
        public static void Box(Rect position, string text, GUIStyle style) => GuiRecorder.Record("box", text, position);
        public static void Box(Rect position, GUIContent content) => GuiRecorder.Record("box", content?.text, position);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => GuiRecorder.Pressed(GuiRecorder.Record("button", content?.text, position));
        public static void DrawTexture(Rect position, Texture image) => GuiRecorder.Record("texture", image?.name, position);
        /// <summary>
        /// The scaleMode and alphaBlend arguments are ignored in this stub, unlike Unity, which
        /// uses them to fit and blend the texture.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => DrawTexture(position, image);
        /// <summary>
        /// The texCoords and alphaBlend arguments are ignored in this stub, unlike Unity, which
        /// draws only the given part of the texture.
        /// </summary>
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) => DrawTexture(position, image);
    }

    public static partial class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption("width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("height", height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("expandWidth", expand ? 1f : 0f);

        public static void BeginHorizontal(params GUILayoutOption[] options) => Gui.BeginGroup(true, options);
        public static void EndHorizontal() => Gui.EndGroup();
        public static void BeginVertical(params GUILayoutOption[] options) => Gui.BeginGroup(false, options);
        /// <summary>
        /// The style is ignored in this stub, unlike Unity, which draws the style behind the group
        /// and applies its padding.
        /// </summary>
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => Gui.BeginGroup(false, options);
        public static void EndVertical() => Gui.EndGroup();
        public static void Space(float pixels) => Gui.Space(pixels);

        /// <summary>Sizes come from one pass, so there is no leftover space to spread.</summary>
        public static void FlexibleSpace()
        {
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => BeginScrollView(scrollPosition, null, options);

        /// <summary>
        /// This stub always returns scrollPosition unchanged because nothing here scrolls, unlike
        /// Unity, which returns the position the user scrolled to.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options)
        {
            Rect area = Gui.Allocate(Screen.width, 200f, options);
            Gui.BeginScope(area.position - scrollPosition, 0f, 0f, Math.Max(10f, area.width - 20f), area);
            return scrollPosition;
        }

        public static void EndScrollView() => Gui.EndScope();

        public static void Label(string text, params GUILayoutOption[] options) => Label(text, null, options);

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GuiRecorder.Record("label", text, Gui.Allocate(Gui.TextWidth(text), Gui.TextHeight(text), options));
        }

        public static void Box(string text, params GUILayoutOption[] options) => Box(text, null, options);

        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GuiRecorder.Record("box", text, Gui.Allocate(Gui.TextWidth(text), Gui.TextHeight(text), options));
        }

        public static bool Button(string text, params GUILayoutOption[] options) => Button(text, null, options);

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return GuiRecorder.Pressed(GuiRecorder.Record("button", text, Gui.Allocate(Gui.TextWidth(text), Gui.TextHeight(text), options)));
        }

        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GuiControl control = GuiRecorder.Record("toggle", text, Gui.Allocate(Gui.TextWidth(text), Gui.TextHeight(text), options), value);
            return GuiRecorder.Pressed(control) ? !value : value;
        }

        public static string TextField(string text, params GUILayoutOption[] options) => TextField(text, -1, options);

        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
        {
            GuiControl control = GuiRecorder.Record("textfield", text, Gui.Allocate(Gui.TextWidth(text) + 40f, Gui.TextHeight(text), options));
            if (!GuiRecorder.Typed(control, out string typed)) return text;
            return maxLength > 0 && typed.Length > maxLength ? typed.Substring(0, maxLength) : typed;
        }
    }

    public static partial class GUILayoutUtility
    {
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            return Gui.Allocate(Gui.TextWidth(content?.text), Gui.TextHeight(content?.text), options);
        }
    }
}
