using System;

namespace ValheimLocationRestorer.Logic
{
    /// <summary>Alcance da descoberta por proximidade.</summary>
    public static class DiscoveryRules
    {
        /// <summary>
        /// Zones on each side that can hold a location whose centre lies within extent +
        /// largestRadius: 40 m and 64 m give 2.
        /// </summary>
        public static int ZoneRange(float extent, float largestRadius)
        {
            return (int)Math.Ceiling((extent + largestRadius) / 64f);
        }

        public static bool IsWithin(float dx, float dz, float extent, float footprint)
        {
            float reach = extent + footprint;
            return dx * dx + dz * dz <= reach * reach;
        }
    }
}
