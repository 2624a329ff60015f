namespace PeldeBex.Cartographer.Render
{
    /// <summary>
    /// One output pixel as the styles read it, filled by the Painter from MapData's samplers.
    /// The position fields are set for every pixel; the sampled ones only where the ground shows
    /// (Land and Path), so FogPaint, Frame and Margin read position only.
    /// </summary>
    internal struct Px
    {
        /// <summary>World position in metres, and its distance from the world centre.</summary>
        public float Wx, Wz, WorldR;
        public float MetersPerPx;
        /// <summary>Map texels per output pixel: 1 on the whole-map texture, finer on tiles.</summary>
        public float Step;

        /// <summary>Height in metres, its gradient and slope in metres per metre.</summary>
        public float H, Gx, Gz, Slope;

        public bool Water;
        /// <summary>Metres below the waterline, never negative.</summary>
        public float Depth;
        /// <summary>Metres of depth per map texel; 0 unless the style wants it.</summary>
        public float DepthGrad;

        /// <summary>Distance to the shore, in metres and in output pixels, on either side.</summary>
        public float CoastM, CoastPx;

        /// <summary>Mask coverage, 0..1.</summary>
        public float Forest, Mist, Lava;

        /// <summary>
        /// The primary and the boundary biome index (B2 == B1 inside a biome), and output pixels
        /// to the line between them.
        /// </summary>
        public int B1, B2;
        public float BEdgePx;
    }
}
