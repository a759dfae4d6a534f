/*
 * Wraps a BepInEx log source, and every method drops its message until Init is called. Debug also
 * needs the debug delegate, which is asked on each call, defaults to false and is kept when Init
 * passes null. Debug lines go out at Info level with a "[debug]" prefix.
 */
using System;
using BepInEx.Logging;

namespace PeldeBex.Core
{
    // Everything a mod logs goes through this: every line carries the mod name.
    internal static class Log
    {
        static ManualLogSource _source;
        static Func<bool> _debugEnabled = delegate { return false; };

        public static void Init(ManualLogSource source, Func<bool> debugEnabled)
        {
            _source = source;
            if (debugEnabled != null) _debugEnabled = debugEnabled;
        }

        public static void Info(string message)
        {
            if (_source != null) _source.LogInfo(message);
        }

        public static void Warning(string message)
        {
            if (_source != null) _source.LogWarning(message);
        }

        public static void Error(string message)
        {
            if (_source != null) _source.LogError(message);
        }

        public static void Debug(string message)
        {
            if (_source != null && _debugEnabled()) _source.LogInfo("[debug] " + message);
        }
    }
}
