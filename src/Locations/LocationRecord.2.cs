using UnityEngine;
using ValheimLocationRestorer.Core;
using ValheimLocationRestorer.Logic;

namespace ValheimLocationRestorer.Locations
{
    /// <summary>Um ponto gerado do mundo. Id = prefab + zona (determinístico por seed).</summary>
    internal sealed class LocationRecord
    {
        /// <summary>
        /// Built by MakeId as prefab@x,y. The catalogue is keyed by zone, so the id is unique per
        /// instance.
        /// </summary>
        public string Id;
        public string PrefabName;
        public int LocationHash;
        public Vector2s Zone;
        public Vector3 Position;

        /// <summary>Origem real do ZoneLocation no mundo.</summary>
        public ZoneSystem.ZoneLocation Location;

        public bool Placed;

        // Centro alternativo para quando o ZoneLocation nasce sem ZNetView.
        public bool HasProxy;
        public Vector3 ProxyPosition;
        /// <summary>
        /// Identity by default, so an unset proxy carries no rotation.
        /// </summary>
        public Quaternion ProxyRotation = Quaternion.identity;
        public int Seed;

        public LocationCategory Category;
        public string Biome = "?";
        public LocationCondition Condition;
        public LocationAvailability Availability;
        public LocationActivity Activity;
        public string Reason = string.Empty;

        // Coleta (varredura assíncrona)
        public bool Scanned;
        public float FootprintRadius;
        public float ExteriorRadius = 20f;
        public float LastScanTime = -1f;
        public bool HasInterior;

        // Vida/estado
        public bool HasPlayerContent;
        public float HealthRatio = 1f;

        // Estado do mod
        public long BaselineFingerprint;
        public int BaselineCount;
        /// <summary>
        /// -1 means never restored; CycleMath.CooldownElapsed treats any negative day as cooldown
        /// elapsed.
        /// </summary>
        public int LastRestoredDay = -1;
        public int LastRestoredCycle = -1;
        public string LastResult = string.Empty;

        // Varredura atual: compara o desenho do local com o baseline
        public long CurrentFingerprint;
        public int CurrentCount;
        public int ExpectedStructures;
        public int PresentStructures;

        /// <summary>Centro efetivo: proxy se o local nasceu sem ZNetView.</summary>
        public Vector3 Center { get { return HasProxy ? ProxyPosition : Position; } }

        public static string MakeId(string prefabName, Vector2s zone)
        {
            // Example: prefab "Crypt2" in zone (3, -7) gives "Crypt2@3,-7". A change to this
            // format breaks matching with saved states.
            return prefabName + "@" + zone.x + "," + zone.y;
        }
    }
}
