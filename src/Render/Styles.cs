/*
 * Keeps one shared instance of each drawing style, picked by the style id's integer value, and
 * turns hex colour lists into Rgb palettes.
 */
namespace PeldeBex.Cartographer.Render
{
    internal static class Styles
    {
        private static readonly Style[] All = {
            null, new Topographic(), new Parchment(), new Atlas(), new Night(),
        };

        public static Style Get(MapStyle id)
        {
            int i = (int)id;
            // Zero and out-of-range ids give null; an id whose value is 3 returns the Atlas
            // instance.
            return (i > 0 && i < All.Length) ? All[i] : null;
        }

        public static Rgb[] Palette(params int[] hex)
        {
            Rgb[] p = new Rgb[hex.Length];
            for (int i = 0; i < hex.Length; i++) p[i] = Rgb.Hex(hex[i]);
            return p;
        }
    }
}
