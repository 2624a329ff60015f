using System;
using System.Collections.Generic;
using PeldeBex.Cartographer.Render;

namespace PeldeBex.Cartographer.Map;

/// <summary>The byte stored for a cell; the distance planes keep their own order (dirt, cultivated, paved).</summary>
internal enum PathKind
{
    None,
    Dirt,
    Paved,
    Cultivated,
}

/// <summary>
/// Recorded ground on whole world metres, in 64 x 64 zones of one byte a cell. The live zones
/// change on the main thread; drawing only sees what was published: copies of the zones and
/// their distance planes, never changed once handed over.
/// </summary>
internal sealed class PathGrid
{
    private readonly Dictionary<long, byte[]> _zones = new Dictionary<long, byte[]>();
    private readonly HashSet<long> _dirty = new HashSet<long>();     // live zones changed since the last publish
    private readonly HashSet<long> _pending = new HashSet<long>();   // zones whose distance planes are behind the cells
    private readonly HashSet<long> _changed = new HashSet<long>();   // for TakeChangedZones
    private Dictionary<long, byte[]> _cells = new Dictionary<long, byte[]>();
    private Dictionary<long, byte[]> _dist = new Dictionary<long, byte[]>();
    private volatile PathSnapshot _snapshot = PathSnapshot.Empty;
    private int _dirt, _paved, _field;

    public PathSnapshot Snapshot => _snapshot;

    public int ZoneCount => _zones.Count;

    /// <summary>Goes up on every change of a cell, so a saver can tell whether it is behind.</summary>
    public int Version { get; private set; }

    public Dictionary<long, byte[]> Zones => _zones;

    public static long Key(int gx, int gz) => ((long)gx << 32) | (uint)gz;

    public static void Unkey(long key, out int gx, out int gz)
    {
        gx = (int)(key >> 32);
        gz = (int)key;
    }

    /// <summary>
    /// The arithmetic shift floors, so -1 lies in zone -1 at 63 and -64 in zone -1 at 0.
    /// </summary>
    public static void Split(int vx, int vz, out int gx, out int gz, out int fx, out int fz)
    {
        gx = vx >> 6; gz = vz >> 6;
        fx = vx & 63; fz = vz & 63;
    }

    public static PathKind Read(byte[] zone, int fx, int fz) => (PathKind)zone[fz * 64 + fx];

    public PathKind Get(int x, int z)
    {
        Split(x, z, out int gx, out int gz, out int fx, out int fz);
        return _zones.TryGetValue(Key(gx, gz), out byte[] zone) ? Read(zone, fx, fz) : PathKind.None;
    }

    public void Set(int x, int z, PathKind kind)
    {
        Split(x, z, out int gx, out int gz, out int fx, out int fz);
        long key = Key(gx, gz);
        if (!_zones.TryGetValue(key, out byte[] zone))
        {
            if (kind == PathKind.None) return;
            _zones[key] = zone = new byte[4096];
        }
        int i = fz * 64 + fx;
        var old = (PathKind)zone[i];
        if (old == kind) return;
        Tally(old, -1);
        Tally(kind, 1);
        zone[i] = (byte)kind;
        Version++;
        _dirty.Add(key);
        // A zone left with no cells is dropped, so ZoneCount counts only zones holding some.
        if (kind == PathKind.None && Array.FindIndex(zone, b => b != 0) < 0) _zones.Remove(key);
    }

    private void Tally(PathKind kind, int n)
    {
        if (kind == PathKind.Dirt) _dirt += n;
        else if (kind == PathKind.Paved) _paved += n;
        else if (kind == PathKind.Cultivated) _field += n;
    }

    /// <summary>Empties the live grid; drawing keeps the old cells until the next publish.</summary>
    public void Clear()
    {
        _dirty.UnionWith(_zones.Keys);
        _zones.Clear();
        _dirt = _paved = _field = 0;
        Version++;
    }

