using System;

namespace ValheimLocationRestorer.Logic
{
    /// <summary>Geometria pura da proteção por banners.</summary>
    public static class ProtectionGeometry
    {
        /// <summary>Distância horizontal (XZ) — a altura do terreno nunca entra na comparação.</summary>
        public static float HorizontalDistance(float ax, float az, float bx, float bz)
        {
            float dx = ax - bx, dz = az - bz;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        public static bool PointInCircle(float px, float pz, float cx, float cz, float radius)
        {
            float dx = px - cx, dz = pz - cz;
            // Compares squared distances to skip the square root. A point exactly on the edge
            // counts as inside.
            return dx * dx + dz * dz <= radius * radius;
        }

        /// <summary>Dois círculos se tocam (bordas incluídas).</summary>
        public static bool CirclesIntersect(float ax, float az, float ar, float bx, float bz, float br)
        {
            float dx = ax - bx, dz = az - bz;
            // A negative radius counts as 0. Example: radii 10 and 5 touch when the centres are up
            // to 15 apart.
            float limit = Math.Max(0f, ar) + Math.Max(0f, br);
            return dx * dx + dz * dz <= limit * limit;
        }

        /// <summary>
        /// Núcleo conservador: só o centro do local dentro do círculo do marco protege.
        /// Modo opcional: basta o círculo do marco tocar a área do local.
        /// </summary>
        public static bool IsLocationProtected(float locationX, float locationZ, float footprintRadius,
                                               float bannerX, float bannerZ, float bannerRadius,
                                               bool partialOverlapProtects)
        {
            // In the default mode footprintRadius is ignored; only the location centre is tested.
            if (!partialOverlapProtects)
                return PointInCircle(locationX, locationZ, bannerX, bannerZ, bannerRadius);
            return CirclesIntersect(locationX, locationZ, footprintRadius, bannerX, bannerZ, bannerRadius);
        }

        /// <summary>Raio mínimo que cobre o centro e todos os pontos informados.</summary>
        public static float FootprintRadius(float cx, float cz, float[] xs, float[] zs, float minRadius)
        {
            // The result is never below minRadius, and minRadius itself is floored at 0.
            float radius = Math.Max(0f, minRadius);
            if (xs == null || zs == null) return radius;
            // Only indices present in both arrays are used; extra entries in the longer array are
            // ignored.
            int n = Math.Min(xs.Length, zs.Length);
            for (int i = 0; i < n; i++)
            {
                float d = HorizontalDistance(cx, cz, xs[i], zs[i]);
                if (d > radius) radius = d;
            }
            return radius;
        }
    }
}
