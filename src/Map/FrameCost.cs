using System.Diagnostics;
using UnityEngine;

namespace PeldeBex.Cartographer.Map;

/// <summary>
/// What one frame costs: the texture upload time, per frame and in total with its maximum,
/// and the mod's own managed time per frame, timed with <see cref="Stopwatch"/>.
/// </summary>
internal static class FrameCost
{
    /// <summary>
    /// -1 never equals Time.frameCount, so before any upload this frame's cost reads 0.
    /// </summary>
    private static int _frame = -1;
    private static int _modFrame = -1;
    private static double _thisFrame;
    private static double _modThisFrame;

    public static double UploadMaxMs { get; private set; }

    public static double UploadTotalMs { get; private set; }

    /// <summary>This frame's upload cost; 0 for a frame that uploaded nothing.</summary>
    public static double UploadThisFrameMs => _frame == Time.frameCount ? _thisFrame : 0;

    public static Stopwatch Start() => Stopwatch.StartNew();

    public static long Now() => Stopwatch.GetTimestamp();

    /// <summary>
    /// Ticks turned into milliseconds: 25000 ticks at a frequency of 10^7 is 2.5 ms.
    /// </summary>
    public static double MsSince(long t0)
        => (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;

    public static void AddUpload(Stopwatch sw)
    {
        var ms = sw.Elapsed.TotalMilliseconds;
        var frame = Time.frameCount;
        // The per-frame sum restarts on the first add of a new frame; nothing else clears it.
        if (frame != _frame) { _frame = frame; _thisFrame = 0; }
        _thisFrame += ms;
        UploadTotalMs += ms;
        // The maximum is taken over per-frame sums, not over single uploads.
        if (_thisFrame > UploadMaxMs) UploadMaxMs = _thisFrame;
    }

    /// <summary>Adds to this frame's mod-managed cost, <see cref="ModThisFrameMs"/>.</summary>
    public static void AddMod(double ms)
    {
        var frame = Time.frameCount;
        if (frame != _modFrame) { _modFrame = frame; _modThisFrame = 0; }
        _modThisFrame += ms;
    }

    /// <summary>This frame's mod-managed cost; 0 for a frame that added nothing.</summary>
    public static double ModThisFrameMs => _modFrame == Time.frameCount ? _modThisFrame : 0;

    public static void Reset()
    {
        // The mod-cost counters are left as they are; they restart on the next frame's first
        // AddMod.
        UploadTotalMs = UploadMaxMs = 0;
        _frame = -1;
        _thisFrame = 0;
    }
}
