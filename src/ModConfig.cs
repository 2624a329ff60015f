/*
 * Binds the cartographer's settings to a BepInEx config file and keeps the entries as public
 * fields, which Plugin and CartographerControl read and write. Each Bind names a section, a key, a
 * default and a description, and writing an entry's Value changes the setting.
 */
using BepInEx.Configuration;
using UnityEngine;
using PeldeBex.Cartographer.Render;

namespace PeldeBex.Cartographer
{
    internal sealed class ModConfig
    {
        public readonly ConfigFile File;

        public ConfigEntry<bool> Enabled;
        public ConfigEntry<bool> DebugLogging;
        public ConfigEntry<MapStyle> Style;
        public ConfigEntry<KeyCode> StyleKey;
        public ConfigEntry<KeyCode> LayerKey;
        public ConfigEntry<float> Range;
        public ConfigEntry<bool> ShowPaths;

        public ModConfig(ConfigFile file)
        {
            File = file;
            // Read only once, in Plugin.Start, so a change takes effect at the next start.
            Enabled = file.Bind("General", "Enabled", true,
                "Master switch. When false the mod does nothing at all. Needs a restart.");
            DebugLogging = file.Bind("General", "DebugLogging", false,
                "Write detailed lines to the BepInEx log.");
            Style = file.Bind("Style", "Current", MapStyle.Vanilla,
                "How the map and the minimap are drawn. Vanilla is the game's own map, untouched."
                + " The key and the panel on the open map change this.");
            StyleKey = file.Bind("Keys", "StyleKey", KeyCode.Quote,
                "With the large map open, press this for the next map style. Hold Shift for the previous one.");
            LayerKey = file.Bind("Keys", "LayerKey", KeyCode.Slash,
                "With the large map open, press this to show or hide all of the mod's own markers.");
            // The acceptable range goes to BepInEx with the description, and RangeClamped applies
            // the same bounds again on read.
            Range = file.Bind("Discovery", "Range", 60f, new ConfigDescription(
                "How close, in metres, you have to come to something before it is marked on your map."
                + " It must also be on the explored part of the map.",
                new AcceptableValueRange<float>(20f, 120f)));
            ShowPaths = file.Bind("Discovery", "ShowPaths", true,
                "Draw the paths, fields and paving you have seen on the styled maps when zoomed in."
                + " They are recorded under the same rule as the markers. Vanilla is never changed.");
        }

        /// <summary>
        /// Clamped on every read, so callers get 20 to 120 whatever the entry holds: 150 gives 120
        /// and 5 gives 20.
        /// </summary>
        public float RangeClamped => Mathf.Clamp(Range.Value, 20f, 120f);
    }
}
