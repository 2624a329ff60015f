using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace PeldeBex.Cartographer.Discovery {
  /// <summary>
  /// The marker lists as text, one per world. Built and checked without Unity so the format a
  /// player carries between computers is exercised by the tests, not only by a load and a save
  /// during a session; only the reading and the writing of the file itself need Unity and live
  /// in the discovery, which hands the text over.
  ///
  /// Positions are written in full, not rounded: a deposit read back one unit away from where it
  /// was set would be declared gone again within a minute, and the markers the player added by
  /// hand are the ones whose positions they cannot check.
  /// </summary>
  static class MarkerFile {
    public const string Header = "PeldeBex.Cartographer";
    /// <summary>
    /// A bumped version fails the header check of every older file, which Load then moves aside as
    /// corrupt.
    /// </summary>
    public const int Version = 1;  // bump when the layout changes
    // Large enough for every marker the search allows for, small enough that a file that is not
    // a marker list cannot be made to eat memory just by existing.
    public const long MaxBytes = 8 * 1024 * 1024;

    public static string SerializeMarkers(System.Collections.Generic.IList<Marker> markers) {
      var sb = new StringBuilder();
      sb.Append(Header).Append(" markers ").Append(Version.ToString(CultureInfo.InvariantCulture)).Append('\n');
      foreach (var m in markers) {
        // One line per marker with tab-separated fields: m, the kind name, X, Z, then 1 if dimmed,
        // as in m, Iron, -1234.5, 678.25, 0.
        sb.Append("m\t")
          .Append(m.Kind.ToString()).Append('\t')
          .Append(F(m.X)).Append('\t')
          .Append(F(m.Z)).Append('\t')
          .Append(m.Dim ? '1' : '0')
          .Append('\n');
      }
      sb.Append("end ").Append(markers.Count.ToString(CultureInfo.InvariantCulture)).Append('\n');
      return sb.ToString();
    }

    public static bool TryParseMarkers(string text, MarkerSet into, out string error) {
      error = null;
      // Cleared first; on a false return it keeps the markers read before the bad line.
      into.Clear();
      if (text == null) {
        error = "No text.";
        return false;
      }
      var lines = text.Replace("\r\n", "\n").Split('\n');
      if (lines.Length < 2 || lines[0] != Header + " markers " + Version.ToString(CultureInfo.InvariantCulture)) {
        error = "The first line is not a Cartographer marker header.";
        return false;
      }
      int count = 0;
      bool closed = false;
      for (int n = 1; n < lines.Length; n++) {
        var line = lines[n];
        // The newline after the end line leaves one empty last entry, which is skipped here. A
        // blank line anywhere before the end line fails as not a marker.
        if (line.Length == 0 && (closed || n == lines.Length - 1))
          continue;
        if (closed) {
          error = "Text after the end line (line " + (n + 1) + ").";
          return false;
        }
        if (line.StartsWith("end ", StringComparison.Ordinal)) {
          int said;
          // NumberStyles.None takes digits only, so a sign, a space or a separator fails the
          // count.
          if (!int.TryParse(line.Substring(4), NumberStyles.None, CultureInfo.InvariantCulture, out said)
              || said != count) {
            error = "The end line says " + line.Substring(4) + " markers, the file has " + count + ".";
            return false;
          }
          closed = true;
          continue;
        }
        var f = line.Split('\t');
        Kind kind;
        float x, z;
        if (f.Length != 5 || f[0] != "m" || !Kinds.TryParse(f[1], out kind)
            || !TryF(f[2], out x) || !TryF(f[3], out z) || (f[4] != "0" && f[4] != "1")) {
          error = "Line " + (n + 1) + " is not a marker.";
          return false;
        }
        into.Add(kind, x, z, f[4] == "1");
        // Counts lines, not markers kept: two lines that Add merges into one still count as two,
        // which matches the end line.
        count++;
      }
      if (!closed) {
        // Without the closing line a file cut short cannot be told from one that was wanted.
        error = "The file has no end line; it was cut short.";
        return false;
      }
      return true;
    }

    public static string SerializeLegend(bool layerShown, bool[] hidden) {
      var sb = new StringBuilder();
      sb.Append(Header).Append(" legend ").Append(Version.ToString(CultureInfo.InvariantCulture)).Append('\n');
      sb.Append("layer ").Append(layerShown ? '1' : '0').Append('\n');
      int count = 0;
      for (int i = 0; i < hidden.Length; i++) {
        if (!hidden[i])
          continue;
        sb.Append("hide\t").Append(((Kind)i).ToString()).Append('\n');
        count++;
      }
      sb.Append("end ").Append(count.ToString(CultureInfo.InvariantCulture)).Append('\n');
      return sb.ToString();
    }

    public static bool TryParseLegend(string text, out bool layerShown, bool[] hidden, out string error) {
      layerShown = true;
      error = null;
      // Cleared and defaulted before any check, so a failed parse can leave some kinds hidden and
      // the layer switch already read.
      Array.Clear(hidden, 0, hidden.Length);
      if (text == null) {
        error = "No text.";
        return false;
      }
      var lines = text.Replace("\r\n", "\n").Split('\n');
      // The shortest legend is three lines: the header, the layer switch and the end line.
      if (lines.Length < 3 || lines[0] != Header + " legend " + Version.ToString(CultureInfo.InvariantCulture)) {
        error = "The first line is not a Cartographer legend header.";
        return false;
      }
      if (lines[1] != "layer 1" && lines[1] != "layer 0") {
        error = "The second line is not the layer switch.";
        return false;
      }
      layerShown = lines[1] == "layer 1";
      int count = 0;
      bool closed = false;
      for (int n = 2; n < lines.Length; n++) {
        var line = lines[n];
        if (line.Length == 0 && (closed || n == lines.Length - 1))
          continue;
        if (closed) {
          error = "Text after the end line.";
          return false;
        }
        if (line.StartsWith("end ", StringComparison.Ordinal)) {
          int said;
          if (!int.TryParse(line.Substring(4), NumberStyles.None, CultureInfo.InvariantCulture, out said) || said != count) {
            error = "The end line count is wrong.";
            return false;
          }
          closed = true;
          continue;
        }
        var f = line.Split('\t');
        Kind kind;
        if (f.Length != 2 || f[0] != "hide" || !Kinds.TryParse(f[1], out kind)) {
          error = "Line " + (n + 1) + " is not a hidden kind.";
          return false;
        }
        // A kind listed twice is counted twice, so the end line must count lines, not kinds.
        hidden[(int)kind] = true;
        count++;
      }
      if (!closed) {
        error = "The file has no end line; it was cut short.";
        return false;
      }
      return true;
    }

    /// <summary>
    /// Reads a text file the way the discovery keeps its own: a missing file is not an error,
    /// a corrupt one is moved aside under <paramref name="stamp"/> and nothing blocks.
    /// </summary>
    public static FileStatus Load(string path, string stamp, Func<string, string> parse, out string error, out string movedTo) {
      error = null;
      movedTo = null;
      try {
        if (!File.Exists(path))
          return FileStatus.Missing;
        string text = null;
        // The size is checked before reading, so an oversized file is never loaded into memory.
        if (new FileInfo(path).Length > MaxBytes)
          error = "The file is far larger than any marker list.";
        else
          text = File.ReadAllText(path, new UTF8Encoding(false));
        if (error == null) {
          // parse returns null for a good text, and otherwise the reason it was refused.
          error = parse(text);
          if (error == null)
            return FileStatus.Ok;
        }
        // Out of the way, named so the same broken file is not copied again every day.
        string aside = path + ".bad-" + stamp;
        try {
          // File.Move throws when the target name already exists; the file then stays put and the
          // reason is added to the error.
          File.Move(path, aside);
          movedTo = aside;
        } catch (Exception e) {
          error = error + " (It could not be moved aside: " + e.Message + ")";
        }
        return FileStatus.Corrupt;
      } catch (Exception e) {
        error = e.Message;
        return FileStatus.Corrupt;
      }
    }

    /// <summary>Written beside the file and swapped in, so a crash mid-write leaves the old copy.</summary>
    public static string Save(string path, string text) {
      string tmp = path + ".tmp";
      try {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(tmp, text, new UTF8Encoding(false));
        if (File.Exists(path))
          File.Replace(tmp, path, null);
        else
          File.Move(tmp, path);
        // Null means saved; otherwise the return value is the error message.
        return null;
      } catch (Exception e) {
        try {
          if (File.Exists(tmp))
            File.Delete(tmp);
        } catch (Exception) {}
        return e.Message;
      }
    }

    static string F(float v) {
      // "R" writes text that parses back to the same float, so positions survive a round trip.
      return v.ToString("R", CultureInfo.InvariantCulture);
    }

    static bool TryF(string s, out float v) {
      return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)
        && !float.IsNaN(v) && !float.IsInfinity(v) && Math.Abs(v) < 100000f;
    }

    public static string Safe(string s) {
      if (string.IsNullOrEmpty(s))
        return "unnamed";
      var sb = new StringBuilder(s.Length);
      foreach (char c in s)
        sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
      return sb.ToString();
    }
  }
}
