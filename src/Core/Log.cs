using System;
using BepInEx.Logging;

namespace PeldeBex.Core
{
    /// <summary>
    /// The mod's log, written through BepInEx. Before Init nothing is written; Debug lines are
    /// written only while the flag reads true.
    /// </summary>
    internal static class Log
    {
        private static ManualLogSource _source;
        private static Func<bool> _debugOn;

        public static void Init(ManualLogSource source, Func<bool> debugOn)
        {
            _source = source;
            _debugOn = debugOn;
        }

        public static void Info(string msg) { _source?.LogInfo(msg); }
        public static void Warning(string msg) { _source?.LogWarning(msg); }
        public static void Error(string msg) { _source?.LogError(msg); }

        public static void Debug(string msg)
        {
            if (_source != null && _debugOn != null && _debugOn()) _source.LogDebug(msg);
        }
    }
}
