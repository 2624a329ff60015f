namespace PeldeBex.Cartographer.Render;

/// <summary>
/// Whether what a tile is drawing reflects every invalidation since its render began: the tile
/// counts invalidations and remembers the count its render started at, and a delivery made
/// against an older count leaves the tile stale.
/// </summary>
internal sealed class TileFreshness
{
    private int _invalidations;
    /// <summary>
    /// Both counts start at 0, so a Deliver before any Take or Invalidate leaves the tile fresh.
    /// </summary>
    private int _takenAt;

    /// <summary>What is drawn no longer reflects the bake's current state (arrived after the invalidation).</summary>
    public bool Stale { get; private set; }

    /// <summary>The bake's state has changed: whatever is in it is out of date until delivered again.</summary>
    public void Invalidate()
    {
        Stale = true;
        // Only equality is compared, so the count wrapping past int.MaxValue still reads
        // correctly.
        _invalidations++;
    }

    /// <summary>Called where a render begins: this is the state what arrives next was drawn against.</summary>
    public void Take() => _takenAt = _invalidations;

    /// <summary>
    /// Called where a delivery is accepted: whether any invalidation has happened since
    /// `<see cref="Take"/>` — and so anything this delivery knew nothing of.
    /// </summary>
    public void Deliver() => Stale = _invalidations != _takenAt;
}
