using System.Collections.Generic;
using ValheimLocationRestorer.Core;
using ValheimLocationRestorer.Logic;
using ValheimLocationRestorer.Persistence;

namespace ValheimLocationRestorer.Locations
{
    /// <summary>Catálogo de todos os locais do mundo, indexados por id estável.</summary>
    internal sealed class LocationDatabase
    {
        private readonly Dictionary<string, LocationRecord> _byId = new Dictionary<string, LocationRecord>();
        private readonly List<LocationRecord> _all = new List<LocationRecord>();

        public IReadOnlyList<LocationRecord> All { get { return _all; } }
        public int Count { get { return _all.Count; } }
        public bool Built { get; private set; }

        public void Clear()
        {
            _byId.Clear();
            _all.Clear();
            Built = false;
        }

        /// <summary>Monta o catálogo e casa os estados salvos (baseline/cooldown/resultado).</summary>
        public int Build(PrefabAnalyzer analyzer, List<LocationStateDto> saved)
        {
            // Starts from empty, so a rebuild replaces all records. Built stays false if the
            // instance list is unavailable.
            Clear();
            Dictionary<Vector2s, ZoneSystem.LocationInstance> instances = GameApi.GetLocationInstances();
            if (instances == null)
            {
                Log.Error("ZoneSystem.m_locationInstances indisponível: catálogo de locais vazio.");
                return 0;
            }

            // Saved states with an empty id are dropped; if ids repeat, the later entry wins.
            Dictionary<string, LocationStateDto> savedById = new Dictionary<string, LocationStateDto>();
            if (saved != null)
                foreach (LocationStateDto dto in saved)
                    if (!string.IsNullOrEmpty(dto.id)) savedById[dto.id] = dto;

            int placedAtBoot = 0;
            foreach (KeyValuePair<Vector2s, ZoneSystem.LocationInstance> entry in instances)
            {
                ZoneSystem.LocationInstance instance = entry.Value;
                ZoneSystem.ZoneLocation location = instance.m_location;
                // Skipped instances get no record, so any saved state for them is not written back
                // on export.
                if (location == null || string.IsNullOrEmpty(location.m_prefabName)) continue;

                LocationRecord record = new LocationRecord
                {
                    Id = LocationRecord.MakeId(location.m_prefabName, entry.Key),
                    PrefabName = location.m_prefabName,
                    LocationHash = GameApi.LocationHash(location),
                    Zone = entry.Key,
                    Position = instance.m_position,
                    Location = location,
                    Placed = instance.m_placed,
                };
                // The first record for an id wins; later duplicates are neither counted nor
                // stored.
                if (_byId.ContainsKey(record.Id)) continue; // id é base@zone — não deveria colidir
                if (record.Placed) placedAtBoot++;

                // Classifies from the prefab name alone, with all three flags false.
                record.Category = analyzer.Rules.Classify(record.PrefabName, false, false, false);

                LocationStateDto dto;
                if (savedById.TryGetValue(record.Id, out dto))
                {
                    record.BaselineFingerprint = dto.baselineFingerprint;
                    record.BaselineCount = dto.baselineCount;
                    record.LastRestoredDay = dto.lastRestoredDay;
                    record.LastRestoredCycle = dto.lastRestoredCycle;
                    // LastResult is never null after loading.
                    record.LastResult = dto.lastResult ?? string.Empty;
                }

                _byId[record.Id] = record;
                _all.Add(record);
            }

            Built = true;
            Log.Info("Catálogo de locais: " + _all.Count + " instâncias (" + placedAtBoot + " já geradas no mundo).");
            return _all.Count;
        }

        /// <summary>Relê o estado de colocação da instância no momento exato do restauro.</summary>
        public static void RefreshPlaced(LocationRecord record)
        {
            ZoneSystem.LocationInstance instance;
            // Updates Placed only when the zone still holds the same ZoneLocation object; the
            // object cast forces a reference comparison. Otherwise Placed keeps its old value.
            if (GameApi.TryGetLocationInstance(record.Zone, out instance) && (object)instance.m_location == (object)record.Location)
                record.Placed = instance.m_placed;
        }

        public LocationRecord Get(string id)
        {
            LocationRecord record;
            // A null id returns null instead of throwing from the dictionary.
            return id != null && _byId.TryGetValue(id, out record) ? record : null;
        }

        public void Export(List<LocationStateDto> target)
        {
            // Replaces the target list's contents instead of appending to them.
            target.Clear();
            foreach (LocationRecord record in _all)
            {
                // Skips records that have no baseline, no restore day and no result. On load they
                // get these same defaults (0, -1, empty), so skipping them keeps the file small.
                if (record.BaselineFingerprint == 0 && record.LastRestoredDay < 0 && string.IsNullOrEmpty(record.LastResult))
                    continue;
                target.Add(new LocationStateDto
                {
                    id = record.Id,
                    baselineFingerprint = record.BaselineFingerprint,
                    baselineCount = record.BaselineCount,
                    lastRestoredDay = record.LastRestoredDay,
                    lastRestoredCycle = record.LastRestoredCycle,
                    lastResult = record.LastResult,
                });
            }
        }
    }
}
