namespace PeldeBex.Cartographer.Render
{
    internal static class Noise
    {
        /// <summary>
        /// Hash of an integer lattice point; nearby lattice points come out unrelated.
        /// </summary>
        public static uint HashU(int x, int y, int seed)
        {
            unchecked
            {
                // The multiplications wrap modulo 2^32 inside unchecked.
                uint h = (uint)(x * 374761393 + y * 668265263 + seed * -2048144777);
                h = (h ^ (h >> 13)) * 1274126177u;
                return h ^ (h >> 16);
            }
        }

        public static float Hash(int x, int y, int seed)
        {
            // The low 24 bits are exactly representable in a float, so the result is in [0, 1) and
            // never reaches 1.
            return (HashU(x, y, seed) & 0xFFFFFF) * (1f / 16777216f);
        }

        /// <summary>Value noise on a unit lattice, eased between lattice points, result in 0..1.</summary>
        public static float Value(float x, float y, int seed)
        {
            int ix = MathX.Floor(x), iy = MathX.Floor(y);
            float fx = x - ix, fy = y - iy;
            // smoothstep ease between lattice points
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            float a = Hash(ix, iy, seed), b = Hash(ix + 1, iy, seed);
            float c = Hash(ix, iy + 1, seed), d = Hash(ix + 1, iy + 1, seed);
            float ab = a + (b - a) * fx, cd = c + (d - c) * fx;
            return ab + (cd - ab) * fy;
        }

        /// <summary>
        /// Fractal value noise centred on zero. Each octave fades with SmoothStep(1.5, 4) of its
        /// cell size in pixels, and the octaves from the first one below 1.5 pixels on are dropped.
        /// </summary>
        public static float Fbm(float wx, float wz, float period, int octaves, float metersPerPx, int seed)
        {
            float sum = 0f;
            float amp = 0.5f;
            float norm = 0f;
            float freq = 1f / period;
            for (int o = 0; o < octaves; o++)
            {
                // The cell size shrinks each octave. For example, period 64 with 8 metres per
                // pixel gives 8 px at octave 0, then about 3.94 px.
                float cellPx = 1f / (freq * metersPerPx);
                float fade = MathX.SmoothStep(1.5f, 4f, cellPx);
                // The fade only falls as cells shrink, so once it reaches 0 every later octave
                // would too.
                if (fade <= 0f) break;
                // Each octave offsets the seed by 101, so the octaves sample unrelated lattices.
                sum += (Value(wx * freq, wz * freq, seed + o * 101) - 0.5f) * amp * fade;
                norm += amp;
                amp *= 0.55f;
                // A factor of 2.03 rather than 2 keeps the octave lattices from coinciding.
                freq *= 2.03f;
            }
            // With no octave kept, for example when the first cell is already under 1.5 px, the
            // result is 0.
            if (norm <= 0f) return 0f;
            return sum / norm;
        }
    }
}
