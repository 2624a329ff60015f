using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using PeldeBex.Cartographer.Ui;

namespace PeldeBex.Cartographer.Discovery {
  /// <summary>
  /// The markers on one minimap: one instance for the large map and one for the small map,
  /// each drawing its own icons with its own counts and its own groups.
  ///
  /// The icons sit in a child of the map image, placed just above Cartographer's tile layers.
  /// The child carries its own mask, so an icon past the map's edge is hidden. Switching the
  /// layer off switches the whole child with it.
  /// </summary>
  sealed class MapView {
    // The numbers a badge draws, built once. A fortress's crypts and torches make a badge's
    // count a new string every frame while the map is up; interning 100 small strings trades
    // a little memory for none at all.
    static readonly string[] CountTexts = BuildCountTexts();

    static string[] BuildCountTexts() {
      var t = new string[101];
      for (int i = 0; i <= 99; i++)
        t[i] = i.ToString(CultureInfo.InvariantCulture);
      t[100] = "99+";
      return t;
    }

    /// <summary>
    /// Clamps into the table: above 99 reads "99+" and below zero reads "0", so a count of 150
    /// never indexes past slot 100.
    /// </summary>
    static string CountText(int n) {
      return CountTexts[n > 99 ? 100 : (n < 0 ? 0 : n)];
    }

    readonly Minimap _mm;
    readonly RawImage _map;
    readonly RectTransform _root;
    readonly float _icon;
    readonly bool _large;

    Rect _lastUv;
    Rect _lastRect;
    readonly List<View> _views = new List<View>();
    readonly List<Group> _groups = new List<Group>();

    readonly List<Marker> _visible = new List<Marker>();
    readonly List<float> _xs = new List<float>();
    readonly List<float> _ys = new List<float>();
    bool _dirty = true;
    int _lastVersion = -1;

    public IList<Group> Groups { get { return _groups; } }
    public int Shown { get; private set; }

    public MapView(Minimap mm, RawImage map, float icon, bool large) {
      _mm = mm;
      _map = map;
      _icon = icon;
      _large = large;

      var go = new GameObject(large ? "Cartographer Markers Large" : "Cartographer Markers Small",
                              typeof(RectTransform), typeof(RectMask2D));
      _root = (RectTransform)go.transform;
      _root.SetParent(map.transform, false);
      _root.anchorMin = Vector2.zero;
      _root.anchorMax = Vector2.one;
      _root.offsetMin = Vector2.zero;
      _root.offsetMax = Vector2.zero;
      _root.pivot = Vector2.zero;
      Place();
    }

    int _placedChildCount = -1;
    int _placedIndex = -1;

    // The icons go just after the last of Cartographer's tile layers on the map, so they draw
    // over the tiles. Re-placed only when the map's child list changes, not every frame.
    void Place() {
      var parent = _root.parent;
      if (parent.childCount == _placedChildCount && _root.GetSiblingIndex() == _placedIndex)
        return;
      // With no tile layer on the map, the icons go first, below every other child.
      int index = 0;
      for (int i = 0; i < parent.childCount; i++) {
        var c = parent.GetChild(i);
        if (c != _root && c.name.StartsWith("Cartographer Tiles", StringComparison.Ordinal))
          index = i + 1;
      }
      // The target is counted with the root still in the list, so moving the root forward shifts
      // the later children down one. With [Tiles A, root, Tiles B], index 3 becomes 2, which puts
      // the root after Tiles B.
      if (index > _root.GetSiblingIndex())
        index--;
      if (_root.GetSiblingIndex() != index)
        _root.SetSiblingIndex(index);
      // Remembered so the next call can skip the scan while no child was added, removed or
      // reordered.
      _placedChildCount = parent.childCount;
      _placedIndex = _root.GetSiblingIndex();
    }

    public RectTransform Root { get { return _root; } }

    public void MarkDirty() {
      _dirty = true;
    }

    public void Destroy() {
      // Unity's == treats a destroyed object as null, so Tick and Hit stop once the destroy has
      // taken effect.
      if (_root != null)
        UnityEngine.Object.Destroy(_root.gameObject);
      _views.Clear();
    }

