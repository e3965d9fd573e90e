using System;

namespace ValheimLocationRestorer.Logic
{
    /// <summary>Saúde das estruturas na leitura da condição de um local.</summary>
    public static class ConditionRules
    {
        /// <summary>The 10 % bucket of a health ratio: 0.84 gives 8.</summary>
        public static int HealthBucket(float health)
        {
            return (int)Math.Round(health * 10f);
        }

        /// <summary>
        /// Weather wears a piece down to half its health, so from 0.5 up it counts as whole and
        /// below that it scales to 0: 0.3 gives 0.6.
        /// </summary>
        public static float EffectiveHealth(float health)
        {
            return health >= 0.5f ? 1f : health / 0.5f;
        }
    }
}
