/*
 * Keeps a newest-first, size-capped list of restoration outcomes in memory and persists it as JSON
 * at the store's history path. Load rebuilds the list from disk, Record prepends an entry and
 * marks the list dirty, and Tick, driven by frame time, writes the dirty list after 15 seconds
 * through Flush. Flush sends a copy of the list through an atomic write and keeps the dirty flag
 * set if that write fails. Trim runs after every load and insert, so the list never grows past the
 * configured cap.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimLocationRestorer.Configuration;
using ValheimLocationRestorer.Core;
using ValheimLocationRestorer.Logic;
using ValheimLocationRestorer.Persistence;

namespace ValheimLocationRestorer.History
{
    internal sealed class HistoryManager
    {
        private readonly ConfigurationManager _config;
        private readonly WorldStateStore _store;
        /// <summary>
        /// Index 0 is always the newest entry, because Record inserts at the front and Trim cuts
        /// from the tail.
        /// </summary>
        private readonly List<HistoryEntryDto> _entries = new List<HistoryEntryDto>();
        private bool _dirty;
        private float _timer;

        public HistoryManager(ConfigurationManager config, WorldStateStore store)
        {
            _config = config;
            _store = store;
        }

        public IReadOnlyList<HistoryEntryDto> Entries { get { return _entries; } }

        public void Load()
        {
            // The list is emptied before the setting check, so with restoration history disabled
            // Load leaves no entries at all.
            _entries.Clear();
            if (!_config.EnableRestorationHistory.Value) return;
            HistoryFileDto dto = WorldStateStore.ReadJson<HistoryFileDto>(_store.HistoryPath);
            if (dto != null && dto.entries != null) _entries.AddRange(dto.entries);
            Trim();
        }

        public void Clear()
        {
            // Pending entries are written before the list is emptied; the dirty flag is not set
            // afterwards, so the file keeps its last written contents.
            Flush();
            _entries.Clear();
        }

        public void Record(HistoryResult result, string locationId, string locationName, string mode,
            string detail, int removed = 0, int spawned = 0, int duplicates = 0, string requestedBy = null)
        {
            // Sem histórico temporário; configuração controla falhas/sucessos.
            if (!_config.EnableHistory.Value) return;
            // Success is filtered by one setting, while Failed, Skipped and Deferred share
            // another; any other result value is always recorded.
            if (result == HistoryResult.Success && !_config.RecordSuccessfulOperations.Value) return;
            if ((result == HistoryResult.Failed || result == HistoryResult.Skipped || result == HistoryResult.Deferred)
                && !_config.RecordFailedOperations.Value) return;
            // Prepending keeps newest-first order, and null text fields become "-" so Format never
            // prints an empty slot.
            _entries.Insert(0, new HistoryEntryDto
            {
                utcTicks = DateTime.UtcNow.Ticks,
                day = GameApi.GetCurrentDay(),
                locationId = locationId ?? "-",
                locationName = locationName ?? "-",
                mode = mode ?? "-",
                result = result.ToString(),
                detail = detail ?? string.Empty,
                removed = removed,
                spawned = spawned,
                duplicates = duplicates,
                requestedBy = requestedBy ?? "-"
            });
            Trim();
            _dirty = true;
        }

        public void Tick(float deltaTime)
        {
            if (!_dirty) return;
            _timer += deltaTime;
            // Time only builds up while dirty, so writes are debounced: a burst of records inside
            // 15 seconds produces one write.
            if (_timer >= 15f) Flush();
        }

        public void Flush()
        {
            // The timer resets even when nothing is written, so a failed write is retried about 15
            // seconds later.
            _timer = 0f;
            if (!_dirty || !_config.EnableRestorationHistory.Value || _store.HistoryPath == null) return;
            HistoryFileDto dto = new HistoryFileDto { entries = new List<HistoryEntryDto>(_entries) };
            if (WorldStateStore.WriteAtomic(_store.HistoryPath, MiniJson.Serialize(dto))) _dirty = false;
        }

        private void Trim()
        {
            // The cap has a floor of 10: a setting of 5 keeps 10, and with 12 entries
            // RemoveRange(10, 2) drops the two oldest.
            int max = Mathf.Max(10, _config.MaximumHistoryEntries.Value);
            // Remoção antiga antes de gravar — nunca histórico ilimitado.
            if (_entries.Count > max) _entries.RemoveRange(max, _entries.Count - max);
        }

        public static string Format(HistoryEntryDto e)
        {
            string when;
            // Ticks outside DateTime's range throw here, and the catch turns that into "?" instead
            // of breaking the listing.
            try { when = new DateTime(e.utcTicks, DateTimeKind.Utc).ToLocalTime().ToString("dd/MM HH:mm"); }
            catch { when = "?"; }
            return "[" + when + " | dia " + e.day + "] " + e.result + " " + e.mode + " " + e.locationName
                + " (" + e.locationId + ") -" + e.removed + " +" + e.spawned + " dup:" + e.duplicates
                + " por " + e.requestedBy + ". " + e.detail;
        }
    }
}
