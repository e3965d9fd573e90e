/*
 * Marks catalog locations as discovered by checking, once a second, whether a player stands near a
 * placed location in one of the zones around them. Before proximity runs for a world, discovery is
 * seeded once. Locations already restored count as discovered, and on a non-dedicated host the
 * minimap's explored-area test, reached through reflection, marks the rest. Records from
 * LocationDatabase are changed in place, and Changed is raised whenever a flag flips so the owner
 * knows there is state to persist. Nothing runs until the database reports Built.
 */
using System.Reflection;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimLocationRestorer.Configuration;
using ValheimLocationRestorer.Core;
using ValheimLocationRestorer.Logic;
using ValheimLocationRestorer.Persistence;

namespace ValheimLocationRestorer.Locations
{
    // Descoberta dos locais: quando um jogador se aproxima dentro do raio configurado, o
    // local passa a contar como descoberto.
    // Locais reconhecidos como já explorados pelo mapa do jogador são descobertos assim que
    // o catálogo está pronto (uma vez por mundo), para que instalar no meio de uma partida
    // não descarte progresso já feito.
    internal sealed class DiscoveryTracker
    {
        /// <summary>
        /// Seconds of accumulated delta time between passes; Tick does nothing in between.
        /// </summary>
        private const float CheckSeconds = 1f;
        // Maior raio de local considerado na busca por zonas vizinhas.
        private const float LargestRadius = 64f;

        private readonly ConfigurationManager _config;
        private readonly LocationDatabase _database;
        private readonly List<Vector3> _players = new List<Vector3>();
        private float _timer;

        // Reflection cacheada para Minimap.IsExplored(Vector3): o membro não é público
        // e pode sair ou mudar de assinatura entre versões do jogo.
        private static MethodInfo _isExplored;
        /// <summary>
        /// Set after the first lookup even when it fails, so a missing method is searched for and
        /// warned about only once per process.
        /// </summary>
        private static bool _isExploredResolved;

        /// <summary>
        /// Raised by Tick and TrySeed when a discovery flag or the seeded flag changes; this class
        /// never lowers it.
        /// </summary>
        public bool Changed;

        public DiscoveryTracker(ConfigurationManager config, LocationDatabase database)
        {
            _config = config;
            _database = database;
        }

        public void Reset()
        {
            _timer = 0f;
        }

        /// <summary>
        /// Counts by walking the whole catalog on every read.
        /// </summary>
        public int DiscoveredCount
        {
            get
            {
                int n = 0;
                foreach (LocationRecord record in _database.All)
                {
                    if (record.Discovered)
                    {
                        n++;
                    }
                }

                return n;
            }
        }

        public void Tick(float deltaTime, WorldStateDto state)
        {
            if (!_database.Built)
            {
                return;
            }

            _timer += deltaTime;
            if (_timer < CheckSeconds)
            {
                return;
            }

            _timer = 0f;

            // Seeding is tried on each pass until TrySeed marks the world state as seeded; a null
            // state skips it.
            if (state != null && !state.discoverySeeded)
            {
                TrySeed(state);
            }

            // The list is refilled on each pass. With no players the proximity check is skipped,
            // but seeding above has already had its chance.
            GameApi.GetPlayerPositions(_players);
            if (_players.Count == 0)
            {
                return;
            }

            // Cada local pertence a exatamente uma zona: em vez de varrer o catálogo inteiro
            // por jogador, só os locais nas zonas vizinhas de cada jogador são testados, com
            // o filtro fino de distância logo abaixo.
            float extent = _config.DiscoveryDistance.Value;
            // Number of zones to check on each side of the player's zone, derived by
            // DiscoveryRules from the discovery distance and LargestRadius; a range of 1 covers a
            // 3×3 block.
            int range = DiscoveryRules.ZoneRange(extent, LargestRadius);
            foreach (Vector3 player in _players)
            {
                Vector2s center = GameApi.GetZone(player);
                for (int dx = -range; dx <= range; dx++)
                {
                    for (int dz = -range; dz <= range; dz++)
                    {
                        LocationRecord record =
                            _database.GetByZone(new Vector2s(center.x + dx, center.y + dz));
                        if (record == null || record.Discovered)
                        {
                            continue;
                        }

                        // O local pode ter sido gerado depois do catálogo.
                        if (!record.Placed)
                        {
                            // Refreshing here lets a location generated after the catalog was
                            // built be discovered without waiting for a scan; records still
                            // unplaced are skipped.
                            LocationDatabase.RefreshPlaced(record);
                        }

                        if (!record.Placed)
                        {
                            continue;
                        }

                        Vector3 center2d = record.Center;
                        // Uses the larger of the last scanned footprint and the exterior radius,
                        // so a location spread beyond its nominal radius is found from further
                        // out.
                        float footprint = Mathf.Max(record.FootprintRadius, record.ExteriorRadius);
                        if (!DiscoveryRules.IsWithin(player.x - center2d.x, player.z - center2d.z, extent, footprint))
                        {
                            continue;
                        }

                        record.Discovered = true;
                        Changed = true;
                        // Biome is filled lazily, only while it is still the placeholder.
                        if (record.Biome == "?")
                        {
                            record.Biome = GameApi.GetBiomeName(record.Position);
                        }

                        Log.Info("Local descoberto: " + record.Id + " (" + record.Biome + ").");
                    }
                }
            }
        }

