// Stand-in for the engine's immediate-mode GUI. Nothing is drawn: each draw call is recorded (rect, colour,
// texture, text) so the host can read what a frame showed.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct GUIDraw
    {
        public Rect rect;
        public Color color;
        public Texture texture;
        public string text;
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; normal.textColor = other.normal.textColor; }

        public int fontSize { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public static class GUI
    {
        private static readonly List<GUIDraw> draws = new List<GUIDraw>();

        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>What the last frame's OnGUI calls drew, in order.</summary>
        public static IReadOnlyList<GUIDraw> Draws { get { return draws; } }

        internal static void BeginFrame()
        {
            draws.Clear();
            color = Color.white;
            matrix = Matrix4x4.identity;
        }

        public static void DrawTexture(Rect position, Texture image)
        {
            draws.Add(new GUIDraw { rect = position, color = color, texture = image });
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color tint, float borderWidth, float borderRadius)
        {
            // Scale mode, alpha blending, aspect, border width and border radius are ignored in
            // this stub, and only the tint is recorded as the colour, while Unity draws with all
            // of them.
            draws.Add(new GUIDraw { rect = position, color = tint, texture = image });
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            // The style argument is ignored here, so its font size and text colour are neither
            // used nor recorded, unlike Unity, which draws the label with them.
            draws.Add(new GUIDraw { rect = position, color = color, text = text });
        }
    }

    public static class GUIUtility
    {
        /// <summary>Rotates later GUI drawing by angle degrees around pivot.</summary>
        public static void RotateAroundPivot(float angle, Vector2 pivot)
        {
            float radians = angle * Mathf.Deg2Rad;
            Matrix4x4 rotation = Matrix4x4.identity;
            rotation[0, 0] = Mathf.Cos(radians); rotation[0, 1] = -Mathf.Sin(radians);
            rotation[1, 0] = Mathf.Sin(radians); rotation[1, 1] = Mathf.Cos(radians);
            Matrix4x4 toPivot = Matrix4x4.identity, fromPivot = Matrix4x4.identity;
            toPivot[0, 3] = pivot.x; toPivot[1, 3] = pivot.y;
            fromPivot[0, 3] = -pivot.x; fromPivot[1, 3] = -pivot.y;
            GUI.matrix = toPivot * rotation * fromPivot * GUI.matrix;
        }
    }
}
