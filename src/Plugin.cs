/*
 * Plugin entry point that builds the map styler and the discovery layer once at startup on a
 * client with graphics, then drives both every frame. Update handles the style key and calls their
 * Update methods, and LateUpdate calls their LateUpdate methods. Both hooks are timed into
 * FrameCost and catch exceptions, which count toward switching the mod off. Once Active is false,
 * the frame hooks return at once.
 */
using System;
using BepInEx;
using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.Cartographer
{
    // Manual discovered map overlay for Valheim

    [BepInPlugin("com.garletor.peldebex.cartographer", "PeldeBex Cartographer", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal static ModInfo Mod;
        internal static ModConfig Cfg;
        internal static PeldeBex.Cartographer.Map.MapStyler Styler;
        internal static PeldeBex.Cartographer.Discovery.DiscoveryLayer Layer;

        /// <summary>
        /// Set true only in Start, after both objects exist. CartographerControl's On depends on
        /// it.
        /// </summary>
        internal static bool Active { get; private set; }

        /// <summary>
        /// The number of failures in a row allowed before shutdown. Each failing Update or
        /// LateUpdate call adds one, so a frame where both fail counts twice, and a successful
        /// Update resets the count to 0.
        /// </summary>
        const int FailedFramesToStop = 5;
        int _failedFrames;
        bool _failureLogged;

        void Awake()
        {
            Mod = new ModInfo("com.garletor.peldebex.cartographer", "PeldeBex Cartographer", "1.0.0");
            // Config is bound before Log.Init because the logging predicate reads
            // Cfg.DebugLogging, so Cfg must already exist.
            Cfg = new ModConfig(Config);
            Log.Init(Logger, () => Cfg.DebugLogging.Value);
        }

        void Start()
        {
            if (!Cfg.Enabled.Value)
            {
                Log.Info("Disabled in config. The map stays the game's own.");
                return;
            }
            // Batch mode or a null graphics device is treated as a server. Nothing is built and
            // Active stays false.
            if (Application.isBatchMode || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                Log.Info(Mod.Name + " " + Mod.Version + " is client-only. Nothing to do on a server.");
                return;
            }

            Styler = new PeldeBex.Cartographer.Map.MapStyler(Cfg);
            Layer = new PeldeBex.Cartographer.Discovery.DiscoveryLayer(Cfg);
            // Active is set last, so Update and LateUpdate stay idle until both objects exist.
            Active = true;
            Log.Info(Mod.Name + " " + Mod.Version + " loaded. Map style " + Cfg.Style.Value + ".");
        }

        void DoUpdate()
        {
            // The style key works only with the big map open
            // and not while typing
            if (Minimap.instance != null           && Minimap.instance.m_mode == Minimap.MapMode.Large
                && !Typing()             && ZInput.GetKeyDown(Cfg.StyleKey.Value))
            {
                // Holding either Shift key steps backwards through the styles.
                bool prev = ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift);
                CartographerControl.CycleStyle(prev ? -1 : 1);
            }
            Styler.Update();
            Layer.Update();
        }

        void Update()
        {
            if (!Active) return;
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            try
            {
                DoUpdate();
                // Reached only when the whole update ran without throwing.
                _failedFrames = 0;
            }
            catch (Exception e)
            {
                Failed(e);
            }
            finally
            {
                // Placed in finally so failing calls are timed too.
                PeldeBex.Cartographer.Map.FrameCost.AddMod(Ms(t0));
            }
        }

        // milliseconds since t0
        static double Ms(long t0)
        {
            // Converts Stopwatch ticks to milliseconds: with a Frequency of 10,000,000, a gap of
            // 25,000 ticks is 2.5 ms.
            return (System.Diagnostics.Stopwatch.GetTimestamp() - t0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        }

        void Failed(Exception e)
        {
            // Only the first exception is logged, with its full text.
            if (!_failureLogged) { _failureLogged = true; Log.Error("Cartographer hit an error; further ones are not logged. " + e); }
            if (++_failedFrames < FailedFramesToStop) return;
            // Active goes false before the shutdowns, so later frames skip all work. Each shutdown
            // and the player message sit in their own try, so one failure does not stop the rest.
            Active = false;
            try { Styler.Shutdown(); } catch (Exception) { }
            try { Layer.Shutdown(); } catch (Exception) { }
            Log.Error("Cartographer hit an error and turned itself off. The map is the game's own until you restart.");
            try { if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Cartographer hit an error and turned itself off. The map is the game's own until you restart."); }
            catch (Exception) { }
        }

        // after the game's own map update for this frame
        void LateUpdate()
        {
            if (!Active) return;
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            try
            {
                Styler.LateUpdate();
                Layer.LateUpdate();
            }
            catch (Exception e)
            {
                Failed(e);
            }
            finally
            {
                PeldeBex.Cartographer.Map.FrameCost.AddMod(Ms(t0));
            }
        }

        static bool Typing()
        {
            // Chat focus, the console, text input, map text entry or the menu each count as
            // typing.
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            return Console.IsVisible() || TextInput.IsVisible() || Minimap.InTextInput() || Menu.IsActive();
        }

        void OnDisable()
        {
            if (!Active) return;
            Styler.Shutdown();
            Layer.Shutdown();
        }

        void OnEnable()
        {
        }

        void OnDestroy()
        {
            if (!Active) return;
            Styler.Shutdown();
            Layer.Shutdown();
            // Unlike OnDisable, OnDestroy also destroys the UI built through UiKit and clears
            // Active.
            Ui.UiKit.DestroyAll();
            Active = false;
        }
    }
}