    /// <summary>
    /// <paramref name="layerShown"/> is the switch for the whole marker layer; while it is off
    /// nothing is drawn.
    /// </summary>
    public void Tick(bool active, MarkerSet set, bool[] hidden, bool layerShown) {
      if (_root == null)
        return;
      if (!active || !layerShown) {
        if (_root.gameObject.activeSelf)
          _root.gameObject.SetActive(false);
        Shown = 0;
        return;
      }

      if (!_root.gameObject.activeSelf)
        _root.gameObject.SetActive(true);
      Place();

      // The map moves only while the player pans, zooms or turns the compass; positions come
      // from Minimap.WorldToMapPoint and change when the pan or the zoom does, nowhere else.
      Rect uv = _map.uvRect;
      Rect r = _root.rect;
      // Changing which kinds are hidden changes none of these values, so that change is seen only
      // after MarkDirty.
      if (!_dirty && uv == _lastUv && r == _lastRect && set.Version == _lastVersion)
        return;
      _dirty = false;
      _lastUv = uv;
      _lastRect = r;
      _lastVersion = set.Version;

      _visible.Clear();
      _xs.Clear();
      _ys.Clear();
      // An icon up to one icon width past an edge is kept, so an icon half outside is drawn and
      // cut off by the mask rather than vanishing early.
      float margin = _icon;
      var all = set.All;
      for (int i = 0; i < all.Count; i++) {
        var m = all[i];
        // hidden is indexed by kind, so it needs one entry per Kind.
        if (hidden[(int)m.Kind])
          continue;
        float u, v;
        _mm.WorldToMapPoint(new Vector3(m.X, 0f, m.Z), out u, out v);
        // Map UV to pixels from the root's bottom-left corner, matching its zero pivot and the
        // icons' zero anchors. With uv.xMin 0.4, width 0.2, u 0.5 and a 400-pixel rect, x is 200.
        float x = (u - uv.xMin) / uv.width * r.width;
        float y = (v - uv.yMin) / uv.height * r.height;
        if (x < -margin || y < -margin || x > r.width + margin || y > r.height + margin)
          continue;
        _visible.Add(m);
        _xs.Add(x);
        _ys.Add(y);
      }

      // The small map groups over a wider radius than the large one.
      Grouping.Build(_visible, _xs, _ys, _icon * (_large ? 1f : 1.4f), _groups);

      int n = 0;
      foreach (var g in _groups) {
        // Views are pooled by position in the list; a new one is made only when there are more
        // groups than ever before.
        var v = n < _views.Count ? _views[n] : NewView();
        n++;
        v.Rt.anchoredPosition = new Vector2(g.X, g.Y);
        var sprite = UiKit.Icon(g.Kind);
        if (v.Icon.sprite != sprite)
          v.Icon.sprite = sprite;
        // A group is drawn faded only when every one of its members is dimmed.
        v.Icon.color = g.Dim ? new Color(1f, 1f, 1f, 0.45f) : Color.white;
        bool many = g.Members.Count > 1;
        if (v.Badge.activeSelf != many)
          v.Badge.SetActive(many);
        if (many)
          v.Count.text = CountText(g.Members.Count);
        if (!v.Rt.gameObject.activeSelf)
          v.Rt.gameObject.SetActive(true);
      }
      // Surplus views are hidden, not destroyed, ready for the next time the map fills up.
      for (int i = n; i < _views.Count; i++) {
        if (_views[i].Rt.gameObject.activeSelf)
          _views[i].Rt.gameObject.SetActive(false);
      }
      Shown = n;
    }

    View NewView() {
      var go = new GameObject("Marker", typeof(RectTransform));
      var rt = (RectTransform)go.transform;
      rt.SetParent(_root, false);
      rt.anchorMin = rt.anchorMax = Vector2.zero;
      rt.pivot = new Vector2(0.5f, 0.5f);
      rt.sizeDelta = new Vector2(_icon, _icon);
      var icon = go.AddComponent<Image>();
      // Icons ignore raycasts; clicks are matched by Hit against the group positions instead.
      icon.raycastTarget = false;
      icon.preserveAspect = true;

      var badgeImg = UiKit.Image(rt, "Count", UiKit.Round, new Color32(20, 18, 16, 238));
      var badgeRt = badgeImg.rectTransform;
      float size = _icon * 0.62f;
      // The badge is anchored to the icon's bottom-right corner and pulled inward. With a 32-pixel
      // icon it is about 19.8 by 15.9 and centred 3 left of and 4 above that corner.
      badgeRt.anchorMin = badgeRt.anchorMax = new Vector2(1f, 0f);
      badgeRt.pivot = new Vector2(0.5f, 0.5f);
      badgeRt.sizeDelta = new Vector2(size, size * 0.8f);
      badgeRt.anchoredPosition = new Vector2(-size * 0.15f, size * 0.2f);

      var count = UiKit.Text(badgeRt, "N", _icon * 0.42f, UiKit.Ink, TMPro.TextAlignmentOptions.Center);
      var crt = count.rectTransform;
      crt.anchorMin = Vector2.zero;
      crt.anchorMax = Vector2.one;
      crt.offsetMin = crt.offsetMax = Vector2.zero;

      var v = new View { Rt = rt, Icon = icon, Badge = badgeImg.gameObject, Count = count };
      _views.Add(v);
      return v;
    }

    /// <summary>The nearest icon to a screen point, or null.</summary>
    public Group Hit(Vector2 screen) {
      if (_root == null || !_root.gameObject.activeInHierarchy)
        return null;
      Vector2 p;
      // A null camera is what a screen-space overlay canvas expects.
      if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_root, screen, null, out p))
        return null;
      Group best = null;
      // Only groups within 0.55 of an icon width count; distances are compared squared, and each
      // closer group narrows the limit.
      float bestD2 = _icon * 0.55f;
      bestD2 *= bestD2;
      // The groups are refilled in place by the next rebuild, so a Group returned here changes
      // after the next redraw.
      foreach (var g in _groups) {
        float dx = g.X - p.x;
        float dy = g.Y - p.y;
        float d2 = dx * dx + dy * dy;
        if (d2 < bestD2) {
          bestD2 = d2;
          best = g;
        }
      }
      return best;
    }

    sealed class View {
      public RectTransform Rt;
      public Image Icon;
      public GameObject Badge;
      public TMPro.TextMeshProUGUI Count;
    }
  }
}
