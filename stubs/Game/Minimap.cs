// Stand-in for the game's map (global namespace): its modes, the large and small map images with
// their uvRect from zoom and centre, its textures made from the host's terrain, the explored state,
// pins, and terrain paint. A plain replacement written from this project's calls; nothing is drawn.
using System;
using System.Collections.Generic;
using HostStub;
using UnityEngine;
using UnityEngine.UI;

public sealed class Heightmap
{
    [Flags]
    public enum Biome { Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    internal static Heightmap Loaded;

    /// <summary>The terrain under a point, or null where no zone is loaded.</summary>
    public static Heightmap FindHeightmap(Vector3 point)
        => Loaded != null && ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(point) ? Loaded : null;

    /// <summary>The paint at a point: r dirt, g cultivated, b paved.</summary>
    public Color GetPaintMask(Vector3 point) => GameWorld.PaintAt(point);
}

public sealed class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public enum MapMode { Small, Large }
    public enum PinType { Icon0 }

    public sealed class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
    }

    public MapMode m_mode = MapMode.Small;
    public GameObject m_largeRoot, m_smallRoot;
    public RawImage m_mapImageLarge, m_mapImageSmall;
    public RectTransform m_pinRootLarge, m_pinRootSmall;
    public int m_textureSize = 256;
    public float m_pixelSize = 12f;
    public float m_largeZoom = 1f, m_smallZoom = 0.1f;
    public float m_exploreRadius = 100f;
    public Texture2D m_mapTexture, m_heightTexture, m_forestMaskTexture, m_fogTexture;
    readonly List<PinData> m_pins = new List<PinData>();
    static bool s_textInput;

    static readonly Dictionary<Heightmap.Biome, Color> Colors = new Dictionary<Heightmap.Biome, Color>
    {
        { Heightmap.Biome.Meadows, new Color(0.573f, 0.655f, 0.361f) },
        { Heightmap.Biome.BlackForest, new Color(0.420f, 0.455f, 0.255f) },
        { Heightmap.Biome.Swamp, new Color(0.639f, 0.447f, 0.345f) },
        { Heightmap.Biome.Mountain, new Color(1f, 1f, 1f) },
        { Heightmap.Biome.Plains, new Color(0.906f, 0.784f, 0.447f) },
        { Heightmap.Biome.Mistlands, new Color(0.2f, 0.2f, 0.2f) },
        { Heightmap.Biome.AshLands, new Color(0.690f, 0.192f, 0.192f) },
        { Heightmap.Biome.DeepNorth, new Color(0.8f, 0.9f, 1f) },
        { Heightmap.Biome.Ocean, new Color(0.212f, 0.345f, 0.420f) },
    };

    public static Color GetPixelColor(Heightmap.Biome biome) => Colors.TryGetValue(biome, out var c) ? c : Color.black;

    public static bool InTextInput() => s_textInput;

    /// <summary>Host side: a text box of the map has the keyboard.</summary>
    public static void SetTextInput(bool on) => s_textInput = on;

    public float PinInteractRadius => 20f / m_mapImageLarge.rectTransform.rect.width * m_largeZoom * m_textureSize * m_pixelSize;

    /// <summary>Builds the map's UI under a screen canvas and its textures from the host's terrain.</summary>
    internal void Build(Transform canvas)
    {
        instance = this;
        m_largeRoot = Panel("large", canvas, new Vector2(0.5f, 0.5f), new Vector2(1000f, 1000f), out m_mapImageLarge, out m_pinRootLarge);
        m_smallRoot = Panel("small", canvas, new Vector2(1f, 1f), new Vector2(200f, 200f), out m_mapImageSmall, out m_pinRootSmall);
        m_mapImageLarge.gameObject.AddComponent<UIInputHandler>();
        int n = m_textureSize;
        m_mapTexture = new Texture2D(n, n, TextureFormat.RGBA32, false);
        m_heightTexture = new Texture2D(n, n, TextureFormat.RFloat, false);
        m_forestMaskTexture = new Texture2D(n, n, TextureFormat.RGBA32, false);
        m_fogTexture = new Texture2D(n, n, TextureFormat.RGBA32, false);
        var map = new Color[n * n];
        var height = new Color[n * n];
        var mask = new Color[n * n];
        var fog = new Color[n * n];
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float wx = (x + 0.5f - n * 0.5f) * m_pixelSize, wz = (y + 0.5f - n * 0.5f) * m_pixelSize;
                float h = GameWorld.Height(wx, wz);
                int i = y * n + x;
                map[i] = GetPixelColor(h < 30f ? Heightmap.Biome.Ocean : GameWorld.BiomeAt(wx, wz));
                height[i] = new Color(h, 0f, 0f, 1f);
                float forest = GameWorld.Forest(wx, wz);
                var b = GameWorld.BiomeAt(wx, wz);
                mask[i] = new Color(b == Heightmap.Biome.Mistlands ? 0f : forest, b == Heightmap.Biome.Mistlands ? forest : 0f, b == Heightmap.Biome.AshLands ? 1f : 0f, 1f);
                fog[i] = new Color(1f, 1f, 1f, 1f);
            }
        m_mapTexture.SetPixels(map);
        m_heightTexture.SetPixels(height);
        m_forestMaskTexture.SetPixels(mask);
        m_fogTexture.SetPixels(fog);
        foreach (var img in new[] { m_mapImageLarge, m_mapImageSmall })
        {
            img.material = new Material(Shader.Find("Custom/Minimap")) { name = "minimap" };
            img.texture = m_mapTexture;
        }
        SetMapMode(MapMode.Small);
    }

    GameObject Panel(string name, Transform canvas, Vector2 anchor, Vector2 size, out RawImage image, out RectTransform pins)
    {
        var root = new GameObject(name + " map", typeof(RectTransform));
        var rt = (RectTransform)root.transform;
        rt.SetParent(canvas, false);
        rt.anchorMin = rt.anchorMax = rt.pivot = anchor;
        rt.sizeDelta = size;
        var go = new GameObject("map", typeof(RectTransform), typeof(RawImage));
        go.transform.SetParent(rt, false);
        image = go.GetComponent<RawImage>();
        var ir = image.rectTransform;
        ir.anchorMin = Vector2.zero; ir.anchorMax = Vector2.one; ir.offsetMin = ir.offsetMax = Vector2.zero;
        var pinGo = new GameObject("pins", typeof(RectTransform));
        pins = (RectTransform)pinGo.transform;
        pins.SetParent(rt, false);
        pins.anchorMin = Vector2.zero; pins.anchorMax = Vector2.one; pins.offsetMin = pins.offsetMax = Vector2.zero;
        return root;
    }

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_largeRoot.SetActive(mode == MapMode.Large);
        m_smallRoot.SetActive(mode == MapMode.Small);
    }

    public PinData AddPin(Vector3 pos, PinType type, string name)
    {
        var p = new PinData { m_pos = pos, m_type = type, m_name = name };
        m_pins.Add(p);
        return p;
    }

    /// <summary>
    /// mustBeVisible is ignored here, so every pin counts. The game's map skips pins that have no
    /// UI element when the flag is set.
    /// </summary>
    public PinData GetClosestPin(Vector3 pos, float radius, bool mustBeVisible = true)
    {
        PinData best = null;
        float bestD = radius;
        foreach (var p in m_pins)
        {
            float d = Utils.DistanceXZ(p.m_pos, pos);
            if (d < bestD) { bestD = d; best = p; }
        }
        return best;
    }

    float WorldSize => m_textureSize * m_pixelSize;

    public void WorldToMapPoint(Vector3 p, out float mx, out float my)
    {
        mx = p.x / WorldSize + 0.5f;
        my = p.z / WorldSize + 0.5f;
    }

    public Vector3 ScreenToWorldPoint(Vector3 screen)
    {
        var rt = m_mapImageLarge.rectTransform;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, screen, null, out var local);
        var r = rt.rect;
        var uv = m_mapImageLarge.uvRect;
        float u = uv.xMin + (local.x - r.xMin) / r.width * uv.width;
        float v = uv.yMin + (local.y - r.yMin) / r.height * uv.height;
        return new Vector3((u - 0.5f) * WorldSize, 0f, (v - 0.5f) * WorldSize);
    }

    int Texel(float w) => Mathf.FloorToInt(w / m_pixelSize + m_textureSize * 0.5f);

    public bool IsExplored(Vector3 p)
    {
        int x = Texel(p.x), y = Texel(p.z);
        if (x < 0 || y < 0 || x >= m_textureSize || y >= m_textureSize) return false;
        return m_fogTexture.GetPixel(x, y).r < 0.5f;
    }

    /// <summary>Clears the fog of every texel whose centre lies within the radius.</summary>
    public void Explore(Vector3 p, float radius)
    {
        int r = Mathf.CeilToInt(radius / m_pixelSize) + 1;
        int cx = Texel(p.x), cy = Texel(p.z);
        for (int y = cy - r; y <= cy + r; y++)
            for (int x = cx - r; x <= cx + r; x++)
            {
                if (x < 0 || y < 0 || x >= m_textureSize || y >= m_textureSize) continue;
                float wx = (x + 0.5f - m_textureSize * 0.5f) * m_pixelSize, wz = (y + 0.5f - m_textureSize * 0.5f) * m_pixelSize;
                float dx = wx - p.x, dz = wz - p.z;
                if (dx * dx + dz * dz <= radius * radius && m_fogTexture.GetPixel(x, y).r > 0.5f)
                    m_fogTexture.SetPixel(x, y, new Color(0f, 0f, 0f, 1f));
            }
    }

    /// <summary>The map moves with the player: each image shows a square of its zoom around them.</summary>
    void Update()
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        Explore(player.transform.position, m_exploreRadius);
        WorldToMapPoint(player.transform.position, out float mx, out float my);
        m_mapImageLarge.uvRect = new Rect(mx - m_largeZoom * 0.5f, my - m_largeZoom * 0.5f, m_largeZoom, m_largeZoom);
        m_mapImageSmall.uvRect = new Rect(mx - m_smallZoom * 0.5f, my - m_smallZoom * 0.5f, m_smallZoom, m_smallZoom);
    }
}
