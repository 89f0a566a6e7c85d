// Stand-in for the game engine's (Unity's) immediate-mode GUI and textures. It is not the real
// engine: nothing is rendered to a screen. Each OnGUI pass draws its controls as text lines
// (GUI.FrameText), and drivers act as the player through GUI.Click and GUI.SetSlider.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public class Texture
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private Color32[] _pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }

        /// <summary>
        /// The engine rejects an array that does not cover the texture exactly.
        /// </summary>
        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != width * height)
                throw new ArgumentException("SetPixels32 needs exactly " + (width * height) + " pixels");
            _pixels = (Color32[])colors.Clone();
        }

        /// <summary>
        /// The engine uploads the pixels to the GPU here; there is no GPU to upload to.
        /// </summary>
        public void Apply()
        {
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static readonly List<string> QueuedClicks = new List<string>();
        private static readonly List<string> PassClicks = new List<string>();
        private static float? _queuedSlider;
        private static float? _passSlider;
        private static readonly List<string> Lines = new List<string>();
        private static readonly List<string> Row = new List<string>();
        private static int _horizontalDepth;

        public static bool enabled { get; set; } = true;

        /// <summary>
        /// The text of the last completed OnGUI pass, one line per control or horizontal group.
        /// </summary>
        public static string FrameText { get; private set; } = "";

        /// <summary>
        /// A texture drawn on screen shows as a line with its size.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image)
        {
            Emit("(image " + image.width + "x" + image.height + ")");
        }

        /// <summary>
        /// There is no pointer in the stand-in, so a window never gets dragged.
        /// </summary>
        public static void DragWindow(Rect position)
        {
        }

        /// <summary>
        /// Driver: clicks the button or toggle drawn with this text (exact or trimmed) in the next
        /// OnGUI pass. A disabled control ignores it, and a click no control took is gone after
        /// that pass, as with a real mouse click.
        /// </summary>
        public static void Click(string text)
        {
            QueuedClicks.Add(text);
        }

        /// <summary>
        /// Driver: the next HorizontalSlider drawn returns this value, clamped to its range.
        /// </summary>
        public static void SetSlider(float value)
        {
            _queuedSlider = value;
        }

        internal static void BeginPass()
        {
            enabled = true;
            Lines.Clear();
            Row.Clear();
            _horizontalDepth = 0;
            PassClicks.Clear();
            PassClicks.AddRange(QueuedClicks);
            QueuedClicks.Clear();
            _passSlider = _queuedSlider;
            _queuedSlider = null;
        }

        internal static void EndPass()
        {
            // A group left open by a failed draw still shows what it drew.
            FlushRow();
            FrameText = string.Join("\n", Lines.ToArray());
            PassClicks.Clear();
            _passSlider = null;
        }

        internal static void Emit(string text)
        {
            if (_horizontalDepth > 0)
                Row.Add(text);
            else
                Lines.Add(text);
        }

        internal static void BeginRow()
        {
            _horizontalDepth++;
        }

        internal static void EndRow()
        {
            if (_horizontalDepth == 0)
                return;
            _horizontalDepth--;
            if (_horizontalDepth == 0)
                FlushRow();
        }

        internal static bool InRow { get { return _horizontalDepth > 0; } }

        internal static bool TakeClick(string text)
        {
            if (!enabled)
                return false;
            for (int i = 0; i < PassClicks.Count; i++)
            {
                string click = PassClicks[i];
                if (click == text || (click != null && text != null && click.Trim() == text.Trim()))
                {
                    PassClicks.RemoveAt(i);
                    return true;
                }
            }
            return false;
        }

        internal static float? TakeSlider()
        {
            float? value = _passSlider;
            _passSlider = null;
            return value;
        }

        private static void FlushRow()
        {
            _horizontalDepth = 0;
            if (Row.Count == 0)
                return;
            Lines.Add(string.Join(" ", Row.ToArray()));
            Row.Clear();
        }
    }

    /// <summary>
    /// Layout options only size controls on screen, so the text drawing ignores them.
    /// </summary>
    public sealed class GUILayoutOption
    {
        internal GUILayoutOption()
        {
        }
    }

    public static class GUILayout
    {
        /// <summary>
        /// Draws the title line, then runs the window function in the same pass.
        /// </summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            GUI.Emit("== " + text + " ==");
            func(id);
            return screenRect;
        }

        public static void Label(string text, params GUILayoutOption[] options)
        {
            GUI.Emit(text);
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            GUI.Emit("[" + text + "]" + Disabled());
            return GUI.TakeClick(text);
        }

        /// <summary>
        /// Drawn with the value passed in; a click returns the flipped value, as IMGUI does.
        /// </summary>
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            GUI.Emit((value ? "[x] " : "[ ] ") + (text ?? "").Trim() + Disabled());
            return GUI.TakeClick(text) ? !value : value;
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            GUI.Emit("<slider " + value.ToString("0.###", CultureInfo.InvariantCulture) + ">" + Disabled());
            float? set = GUI.TakeSlider();
            if (!set.HasValue || !GUI.enabled)
                return value;
            float low = Math.Min(leftValue, rightValue);
            float high = Math.Max(leftValue, rightValue);
            return Mathf.Clamp(set.Value, low, high);
        }

        /// <summary>
        /// A gap in a column shows as a blank line; inside a row it shows nothing.
        /// </summary>
        public static void Space(float pixels)
        {
            if (!GUI.InRow)
                GUI.Emit("");
        }

        public static void BeginVertical(params GUILayoutOption[] options)
        {
        }

        public static void EndVertical()
        {
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
            GUI.BeginRow();
        }

        public static void EndHorizontal()
        {
            GUI.EndRow();
        }

        public static GUILayoutOption Width(float width)
        {
            return new GUILayoutOption();
        }

        public static GUILayoutOption ExpandWidth(bool expand)
        {
            return new GUILayoutOption();
        }

        private static string Disabled()
        {
            return GUI.enabled ? "" : " (disabled)";
        }
    }
}
