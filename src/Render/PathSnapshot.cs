using System;
using System.Collections.Generic;
using PeldeBex.Cartographer.Map;

namespace PeldeBex.Cartographer.Render
{
    /// <summary>
    /// An immutable view of player-made terrain at one instant: its dirt, cultivated and
    /// paved zones, and the distance to each.  The styles read this instead of a live
    /// singleton, so the same snapshot gives every pixel of a render the same paths.
    /// </summary>
    internal sealed class PathSnapshot
    {
        /// <summary>
        /// Both tables are empty, so Touches is always false, At always gives None and every
        /// distance reads as the 31.875 m maximum.
        /// </summary>
        public static readonly PathSnapshot Empty = new PathSnapshot(
            new Dictionary<long, byte[]>(), new Dictionary<long, byte[]>());

        private readonly Dictionary<long, byte[]> _zones;   // kind, one byte per cell
        private readonly Dictionary<long, byte[]> _dist;    // the nearest path edge, three kinds

        public PathSnapshot(Dictionary<long, byte[]> zones, Dictionary<long, byte[]> dist)
        {
            _zones = zones;
            _dist = dist;
        }

        public int ZoneCount { get { return _zones.Count; } }

        /// <summary>
        /// Does a distance zone lie within reach of this rectangle?  Callers skip the paths
        /// entirely when it says no.
        /// </summary>
        public bool Touches(float x0, float z0, float x1, float z1)
        {
            if (_dist.Count == 0) return false;
            // The rectangle is padded (31 below, 33 above) before bucketing into 64-unit zones, so
            // a zone just past its edge still counts; x0 = 0 gives i0 = floor(31/64) = 0, and x1 =
            // 32 gives i1 = floor(65/64) = 1.
            int i0 = (int)Math.Floor((x0 + 31f) / 64f);
            int i1 = (int)Math.Floor((x1 + 33f) / 64f);
            int j0 = (int)Math.Floor((z0 + 31f) / 64f);
            int j1 = (int)Math.Floor((z1 + 33f) / 64f);
            // Cheaper to walk whichever is smaller — the rectangle's zones, or the stored ones.
            if ((long)(i1 - i0 + 1) * (j1 - j0 + 1) > _dist.Count * 4L)
            {
                foreach (long key in _dist.Keys)
                {
                    int i, j;
                    PathGrid.Unkey(key, out i, out j);
                    if (i >= i0 && i <= i1 && j >= j0 && j <= j1) return true;
                }
                return false;
            }
            for (int z = j0; z <= j1; z++)
                for (int x = i0; x <= i1; x++)
                    if (_dist.ContainsKey(PathGrid.Key(x, z))) return true;
            return false;
        }

        /// <summary>
        /// The path kind at a grid vertex, read through the caller's cursor so consecutive
        /// lookups in one zone reuse it.
        /// </summary>
        public PathKind At(int vx, int vz, ref PathCursor cache)
        {
            int gx, gz, fx, fz;
            PathGrid.Split(vx, vz, out gx, out gz, out fx, out fz);
            long key = PathGrid.Key(gx, gz);
            // A missing zone is cached as null too, so repeated misses in one zone skip the
            // dictionary.
            if (!cache.Valid || cache.Key != key)
            {
                byte[] c;
                _zones.TryGetValue(key, out c);
                cache.Key = key;
                cache.Zone = c;
                cache.Valid = true;
            }
            return cache.Zone != null ? PathGrid.Read(cache.Zone, fx, fz) : PathKind.None;
        }

        /// <summary>
        /// How far (in metres) this query point is from the nearest dirt, cultivated and
        /// paved edge, bilinearly interpolated between the four surrounding samples.
        /// </summary>
        public void Distance(float wx, float wz, ref PathCursor cache, out float dirt, out float cultivated, out float paved)
        {
            // Floor rather than a cast keeps negative coordinates on the lower sample: wx = -0.25
            // gives i0 = -1 and fx = 0.75.
            int i0 = (int)Math.Floor(wx), j0 = (int)Math.Floor(wz);
            float fx = wx - i0, fz = wz - j0;
            dirt = cultivated = paved = 0f;
            for (int c = 0; c < 4; c++)
            {
                // Corner c = 0..3 is (0,0), (1,0), (0,1), (1,1); the four weights always sum to 1.
                int dx = c & 1, dz = c >> 1;
                float w = (dx == 1 ? fx : 1f - fx) * (dz == 1 ? fz : 1f - fz);
                float d1, d2, d3;
                DistAt(i0 + dx, j0 + dz, ref cache, out d1, out d2, out d3);
                dirt += d1 * w; cultivated += d2 * w; paved += d3 * w;
            }
        }

        /// <summary>One sample of the distance field — outside every zone, the farthest it stores.</summary>
        private void DistAt(int vx, int vz, ref PathCursor cache, out float d1, out float d2, out float d3)
        {
            int gx, gz, fx, fz;
            PathGrid.Split(vx, vz, out gx, out gz, out fx, out fz);
            long key = PathGrid.Key(gx, gz);
            if (!cache.DValid || cache.DKey != key)
            {
                byte[] c;
                _dist.TryGetValue(key, out c);
                cache.DKey = key;
                cache.DZone = c;
                cache.DValid = true;
            }
            byte[] zone = cache.DZone;
            // 31.875 is 255 × 0.125, the largest value a stored byte can give.
            if (zone == null) { d1 = d2 = d3 = 31.875f; return; }
            // Three 64 × 64 byte planes (dirt, cultivated, paved), 4096 bytes each; a byte of 40
            // reads as 5 m.
            int o = fz * 64 + fx, stride = 4096;
            d1 = zone[o] * 0.125f;
            d2 = zone[stride + o] * 0.125f;
            d3 = zone[2 * stride + o] * 0.125f;
        }
    }
}
