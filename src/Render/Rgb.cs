/*
 * A colour value with linear blending; nothing clamps, so Scale, Multiply and Add can leave a
 * channel outside 0..1.
 */
namespace PeldeBex.Cartographer.Render
{
    /// <summary>
    /// A colour, three floats in 0..1.
    /// </summary>
    internal struct Rgb
    {
        public float R, G, B;

        public Rgb(float r, float g, float b) { R = r; G = g; B = b; }

        public static Rgb Hex(int rgb)
        {
            // Unpacks 0xRRGGBB, so 0x80FF00 gives 0.502, 1, 0; bits above the low 24 are ignored.
            return new Rgb(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f);
        }

        public static Rgb Lerp(Rgb a, Rgb b, float t)
        {
            return new Rgb(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t);
        }

        public Rgb Scale(float k) { return new Rgb(R * k, G * k, B * k); }

        /// <summary>The top colour laid over this one at the given opacity.</summary>
        public Rgb Over(Rgb top, float alpha)
        {
            // Alpha 0 keeps this colour and 1 gives top; it is Lerp from this toward top.
            return new Rgb(R + (top.R - R) * alpha, G + (top.G - G) * alpha, B + (top.B - B) * alpha);
        }

        public Rgb Multiply(Rgb m) { return new Rgb(R * m.R, G * m.G, B * m.B); }
        public Rgb Add(Rgb a, float k) { return new Rgb(R + a.R * k, G + a.G * k, B + a.B * k); }
    }
}
