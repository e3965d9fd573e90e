/*
 * Builds the catalog of world locations from the game's location instances, restores each one's
 * saved state by id, and indexes records by id, by zone and in insertion order. LocationArea
 * describes the space a location covers, and scanning code uses it to sort objects into exterior,
 * interior or outside. Build must run before any lookups; it sets Built, which other components
 * check before doing work. Export writes back only records that carry some state, and
 * RefreshPlaced updates the placed flag as the world generates more zones.
 */
using System.Collections.Generic;
using UnityEngine;
using ValheimLocationRestorer.Core;
using ValheimLocationRestorer.Persistence;

namespace ValheimLocationRestorer.Locations
{
    // Área de um local: um círculo horizontal de raio ExteriorRadius em torno do centro,
    // mais o interior da mesma zona quando o local tem um.
    internal struct LocationArea
    {
        public Vector3 Center;
        public float ExteriorRadius;
        public bool HasInterior;
        public Vector2s Zone;

        // Raio da busca na superfície: o exterior com 2 m de folga.
        public float QueryRadius { get { return ExteriorRadius + 2f; } }

        /// <summary>
        /// An interior position belongs to this location only when the location has an interior and
        /// the position lies in the same zone. Surface positions are tested against a horizontal
        /// circle, ignoring height. With center (0,0,0) and radius 20, position (12,5,16) gives
        /// 144+256=400, exactly on the edge, so it counts as Exterior.
        /// </summary>
        public AreaRegion RegionOf(Vector3 position)
        {
            if (GameApi.IsInterior(position))
            {
                return HasInterior && GameApi.GetZone(position) == Zone
                    ? AreaRegion.Interior
                    : AreaRegion.Outside;
            }

            float dx = position.x - Center.x;
            float dz = position.z - Center.z;
            return dx * dx + dz * dz <= ExteriorRadius * ExteriorRadius
                ? AreaRegion.Exterior
                : AreaRegion.Outside;
        }

        public float HorizontalDistance(Vector3 position)
        {
            float dx = position.x - Center.x;
            float dz = position.z - Center.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }
    }

    // Catálogo dos locais do mundo, montado a partir das instâncias do ZoneSystem e
    // completado com o estado salvo de cada local.
    internal sealed class LocationDatabase
    {
        /// <summary>
        /// The three collections hold the same records; _byZone keeps one record per zone.
        /// </summary>
        private readonly Dictionary<string, LocationRecord> _byId = new Dictionary<string, LocationRecord>();
        private readonly List<LocationRecord> _all = new List<LocationRecord>();
        private readonly Dictionary<Vector2s, LocationRecord> _byZone = new Dictionary<Vector2s, LocationRecord>();

        public IReadOnlyList<LocationRecord> All { get { return _all; } }

        public int Count { get { return _all.Count; } }

        /// <summary>
        /// Stays false after Clear or when the instance table is unavailable, which keeps the Tick
        /// methods that check it idle.
        /// </summary>
        public bool Built { get; private set; }

        public void Clear()
        {
            _byId.Clear();
            _byZone.Clear();
            _all.Clear();
            Built = false;
        }

        public LocationRecord GetByZone(Vector2s zone)
        {
            LocationRecord record;
            return _byZone.TryGetValue(zone, out record) ? record : null;
        }

