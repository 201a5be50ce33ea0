/*
 * Builds the mod's IMGUI styles and one-pixel textures once, then reuses them. It also provides
 * band and reliability colours and a small bar helper that tints a white fill. Toast keeps a
 * single message with an expiry time and draws it in the top-right corner, using Styles, until
 * that time passes. Styles.Ensure reads GUI.skin, which Unity only allows inside OnGUI, so drawing
 * code has to call it from there.
 */
using SummitWatch.Core;
using UnityEngine;

namespace SummitWatch
{
    internal static class Styles
    {
        /// <summary>
        /// All stay null until Ensure fills them.
        /// </summary>
        public static GUIStyle Window, Label, Small, SmallNoWrap, Button, Toast, Header, Big;
        public static Texture2D BarBack, BarFill;

        public static void Ensure()
        {
            // Window serves as the sentinel because Ensure assigns every style and texture in one
            // pass. If it is set, all the others are set too.
            if (Window != null) return;
            var winBg = Tex(new Color(0.06f, 0.07f, 0.10f, 0.97f));
            // The top padding is larger than the sides so content starts below the window title.
            Window = new GUIStyle(GUI.skin.window) { fontSize = 17, fontStyle = FontStyle.Bold, padding = new RectOffset(14, 14, 32, 12) };
            Window.normal.background = winBg;
            Window.onNormal.background = winBg;
            Window.normal.textColor = Color.white;
            Window.onNormal.textColor = Color.white;
            // With richText off, markup tags inside text such as player names are shown literally
            // instead of being interpreted.
            Label = new GUIStyle(GUI.skin.label) { fontSize = 15, richText = false };
            Label.normal.textColor = new Color(0.96f, 0.96f, 0.96f);
            // Copying Label keeps its font size and text colour and only adds bold.
            Header = new GUIStyle(Label) { fontStyle = FontStyle.Bold };
            Small = new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = true, richText = false };
            Small.normal.textColor = new Color(0.78f, 0.82f, 0.90f);
            // A copy of Small that clips overflowing text instead of wrapping it, for single-line
            // cells.
            SmallNoWrap = new GUIStyle(Small) { wordWrap = false, clipping = TextClipping.Clip };
            Big = new GUIStyle(Label) { fontSize = 22, fontStyle = FontStyle.Bold };
            Button = new GUIStyle(GUI.skin.button) { fontSize = 14 };
            Button.normal.background = Tex(new Color(0.20f, 0.25f, 0.34f));
            Button.hover.background = Tex(new Color(0.30f, 0.37f, 0.50f));
            Button.active.background = Tex(new Color(0.14f, 0.18f, 0.25f));
            Button.normal.textColor = Button.hover.textColor = Button.active.textColor = Color.white;
            Toast = new GUIStyle(GUI.skin.box) { fontSize = 17, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = true,
                padding = new RectOffset(12, 12, 8, 8) };
            Toast.normal.background = Tex(new Color(0.06f, 0.07f, 0.10f, 0.95f));
            Toast.normal.textColor = new Color(1f, 0.62f, 0.38f);
            BarBack = Tex(new Color(0.22f, 0.24f, 0.30f));
            // The fill is white so that Bar can tint it to any colour through GUI.color.
            BarFill = Tex(Color.white);
        }

        /// <summary>
        /// Any band not listed, including the lowest one, falls back to grey.
        /// </summary>
        public static Color BandColor(Band b) => b switch
        {
            Band.Watch => new Color(1f, 0.86f, 0.30f),
            Band.Likely => new Color(1f, 0.58f, 0.22f),
            Band.VeryLikely => new Color(1f, 0.34f, 0.34f),
            Band.Confirmed => new Color(1f, 0.36f, 0.86f),
            _ => new Color(0.66f, 0.68f, 0.72f)
        };

        /// <summary>
        /// Matches the exact, case-sensitive strings. Any other reliability value is grey.
        /// </summary>
        public static Color ReliabilityColor(string reliability) => reliability switch
        {
            "Proof" => new Color(1f, 0.36f, 0.86f),
            "Strong" => new Color(1f, 0.45f, 0.40f),
            "Medium" => new Color(1f, 0.78f, 0.35f),
            _ => new Color(0.66f, 0.72f, 0.80f)
        };

        /// <summary>
        /// Reserves a rectangle of the given width and 12 px height in the layout, shifts it down 4
        /// px, and draws the background at full width with a fill over it. Example: width 110 and
        /// value 0.4 give a 44 px fill. A value of 1.7 clamps to the full 110 px, and a negative
        /// value draws no fill. The previous GUI.color is restored afterwards, so later controls
        /// keep their tint.
        /// </summary>
        public static void Bar(float value, Color color, float width = 110f)
        {
            var r = GUILayoutUtility.GetRect(width, 12f, GUILayout.Width(width), GUILayout.Height(12f));
            r.y += 4f;
            GUI.DrawTexture(r, BarBack);
            var c = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(new Rect(r.x, r.y, r.width * Mathf.Clamp01(value), r.height), BarFill);
            GUI.color = c;
        }

        private static Texture2D Tex(Color c)
        {
            // HideAndDontSave keeps the texture out of scene saving and stops Unity from unloading
            // it with the scene.
            var t = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            t.SetPixel(0, 0, c);
            // Apply uploads the pixel set just above, and nothing is drawn until it has run.
            t.Apply();
            return t;
        }
    }

    /// <summary>Corner alert for the local player when someone reaches Likely/Confirmed.</summary>
    internal sealed class Toast
    {
        /// <summary>
        /// Null means no toast has been shown yet, and Draw returns at once.
        /// </summary>
        private string _text;
        private double _until;

        /// <summary>
        /// A new message replaces any visible toast and restarts the five-second window. The now
        /// value must come from the same clock that is later passed to Draw.
        /// </summary>
        public void Show(string text, double now)
        {
            _text = text;
            _until = now + 5;
        }

        public void Draw(double now)
        {
            // Example: after Show at now=100, the toast is drawn up to and including now=105 and
            // hidden once now exceeds 105.
            if (_text == null || now > _until) return;
            Styles.Ensure();
            // The box is 440 px wide and starts 460 px from the right edge, so it keeps a 20 px
            // margin there that matches its 20 px top offset.
            GUI.Box(new Rect(Screen.width - 460f, 20f, 440f, 60f), "Summit Watch: " + _text, Styles.Toast);
        }
    }
}
