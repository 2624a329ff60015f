// Plays the game's part: loads the plug-in the way BepInEx does, enters a small world, walks the
// player past a few deposits, a tar pit, a crypt and a painted path, opens the large map, steps the
// style with the style key and prints what the mod reports. Everything the game would be is the
// stand-in host in stubs/.
using System;
using System.IO;
using System.Threading;
using BepInEx;
using HostStub;
using PeldeBex.Cartographer;
using UnityEngine;

static class Program
{
    static void Main()
    {
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "cartographer-example");
        Directory.CreateDirectory(Paths.ConfigPath);
        Host.Echo = true;
        Host.LoadPlugin<Plugin>();

        GameWorld.AddObject("MineRock_Copper", new Vector3(40f, 40f, 10f));
        GameWorld.AddObject("rock4_copper", new Vector3(90f, 40f, -20f));
        GameWorld.AddObject("MineRock_Tin", new Vector3(150f, 40f, 25f));
        GameWorld.AddLocation("TarPit1", new Vector3(200f, 40f, -30f));
        GameWorld.AddObject("Pickable_Tar", new Vector3(205f, 40f, -28f));
        GameWorld.AddLocation("Crypt2", new Vector3(260f, 40f, 30f));
        for (int x = 0; x <= 280; x += 2) GameWorld.PaintDisc(new Vector3(x, 0f, 0f), 1.5f, new Color(1f, 0f, 0f));

        var player = GameWorld.Enter("Example isle", 4242, 17, new Vector3(0f, 40f, 0f), 256, 12f);
        var mm = Minimap.instance;
        for (int x = 0; x <= 280; x += 2)
        {
            player.transform.position = new Vector3(x, 40f, 0f);
            for (int f = 0; f < 15; f++) Host.Frame();
        }

        mm.m_largeZoom = 0.05f;
        mm.SetMapMode(Minimap.MapMode.Large);
        for (int i = 0; i < 4; i++)
        {
            Host.Press(KeyCode.Quote);
            Host.Frame();
            Settle();
            System.Console.WriteLine("Style " + CartographerControl.ActiveStyle + ": tiles shown " + CartographerControl.LargeTilesShown
                + ", fog leaks " + CartographerControl.CountFogLeaks() + " of " + CartographerControl.LastFogChecked + " sampled");
        }

        System.Console.WriteLine("Markers: " + string.Join("; ", CartographerControl.ListMarkers()));
        System.Console.WriteLine("Icons on the large map: " + string.Join("; ", CartographerControl.LargeGroupKinds()));
        System.Console.WriteLine("Path cells (dirt paved field): " + CartographerControl.PathCounts);
        string file = CartographerControl.MarkerFilePath;
        System.Console.WriteLine("Marker file: " + file);

        GameWorld.Leave();
        Host.Frame();
        Host.Quit();
        System.Console.WriteLine("Left the world; the marker file holds " + File.ReadAllLines(file).Length + " lines.");
    }

    // The styler paints on its worker: frames go on, as in the game, until it has caught up.
    static void Settle()
    {
        var end = DateTime.UtcNow.AddSeconds(30);
        int calm = 0;
        while (DateTime.UtcNow < end && calm < 30)
        {
            Thread.Sleep(5);
            Host.Frame();
            calm = CartographerControl.Settled && CartographerControl.LargeTilesInView > 0
                && CartographerControl.LargeTilesShown >= CartographerControl.LargeTilesInView ? calm + 1 : 0;
        }
    }
}
