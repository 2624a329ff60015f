namespace PeldeBex.Cartographer.Render
{
    /// <summary>
    /// The map styles, in the order the style key steps through them. Vanilla is the game's own
    /// map; the values run 0..4 with no gaps.
    /// </summary>
    internal enum MapStyle
    {
        Vanilla,
        Topographic,
        Parchment,
        Atlas,
        Night,
    }
}
