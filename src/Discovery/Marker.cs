using System;
using System.Collections.Generic;

namespace PeldeBex.Cartographer.Discovery {
  /// <summary>
  /// One marker: what it stands for, where it is, whether it is drawn dimmed, and how many
  /// times in a row it was found missing.
  /// </summary>
  sealed class Marker {
    public Kind Kind;
    public float X;
    public float Z;
    public bool Dim;
    /// <summary>
    /// Counts absences in a row; any sighting sets it back to zero.
    /// </summary>
    public int Missed;
  }

  /// <summary>
  /// The confirmed markers of one world, with a count per kind. Two markers of one kind
  /// closer than the same-spot distance are one marker.
  /// </summary>
  sealed class MarkerSet {
    /// <summary>Same-spot tolerance in metres. Cluster rocks and torch grids sit 2-3 m apart.</summary>
    public const float SameSpot = 4f;
    /// <summary>A marker must be seen this many times absent before it is thrown away.</summary>
    public const int MissesToRemove = 3;

    /// <summary> Bumps on every add, remove or empty, so a map knows to redraw. </summary>
    public int Version { get; private set; }

    readonly List<Marker> _all = new List<Marker>();
    readonly int[] _counts = new int[Kinds.Count];

    public IList<Marker> All { get { return _all; } }
    public int Count { get { return _all.Count; } }
    public int CountOf(Kind k) { return _counts[(int)k]; }

    public Marker Find(Kind k, float x, float z) {
      for (int i = 0; i < _all.Count; i++) {
        var m = _all[i];
        if (m.Kind != k)
          continue;
        float dx = m.X - x;
        float dz = m.Z - z;
        // Compared squared and strictly: two Iron marks 3 m apart are one, and 4 m apart are two.
        // Only markers of the same kind are checked.
        if (dx * dx + dz * dz < SameSpot * SameSpot)
          return m;
      }
      return null;
    }

    public bool Add(Kind k, float x, float z, bool dim = false) {
      var found = Find(k, x, z);
      if (found != null) {
        // A repeat sighting keeps the stored position and dim flag and leaves Version unchanged.
        found.Missed = 0;
        return false;
      }
      _all.Add(new Marker { Kind = k, X = x, Z = z, Dim = dim });
      _counts[(int)k]++;
      Version++;
      return true;
    }

    public bool Remove(Marker m) {
      if (!_all.Remove(m))
        return false;
      _counts[(int)m.Kind]--;
      Version++;
      return true;
    }

    public void SetDim(Marker m, bool dim) {
      if (m.Dim == dim)
        return;
      m.Dim = dim;
      Version++;
    }

    public void Clear() {
      _all.Clear();
      Array.Clear(_counts, 0, _counts.Length);
      Version++;
    }

    /// <summary>
    /// A track past its marker says whether the thing is still there. Result: is it gone.
    /// </summary>
    public bool Judge(Marker m, bool present) {
      if (present) {
        m.Missed = 0;
        return false;
      }
      m.Missed++;
      // Three absences in a row remove it. Absent, absent, present, absent leaves Missed at 1.
      if (m.Missed < MissesToRemove)
        return false;
      Remove(m);
      return true;
    }
  }
}
