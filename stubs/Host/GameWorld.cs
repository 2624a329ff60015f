// The stand-in host's world (not part of any game API): a small island with several biomes, sea and
// a shore, and what a run or test puts in it - objects, locations and terrain paint. Entering builds
// the game's session objects and map; leaving destroys them.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HostStub
{
    public static class GameWorld
    {
        static readonly List<ZDO> Objects = new List<ZDO>();
        static readonly Dictionary<long, Color> Paint = new Dictionary<long, Color>();
        static GameObject _session;

        /// <summary>Terrain height in metres; the waterline is at 30. The island's shore lies about 1100 m out.</summary>
        public static float Height(float x, float z)
        {
            float r = (float)Math.Sqrt(x * x + z * z);
            float mountain = 70f * (float)Math.Exp(-(x * x + (z - 700f) * (z - 700f)) / (220f * 220f));
            return 34f + (1000f - r) * 0.04f + mountain + 3f * (float)(Math.Sin(x / 40f) * Math.Cos(z / 55f));
        }

        public static Heightmap.Biome BiomeAt(float x, float z)
        {
            if (Height(x, z) < 30f) return Heightmap.Biome.Ocean;
            if (z > 450f && Math.Abs(x) < 420f) return Heightmap.Biome.Mountain;
            if (x > 300f) return Heightmap.Biome.BlackForest;
            if (z < -300f) return Heightmap.Biome.Swamp;
            if (x < -300f) return Heightmap.Biome.Plains;
            return Heightmap.Biome.Meadows;
        }

        public static float Forest(float x, float z)
        {
            var b = BiomeAt(x, z);
            if (b == Heightmap.Biome.BlackForest) return 0.85f;
            if (b == Heightmap.Biome.Meadows) return Math.Sin(x / 90f) * Math.Cos(z / 70f) > 0.4 ? 0.7f : 0f;
            return 0f;
        }

        /// <summary>Builds the session, the zones, the player at a point and the map (texture size a side, metres a texel).</summary>
        public static Player Enter(string worldName, long worldUid, long playerId, Vector3 at, int textureSize = 256, float pixelSize = 12f)
        {
            Leave();
            _session = new GameObject("session");
            var go = _session;
            Game.instance = go.AddComponent<Game>();
            Game.instance.Profile = new PlayerProfile(playerId);
            ZNet.instance = go.AddComponent<ZNet>();
            ZNet.instance.Uid = worldUid;
            ZNet.World = new World { m_name = worldName };
            ZoneSystem.instance = go.AddComponent<ZoneSystem>();
            ZNetScene.instance = go.AddComponent<ZNetScene>();
            Chat.instance = go.AddComponent<Chat>();
            Heightmap.Loaded = new Heightmap();
            var playerGo = new GameObject("Player");
            playerGo.transform.SetParent(go.transform);
            Player.m_localPlayer = playerGo.AddComponent<Player>();
            Player.m_localPlayer.transform.position = at;
            var mm = new GameObject("Minimap").AddComponent<Minimap>();
            mm.transform.SetParent(go.transform);
            mm.m_textureSize = textureSize;
            mm.m_pixelSize = pixelSize;
            mm.Build(Host.Canvas);
            return Player.m_localPlayer;
        }

        /// <summary>Leaves the world: the session objects and the map go, the content stays for a return.</summary>
        public static void Leave()
        {
            if (Minimap.instance != null)
            {
                UnityEngine.Object.Destroy(Minimap.instance.m_largeRoot);
                UnityEngine.Object.Destroy(Minimap.instance.m_smallRoot);
            }
            if (_session != null) UnityEngine.Object.Destroy(_session);
            _session = null;
            Game.instance = null;
            ZNet.instance = null;
            ZNet.World = null;
            ZoneSystem.instance = null;
            ZNetScene.instance = null;
            Chat.instance = null;
            Player.m_localPlayer = null;
            Minimap.instance = null;
            Heightmap.Loaded = null;
        }

        /// <summary>Empties the world's content.</summary>
        public static void Clear()
        {
            Objects.Clear();
            Paint.Clear();
            foreach (var l in Location.s_allLocations) UnityEngine.Object.Destroy(l.gameObject);
            Location.s_allLocations.Clear();
        }

        public static ZDO AddObject(string prefab, Vector3 at)
        {
            var zdo = new ZDO(prefab.GetStableHashCode(), at);
            Objects.Add(zdo);
            return zdo;
        }

        /// <summary>The object is gone, as when it is mined out.</summary>
        public static void RemoveObject(ZDO zdo) => Objects.Remove(zdo);

        public static Location AddLocation(string prefab, Vector3 at)
        {
            var go = new GameObject(prefab + "(Clone)");
            go.transform.position = at;
            var loc = go.AddComponent<Location>();
            Location.s_allLocations.Add(loc);
            return loc;
        }

        /// <summary>Paints the cells within the radius: r dirt, g cultivated, b paved.</summary>
        public static void PaintDisc(Vector3 at, float radius, Color paint)
        {
            int r = Mathf.CeilToInt(radius);
            int cx = Mathf.RoundToInt(at.x), cz = Mathf.RoundToInt(at.z);
            for (int z = cz - r; z <= cz + r; z++)
                for (int x = cx - r; x <= cx + r; x++)
                    if ((x - at.x) * (x - at.x) + (z - at.z) * (z - at.z) <= radius * radius) Paint[Key(x, z)] = paint;
        }

        internal static Color PaintAt(Vector3 p)
            => Paint.TryGetValue(Key(Mathf.RoundToInt(p.x), Mathf.RoundToInt(p.z)), out var c) ? c : Color.clear;

        static long Key(int x, int z) => ((long)x << 32) ^ (uint)z;

        /// <summary>The network objects of the zones now loaded, as the game keeps them.</summary>
        internal static void Sync(ZNetScene scene)
        {
            scene.m_instances.Clear();
            foreach (var zdo in Objects)
                if (ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(zdo.Position)) scene.m_instances[zdo] = null;
        }
    }
}