    public void Count(out int dirt, out int paved, out int field)
    {
        dirt = _dirt; paved = _paved; field = _field;
    }

    /// <summary>Hands drawing the cells now; their distance planes follow when computed (PathRecorder.Pump).</summary>
    public void PublishCells()
    {
        if (CopyCells()) _snapshot = new PathSnapshot(_cells, _dist);
    }

    /// <summary>Hands drawing the cells and their distances now, computed on the caller's thread.</summary>
    public void Publish()
    {
        CopyCells();
        DistanceWork work = TakeDistanceWork();
        if (work != null) { work.Run(); Apply(work); }
        else _snapshot = new PathSnapshot(_cells, _dist);
    }

    /// <summary>Adds the keys of the zones whose published cells or distances changed since the last call.</summary>
    public void TakeChangedZones(List<long> into)
    {
        into.AddRange(_changed);
        _changed.Clear();
    }

    private bool CopyCells()
    {
        if (_dirty.Count == 0) return false;
        var cells = new Dictionary<long, byte[]>(_cells);
        foreach (long key in _dirty)
        {
            if (_zones.TryGetValue(key, out byte[] zone)) cells[key] = (byte[])zone.Clone();
            else cells.Remove(key);
            // A cell reaches 31.875 m, never past the next zone, so the change moves the planes
            // of this zone and its eight neighbours only.
            Unkey(key, out int gx, out int gz);
            for (int j = -1; j <= 1; j++)
                for (int i = -1; i <= 1; i++)
                    _pending.Add(Key(gx + i, gz + j));
        }
        _changed.UnionWith(_dirty);
        _dirty.Clear();
        _cells = cells;
        return true;
    }

    /// <summary>The zones whose planes are behind, with the published cells to compute them from; null when none are.</summary>
    public DistanceWork TakeDistanceWork() => _pending.Count == 0 ? null : new DistanceWork(new List<long>(_pending), _cells);

    /// <summary>
    /// Takes finished planes and publishes them. A plane is kept only when the cells of its zone
    /// and neighbours are still those it was computed from; otherwise a newer change has put the
    /// zone back in line, and its plane waits for that.
    /// </summary>
    public void Apply(DistanceWork work)
    {
        var dist = new Dictionary<long, byte[]>(_dist);
        foreach (var pair in work.Planes)
        {
            long key = pair.Key;
            if (!SameAround(key, work.Cells)) continue;
            _pending.Remove(key);
            dist.TryGetValue(key, out byte[] old);
            if (old == pair.Value || (old != null && pair.Value != null && old.AsSpan().SequenceEqual(pair.Value))) continue;
            if (pair.Value == null) dist.Remove(key);
            else dist[key] = pair.Value;
            _changed.Add(key);
        }
        _dist = dist;
        _snapshot = new PathSnapshot(_cells, _dist);
    }

    private bool SameAround(long key, Dictionary<long, byte[]> cells)
    {
        Unkey(key, out int gx, out int gz);
        for (int j = -1; j <= 1; j++)
            for (int i = -1; i <= 1; i++)
            {
                long k = Key(gx + i, gz + j);
                cells.TryGetValue(k, out byte[] then);
                _cells.TryGetValue(k, out byte[] now);
                if (then != now) return false;
            }
        return true;
    }
}

/// <summary>
/// The distance planes of some zones, computed from published cells on any thread: per zone three
/// 64 x 64 planes (dirt, cultivated, paved) of the distance from each cell to the nearest cell of
/// that kind, 0 on the kind itself, 0.125 m a step and capped at 255 (31.875 m). A zone with
/// nothing within the cap gets null.
/// </summary>
internal sealed class DistanceWork
{
    private const int W = 128, M = 32;   // the window: the zone with a 32-cell margin, past the cap
    private static readonly byte[] Kinds = { (byte)PathKind.Dirt, (byte)PathKind.Cultivated, (byte)PathKind.Paved };

