// Stand-in for the Unity engine: IMGUI. Draws nothing; records each OnGUI pass (GUI.Drawn) and delivers the host's clicks to buttons.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class GUIElement
    {
        public string Kind;
        public string Text;
        public Rect Rect;
        public bool Enabled;
        public override string ToString() { return Kind + " \"" + Text + "\" " + Rect + (Enabled ? "" : " disabled"); }
    }

    public class GUIContent
    {
        public GUIContent() { text = string.Empty; }
        public GUIContent(string text) { this.text = text; }
        public string text { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle() { name = string.Empty; }
        public GUIStyle(GUIStyle other) { name = other.name; fontSize = other.fontSize; }
        public static GUIStyle none { get; } = new GUIStyle();
        public string name { get; set; }
        public int fontSize { get; set; }

        // Estimates: a character is half the font size wide, a line 1.2 font sizes high (font size 0 means 16).
        float Size { get { return fontSize == 0 ? 16f : fontSize; } }
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = (content.text ?? string.Empty).Split('\n');
            int longest = 0;
            foreach (string l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(longest * Size * 0.5f, lines.Length * Size * 1.2f);
        }
        // Unity's styles do not word-wrap unless wordWrap is set, so the width does not matter.
        public float CalcHeight(GUIContent content, float width) { return CalcSize(content).y; }
    }

    public class GUISkin : Object
    {
        public GUIStyle[] customStyles { get; set; } = new GUIStyle[0];
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle verticalSlider { get; set; } = new GUIStyle();
        public GUIStyle verticalSliderThumb { get; set; } = new GUIStyle();
        public GUIStyle GetStyle(string styleName)
        {
            foreach (GUIStyle s in customStyles) if (s != null && s.name == styleName) return s;
            Debug.LogWarning("Unable to find style '" + styleName + "' in skin '" + name + "'");
            return GUIStyle.none;
        }
    }

    public static class GUI
    {
        public static List<GUIElement> Drawn = new List<GUIElement>();
        static List<GUIElement> s_Pass = new List<GUIElement>();
        static readonly Stack<(Vector2, Rect)> s_Groups = new Stack<(Vector2, Rect)>();
        static Vector2 s_Offset;
        static Rect s_Clip;
        static bool s_ClickUsed;

        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;

        internal static void BeginPass() { s_Pass = new List<GUIElement>(); s_ClickUsed = false; }
        internal static void EndPass() { Drawn = s_Pass; }

        internal static void ResetState()
        {
            matrix = Matrix4x4.identity; color = Color.white; enabled = true;
            s_Groups.Clear(); s_Offset = Vector2.zero; s_Clip = new Rect(0, 0, Screen.width, Screen.height);
        }

        static Rect ToScreen(Rect r)
        {
            Vector3 a = matrix.MultiplyPoint3x4(new Vector3(r.x + s_Offset.x, r.y + s_Offset.y, 0));
            Vector3 b = matrix.MultiplyPoint3x4(new Vector3(r.xMax + s_Offset.x, r.yMax + s_Offset.y, 0));
            return new Rect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Abs(b.x - a.x), Math.Abs(b.y - a.y));
        }

        static Rect Clip(Rect r)
        {
            float x = Math.Max(r.x, s_Clip.x), y = Math.Max(r.y, s_Clip.y);
            return new Rect(x, y, Math.Min(r.xMax, s_Clip.xMax) - x, Math.Min(r.yMax, s_Clip.yMax) - y);
        }

        // Records an element; true if the host's click of this frame hits it (first enabled clickable element only).
        static bool Record(string kind, string text, Rect r, bool clickable)
        {
            Rect v = Clip(ToScreen(r));
            if (v.width <= 0 || v.height <= 0) return false;
            s_Pass.Add(new GUIElement { Kind = kind, Text = text ?? string.Empty, Rect = v, Enabled = enabled });
            if (!clickable || !enabled || s_ClickUsed || Input.s_GuiClick == null || !v.Contains(Input.s_GuiClick.Value)) return false;
            return s_ClickUsed = true;
        }

        static string Name(Texture t) { return t == null ? string.Empty : t.name; }

        public static void Label(Rect position, string text, GUIStyle style) { Record("Label", text, position, false); }
        public static void Label(Rect position, Texture image, GUIStyle style) { Record("Label", Name(image), position, false); }
        public static void Box(Rect position, string text, GUIStyle style) { Record("Box", text, position, false); }
        public static void DrawTexture(Rect position, Texture image) { Record("DrawTexture", Name(image), position, false); }
        /// <summary>
        /// The scale mode is ignored, so the recorded rectangle is always the full position. Unity
        /// fits the image inside it according to the mode.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { DrawTexture(position, image); }
        public static bool Button(Rect position, string text) { return Record("Button", text, position, true); }
        /// <summary>
        /// Style arguments are ignored throughout this stub. Unity draws with them, and their
        /// padding and margins change where content sits.
        /// </summary>
        public static bool Button(Rect position, string text, GUIStyle style) { return Record("Button", text, position, true); }
        public static bool Button(Rect position, GUIContent content, GUIStyle style) { return Record("Button", content.text, position, true); }
        public static bool Button(Rect position, Texture image, GUIStyle style) { return Record("Button", Name(image), position, true); }

        public static int SelectionGrid(Rect position, int selected, GUIContent[] contents, int xCount, GUIStyle style)
        {
            int rows = (contents.Length + xCount - 1) / xCount;
            float w = position.width / xCount, h = rows > 0 ? position.height / rows : 0f;
            for (int i = 0; i < contents.Length; i++)
                if (Record("SelectionGrid", contents[i].text, new Rect(position.x + i % xCount * w, position.y + i / xCount * h, w, h), true)) selected = i;
            return selected;
        }

        /// <summary>
        /// This stub always returns the value it is given, so a slider never moves. In Unity the
        /// user can drag the thumb to change the value.
        /// </summary>
        public static float VerticalSlider(Rect position, float value, float topValue, float bottomValue, GUIStyle slider, GUIStyle thumb) { return value; }

        public static void BeginGroup(Rect position) { Push(position, Vector2.zero); }
        public static void EndGroup() { (s_Offset, s_Clip) = s_Groups.Pop(); }

        // Content coordinates are those of viewRect: its top-left shows at the view's top-left when not scrolled.
        // The scroll position is kept within the content, as Unity's scroll view does.
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            // This stub draws no scrollbars and does not react to the wheel or to dragging. The
            // clip is the whole position rectangle, and scrolling happens only through the
            // position passed in. In Unity, scrollbars appear when the content is larger than the
            // view, and they take up part of its area.
            scrollPosition = new Vector2(Mathf.Clamp(scrollPosition.x, 0f, Math.Max(0f, viewRect.width - position.width)), Mathf.Clamp(scrollPosition.y, 0f, Math.Max(0f, viewRect.height - position.height)));
            Push(position, new Vector2(scrollPosition.x + viewRect.x, scrollPosition.y + viewRect.y));
            return scrollPosition;
        }
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, GUIStyle horizontal, GUIStyle vertical) { return BeginScrollView(position, scrollPosition, viewRect); }
        public static void EndScrollView() { EndGroup(); }

        static void Push(Rect position, Vector2 scroll)
        {
            s_Groups.Push((s_Offset, s_Clip));
            s_Clip = Clip(ToScreen(position));
            s_Offset = new Vector2(s_Offset.x + position.x - scroll.x, s_Offset.y + position.y - scroll.y);
        }
    }
}