        // Uma vez por mundo. Um local já restaurado pela mod comprova o contato com aquela
        // área, então conta como já explorado mesmo sem a bandeira de descoberta.
        private void TrySeed(WorldStateDto state)
        {
            // A dedicated server has no local minimap, so only the restore-history rule applies
            // there. On a host without a player or minimap yet, the method returns without setting
            // the seeded flag and tries again next pass.
            bool local = !GameApi.IsDedicated;
            if (local && (Player.m_localPlayer == null || Minimap.instance == null))
            {
                return;
            }

            int byRestore = 0;
            int byMap = 0;
            MethodInfo isExplored = local ? ResolveIsExplored() : null;
            foreach (LocationRecord record in _database.All)
            {
                if (record.Discovered)
                {
                    continue;
                }

                // A negative LastRestoredDay means no restore has been recorded.
                if (record.LastRestoredDay >= 0)
                {
                    record.Discovered = true;
                    byRestore++;
                    continue;
                }

                if (isExplored == null)
                {
                    continue;
                }

                if (!record.Placed)
                {
                    LocationDatabase.RefreshPlaced(record);
                }

                if (!record.Placed)
                {
                    continue;
                }

                try
                {
                    if ((bool)isExplored.Invoke(Minimap.instance, new object[] { record.Center }))
                    {
                        record.Discovered = true;
                        byMap++;
                    }
                }
                catch (System.Exception e)
                {
                    Log.Warn("Leitura do mapa explorado falhou; os locais serão descobertos ao chegar perto. "
                        + e.GetBaseException().Message);
                    // After the first failed call, the remaining records skip the map test but can
                    // still be seeded by restore history.
                    isExplored = null; // cai pra descoberta por proximidade
                }
            }

            // Set even when the map test was unavailable or failed, so seeding happens only once
            // per world.
            state.discoverySeeded = true;
            Changed = true;
            Log.Info(string.Format(
                "Descoberta inicial do mundo: {0} local(is) em áreas já reveladas no mapa, {1} já restaurado(s) antes.",
                byMap, byRestore));
        }

        /// <summary>
        /// The lookup requires a single Vector3 parameter and a bool return type; anything else is
        /// treated as absent and yields null.
        /// </summary>
        private static MethodInfo ResolveIsExplored()
        {
            if (_isExploredResolved)
            {
                return _isExplored;
            }

            _isExploredResolved = true;
            _isExplored = AccessTools.Method(
                typeof(Minimap), "IsExplored", new System.Type[] { typeof(Vector3) });
            if (_isExplored == null || _isExplored.ReturnType != typeof(bool))
            {
                _isExplored = null;
                Log.Warn("Minimap.IsExplored(Vector3) não encontrado nesta versão do jogo: "
                    + "a descoberta começa do zero e segue pelos jogadores.");
            }

            return _isExplored;
        }
    }
}
