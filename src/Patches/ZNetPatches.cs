/*
 * Harmony hooks that forward game events to the mod: peer connections and disconnects reach the
 * network handler, sleep skips reach the cycle manager, and newly created ZDOs reach ZdoCapture
 * only while it is active. Each hook does nothing when ModContext.Current is null.
 */
using HarmonyLib;
using ValheimLocationRestorer.Core;

namespace ValheimLocationRestorer.Patches
{
    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    internal static class ZNetOnNewConnectionPatch
    {
        private static void Postfix(ZNetPeer peer)
        {
            ModContext.Current?.Network.OnNewConnection(peer);
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
    internal static class ZNetDisconnectPatch
    {
        /// <summary>
        /// A prefix, so the handler sees the peer before ZNet.Disconnect processes it.
        /// </summary>
        private static void Prefix(ZNetPeer peer)
        {
            ModContext.Current?.Network.OnDisconnect(peer);
        }
    }

    /// <summary>Records ZDOs created on the server while a restoration job applies insertions.</summary>
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.CreateNewZDO), new System.Type[] { typeof(UnityEngine.Vector3), typeof(int) })]
    internal static class ZdoCreatePatch
    {
        private static void Postfix(ZDO __result)
        {
            if (ZdoCapture.Active) ZdoCapture.OnCreated(__result);
        }
    }

    /// <summary>Vanilla sleep skip: notify the cycle manager.</summary>
    [HarmonyPatch(typeof(EnvMan), "SkipToMorning")]
    internal static class SkipToMorningPatch
    {
        private static void Postfix()
        {
            ModContext.Current?.Cycle.OnSleepSkip();
        }
    }
}
