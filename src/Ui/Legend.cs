using System;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using PeldeBex.Cartographer.Discovery;
using PeldeBex.Cartographer.Render;

namespace PeldeBex.Cartographer.Ui
{
    /// <summary>
    /// The panel in the top-left corner of the open large map: a master switch for all markers,
    /// the map style, and one row a kind with its icon, label and count. A click on a row flips
    /// what it names. The switches themselves live in the discovery layer and the config; the
    /// panel only shows them, so a new panel shows the same state as the old one.
    /// </summary>
    internal sealed class Legend
    {
        const float Width = 230f, RowHeight = 26f, Pad = 8f;
        // What a row's text and icon are multiplied by while what it names is hidden.
        const float DimAlpha = 0.35f;
        static readonly Color RowColor = new Color(1f, 1f, 1f, 0.05f);
        static readonly Color OnColor = new Color32(110, 200, 90, 255);
        static readonly Color OffColor = new Color32(120, 114, 104, 255);

        readonly DiscoveryLayer _layer;
        readonly ModConfig _cfg;
        readonly RectTransform _root;
        readonly Row _master, _style;
        readonly Row[] _kinds = new Row[Kinds.Count];
        int _version = -1;
        MapStyle _shownStyle;

        public Legend(Minimap mm, DiscoveryLayer layer, ModConfig cfg)
        {
            _layer = layer;
            _cfg = cfg;
            // The panel takes raycasts itself, so a click between rows does not reach the map.
            _root = UiKit.Image(mm.m_largeRoot.transform, "Cartographer Legend", UiKit.Panel, UiKit.PanelColor, true).rectTransform;
            _root.anchorMin = _root.anchorMax = _root.pivot = new Vector2(0f, 1f);
            _root.anchoredPosition = new Vector2(12f, -12f);
            _root.sizeDelta = new Vector2(Width, Pad * 2f + (Kinds.Count + 2) * RowHeight);
            _master = AddRow(0, UiKit.Round, "All markers", () => _layer.SetLayerShown(!_layer.LayerShown));
            _style = AddRow(1, null, "Map style", () => { CartographerControl.CycleStyle(1); Refresh(); });
            for (int i = 0; i < Kinds.Count; i++)
            {
                var k = (Kind)i;
                _kinds[i] = AddRow(i + 2, UiKit.Icon(k), Kinds.Label(k), () => _layer.SetHidden(k, !_layer.IsHidden(k)));
            }
            Refresh();
        }

        public RectTransform Root { get { return _root; } }

        // Unity's == treats the destroyed panel as null, e.g. once the map it hung under is gone.
        public bool Alive { get { return _root != null; } }

        public void Show(bool on)
        {
            if (_root != null && _root.gameObject.activeSelf != on)
                _root.gameObject.SetActive(on);
        }

        /// <summary>
        /// Each frame while the map is open. The switches call Refresh when they change; the
        /// counts and the style can change without that, so those two are compared here.
        /// </summary>
        public void Tick()
        {
            if (_root != null && (_layer.Markers.Version != _version || _cfg.Style.Value != _shownStyle))
                Refresh();
        }

        public void Refresh()
        {
            if (_root == null)
                return;
            bool on = _layer.LayerShown;
            _version = _layer.Markers.Version;
            _shownStyle = _cfg.Style.Value;
            _master.Value.text = on ? "on" : "off";
            _master.Icon.color = on ? OnColor : OffColor;
            _style.Value.text = _shownStyle.ToString();
            // With the layer off every kind row is dimmed, whatever its own switch says.
            for (int i = 0; i < _kinds.Length; i++)
            {
                var row = _kinds[i];
                float a = on && !_layer.IsHidden((Kind)i) ? 1f : DimAlpha;
                row.Value.text = _layer.Markers.CountOf((Kind)i).ToString(CultureInfo.InvariantCulture);
                row.Icon.color = new Color(1f, 1f, 1f, a);
                row.Label.color = row.Value.color = new Color(UiKit.Ink.r, UiKit.Ink.g, UiKit.Ink.b, a);
            }
        }

        public void Destroy()
        {
            if (_root != null)
                UnityEngine.Object.Destroy(_root.gameObject);
        }

        public Vector2 RowScreenPoint(Kind k)
        {
            return Centre(_kinds[(int)k].Rt);
        }

        public Vector2 MasterScreenPoint()
        {
            return Centre(_master.Rt);
        }

        public Vector2 StyleScreenPoint()
        {
            return Centre(_style.Rt);
        }

        // On a screen-space overlay canvas world positions are screen pixels.
        static Vector2 Centre(RectTransform rt)
        {
            return rt.TransformPoint(rt.rect.center);
        }

        // A row is a button across the panel: an optional icon, the label on the left and a
        // value on the right. Row 0 is the top one.
        Row AddRow(int index, Sprite icon, string label, Action click)
        {
            var bg = UiKit.Image(_root, label, UiKit.Panel, RowColor, true);
            var rt = bg.rectTransform;
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.offsetMin = new Vector2(Pad, -Pad - (index + 1) * RowHeight + 2f);
            rt.offsetMax = new Vector2(-Pad, -Pad - index * RowHeight);
            bg.gameObject.AddComponent<Button>().onClick.AddListener(() => click());

            var row = new Row { Rt = rt };
            if (icon != null)
            {
                row.Icon = UiKit.Image(rt, "Icon", icon, Color.white);
                var irt = row.Icon.rectTransform;
                irt.anchorMin = irt.anchorMax = irt.pivot = new Vector2(0f, 0.5f);
                irt.sizeDelta = new Vector2(18f, 18f);
                irt.anchoredPosition = new Vector2(4f, 0f);
            }
            row.Label = UiKit.Text(rt, "Label", 15f, UiKit.Ink, TextAlignmentOptions.MidlineLeft);
            Stretch(row.Label.rectTransform, 28f, -56f);
            row.Value = UiKit.Text(rt, "Value", 15f, UiKit.Ink, TextAlignmentOptions.MidlineRight);
            Stretch(row.Value.rectTransform, Width - 2f * Pad - 56f, -6f);
            row.Label.text = label;
            return row;
        }

        // Fills the row's height, from left pixels in from its left edge to right from its right.
        static void Stretch(RectTransform rt, float left, float right)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(left, 0f);
            rt.offsetMax = new Vector2(right, 0f);
        }

        sealed class Row
        {
            public RectTransform Rt;
            public Image Icon;
            public TextMeshProUGUI Label, Value;
        }
    }
}
