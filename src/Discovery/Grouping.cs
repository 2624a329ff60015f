using System;
using System.Collections.Generic;

namespace PeldeBex.Cartographer.Discovery {
  /// <summary>
  /// One mark on the map standing for the marks that were too close together to be told
  /// apart, such as a fortress's crypts and torches. It takes the kind most of its members
  /// are; a mark alone is a group of one.
  /// </summary>
  sealed class Group {
    public Kind Kind;
    public float X;
    public float Y;
    public bool Dim;
    public readonly List<Marker> Members = new List<Marker>();
    /// <summary>
    /// One slot per Kind, indexed by the enum's value, so its length follows Kinds.Count.
    /// </summary>
    public readonly int[] PerKind = new int[Kinds.Count];

    public string Describe() {
      int kinds = 0;
      foreach (var c in PerKind)
        if (c > 0)
          kinds++;
      // With one kind only, the short wording is used, such as "Copper deposits (3)". A mixed
      // group lists each kind, so Copper 3 and Tin 1 give "Copper deposits (3), Tin".
      if (kinds <= 1)
        return Kinds.Hover(Kind, Members.Count);
      var order = new List<int>();
      for (int i = 0; i < PerKind.Length; i++)
        if (PerKind[i] > 0)
          order.Add(i);
      // The most numerous first, then in the kinds' own order so the line is stable.
      order.Sort((a, b) => PerKind[b] != PerKind[a]
        ? PerKind[b].CompareTo(PerKind[a])
        : a.CompareTo(b));
      var sb = new System.Text.StringBuilder();
      foreach (int i in order) {
        if (sb.Length > 0)
          sb.Append(", ");
        sb.Append(Kinds.Hover((Kind)i, PerKind[i]));
      }
      return sb.ToString();
    }
  }

  /// <summary>
  /// Merges the marks that fall within a radius of one another on screen into groups, each
  /// mark joining the nearest group already started within reach.
  ///
  /// Pure over coordinates in and groups out, so the behaviour the player sees can be tested
  /// without a map.
  /// </summary>
  static class Grouping {
    /// <summary>
    /// The cells the grid is built in, kept between ticks so the rebuild a pan forces does not
    /// allocate a dictionary and a list per cell every time. The groups themselves are reused
    /// too, their member lists cleared and refilled.
    /// </summary>
    static readonly Dictionary<long, List<Group>> Cells = new Dictionary<long, List<Group>>();
    static readonly Stack<List<Group>> FreeLists = new Stack<List<Group>>();
    static readonly Stack<Group> FreeGroups = new Stack<Group>();

    public static List<Group> Build(IList<Marker> markers, IList<float> xs, IList<float> ys,
                                    float radius, List<Group> reuse = null) {
      // The groups from the last call are recycled first, so anything still holding one sees it
      // emptied and reused.
      var groups = reuse ?? new List<Group>();
      foreach (var g in groups)
        Recycle(g);
      groups.Clear();

      // A grid instead of comparing every pair: the dungeon and deposit maps can put hundreds
      // of marks on screen at once, and this runs every time the map moves.
      var cells = Cells;
      foreach (var list in cells.Values) {
        list.Clear();
        FreeLists.Push(list);
      }
      cells.Clear();
      // Cells are as wide as the radius, so any group within reach has its first member in the
      // same cell or in one of the eight around it.
      float cell = radius;

      for (int n = 0; n < markers.Count; n++) {
        var m = markers[n];
        float x = xs[n];
        float y = ys[n];
        int cx = (int)Math.Floor(x / cell);
        int cy = (int)Math.Floor(y / cell);

        Group g = null;
        float bestD2 = radius * radius;
        for (int dy = -1; dy <= 1; dy++)
          for (int dx = -1; dx <= 1; dx++) {
            List<Group> held;
            if (!cells.TryGetValue(Key(cx + dx, cy + dy), out held))
              continue;
            foreach (var c in held) {
              float ddx = c.X - x;
              float ddy = c.Y - y;
              float d2 = ddx * ddx + ddy * ddy;
              // A tie in distance goes to the group checked later.
              if (d2 <= bestD2) {
                bestD2 = d2;
                g = c;
              }
            }
          }

        if (g == null) {
          g = FreeGroups.Count > 0 ? FreeGroups.Pop() : new Group();
          g.Kind = m.Kind;
          // A group stays at its first member's position; later members do not move it, so the
          // result depends on the order of the input.
          g.X = x;
          g.Y = y;
          // Starts dimmed; any member that is not dimmed clears it below.
          g.Dim = true;
          groups.Add(g);
          List<Group> held;
          long key = Key(cx, cy);
          if (!cells.TryGetValue(key, out held))
            cells[key] = held = FreeLists.Count > 0 ? FreeLists.Pop() : new List<Group>();
          held.Add(g);
        }

        g.Members.Add(m);
        g.PerKind[(int)m.Kind]++;
        if (!m.Dim)
          g.Dim = false;
      }

      // The kind with the most members. A tie keeps the first member's kind, or else goes to
      // the lower numeral, so the same map always says the same thing.
      foreach (var g in groups) {
        int kind = (int)g.Kind;
        for (int k = 0; k < g.PerKind.Length; k++)
          if (g.PerKind[k] > g.PerKind[kind])
            kind = k;
        g.Kind = (Kind)kind;
      }
      return groups;
    }

    static long Key(int x, int y) {
      // x fills the high 32 bits and y the low 32, so every cell pair gets its own key: Key(1, 2)
      // is 0x0000000100000002 and Key(-1, 0) is 0xFFFFFFFF00000000.
      return ((long)x << 32) ^ (uint)y;
    }

    // The lists come back to be cleared and counted again; the groups go back whole so a
    // twitching cloud of markers allocates nothing once it has seen its own size.
    static void Recycle(Group g) {
      g.Members.Clear();
      Array.Clear(g.PerKind, 0, g.PerKind.Length);
      g.Dim = false;
      FreeGroups.Push(g);
    }
  }
}
