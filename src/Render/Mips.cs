using System;

namespace PeldeBex.Cartographer.Render
{
    internal static class Mips
    {
        /// <summary>Number of mip levels from <paramref name="size"/> down to 1 x 1.</summary>
        public static int Levels(int size)
        {
            int n = 1;
            while (size > 1) { size >>= 1; n++; }
            return n; // 512 -> 10 : level 0 .. level 9, terminal at 1 x 1
        }

        /// <summary>
        /// Byte offset of each level, for a stack laid out [size][size/2]... at four bytes per
        /// texel; the last entry is the total length.
        /// </summary>
        public static int[] Offsets(int size)
        {
            // For example, size 4 has levels of 4, 2 and 1 texels, giving offsets 0, 64, 80 and a
            // total of 84.
            int levels = Levels(size);
            int[] off = new int[levels + 1];
            int o = 0;
            int s = size;
            for (int l = 0; l < levels; l++)
            {
                off[l] = o;
                o += s * s * 4;
                s = s > 1 ? s >> 1 : 1;
            }
            off[levels] = o;
            return off;
        }

        /// <summary>
        /// Build the whole stack: level 0 is the composite passed in; each deeper level is a 2x2
        /// average, rounded. Returns the packed stack.
        /// </summary>
        public static byte[] Build(byte[] level0, int size)
        {
            int[] off = Offsets(size);
            byte[] stack = new byte[off[off.Length - 1]];
            // level0 must hold at least size*size*4 bytes.
            Buffer.BlockCopy(level0, 0, stack, 0, size * size * 4);
            int cur = size;
            for (int l = 1; l < off.Length - 1; l++)
            {
                int nw = cur >> 1;
                // Each level reads the level just written, so the levels must be built in order.
                Down(stack, off[l - 1], cur, stack, off[l], nw, 0, 0, nw, nw);
                cur = nw;
            }
            return stack;
        }

        // 2x2 average of four-byte texels, (a+b+c+d+2)>>2 so the rounding is to nearest, over the
        // destination rectangle [x0,x1) x [y0,y1).
        public static void Down(byte[] src, int srcOff, int srcSize, byte[] dst, int dstOff, int dstSize,
            int x0, int y0, int x1, int y1)
        {
            for (int y = y0; y < y1; y++)
            {
                // With an odd source height, the second row repeats the last row.
                int r0 = srcOff + (2 * y) * srcSize * 4, r1 = srcOff + ((2 * y + 1) < srcSize ? 2 * y + 1 : 2 * y) * srcSize * 4;
                int d = dstOff + (y * dstSize + x0) * 4;
                for (int x = x0; x < x1; x++, d += 4)
                {
                    int a = r0 + 2 * x * 4, b = a + 4, c = r1 + 2 * x * 4, e = c + 4;
                    // For example, 1, 2, 2, 2 gives (7+2)>>2 = 2.
                    dst[d] = (byte)((src[a] + src[b] + src[c] + src[e] + 2) >> 2);
                    dst[d + 1] = (byte)((src[a + 1] + src[b + 1] + src[c + 1] + src[e + 1] + 2) >> 2);
                    dst[d + 2] = (byte)((src[a + 2] + src[b + 2] + src[c + 2] + src[e + 2] + 2) >> 2);
                    dst[d + 3] = (byte)((src[a + 3] + src[b + 3] + src[c + 3] + src[e + 3] + 2) >> 2);
                }
            }
        }
    }
}
