// Stand-in for the game's own classes that the plug-in calls (global namespace): the session, the
// network objects, zones, locations, the player, input and the open text boxes. A plain replacement
// written from this project's calls; the world's content is what HostStub.World puts in.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash of the text that is the same in every run (FNV-1a).</summary>
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in s) { h ^= c; h *= 16777619; }
            return (int)h;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject go)
    {
        string n = go.name;
        int i = n.IndexOf("(Clone)", StringComparison.Ordinal);
        return i >= 0 ? n.Substring(0, i) : n;
    }

    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dz = a.z - b.z;
        return (float)Math.Sqrt(dx * dx + dz * dz);
    }
}

public sealed class PlayerProfile
{
    readonly long _id;
    public PlayerProfile(long id) { _id = id; }
    public long GetPlayerID() => _id;
}

public sealed class Game : MonoBehaviour
{
    public static Game instance;
    internal PlayerProfile Profile;
    public PlayerProfile GetPlayerProfile() => Profile;
}

public sealed class World
{
    public string m_name;
}

public sealed class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static World World;
    internal long Uid;
    public long GetWorldUID() => Uid;
}

public sealed class ZDO
{
    readonly int _prefab;
    internal Vector3 Position;
    internal readonly Dictionary<int, bool> Bools = new Dictionary<int, bool>();
    public ZDO(int prefab, Vector3 position) { _prefab = prefab; Position = position; }
    public int GetPrefab() => _prefab;
    public Vector3 GetPosition() => Position;
    public bool GetBool(int hash, bool defaultValue = false) => Bools.TryGetValue(hash, out var b) ? b : defaultValue;
    public void Set(int hash, bool value) => Bools[hash] = value;
}

public static class ZDOVars
{
    public static readonly int s_picked = "picked".GetStableHashCode();
}

public sealed class ZNetView : MonoBehaviour
{
}

/// <summary>The network objects of the loaded zones.</summary>
public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    void Update() => HostStub.GameWorld.Sync(this);
}

/// <summary>Zones are 64 m squares; those within m_activeArea zones of the player are loaded.</summary>
public sealed class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public const float c_ZoneSize = 64f;
    public int m_activeArea = 2;

    public static Vector2 GetZone(Vector3 p) => new Vector2(Mathf.FloorToInt((p.x + 32f) / c_ZoneSize), Mathf.FloorToInt((p.z + 32f) / c_ZoneSize));

    public bool IsZoneLoaded(Vector3 point)
    {
        if (Player.m_localPlayer == null) return false;
        var a = GetZone(point);
        var b = GetZone(Player.m_localPlayer.transform.position);
        return Math.Abs(a.x - b.x) <= m_activeArea && Math.Abs(a.y - b.y) <= m_activeArea;
    }
}

public sealed class Location : MonoBehaviour
{
    public static readonly List<Location> s_allLocations = new List<Location>();
}

public sealed class MessageHud
{
    public enum MessageType { Center }
}

public sealed class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    /// <summary>The messages shown to the player, newest last.</summary>
    public readonly List<string> Messages = new List<string>();
    public void Message(MessageHud.MessageType type, string msg) => Messages.Add(type + ": " + msg);
}

public sealed class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool HasFocus() => false;
}

public sealed class Console : MonoBehaviour
{
    public static bool Visible;
    public static bool IsVisible() => Visible;
}

public sealed class TextInput : MonoBehaviour
{
    public static bool IsVisible() => false;
}

public sealed class Menu : MonoBehaviour
{
    public static bool IsActive() => false;
}

/// <summary>Keys as the host presses them this frame, and the pointer; no button is ever down.</summary>
public static class ZInput
{
    internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
    internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
    public static Vector2 pointerPosition { get; set; }
    public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    public static bool GetKey(KeyCode key) => Held.Contains(key) || Down.Contains(key);
    public static bool GetButtonDown(string name) => false;
}

/// <summary>Click handlers on a UI element; the host's right-click at a point inside it calls m_onRightClick.</summary>
public sealed class UIInputHandler : MonoBehaviour
{
    public Action<UIInputHandler> m_onRightClick;
}
