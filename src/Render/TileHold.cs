using UnityEngine;

namespace PeldeBex.Cartographer.Render;

/// <summary>
/// When a finished tile may land while sharper ones are still pending, and how it fades in.
/// </summary>
internal static class TileHold
{
    /// <summary>How long a finished tile waits for a pending sharper one behind it.</summary>
    public const float HoldSeconds = 0.75f;

    /// <summary>
    /// The fade's length: 0.1 s after landing the alpha is 0.5.
    /// </summary>
    public const float FadeSeconds = 0.2f;

    /// <summary>Whether a finished-but-not-yet-written tile may draw, given what is pending sharper.</summary>
    public static bool ShouldLand(int waiting, int missing, float heldFor)
        => waiting > 0 && (missing == 0 || heldFor >= HoldSeconds);

    /// <summary>The fade alpha: 0 at landing, full after <see cref="FadeSeconds"/>, held otherwise.</summary>
    public static float Alpha(float sinceIn)
    {
        // A tile that has not landed yet, or a clock that has not advanced, stays fully
        // transparent.
        if (sinceIn <= 0f) return 0f;
        if (sinceIn >= FadeSeconds) return 1f;
        return sinceIn / FadeSeconds;
    }
}
