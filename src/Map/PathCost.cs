/*
 * Accumulates timings in milliseconds. Main-thread costs are grouped per Unity frame, keeping a
 * total, the worst single frame and a frame count. Per-tile costs are split by whether paths were
 * drawn, and TileSummary averages them. Only the tile figures are guarded by Gate.
 */
using UnityEngine;

namespace PeldeBex.Cartographer.Map;

internal static class PathCost
{
    public static double MainMaxMs { get; private set; }
    public static double MainTotalMs { get; private set; }
    public static int MainFrames { get; private set; }

    /// <summary>
    /// Sums every call made within one Time.frameCount into _thisFrame, and the first call of a new
    /// frame restarts that sum and counts the frame. For example, calls of 2 and 3 ms in frame 10
    /// give a frame sum of 5, which becomes MainMaxMs if it was lower.
    /// </summary>
    public static void AddMain(double ms)
    {
        int frame = Time.frameCount;
        if (frame != _frame)
        {
            _frame = frame;
            _thisFrame = 0;
            MainFrames++;
        }
        _thisFrame += ms;
        MainTotalMs += ms;
        if (_thisFrame > MainMaxMs) MainMaxMs = _thisFrame;
    }

    public static void AddTile(double ms, bool withPaths)
    {
        lock (Gate)
        {
            if (withPaths) { _tileMsWith += ms; _tilesWith++; }
            else { _tileMsWithout += ms; _tilesWithout++; }
        }
    }

    public static string TileSummary()
    {
        lock (Gate)
        {
            return "tiles with paths " + _tilesWith + " at " + (_tilesWith > 0 ? (_tileMsWith / _tilesWith).ToString("F2") : "-")
                + " ms each, without " + _tilesWithout + " at " + (_tilesWithout > 0 ? (_tileMsWithout / _tilesWithout).ToString("F2") : "-") + " ms each";
        }
    }

    public static void Reset()
    {
        // Setting _frame to -1 makes the next AddMain count a fresh frame, even one with the same
        // frameCount as before.
        MainTotalMs = MainMaxMs = 0; MainFrames = 0; _frame = -1;
        lock (Gate) { _tileMsWith = _tileMsWithout = 0; _tilesWith = _tilesWithout = 0; }
    }

    private static int _frame = -1;
    private static double _thisFrame;
    private static readonly object Gate = new object();
    private static double _tileMsWith, _tileMsWithout;
    private static int _tilesWith, _tilesWithout;
}
