/*
 * Routes the mod's messages to a BepInEx log source, and holds ZdoCapture, a static recorder for
 * ZDOs created during a spawn. Until Init supplies a source, every log call is a no-op.
 */
using System;
using BepInEx.Logging;
using UnityEngine;

namespace ValheimLocationRestorer.Core
{
    /// <summary>Logs com prefixo do mod. Debug só aparece quando habilitado na configuração.</summary>
    internal static class Log
    {
        private static ManualLogSource _source;
        /// <summary>
        /// Replaceable predicate. Debug treats a throw from it as disabled.
        /// </summary>
        internal static Func<bool> DebugEnabled = () => false;

        internal static void Init(ManualLogSource source)
        {
            _source = source;
        }

        internal static void Info(string message) => _source?.LogInfo(message);
        internal static void Warn(string message) => _source?.LogWarning(message);
        internal static void Error(string message) => _source?.LogError(message);

        internal static void Debug(string message)
        {
            bool enabled;
            try
            {
                enabled = DebugEnabled();
            }
            catch
            {
                enabled = false;
            }
            if (enabled)
            {
                // Debug output is written at info level with a "[debug]" prefix.
                _source?.LogInfo("[debug] " + message);
            }
        }

        internal static void Exception(string context, Exception ex)
        {
            _source?.LogError(context + ": " + ex);
        }
    }

    /// <summary>
    /// Captura os ZDOs criados durante um SpawnLocation.
    /// </summary>
    internal static class ZdoCapture
    {
        /// <summary>
        /// Holds one target at a time: Begin replaces any earlier list, and End clears it for every
        /// caller.
        /// </summary>
        private static System.Collections.Generic.List<ZDO> _target;

        public static bool Active => _target != null;

        public static void Begin(System.Collections.Generic.List<ZDO> target)
        {
            _target = target;
        }

        public static void End()
        {
            _target = null;
        }

        /// <summary>
        /// Appends only between Begin and End. Outside that window, or for a null ZDO, it does
        /// nothing.
        /// </summary>
        public static void OnCreated(ZDO zdo)
        {
            if (_target != null && zdo != null)
            {
                _target.Add(zdo);
            }
        }
    }
}