        public int Build(PrefabAnalyzer analyzer, List<LocationStateDto> saved)
        {
            Clear();
            Dictionary<Vector2s, ZoneSystem.LocationInstance> instances = GameApi.GetLocationInstances();
            if (instances == null)
            {
                Log.Error("ZoneSystem.m_locationInstances indisponível: catálogo de locais vazio.");
                return 0;
            }

            // When several saved entries share an id, the later one wins.
            Dictionary<string, LocationStateDto> savedById = new Dictionary<string, LocationStateDto>();
            if (saved != null)
            {
                foreach (LocationStateDto dto in saved)
                {
                    if (!string.IsNullOrEmpty(dto.id))
                    {
                        savedById[dto.id] = dto;
                    }
                }
            }

            int placed = 0;
            int discarded = 0;
            foreach (KeyValuePair<Vector2s, ZoneSystem.LocationInstance> pair in instances)
            {
                ZoneSystem.LocationInstance instance = pair.Value;
                ZoneSystem.ZoneLocation location = instance.m_location;
                if (location == null || string.IsNullOrEmpty(location.m_prefabName))
                {
                    continue;
                }

                LocationRecord record = new LocationRecord
                {
                    Id = LocationRecord.MakeId(location.m_prefabName, pair.Key),
                    PrefabName = location.m_prefabName,
                    LocationHash = GameApi.LocationHash(location),
                    Zone = pair.Key,
                    Position = instance.m_position,
                    Location = location,
                    Placed = instance.m_placed
                };

                // When two instances produce the same id, the first is kept and the second is not
                // indexed at all.
                if (_byId.ContainsKey(record.Id))
                {
                    continue;
                }

                if (record.Placed)
                {
                    placed++;
                }

                // An initial classification from the prefab name alone; a scan later replaces it
                // with the analysis category.
                record.Category = analyzer.Rules.Classify(record.PrefabName, false, false, false);

                LocationStateDto state;
                if (savedById.TryGetValue(record.Id, out state))
                {
                    // Impressões digitais de outra versão não são comparáveis: descartadas.
                    if (state.fingerprintVersion == LocationRecord.FingerprintVersion)
                    {
                        record.BaselineFingerprint = state.baselineFingerprint;
                        record.BaselineCount = state.baselineCount;
                    }
                    else
                    {
                        discarded++;
                    }

                    // Discovery and restore history are restored even when the fingerprint is
                    // dropped, so a version change resets only the baseline.
                    record.Discovered = state.discovered;
                    record.LastRestoredDay = state.lastRestoredDay;
                    record.LastRestoredCycle = state.lastRestoredCycle;
                    record.LastResult = state.lastResult ?? string.Empty;
                }

                _byId[record.Id] = record;
                _byZone[record.Zone] = record;
                _all.Add(record);
            }

            // Set even when the table held no usable locations.
            Built = true;
            Log.Info(string.Format("Catálogo de locais: {0} instâncias ({1} já geradas no mundo).", _all.Count, placed));
            if (discarded > 0)
            {
                Log.Info(string.Format(
                    "{0} impressão(ões) digital(is) de uma versão anterior descartada(s): o estado atual vira a nova referência na próxima varredura.",
                    discarded));
            }

            return _all.Count;
        }

        /// <summary>
        /// Returns how many records became placed during this call; records already placed are
        /// skipped.
        /// </summary>
        public int RefreshAllPlaced()
        {
            int newlyPlaced = 0;
            foreach (LocationRecord record in _all)
            {
                if (record.Placed)
                {
                    continue;
                }

                RefreshPlaced(record);
                if (record.Placed)
                {
                    newlyPlaced++;
                }
            }

            if (newlyPlaced > 0)
            {
                Log.Debug(string.Format("{0} local(is) gerado(s) desde o último catálogo.", newlyPlaced));
            }

            return newlyPlaced;
        }

        /// <summary>
        /// Updates the flag only when the instance in that zone still refers to the same
        /// ZoneLocation object, so a different location occupying the zone cannot change this
        /// record.
        /// </summary>
        public static void RefreshPlaced(LocationRecord record)
        {
            ZoneSystem.LocationInstance instance;
            if (GameApi.TryGetLocationInstance(record.Zone, out instance)
                && ReferenceEquals(instance.m_location, record.Location))
            {
                record.Placed = instance.m_placed;
            }
        }

        public LocationRecord Get(string id)
        {
            LocationRecord record;
            if (id == null || !_byId.TryGetValue(id, out record))
            {
                return null;
            }

            return record;
        }

        /// <summary>
        /// Clears the target first. Records with no baseline, no restore day, no last result and no
        /// discovery are left out, because Build gives a record those same defaults when no saved
        /// entry exists.
        /// </summary>
        public void Export(List<LocationStateDto> target)
        {
            target.Clear();
            foreach (LocationRecord record in _all)
            {
                if (record.BaselineFingerprint == 0L
                    && record.LastRestoredDay < 0
                    && string.IsNullOrEmpty(record.LastResult)
                    && !record.Discovered)
                {
                    continue;
                }

                target.Add(new LocationStateDto
                {
                    id = record.Id,
                    baselineFingerprint = record.BaselineFingerprint,
                    fingerprintVersion = LocationRecord.FingerprintVersion,
                    discovered = record.Discovered,
                    baselineCount = record.BaselineCount,
                    lastRestoredDay = record.LastRestoredDay,
                    lastRestoredCycle = record.LastRestoredCycle,
                    lastResult = record.LastResult
                });
            }
        }
    }
}
