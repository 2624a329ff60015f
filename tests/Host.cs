using System;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx;
using HostStub;
using UnityEngine;
using Xunit;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: PeldeBex.Cartographer.Tests.NoSwallowedErrors]

namespace PeldeBex.Cartographer.Tests
{
    /// <summary>An exception thrown inside a Unity message during a test's frames fails that test.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    internal sealed class NoSwallowedErrors : BeforeAfterTestAttribute
    {
        public override void After(MethodInfo test)
        {
            var errors = Host.Errors.ToArray();
            Host.Errors.Clear();
            Assert.Empty(errors);
        }
    }

    /// <summary>Plays the host for a test: a fresh config folder, the plug-in loaded as BepInEx loads it, the world entered.</summary>
    internal static class Boot
    {
        public static Player Player => Player.m_localPlayer;
        public static Minimap Map => Minimap.instance;

        /// <summary>Starts over: quits what ran before, writes the .cfg lines given, loads the plug-in, enters the world and runs a frame.</summary>
        public static Plugin Start(string cfg = null, bool enter = true, string world = "Isle", long player = 7)
        {
            Host.Quit();
            GameWorld.Leave();
            GameWorld.Clear();
            Host.Log.Clear();
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "cartographer-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Paths.ConfigPath);
            if (cfg != null) File.WriteAllText(Path.Combine(Paths.ConfigPath, "com.garletor.peldebex.cartographer.cfg"), cfg);
            var plugin = Host.LoadPlugin<Plugin>();
            if (enter) Enter(world, player);
            Host.Frame();
            return plugin;
        }

        public static void Enter(string world = "Isle", long player = 7)
            => GameWorld.Enter(world, world.GetStableHashCode() & 0xFFFF, player, new Vector3(0f, 40f, 0f), 128, 24f);

        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++) Host.Frame();
        }

        /// <summary>Runs frames, with the worker threads given time, until the condition holds; false on time-out.</summary>
        public static bool WaitFor(Func<bool> done, float seconds = 20f)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.UtcNow > end) return false;
                Thread.Sleep(4);
                Host.Frame();
            }
            return true;
        }

        /// <summary>Walks the player in a straight line at 8 m/s, a frame at a time.</summary>
        public static void Walk(Vector3 to)
        {
            while (Utils.DistanceXZ(Player.transform.position, to) > 0.01f)
            {
                Player.transform.position = Vector3.MoveTowards(Player.transform.position, to, 8f / 60f);
                Host.Frame();
            }
            Frames(70);
        }

        public static void OpenLargeMap(float zoom = 1f)
        {
            Map.m_largeZoom = zoom;
            Map.SetMapMode(Minimap.MapMode.Large);
            Host.Frame();
        }
    }
}
