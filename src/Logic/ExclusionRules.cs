/*
 * Holds name patterns for prefabs that must never be recreated. It checks a prefab name against
 * the boss and progression patterns first, then against the trader and quest patterns. The first
 * pattern that matches is reported inside the reason text.
 */
namespace ValheimLocationRestorer.Logic
{
    /// <summary>Exclusões duras: nunca recriar, independente do prefab ser destrutível.</summary>
    public static class ExclusionRules
    {
        public static readonly string[] BossPatterns =
        {
            "StartTemple*", "Eikthyrnir*", "GDKing*", "Bonemass*", "Dragonqueen*",
            "GoblinKing*", "*BossEntrance*", "Fader*", "*Boss*", "*Altar*", "Vegvisir*"
        };

        public static readonly string[] NpcAndQuestPatterns = { "Vendor_*", "*Trader*", "Hildir*", "BogWitch*" };

        public static bool IsExcludedName(string prefabName, out string reason)
        {
            reason = null;
            // Null or empty names are never excluded, and the reason stays null.
            if (string.IsNullOrEmpty(prefabName)) return false;
            foreach (string pattern in BossPatterns)
                if (Wildcard.Match(prefabName, pattern)) { reason = "Local de boss/progressão (" + pattern + ")"; return true; }
            foreach (string pattern in NpcAndQuestPatterns)
                if (Wildcard.Match(prefabName, pattern)) { reason = "Mercador/missão (" + pattern + ")"; return true; }
            return false;
        }
    }
}
