namespace PeldeBex.Cartographer.Render
{
    /// <summary>
    /// How one style draws a player-made path that owns its pixel — its own fill, its rim
    /// and the contact colour where the terrain meets it.  Each style carries its own set
    /// rather than borrowing a neighbour's, so the styles stay distinct on paths too.
    /// </summary>
    internal struct PathLook
    {
        public Rgb Fill; public float FillA;      // the trodden surface itself
        public Rgb Edge; public float EdgeA;      // its rim
        public Rgb Halo; public float HaloA;      // the contact band around it

        public float Furrows;                     // cultivated ground only: furrow half-width, m
        public Rgb FurrowInk; public float FurrowA;

        /// <summary>
        /// Halo and the furrow fields are left at their defaults here; the styles set them
        /// afterwards where they want them.
        /// </summary>
        public static PathLook Of(Rgb fill, float fillA, Rgb edge, float edgeA)
        {
            return new PathLook { Fill = fill, FillA = fillA, Edge = edge, EdgeA = edgeA };
        }
    }
}
