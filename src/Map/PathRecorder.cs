using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;
using UnityEngine;
using PeldeBex.Core;
using PeldeBex.Cartographer.Discovery;

namespace PeldeBex.Cartographer.Map;

/// <summary>
/// Records the ground the player has seen painted - dirt paths, cultivated fields, paving - into
/// the grid, keeps it in a file beside the markers and has the distance planes computed off the
/// main thread.
/// </summary>
internal sealed class PathRecorder
{
    private readonly HashSet<long> _scanZones = new HashSet<long>();
    private int _savedVersion;
    private float _saveAt = -1f;
    private DistanceWork _work;
    private bool _warned;

    public PathGrid Grid { get; } = new PathGrid();
    public string FilePath { get; private set; }
    public string LoadedCounts { get; private set; } = "0 0 0";
    public string LastLoadNote { get; private set; } = "No paths yet.";
    public double LastScanMs { get; private set; }
    public int LastScanCells { get; private set; }
    public int LastScanZones { get; private set; }
    public int DistancesAppliedFrame { get; private set; }

    public void Load(string markerPath, string stamp)
    {
        FilePath = (markerPath.EndsWith(".markers", StringComparison.Ordinal) ? markerPath.Substring(0, markerPath.Length - 8) : markerPath) + ".paths";
        Grid.Clear();
        FileStatus got = MarkerFile.Load(FilePath, stamp, text => TryParse(text, Grid, out string why) ? null : why, out string detail, out string aside);
        // A failed parse may have set some cells before the bad line.
        if (got != FileStatus.Ok) Grid.Clear();
        Grid.Count(out int d, out int p, out int f);
        LoadedCounts = d + " " + p + " " + f;
        if (got == FileStatus.Corrupt)
        {
            LastLoadNote = "The path file was damaged (" + detail + ")" + (aside != null ? " and was moved to " + aside : "") + ". Starting with no paths.";
            Log.Warning(LastLoadNote);
        }
        else
            LastLoadNote = got == FileStatus.Ok ? "Loaded " + (d + p + f) + " path cells." : "No paths yet.";
        // What was just loaded counts as saved. The planes are left to the background, since a
        // well-walked world has hundreds of zones.
        _savedVersion = Grid.Version;
        _saveAt = -1f;
        Grid.PublishCells();
    }

    /// <summary>Writes what is pending and empties the grid, for drawing too.</summary>
    public void Unload()
    {
        if (FilePath != null && Grid.Version != _savedVersion) SaveNow();
        FilePath = null;
        LoadedCounts = "0 0 0";
        Grid.Clear();
        Grid.Publish();
        _savedVersion = Grid.Version;
    }

    /// <summary>
    /// Cells within the radius and on explored map take the paint under them; where the paint is
    /// gone the cell is cleared, since that too is what the player saw. Cells where no terrain is
    /// loaded are left as they were.
    /// </summary>
    public void Scan(Minimap mm, Vector3 pos, float radius)
    {
        if (mm == null) return;
        Stopwatch watch = Stopwatch.StartNew();
        int r = Mathf.CeilToInt(radius), cells = 0;
        int cx = Mathf.RoundToInt(pos.x), cz = Mathf.RoundToInt(pos.z);
        int before = Grid.Version;
        _scanZones.Clear();
        for (int z = cz - r; z <= cz + r; z++)
            for (int x = cx - r; x <= cx + r; x++)
            {
                float dx = x - pos.x, dz = z - pos.z;
                if (dx * dx + dz * dz > radius * radius) continue;
                var at = new Vector3(x, pos.y, z);
                if (!mm.IsExplored(at)) continue;
                Heightmap hm = Heightmap.FindHeightmap(at);
                if (hm == null) continue;
                Grid.Set(x, z, Paint(hm.GetPaintMask(at)));
                cells++;
                _scanZones.Add(PathGrid.Key(x >> 6, z >> 6));
            }
        if (Grid.Version != before) Grid.PublishCells();
        LastScanCells = cells;
        LastScanZones = _scanZones.Count;
        LastScanMs = watch.Elapsed.TotalMilliseconds;
    }

    /// <summary>The strongest channel decides when it reaches one half; below that the ground is unpainted.</summary>
    private static PathKind Paint(Color c)
    {
        if (c.r >= 0.5f && c.r >= c.g && c.r >= c.b) return PathKind.Dirt;
        if (c.g >= 0.5f && c.g >= c.b) return PathKind.Cultivated;
        return c.b >= 0.5f ? PathKind.Paved : PathKind.None;
    }

