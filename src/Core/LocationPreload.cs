/*
 * Loads a location's prefab through its SoftReference ahead of use and, for a restoration, the
 * dungeon room prefabs its DungeonGenerator uses, so that the heavy load never shares a frame with
 * the destructive steps. Each load it made is released once by Release.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimLocationRestorer.Core
{
    internal sealed class LocationPreload
    {
        private readonly List<SoftReferenceableAssets.SoftReference<GameObject>> _loads = new List<SoftReferenceableAssets.SoftReference<GameObject>>();
        private readonly SoftReferenceableAssets.SoftReference<GameObject> _prefab;
        private readonly bool _rooms;
        private bool _roomsStarted;

        /// <summary>Time.realtimeSinceStartup when the load began.</summary>
        public readonly float StartedAt;
        /// <summary>Null while the load can still succeed; otherwise why it can't.</summary>
        public string Error { get; private set; }
        public int RoomCount { get; private set; }
        public GameObject Asset => Error == null && _prefab != null && _prefab.IsLoaded ? _prefab.Asset : null;

        public LocationPreload(ZoneSystem.ZoneLocation location, bool rooms)
        {
            StartedAt = Time.realtimeSinceStartup;
            _rooms = rooms;
            if (location == null || location.m_prefab == null || !location.m_prefab.IsValid)
            {
                Error = "Prefab do local indisponível.";
                return;
            }
            _prefab = location.m_prefab;
            Load(_prefab, location.m_prefabName);
        }

        /// <summary>
        /// True once the prefab and, when asked, every room have loaded. The rooms are found in
        /// the loaded prefab, so they start on the first poll after it.
        /// </summary>
        public bool Poll()
        {
            if (Error != null || !_prefab.IsLoaded) return false;
            if (_rooms && !_roomsStarted)
            {
                _roomsStarted = true;
                DungeonGenerator dungeon = _prefab.Asset.GetComponentInChildren<DungeonGenerator>(true);
                if (dungeon != null && dungeon.m_rooms != null)
                {
                    foreach (SoftReferenceableAssets.SoftReference<GameObject> room in dungeon.m_rooms)
                    {
                        if (room != null && room.IsValid && Load(room, "sala")) RoomCount++;
                    }
                }
            }
            foreach (SoftReferenceableAssets.SoftReference<GameObject> reference in _loads)
            {
                if (!reference.IsLoaded) return false;
            }
            return Error == null;
        }

        private bool Load(SoftReferenceableAssets.SoftReference<GameObject> reference, string name)
        {
            try
            {
                reference.Load();
                _loads.Add(reference);
                return true;
            }
            catch (Exception ex)
            {
                Error = "Falha ao carregar " + name + ": " + ex.Message;
                return false;
            }
        }

        public void Release()
        {
            foreach (SoftReferenceableAssets.SoftReference<GameObject> reference in _loads)
            {
                try
                {
                    reference.Release();
                }
                catch (Exception ex)
                {
                    Log.Debug("SoftReference.Release: " + ex.Message);
                }
            }
            _loads.Clear();
        }
    }
}
