/*
 * Creates uGUI elements from code. Each element is a new GameObject with a RectTransform, parented
 * with its local values kept. Text and images build on that, and a button is an image with a
 * stretched text child. Fixed sizes are set through a LayoutElement, so a parent layout group
 * sizes the element by them. The font and the round sprite are each made on first use and cached
 * in static fields. Two colour scales map a level to green, orange or yellow, and red.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LagWatch
{
    // Builds the panel's uGUI objects in code: colours, text, images, buttons and layout helpers.
    internal static class UiKit
    {
        internal enum BtnStyle { Primary, Success, Neutral, Danger }

        internal static readonly Color Gray = new Color(0.6f, 0.6f, 0.65f);
        internal static readonly Color TextMain = new Color(0.92f, 0.92f, 0.95f);
        private static readonly Color Green = new Color(0.3f, 0.85f, 0.4f);
        private static readonly Color Yellow = new Color(0.95f, 0.85f, 0.25f);
        private static readonly Color Orange = new Color(1f, 0.6f, 0.2f);
        private static readonly Color Red = new Color(1f, 0.35f, 0.3f);
        private static Font _font;
        private static Sprite _circle;

        /// <summary>
        /// Any level of 2 or more is red and exactly 1 is orange. Everything else is green,
        /// including 0 and negative values.
        /// </summary>
        internal static Color LevelColor(int level) { return level >= 2 ? Red : level == 1 ? Orange : Green; }
        /// <summary>
        /// This is the same scale as LevelColor, except that level 1 is yellow instead of orange.
        /// </summary>
        internal static Color ServerColor(int level) { return level >= 2 ? Red : level == 1 ? Yellow : Green; }

        internal static void SetButtonStyle(Button button, BtnStyle style)
        {
            // The colour goes on targetGraphic, so that must be set before this is called.
            // AddButton sets it one line earlier.
            switch (style)
            {
                case BtnStyle.Primary: button.targetGraphic.color = new Color(0.22f, 0.42f, 0.78f); break;
                case BtnStyle.Success: button.targetGraphic.color = new Color(0.2f, 0.58f, 0.3f); break;
                case BtnStyle.Danger: button.targetGraphic.color = new Color(0.7f, 0.22f, 0.2f); break;
                default: button.targetGraphic.color = new Color(0.3f, 0.3f, 0.35f); break;
            }
        }

        internal static GameObject Child(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // Passing false keeps the child's local position, rotation and scale as they are,
            // instead of changing them to hold its world placement under the new parent.
            go.transform.SetParent(parent, false);
            return go;
        }

        internal static Image AddImage(Transform parent, string name, Color color)
        {
            Image image = Child(parent, name).AddComponent<Image>();
            image.color = color;
            // Images don't catch pointer events by default. AddButton turns raycastTarget back on
            // for its background, so the button can be clicked.
            image.raycastTarget = false;
            return image;
        }

        internal static Text AddText(Transform parent, string name, string text, int size, Color color, TextAnchor anchor, float width, float height)
        {
            GameObject go = Child(parent, name);
            Text t = go.AddComponent<Text>();
            // The built-in font is loaded on the first call and shared by every later text.
            if (_font == null) _font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            t.font = _font;
            t.text = text;
            t.fontSize = size;
            t.color = color;
            t.alignment = anchor;
            t.raycastTarget = false;
            Fixed(go, width, height);
            return t;
        }

        internal static Button AddButton(Transform parent, string name, string label, int size, BtnStyle style, float width, float height, out Text labelText)
        {
            Image background = AddImage(parent, name, Color.white);
            background.raycastTarget = true;
            Button button = background.gameObject.AddComponent<Button>();
            button.targetGraphic = background;
            SetButtonStyle(button, style);
            Fixed(background.gameObject, width, height);
            // Passing -1, -1 leaves the label's size to the layout. Stretch then makes the label
            // fill the button with no margin.
            labelText = AddText(background.transform, "Label", label, size, Color.white, TextAnchor.MiddleCenter, -1f, -1f);
            Stretch(labelText.rectTransform, 0f, 0f, 0f, 0f);
            return button;
        }

        internal static void Anchor(RectTransform rt, Vector2 anchor, Vector2 position, Vector2 size)
        {
            // With both anchors at the same point, sizeDelta is the actual size and
            // anchoredPosition is measured from that point.
            rt.anchorMin = anchor;
            rt.anchorMax = anchor;
            rt.anchoredPosition = position;
            rt.sizeDelta = size;
        }

        internal static void Stretch(RectTransform rt, float left, float bottom, float right, float top)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(left, bottom);
            // offsetMax is negated so that every positive argument insets inward. For example,
            // Stretch(rt, 4, 4, 4, 4) leaves a 4-unit margin on all four sides.
            rt.offsetMax = new Vector2(-right, -top);
        }

        // -1 leaves that axis to the layout.
        internal static void Fixed(GameObject go, float width, float height)
        {
            // An existing LayoutElement is reused, so a second call can set the other axis without
            // undoing the first.
            LayoutElement le = go.GetComponent<LayoutElement>();
            if (le == null) le = go.AddComponent<LayoutElement>();
            // Min and preferred sizes are both set, so the element asks for exactly this size. Any
            // negative value, not only -1, leaves that axis unchanged.
            if (width >= 0f) le.minWidth = le.preferredWidth = width;
            if (height >= 0f) le.minHeight = le.preferredHeight = height;
        }

        // A white disc, drawn once, tinted by the Image colour.
        internal static Sprite Circle()
        {
            if (_circle != null) return _circle;
            const int n = 32;
            var tex = new Texture2D(n, n);
            float r = n / 2f;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Each pixel's centre is tested against a radius of 16. Pixel (0,0) lies at
                    // (-15.5, -15.5), and 480.5 > 256 makes it clear. Pixel (16,16) lies at (0.5,
                    // 0.5), which is inside and white.
                    float dx = x + 0.5f - r, dy = y + 0.5f - r;
                    tex.SetPixel(x, y, dx * dx + dy * dy <= r * r ? Color.white : Color.clear);
                }
            tex.Apply();
            // The sprite covers the whole texture, with its pivot at the centre.
            _circle = Sprite.Create(tex, new Rect(0f, 0f, n, n), new Vector2(0.5f, 0.5f));
            return _circle;
        }
    }
}