    public readonly List<long> Keys;
    public readonly Dictionary<long, byte[]> Cells;
    public readonly Dictionary<long, byte[]> Planes = new Dictionary<long, byte[]>();
    public volatile bool Done;
    public string Error;

    public DistanceWork(List<long> keys, Dictionary<long, byte[]> cells)
    {
        Keys = keys;
        Cells = cells;
    }

    public void Run()
    {
        var win = new byte[W * W];
        var g = new int[W * W];
        var f = new int[W];
        var v = new int[W];
        var zz = new float[W + 1];
        foreach (long key in Keys)
        {
            PathGrid.Unkey(key, out int gx, out int gz);
            Array.Clear(win, 0, win.Length);
            int seen = 0;   // a bit for each kind in the window
            for (int j = -1; j <= 1; j++)
                for (int i = -1; i <= 1; i++)
                {
                    if (!Cells.TryGetValue(PathGrid.Key(gx + i, gz + j), out byte[] zone)) continue;
                    for (int fz = 0; fz < 64; fz++)
                    {
                        int wz = j * 64 + fz + M;
                        if (wz < 0 || wz >= W) continue;
                        for (int fx = 0; fx < 64; fx++)
                        {
                            int wx = i * 64 + fx + M;
                            if (wx < 0 || wx >= W) continue;
                            win[wz * W + wx] = zone[fz * 64 + fx];
                            seen |= 1 << zone[fz * 64 + fx];
                        }
                    }
                }
            var plane = new byte[3 * 4096];
            bool near = false;
            for (int k = 0; k < 3; k++)
            {
                if ((seen & (1 << Kinds[k])) != 0) near |= Field(win, Kinds[k], plane, k * 4096, g, f, v, zz);
                else Array.Fill(plane, (byte)255, k * 4096, 4096);
            }
            Planes[key] = near ? plane : null;
        }
    }

    /// <summary>
    /// An exact Euclidean distance transform of one kind over the window: the distance along each
    /// column first, then the lower envelope of parabolas along each row (Felzenszwalb and
    /// Huttenlocher). Gives whether any sample of the zone is under the cap.
    /// </summary>
    private static bool Field(byte[] win, byte kind, byte[] plane, int offset, int[] g, int[] f, int[] v, float[] zz)
    {
        // Column distances stop at 64: anything that far is past the cap whatever the row gives.
        for (int x = 0; x < W; x++)
        {
            int run = 64;
            for (int z = 0; z < W; z++)
            {
                run = win[z * W + x] == kind ? 0 : Math.Min(run + 1, 64);
                g[z * W + x] = run;
            }
            run = 64;
            for (int z = W - 1; z >= 0; z--)
            {
                run = win[z * W + x] == kind ? 0 : Math.Min(run + 1, 64);
                if (run < g[z * W + x]) g[z * W + x] = run;
            }
        }
        bool near = false;
        for (int z = M; z < M + 64; z++)
        {
            for (int x = 0; x < W; x++) f[x] = g[z * W + x] * g[z * W + x];
            int k = 0;
            v[0] = 0; zz[0] = float.NegativeInfinity; zz[1] = float.PositiveInfinity;
            for (int q = 1; q < W; q++)
            {
                float s;
                while ((s = ((f[q] + q * q) - (f[v[k]] + v[k] * v[k])) / (2f * (q - v[k]))) <= zz[k]) k--;
                k++;
                v[k] = q; zz[k] = s; zz[k + 1] = float.PositiveInfinity;
            }
            k = 0;
            for (int q = M; q < M + 64; q++)
            {
                while (zz[k + 1] < q) k++;
                int dx = q - v[k];
                int b = (int)(Math.Sqrt(dx * dx + f[v[k]]) * 8.0 + 0.5);
                if (b < 255) near = true;
                plane[offset + (z - M) * 64 + (q - M)] = (byte)Math.Min(b, 255);
            }
        }
        return near;
    }
}
