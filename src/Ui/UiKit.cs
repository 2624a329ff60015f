using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using PeldeBex.Cartographer.Discovery;

namespace PeldeBex.Cartographer.Ui
{
    /// <summary>
    /// The few UI pieces the mod builds, and the sprites they use. The sprites are plain
    /// placeholders drawn in code: a white panel, a white disc, and a disc in one colour a kind.
    /// Everything made here is remembered, so DestroyAll can take it away again.
    /// </summary>
    internal static class UiKit
    {
        public static readonly Color PanelColor = new Color32(24, 21, 18, 224);
        public static readonly Color Ink = new Color32(236, 226, 204, 255);

        // Copper, Tin, Iron, Silver, Obsidian, Flametal, Tar, Dungeon, BossAltar, Trader.
        static readonly Color32[] KindColors =
        {
            new Color32(201, 120, 62, 255), new Color32(150, 170, 178, 255), new Color32(128, 84, 58, 255),
            new Color32(214, 218, 226, 255), new Color32(92, 60, 128, 255), new Color32(240, 84, 36, 255),
            new Color32(40, 38, 36, 255), new Color32(130, 126, 112, 255), new Color32(196, 40, 40, 255),
            new Color32(226, 190, 70, 255),
        };

        static readonly List<Object> Made = new List<Object>();
        static readonly Sprite[] Icons = new Sprite[Kinds.Count];
        static Sprite _panel, _round;

        public static Sprite Panel
        {
            get { return _panel != null ? _panel : (_panel = Paint(4, (x, y) => Color.white)); }
        }

        public static Sprite Round
        {
            get { return _round != null ? _round : (_round = Disc(Color.white, Color.white)); }
        }

        /// <summary>A disc in the kind's colour with a dark rim, so a pale kind still shows on snow.</summary>
        public static Sprite Icon(Kind k)
        {
            int i = (int)k;
            if (Icons[i] == null)
                Icons[i] = Disc(KindColors[i], new Color(0.08f, 0.07f, 0.06f, 1f));
            return Icons[i];
        }

        public static Image Image(Transform parent, string name, Sprite sprite, Color color, bool raycast = false)
        {
            var go = Track(new GameObject(name, typeof(RectTransform), typeof(Image)));
            go.transform.SetParent(parent, false);
            var image = go.GetComponent<Image>();
            image.sprite = sprite;
            image.color = color;
            image.raycastTarget = raycast;
            return image;
        }

        public static TextMeshProUGUI Text(Transform parent, string name, float size, Color color, TextAlignmentOptions align)
        {
            var go = Track(new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI)));
            go.transform.SetParent(parent, false);
            var text = go.GetComponent<TextMeshProUGUI>();
            text.fontSize = size;
            text.color = color;
            text.alignment = align;
            text.enableWordWrapping = false;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>Destroys the UI objects made here that still live, then the sprites and their textures.</summary>
        public static void DestroyAll()
        {
            foreach (var o in Made)
                if (o != null)
                    Object.Destroy(o);
            Made.Clear();
            var sprites = new List<Sprite>(Icons) { _panel, _round };
            foreach (var s in sprites)
            {
                if (s == null)
                    continue;
                Object.Destroy(s.texture);
                Object.Destroy(s);
            }
            System.Array.Clear(Icons, 0, Icons.Length);
            _panel = _round = null;
        }

        static T Track<T>(T o) where T : Object
        {
            Made.Add(o);
            return o;
        }

        // A 32-pixel disc with a two-pixel rim; the outermost pixel is blended for a soft edge.
        static Sprite Disc(Color fill, Color rim)
        {
            const int n = 32;
            return Paint(n, (x, y) =>
            {
                float dx = x + 0.5f - n * 0.5f, dy = y + 0.5f - n * 0.5f;
                float d = n * 0.5f - Mathf.Sqrt(dx * dx + dy * dy);
                var c = d < 2f ? rim : fill;
                c.a *= Mathf.Clamp01(d);
                return c;
            });
        }

        static Sprite Paint(int n, System.Func<int, int, Color> paint)
        {
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                    px[y * n + x] = paint(x, y);
            tex.SetPixels(px);
            tex.Apply();
            var sprite = Sprite.Create(tex, new Rect(0f, 0f, n, n), new Vector2(0.5f, 0.5f));
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }
    }
}
