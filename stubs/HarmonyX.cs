/*
 * Stand-in for the one member of the Harmony build that BepInEx ships which NuGet's Lib.Harmony
 * lacks: UnpatchSelf, removing the patches this instance made.
 */
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
