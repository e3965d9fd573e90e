using System;

namespace ValheimLocationRestorer.Logic
{
    /// <summary>Limites de lote e de tempo que espaçam o trabalho entre quadros.</summary>
    public static class PacingRules
    {
        /// <summary>
        /// The first unit always runs, so every call makes progress; after it, both the count and
        /// the elapsed time must stay under their limits.
        /// </summary>
        public static bool HasBudget(int done, int maxCount, double elapsedMs, double budgetMs)
        {
            return done < maxCount && (done == 0 || elapsedMs < budgetMs);
        }

        /// <summary>
        /// The base pause plus the base again for every 100 objects: 5 s and 250 objects give
        /// 17.5 s.
        /// </summary>
        public static float SizedPause(float baseSeconds, int objects)
        {
            return baseSeconds + baseSeconds * Math.Max(0, objects) / 100f;
        }

        /// <summary>
        /// The larger of the pause and the slowest step, in seconds, weighted by costFactor.
        /// </summary>
        public static float NextAutomaticStart(float now, float pause, double slowestStepMs, float costFactor)
        {
            return now + Math.Max(pause, (float)(costFactor * slowestStepMs / 1000d));
        }

        public static bool WithinZones(int ax, int ay, int bx, int by, int zones)
        {
            return Math.Abs(ax - bx) <= zones && Math.Abs(ay - by) <= zones;
        }
    }
}
