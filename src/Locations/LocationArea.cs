using UnityEngine;
using ValheimLocationRestorer.Core;

namespace ValheimLocationRestorer.Locations
{
    /// <summary>Área desimpedida de um local: a estrutura + uma folga de construção.</summary>
    internal struct LocationArea
    {
        public Vector3 Center;
        public float ExteriorRadius;
        /// <summary>Masmorras/criptas têm salas em área interior separada.</summary>
        public bool HasInterior;
        public Vector2s Zone;

        /// <summary>
        /// Queries reach 2 units past the exterior radius; for example, radius 20 queries 22.
        /// </summary>
        public float QueryRadius { get { return ExteriorRadius + 2f; } }

        public AreaRegion RegionOf(Vector3 position)
        {
            // Interior vale pela zona, não pela distância 3D: uma sala pode ficar a
            // mais de ExteriorRadius do centro e ainda ser parte do local.
            if (GameApi.IsInterior(position))
                return HasInterior && GameApi.GetZone(position) == Zone ? AreaRegion.Interior : AreaRegion.Outside;
            float dx = position.x - Center.x, dz = position.z - Center.z;
            // Exterior membership is horizontal only, so terrain height never counts. A point on
            // the edge is inside.
            return dx * dx + dz * dz <= ExteriorRadius * ExteriorRadius ? AreaRegion.Exterior : AreaRegion.Outside;
        }

        public float HorizontalDistance(Vector3 position)
        {
            float dx = position.x - Center.x, dz = position.z - Center.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }
    }
}
