using HarmonyLib;

namespace ValheimLocationRestorer.Patches
{
    /// <summary>
    /// Best-effort patches applied through GameApi so that a missing or renamed
    /// game method only degrades a feature instead of breaking the mod.
    /// </summary>
    internal static class OptionalPatches
    {
        /// <summary>
        /// A count of zero means no "Save" method was patched. That only costs the save
        /// notification, so the mod keeps running.
        /// </summary>
        public static void Apply(Harmony harmony, ModContext context)
        {
            // World save notification; without it the state relies on the
            // autosave timer and the save on exit.
            int applied = Core.GameApi.PatchAllNamed(
                harmony, typeof(ZNet), "Save", null, new HarmonyMethod(typeof(OptionalPatches), nameof(WorldSavePostfix)));
            if (applied == 0)
            {
                Core.Log.Warn("ZNet.Save não encontrado: o estado do mod será salvo a cada 30 s e ao sair.");
            }
        }

        /// <summary>
        /// Ignored while no mod context exists.
        /// </summary>
        private static void WorldSavePostfix()
        {
            ModContext.Current?.OnWorldSaved();
        }
    }
}
