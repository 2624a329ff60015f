/*
 * Keeps a bounded cache of map tiles and shows the revealed ones as UI images laid over a RawImage
 * map. A frame's requests go through BeginWants, then Want for each tile (TileLayer.Layout makes
 * these calls), then EndWants, which publishes the list to a queue under _gate and evicts unused
 * tiles. TakeNext hands queued tiles out together with the current Gen. Deliver uploads the
 * resulting RGBA bytes into a pooled texture and drops results whose Gen or cache entry no longer
 * matches. Layout holds ready tiles back until TileHold.ShouldLand lets them appear together, and
 * it covers missing tiles with revealed ancestors up to two levels coarser.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using PeldeBex.Cartographer.Render;

namespace PeldeBex.Cartographer.Map;

internal sealed class TileCache
{
    /// <summary>
    /// A tile at level L spans TileSize &gt;&gt; L texels of the source texture, so level 0 is one
    /// 256-texel tile and level 7 is a 2-texel tile.
    /// </summary>
    public const int TileSize = 256;

    public const int MaxLevel = 7;

    /// <summary>
    /// Eviction in EndWants only starts once more than this many tiles exist.
    /// </summary>
    private const int Capacity = 72;

    /// <summary>
    /// Bumped by Clear under _gate, so results taken under an older value are discarded by Deliver.
    /// </summary>
    public int Gen { get; private set; }

    public Style Style { get; private set; }

    internal sealed class Tile
    {
        public long Key;
        public int Gen;

        public readonly TileFreshness Fresh = new TileFreshness();
        public Texture2D Tex;
        public bool Ready;
        public bool Stale => Fresh.Stale;
        public int Deliveries;
        public int DeliveredFrame;
        public bool InFlight;
        public int LastFrame;
        public int Level, X, Y;
        public Style Style;

        /// <summary>
        /// -1 means the tile has not been revealed yet; otherwise this holds the Time.unscaledTime
        /// at which Layout let it appear, which drives its fade-in.
        /// </summary>
        public float RevealedAt = -1;

        public bool Revealed => Ready && RevealedAt >= 0;
    }

    private readonly Dictionary<long, Tile> _tiles = new Dictionary<long, Tile>();
    private readonly Stack<Texture2D> _free = new Stack<Texture2D>();
    private readonly List<Tile> _wanted = new List<Tile>();
    private readonly object _gate = new object();
    private readonly List<Tile> _queue = new List<Tile>();
    private readonly List<Tile> _old = new List<Tile>();

    public int Count => _tiles.Count;

    public int ReadyCount
    {
        get
        {
            int n = 0;
            foreach (Tile t in _tiles.Values) if (t.Ready) n++;
            return n;
        }
    }

    /// <summary>
    /// Packs the level above bit 48, the low 24 bits of x from bit 24 and the low 24 bits of y at
    /// the bottom. For example, KeyOf(2, 3, 5) = (2 &lt;&lt; 48) | (3 &lt;&lt; 24) | 5.
    /// </summary>
    public static long KeyOf(int level, int x, int y) => ((long)level << 48) | ((long)(x & 0xFFFFFF) << 24) | (y & 0xFFFFFF);

    /// <summary>
    /// Returns every texture to the pool rather than destroying it, then drops all tiles and the
    /// queue. A null style stops TakeNext from handing out any work.
    /// </summary>
    public void Clear(Style style)
    {
        foreach (Tile t in _tiles.Values) Release(t);
        _tiles.Clear();
        lock (_gate)
        {
            Gen++;
            Style = style;
            _queue.Clear();
        }
    }

    public void Destroy()
    {
        Clear(null);
        while (_free.Count > 0)
        {
            Texture2D tex = _free.Pop();
            if (tex != null) UnityEngine.Object.Destroy(tex);
        }
    }

    /// <summary>
    /// The tile keeps its key and position, but it must be fetched again before it can show.
    /// </summary>
    private void Release(Tile t)
    {
        if (t.Tex != null) _free.Push(t.Tex);
        t.Tex = null; t.Ready = false; t.RevealedAt = -1;
    }

    public IEnumerable<Tile> AllTiles() => _tiles.Values;

    public Tile Get(long key)
    {
        Tile t;
        return _tiles.TryGetValue(key, out t) ? t : null;
    }

    public void BeginWants() => _wanted.Clear();

    /// <summary>
    /// Creates the tile on first request and stamps LastFrame so eviction keeps it. The tile is
    /// queued only if it is missing or stale, not already being produced, and not already listed
    /// this frame.
    /// </summary>
    public Tile Want(int level, int x, int y, int frame)
    {
        long key = KeyOf(level, x, y);
        Tile t;
        if (!_tiles.TryGetValue(key, out t))
        {
            t = new Tile { Key = key, Gen = Gen, Level = level, X = x, Y = y };
            _tiles[key] = t;
        }
        t.LastFrame = frame;
        if ((!t.Ready || t.Stale) && !t.InFlight && !_wanted.Contains(t)) _wanted.Add(t);
        return t;
    }

    /// <summary>
    /// Replaces the queue wholesale, so tiles wanted in an earlier frame but not this one are no
    /// longer handed out. Eviction considers only tiles that are not in flight and were last wanted
    /// more than two frames ago. At frame 100, a tile last wanted at 97 qualifies but one wanted at
    /// 98 does not. The oldest go first until the count is back at Capacity, and the count can stay
    /// above Capacity if too few tiles qualify.
    /// </summary>
    public void EndWants(int frame)
    {
        lock (_gate)
        {
            _queue.Clear();
            _queue.AddRange(_wanted);
        }
        if (_tiles.Count <= Capacity) return;

        List<Tile> old = _old;
        old.Clear();
        foreach (Tile t in _tiles.Values) if (t.LastFrame < frame - 2 && !t.InFlight) old.Add(t);
        old.Sort(ByLastFrame);
        for (int i = 0; i < old.Count && _tiles.Count > Capacity; i++) { Release(old[i]); _tiles.Remove(old[i].Key); }
        old.Clear();
    }

    private static readonly Comparison<Tile> ByLastFrame = (a, b) => a.LastFrame.CompareTo(b.LastFrame);

    /// <summary>
    /// Hands out the first untaken queued tile, in the order Want listed it, which Layout makes
    /// nearest-to-centre first. The caller must pass the returned gen back to Deliver. The slot is
    /// nulled instead of removed so the scan stays cheap, and the tile is stamped with the style
    /// current at hand-out.
    /// </summary>
    public Tile TakeNext(out int gen)
    {
        lock (_gate)
        {
            gen = Gen;

            if (Style == null) return null;
            for (int i = 0; i < _queue.Count; i++)
            {
                Tile t = _queue[i];
                if (t == null || t.InFlight) continue;
                _queue[i] = null;
                t.InFlight = true;
                t.Style = Style;

                t.Fresh.Take();
                return t;
            }
            return null;
        }
    }

    /// <summary>
    /// Must run on Unity's main thread because it creates and uploads textures. InFlight is cleared
    /// before the checks so that even a discarded result lets the tile be requested again. The
    /// result is ignored if Clear ran since TakeNext, or if the tile was evicted or replaced under
    /// the same key.
    /// </summary>
    public void Deliver(Tile t, int gen, byte[] rgba)
    {
        t.InFlight = false;
        Tile current;
        if (gen != Gen || !_tiles.TryGetValue(t.Key, out current) || !ReferenceEquals(current, t)) return;
        if (t.Tex == null)
        {
            // Pooled textures are all created below with the same size and format, so any of them
            // fits.
            t.Tex = _free.Count > 0 ? _free.Pop() : null;
            if (t.Tex == null)
            {
                t.Tex = new Texture2D(TileSize, TileSize, TextureFormat.RGBA32, false, false) { name = "Cartographer tile" };
                t.Tex.wrapMode = TextureWrapMode.Clamp;
                t.Tex.filterMode = FilterMode.Bilinear;

                t.Tex.hideFlags = HideFlags.HideAndDontSave;
            }
        }
        var uploadClock = FrameCost.Start();

        // For RGBA32 at 256×256, Unity expects at least 262,144 bytes here.
        t.Tex.LoadRawTextureData(rgba);
        t.Tex.Apply(false, false);
        FrameCost.AddUpload(uploadClock);
        t.Ready = true;

        lock (_gate) t.Fresh.Deliver();
        t.Deliveries++;
        t.DeliveredFrame = Time.frameCount;
    }

    /// <summary>
    /// Takes a half-open rectangle in source texels and marks every overlapping tile stale. A stale
    /// tile keeps its texture visible while Want queues it again. For example, a level-2 tile with
    /// X = 3 covers texels 192 to 256, so x0 = 250, x1 = 300 overlaps it.
    /// </summary>
    public void Invalidate(int x0, int y0, int x1, int y1)
    {
        lock (_gate)
        foreach (Tile t in _tiles.Values)
        {
            int size = TileSize >> t.Level;
            int tx = t.X * size, ty = t.Y * size;
            if (tx >= x1 || tx + size <= x0 || ty >= y1 || ty + size <= y0) continue;

            t.Fresh.Invalidate();
        }
    }
}

internal sealed class TileLayer
{
    private readonly UnityEngine.UI.RawImage _map;

    private readonly RectTransform _root;

    private readonly Material _material;

    private readonly List<UnityEngine.UI.RawImage> _images = new List<UnityEngine.UI.RawImage>();

    private readonly List<Style> _imageStyles = new List<Style>();

    private readonly List<long> _order = new List<long>();
    private readonly HashSet<long> _shownCoarse = new HashSet<long>();

    private readonly List<Style> _shownStyles = new List<Style>();
    public List<Style> ShownStyles => _shownStyles;
    private readonly int _size;
    private int _used;

    private float _cx, _cy;

    public int InView { get; private set; }

    public int Held { get; private set; }

    public int Landings { get; private set; }

    public int LastLandingCount { get; private set; }

    public float LastLandingAt { get; private set; } = -1;
    private readonly Comparison<long> _byDistance;

    private float _holdSince = -1;
    private int _holdLevel = -1, _holdGen = -1;

    public int Level { get; private set; }

    public int Shown => _used;

    public TileLayer(UnityEngine.UI.RawImage map, Material material, int textureSize, string name)
    {
        _map = map;

        _material = material;

        _size = textureSize;
        // The RectMask2D clips tiles to the map rectangle. As the map's first child, the root
        // draws before the map's other children.
        var go = new GameObject(name, typeof(RectTransform), typeof(UnityEngine.UI.RectMask2D));
        _root = (RectTransform)go.transform;

        _root.SetParent(map.transform, false);
        _root.anchorMin = Vector2.zero; _root.anchorMax = Vector2.one;
        _root.offsetMin = _root.offsetMax = Vector2.zero; _root.pivot = map.rectTransform.pivot;

        _root.SetAsFirstSibling();

        // Sorts Layout's keys by the squared distance from each tile's centre to the view centre,
        // in tile units. These keys put ty in the high 32 bits and tx in the low 32 bits, which is
        // a different layout from KeyOf.
        _byDistance = (a, b) =>
        {
            float dx = (int)(a & 0xFFFFFFFF) + 0.5f - _cx, dy = (int)(a >> 32) + 0.5f - _cy;
            float ex = (int)(b & 0xFFFFFFFF) + 0.5f - _cx, ey = (int)(b >> 32) + 0.5f - _cy;
            return (dx * dx + dy * dy).CompareTo(ex * ex + ey * ey);
        };
    }

    public bool Alive => _root != null && _map != null;
    public void SetVisible(bool on)
    {
        if (_root != null && _root.gameObject.activeSelf != on) _root.gameObject.SetActive(on);
        if (!on) { _used = 0; _shownStyles.Clear(); }
    }
    public void Destroy()
    {
        if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
        _images.Clear();
        _imageStyles.Clear();
    }

    /// <summary>
    /// Counts active tile images whose style is not onScreen, split by whether the layer is
    /// currently showing.
    /// </summary>
    public void CountForeign(Style onScreen, out int visible, out int hidden)
    {
        visible = hidden = 0;
        bool shown = _map != null && _map.isActiveAndEnabled && _root != null && _root.gameObject.activeInHierarchy;
        for (int i = 0; i < _images.Count; i++)
        {
            var img = _images[i];
            if (img == null || !img.gameObject.activeSelf || !img.enabled || img.texture == null) continue;
            if (ReferenceEquals(_imageStyles[i], onScreen)) continue;
            if (shown) visible++; else hidden++;
        }
    }

    public static int LevelFor(float screenPxPerTexel)
    {
        if (screenPxPerTexel <= 0) return 0;
        // Rounds log2 of the zoom, so at about 4 screen pixels per texel the level is 2, and
        // 64-texel tiles cover roughly 256 screen pixels.
        return Mathf.Clamp(Mathf.RoundToInt(Mathf.Log(screenPxPerTexel, 2f)), 0, TileCache.MaxLevel);
    }

    public float ScreenPxPerTexel()
    {
        var canvas = _map.canvas;
        float px = canvas != null ? canvas.rootCanvas.scaleFactor : 1f;
        Rect map = _map.rectTransform.rect;
        Rect uv = _map.uvRect;
        if (uv.height <= 0) return 0;
        // Divides screen pixels by visible texels. For example, a 540-pixel-high map at scale
        // factor 2, showing 0.25 of a 1024-texel texture, gives 1080 / 256 ≈ 4.2.
        return map.height * px / (uv.height * _size);
    }

    public void Layout(TileCache cache, int frame)
    {
        _used = 0; _shownStyles.Clear();

        if (!_map.isActiveAndEnabled) { Hide(); _holdSince = -1; return; }

        int level = LevelFor(ScreenPxPerTexel());

        Level = level;

        // At level 0 the layer shows nothing.
        if (level <= 0) { Hide(); _holdSince = -1; return; }

        // A new level or cache generation restarts the hold timer so earlier waiting does not
        // count.
        if (level != _holdLevel || cache.Gen != _holdGen) { _holdLevel = level; _holdGen = cache.Gen; _holdSince = -1; }
        Rect uv = _map.uvRect;
        int tileSize = TileCache.TileSize >> level;
        float visL = uv.xMin * _size, visR = uv.xMax * _size;
        float visT = uv.yMin * _size, visB = uv.yMax * _size;
        // Clamps the visible span to the tile grid, which has _size / tileSize tiles per side.
        int minX = Mathf.Max(0, Mathf.FloorToInt(visL / tileSize));
        int maxX = Mathf.Min(_size / tileSize - 1, Mathf.FloorToInt(visR / tileSize));
        int minY = Mathf.Max(0, Mathf.FloorToInt(visT / tileSize));
        int maxY = Mathf.Min(_size / tileSize - 1, Mathf.FloorToInt(visB / tileSize));

        _cx = (visL + visR) * 0.5f / tileSize;
        _cy = (visT + visB) * 0.5f / tileSize;

        List<long> order = _order;
        order.Clear();
        for (int ty = minY; ty <= maxY; ty++)
            for (int tx = minX; tx <= maxX; tx++) order.Add(((long)ty << 32) | (uint)tx);

        order.Sort(_byDistance);

        float now = Time.unscaledTime;
        int blank = 0, stillToCome = 0;
        foreach (long k in order)
        {
            int tx = (int)(k & 0xFFFFFFFF), ty = (int)(k >> 32);
            TileCache.Tile tile = cache.Want(level, tx, ty, frame);
            // Not-ready tiles are still coming, and ready but unrevealed tiles are blank; both
            // delay a landing.
            if (!tile.Ready) stillToCome++;
            else if (tile.RevealedAt < 0) blank++;
        }
        InView = order.Count;

        if (blank + stillToCome == 0) _holdSince = -1;
        else
        {
            if (_holdSince < 0) _holdSince = now;

            // A landing reveals every ready tile at once so the new level appears together rather
            // than tile by tile.
            if (TileHold.ShouldLand(blank, stillToCome, now - _holdSince))
            {
                foreach (long k in order)
                {
                    TileCache.Tile tile = cache.Get(TileCache.KeyOf(level, (int)(k & 0xFFFFFFFF), (int)(k >> 32)));
                    if (tile != null && tile.Ready && tile.RevealedAt < 0) tile.RevealedAt = now;
                }
                Landings++;
                LastLandingCount = blank;
                LastLandingAt = now;
                blank = 0;
            }
        }
        Held = blank;

        HashSet<long> coarse = _shownCoarse;
        coarse.Clear();
        foreach (long k in order)
        {
            int tx = (int)(k & 0xFFFFFFFF), ty = (int)(k >> 32);
            TileCache.Tile tile = cache.Get(TileCache.KeyOf(level, tx, ty));
            // A revealed tile that has finished fading needs no cover, and any other tile looks
            // for a revealed ancestor one, then two levels up, never down to level 0. For example,
            // tx = 5 at level 3 maps to 2 at level 2 and 1 at level 1.
            if (tile != null && tile.Revealed && now - tile.RevealedAt >= TileHold.FadeSeconds) continue;
            for (int up = 1; up <= 2 && level - up >= 1; up++)
            {
                int pgx = tx >> up, pgy = ty >> up;
                long pk = TileCache.KeyOf(level - up, pgx, pgy);
                TileCache.Tile parent = cache.Get(pk);
                if (parent == null || !parent.Revealed) continue;
                // The ancestor is in use, so eviction keeps it while the sharper tile is pending.
                parent.LastFrame = frame;
                // Several fine tiles share one ancestor, so the set places it once. Ancestors are
                // placed before fine tiles so the fine ones draw above them.
                if (coarse.Add(pk)) Place(parent, uv, now);
                break;
            }
        }
        foreach (long k in order)
        {
            TileCache.Tile tile = cache.Get(TileCache.KeyOf(level, (int)(k & 0xFFFFFFFF), (int)(k >> 32)));

            if (tile != null && tile.Revealed) Place(tile, uv, now);
        }
        // Images past the number used this frame are hidden but kept for reuse.
        for (int i = _used; i < _images.Count; i++)
            if (_images[i].gameObject.activeSelf) _images[i].gameObject.SetActive(false);
    }

    private void Hide()
    {
        for (int i = 0; i < _images.Count; i++)
            if (_images[i].gameObject.activeSelf) _images[i].gameObject.SetActive(false);
    }

    /// <summary>
    /// Reuses images by the running index _used and sets the sibling order to match, so placement
    /// order decides what draws on top. The anchors map the tile's span in texture space into the
    /// map rectangle through the current uvRect.
    /// </summary>
    private void Place(TileCache.Tile t, Rect uv, float now)
    {
        UnityEngine.UI.RawImage img;
        if (_used < _images.Count) img = _images[_used];
        else
        {
            var go = new GameObject("Tile", typeof(RectTransform), typeof(UnityEngine.UI.RawImage));
            go.transform.SetParent(_root, false);
            img = go.GetComponent<UnityEngine.UI.RawImage>();
            img.raycastTarget = false;
            img.material = _material;
            var rt = img.rectTransform;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            _images.Add(img);
            _imageStyles.Add(null);
        }
        _imageStyles[_used] = t.Style;
        _used++;
        _shownStyles.Add(t.Style);

        img.transform.SetSiblingIndex(_used - 1);
        int texels = TileCache.TileSize >> t.Level;
        float tL = (float)(t.X * texels) / _size, tR = (float)((t.X + 1) * texels) / _size;
        float tT = (float)(t.Y * texels) / _size, tB = (float)((t.Y + 1) * texels) / _size;
        var r = img.rectTransform;
        r.anchorMin = new Vector2((tL - uv.xMin) / uv.width, (tT - uv.yMin) / uv.height);
        r.anchorMax = new Vector2((tR - uv.xMin) / uv.width, (tB - uv.yMin) / uv.height);
        r.offsetMin = Vector2.zero; r.offsetMax = Vector2.zero;
        if (img.texture != t.Tex) img.texture = t.Tex;

        float alpha = TileHold.Alpha(now - t.RevealedAt);
        if (img.color.a != alpha) img.color = new Color(1, 1, 1, alpha);
        if (!img.gameObject.activeSelf) img.gameObject.SetActive(true);
    }
}
