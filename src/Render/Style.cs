using System;
using PeldeBex.Cartographer.Map;

namespace PeldeBex.Cartographer.Render
{
    /// <summary>
    /// One way of painting the map. The Painter asks it for the ground, the paths, the fog over
    /// unexplored ground, the frame on top and the margin beyond the world's edge.
    /// </summary>
    internal abstract class Style
    {
        public abstract MapStyle Id { get; }

        /// <summary>Whether Land reads Px.DepthGrad; the Painter skips computing it otherwise.</summary>
        public virtual bool WantsDepthGradient { get { return true; } }

        public abstract Rgb Land(ref Px p);

        /// <summary>How this style draws a path of the given kind; false draws nothing.</summary>
        public abstract bool Path(PathKind kind, ref Px p, out PathLook look);

        public abstract Rgb FogPaint(ref Px p);

        /// <summary>Coverage 0..1 of the lines drawn over everything, and their colour.</summary>
        public abstract float Frame(ref Px p, out Rgb color);

        public abstract Rgb Margin(ref Px p);

        /// <summary>
        /// Fog 0..1 from the explored state sampled bilinearly (1 explored, 0 not). At step 1 an
        /// unexplored texel centre gives 1 and an explored one amid explored ground 0.
        /// </summary>
        public virtual float FogAmount(float open, float step)
        {
            return MathX.Clamp01((0.75f - open) / Math.Max(0.5f * step, 0.01f) + 0.5f);
        }

        /// <summary>
        /// Fog 0..1 from the distance in texels to the nearest unexplored texel's square; 0 inside
        /// one must give at least 0.5.
        /// </summary>
        public virtual float FogNear(float distTexels, float step)
        {
            return MathX.Clamp01(1f - distTexels / Math.Max(step, 0.01f));
        }

        /// <summary>A line laid over the partly fogged band, its opacity and colour.</summary>
        public virtual float FogRim(float fog, float step, out Rgb color)
        {
            color = new Rgb(0.22f, 0.2f, 0.18f);
            if (fog <= 0f || fog >= 1f) return 0f;
            return (1f - MathX.Abs(fog - 0.5f) * 2f) * 0.3f;
        }
    }
}