    /// <summary>Main thread, each frame: publishes finished planes and starts the next batch.</summary>
    public void Pump()
    {
        DistanceWork work = _work;
        if (work != null && work.Done)
        {
            _work = null;
            if (work.Error == null)
            {
                Grid.Apply(work);
                DistancesAppliedFrame = Time.frameCount;
            }
            else if (!_warned)
            {
                _warned = true;
                Log.Warning("Computing the path distances failed: " + work.Error);
            }
        }
        if (_work != null) return;
        work = Grid.TakeDistanceWork();
        if (work == null) return;
        _work = work;
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try { work.Run(); }
            catch (Exception e) { work.Error = e.ToString(); }
            work.Done = true;
        });
    }

    /// <summary>The first unsaved change schedules a write 2 s later; later ones do not push it back.</summary>
    public void SaveIfDue(float now)
    {
        if (FilePath == null || Grid.Version == _savedVersion) return;
        if (_saveAt < 0f) _saveAt = now + 2f;
        if (now >= _saveAt) SaveNow();
    }

    public void SaveNow()
    {
        _saveAt = -1f;
        if (FilePath == null) return;
        int version = Grid.Version;
        string why = MarkerFile.Save(FilePath, Serialize(Grid));
        if (why != null) { Log.Warning("Could not save the paths: " + why); return; }
        _savedVersion = version;
    }

    /// <summary>
    /// A header, one line a zone holding cells - z, its two zone indices and its 4096 cells at two
    /// bits each (1024 bytes in base64) - and an end line with the zone count.
    /// </summary>
    internal static string Serialize(PathGrid grid)
    {
        var sb = new StringBuilder();
        sb.Append(MarkerFile.Header).Append(" paths ").Append(MarkerFile.Version.ToString(CultureInfo.InvariantCulture)).Append('\n');
        var packed = new byte[1024];
        foreach (var pair in grid.Zones)
        {
            Array.Clear(packed, 0, packed.Length);
            for (int i = 0; i < 4096; i++) packed[i >> 2] |= (byte)(pair.Value[i] << ((i & 3) * 2));
            PathGrid.Unkey(pair.Key, out int gx, out int gz);
            sb.Append("z\t").Append(gx.ToString(CultureInfo.InvariantCulture)).Append('\t')
                .Append(gz.ToString(CultureInfo.InvariantCulture)).Append('\t')
                .Append(Convert.ToBase64String(packed)).Append('\n');
        }
        sb.Append("end ").Append(grid.Zones.Count.ToString(CultureInfo.InvariantCulture)).Append('\n');
        return sb.ToString();
    }

    internal static bool TryParse(string text, PathGrid into, out string error)
    {
        error = null;
        var lines = text.Replace("\r\n", "\n").Split('\n');
        if (lines.Length < 2 || lines[0] != MarkerFile.Header + " paths " + MarkerFile.Version.ToString(CultureInfo.InvariantCulture))
        {
            error = "The first line is not a Cartographer path header.";
            return false;
        }
        var seen = new HashSet<long>();
        bool closed = false;
        for (int n = 1; n < lines.Length; n++)
        {
            string line = lines[n];
            if (line.Length == 0 && (closed || n == lines.Length - 1)) continue;
            if (closed)
            {
                error = "Text after the end line (line " + (n + 1) + ").";
                return false;
            }
            if (line.StartsWith("end ", StringComparison.Ordinal))
            {
                if (!int.TryParse(line.Substring(4), NumberStyles.None, CultureInfo.InvariantCulture, out int said) || said != seen.Count)
                {
                    error = "The end line says " + line.Substring(4) + " zones, the file has " + seen.Count + ".";
                    return false;
                }
                closed = true;
                continue;
            }
            var f = line.Split('\t');
            byte[] packed = null;
            int gx = 0, gz = 0;
            // Zones stay within 4096 of the centre (262 km), so no cell coordinate overflows.
            bool ok = f.Length == 4 && f[0] == "z"
                && int.TryParse(f[1], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out gx) && Math.Abs(gx) <= 4096
                && int.TryParse(f[2], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out gz) && Math.Abs(gz) <= 4096;
            if (ok)
            {
                try { packed = Convert.FromBase64String(f[3]); }
                catch (FormatException) { ok = false; }
            }
            if (!ok || packed.Length != 1024 || !seen.Add(PathGrid.Key(gx, gz)))
            {
                error = "Line " + (n + 1) + " is not a path zone.";
                return false;
            }
            for (int i = 0; i < 4096; i++)
                into.Set(gx * 64 + (i & 63), gz * 64 + (i >> 6), (PathKind)((packed[i >> 2] >> ((i & 3) * 2)) & 3));
        }
        if (!closed)
        {
            error = "The file has no end line; it was cut short.";
            return false;
        }
        return true;
    }
}
