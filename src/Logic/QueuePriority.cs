using System.Collections.Generic;

namespace ValheimLocationRestorer.Logic
{
    /// <summary>Ordem da fila: recuperação, depois manual, depois automático pelo jogador mais próximo.</summary>
    public static class QueuePriority
    {
        public static int ClassOf(bool automatic, bool recovery)
        {
            return recovery ? 0 : (automatic ? 2 : 1);
        }

        /// <summary>
        /// Horizontal only; float.MaxValue when there is no player.
        /// </summary>
        public static float NearestPlayerDistanceSq(float x, float z, IList<float> xs, IList<float> zs)
        {
            float best = float.MaxValue;
            for (int i = 0; i < xs.Count && i < zs.Count; i++)
            {
                float dx = xs[i] - x, dz = zs[i] - z;
                if (dx * dx + dz * dz < best) best = dx * dx + dz * dz;
            }
            return best;
        }

        /// <summary>
        /// By class, then distance, then original order, so equal keys keep their place.
        /// </summary>
        public static int Compare(int classA, float distanceA, int orderA, int classB, float distanceB, int orderB)
        {
            if (classA != classB) return classA.CompareTo(classB);
            if (distanceA != distanceB) return distanceA.CompareTo(distanceB);
            return orderA.CompareTo(orderB);
        }
    }
}
