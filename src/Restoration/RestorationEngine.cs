/*
 * Drives one location restoration as a per-frame state machine: Step dispatches on job.Phase, and
 * each phase method either advances the phase or ends the job through Skip, Defer or Fail.
 * Validate gates the job and starts a prefab preload, Load polls it, Prepare sorts area objects
 * into removals and exterior candidates, Remove destroys them in batches, Spawn has the game
 * recreate the site and indexes the objects that stayed, PostFilter drops unwanted or duplicate
 * new objects and swaps matched old ones out, and FinalizeJob records the outcome. In-flight jobs
 * are journaled to JSON so CreateRecoveryJob can resume them.
 */
using System.Collections.Generic;
using System.Diagnostics;
using ValheimLocationRestorer.Configuration;
using ValheimLocationRestorer.Core;
using ValheimLocationRestorer.History;
using ValheimLocationRestorer.Locations;
using ValheimLocationRestorer.Logic;
using ValheimLocationRestorer.Persistence;
using ValheimLocationRestorer.Safety;
using UnityEngine;

namespace ValheimLocationRestorer.Restoration
{
    /// <summary>
    /// Runs one restoration job at a time.  Heavy work is split across frames: remove the old
    /// objects in small batches, then let SpawnLocation recreate, then filter the new objects.
    /// A recovery journal is written before the destructive steps.
    /// </summary>
    internal sealed class RestorationEngine
    {
        private readonly ConfigurationManager _config;
        private readonly LocationScanner _scanner;
        private readonly PrefabAnalyzer _analyzer;
        private readonly SafetyManager _safety;
        private readonly HistoryManager _history;
        private readonly WorldStateStore _store;

        /// <summary>
        /// Scratch list refilled by every area or zone query in Prepare and Spawn; its contents are
        /// only meaningful until the next query.
        /// </summary>
        private readonly List<ZDO> _buffer = new List<ZDO>();
        /// <summary>
        /// Receives the objects SpawnLocation reports as created; Spawn moves the valid ones into
        /// job.NewObjects and clears it before returning.
        /// </summary>
        private readonly List<ZDO> _created = new List<ZDO>();
        /// <summary>
        /// In-memory mirror of the journal file. Every change is followed by SaveJournalFile, which
        /// rewrites the whole file from this list.
        /// </summary>
        private readonly List<JournalDto> _journals = new List<JournalDto>();

        /// <summary>
        /// Horizontal radius, in world units, within which two objects of the same prefab count as
        /// the same object. CollapseDuplicates, TakeTwin and IsDuplicate use it for everything
        /// except loose item drops.
        /// </summary>
        private const float DuplicateDistance = 0.35f;
        /// <summary>
        /// Vertical tolerance that SamePlace applies on top of whichever horizontal tolerance it is
        /// given.
        /// </summary>
        private const float DuplicateHeight = 2.5f;
        /// <summary>
        /// Loose item drops are matched against kept objects within 2 units instead of 0.35.
        /// </summary>
        private const float LooseItemDuplicateDistance = 2f;
        /// <summary>
        /// A location proxy is treated as belonging to this site only if its horizontal distance
        /// from the area is at most this; others are left alone.
        /// </summary>
        private const float ProxyDuplicateDistance = 6f;

        /// <summary>
        /// A failure in Remove or later keeps its journal only while job.Attempts is below this.
        /// CreateRecoveryJob adds one attempt, so a job on its third attempt that fails clears its
        /// journal instead.
        /// </summary>
        private const int MaxRecoveryAttempts = 3;
        /// <summary>
        /// Counts Spawn calls that returned NotReady; the 600th such call fails the job.
        /// </summary>
        private const int MaxSpawnWaits = 600;   // steps to wait for zone terrain
        /// <summary>
        /// Measured against Time.realtimeSinceStartup from preload.StartedAt.
        /// </summary>
        private const float MaxPreloadSeconds = 180f;

        public RestorationEngine(ConfigurationManager config, LocationScanner scanner, PrefabAnalyzer analyzer,
            SafetyManager safety, HistoryManager history, WorldStateStore store)
        {
            _config = config;
            _scanner = scanner;
            _analyzer = analyzer;
            _safety = safety;
            _history = history;
            _store = store;
        }

        // ------------------------------------------------------------------ recovery journal

        public List<JournalDto> LoadJournals()
        {
            // Replaces the in-memory list with the file contents; a null result or a null journals
            // list leaves it empty.
            _journals.Clear();
            JournalFileDto file = WorldStateStore.ReadJson<JournalFileDto>(_store.JournalPath);
            if (file?.journals != null)
            {
                _journals.AddRange(file.journals);
            }
            // Returns a new list holding the same entry objects, so callers can't reorder
            // _journals but edits to an entry (as CreateRecoveryJob makes) do reach it.
            return new List<JournalDto>(_journals);
        }

        /// <summary>
        /// Only empties memory; the file on disk is unchanged until the next SaveJournalFile
        /// rewrites it from the now-empty list.
        /// </summary>
        public void ClearJournals()
        {
            _journals.Clear();
        }

        /// <summary>
        /// Upserts the entry for this job id, copying the whole plan so CreateRecoveryJob can
        /// rebuild an equivalent job, and records the phase reached. With the recovery system
        /// disabled nothing is written and existing entries are left as they are.
        /// </summary>
        private void WriteJournal(RestorationJob job, string phase)
        {
            if (!_config.EnableRecoverySystem.Value)
            {
                return;
            }

            JournalDto entry = _journals.Find(j => j.jobId == job.Id);
            if (entry == null)
            {
                // startedUtcTicks is set only when the entry is first created and survives later
                // updates.
                entry = new JournalDto { jobId = job.Id, startedUtcTicks = System.DateTime.UtcNow.Ticks };
                _journals.Add(entry);
            }
            entry.locationId = job.Record.Id;
            entry.mode = (int)job.Plan.Mode;
            entry.classes = (int)job.Plan.Classes;
            entry.exterior = job.Plan.Exterior;
            entry.interior = job.Plan.Interior;
            entry.automatic = job.Plan.Automatic;
            entry.force = job.Plan.Force;
            entry.cycleId = job.Plan.CycleId;
            entry.requestedBy = job.Plan.RequestedBy;
            entry.attempts = job.Attempts;
            entry.phase = phase;
            SaveJournalFile();
        }

        /// <summary>
        /// Rewrites the file only when an entry for this job actually existed.
        /// </summary>
        private void ClearJournal(RestorationJob job)
        {
            if (_journals.RemoveAll(j => j.jobId == job.Id) > 0)
            {
                SaveJournalFile();
            }
        }

        /// <summary>
        /// Same removal as ClearJournal but keyed by a bare id, for journals whose job was never
        /// created.
        /// </summary>
        public void DropJournal(string jobId)
        {
            if (_journals.RemoveAll(j => j.jobId == jobId) > 0)
            {
                SaveJournalFile();
            }
        }

        private void SaveJournalFile()
        {
            // With no journal path, changes live only in memory.
            if (_store.JournalPath == null)
            {
                return;
            }
            // Serializes a snapshot copy of the list, so later edits to _journals don't affect
            // this write.
            JournalFileDto file = new JournalFileDto { journals = new List<JournalDto>(_journals) };
            WorldStateStore.WriteAtomic(_store.JournalPath, Logic.MiniJson.Serialize(file));
        }

        /// <summary>
        /// Rebuilds a job from a journal entry. Force is set so the cooldown check in Validate
        /// passes, and Recovery switches Validate to its reduced checks and makes Prepare collapse
        /// duplicates left by an earlier spawn.
        /// </summary>
        public RestorationJob CreateRecoveryJob(LocationRecord record, JournalDto journal)
        {
            RestorationPlan plan = RestorationPlan.Create((RestorationMode)journal.mode,
                (ElementClass)journal.classes, journal.exterior, journal.interior);
            plan.Automatic = journal.automatic;
            plan.Force = true;
            plan.Recovery = true;
            plan.CycleId = journal.cycleId;
            plan.RequestedBy = journal.requestedBy;

            // Attempts continues the count, e.g. a journal showing 1 attempt yields a job with
            // Attempts 2.
            RestorationJob job = new RestorationJob { Record = record, Plan = plan, Attempts = journal.attempts + 1 };
            // The entry is rekeyed to the new job id so later WriteJournal and ClearJournal calls
            // find it; this works because the entry is the same object held in _journals, which
            // SaveJournalFile then persists.
            journal.jobId = job.Id;
            journal.attempts = job.Attempts;
            SaveJournalFile();
            return job;
        }

        // ------------------------------------------------------------------ start check

        /// <summary>Returns null when the location may be queued, otherwise the reason.</summary>
        public string QuickCheck(LocationRecord record, RestorationPlan plan)
        {
            // Configuration rejections are checked before the null record, so a disabled mod or
            // mode is reported even when the location is missing. Recovery jobs bypass this method
            // in Validate.
            if (!_config.EnableMod.Value)
            {
                return "Mod desativado.";
            }
            if (!GameApi.CanSpawnLocations)
            {
                return "SpawnLocation indisponível nesta versão do jogo.";
            }
            if (!_config.IsModeEnabled(plan.Mode))
            {
                return "Modo " + RestorationPlan.ModeName(plan.Mode) + " desativado na configuração.";
            }
            if (!plan.Automatic && !_config.EnableManualRestoration.Value)
            {
                return "Restauração manual desativada.";
            }
            if (record == null)
            {
                return "Local não encontrado.";
            }
            return null;
        }

        // ------------------------------------------------------------------ per-frame step

        private const double SlowStepLogMs = 50;

        /// <summary>
        /// Runs exactly one phase per call; the caller is expected to call again until the phase
        /// becomes a terminal one such as Done, Skipped, Deferred or Failed.
        /// </summary>
        public void Step(RestorationJob job)
        {
            // At least one object per step even if the configured batch size is zero or negative.
            int batch = Mathf.Max(1, _config.RestorationBatchSize.Value);
            // Captured before dispatch because the phase method usually changes job.Phase, and the
            // timing below must be charged to the phase that actually ran.
            JobPhase phase = job.Phase;
            Stopwatch step = Stopwatch.StartNew();
            try
            {
                switch (job.Phase)
                {
                    case JobPhase.Validate:
                        Validate(job);
                        break;
                    case JobPhase.Load:
                        Load(job);
                        break;
                    case JobPhase.Prepare:
                        Prepare(job);
                        break;
                    case JobPhase.Remove:
                        Remove(job, batch);
                        break;
                    case JobPhase.Spawn:
                        Spawn(job);
                        break;
                    case JobPhase.PostFilter:
                        // When the zone was already loaded at spawn time, every new object is
                        // filtered in a single step; otherwise filtering is spread over batches.
                        PostFilter(job, job.LoadedZone ? int.MaxValue : batch);
                        break;
                    case JobPhase.Finalize:
                        FinalizeJob(job);
                        break;
                }
            }
            catch (System.Exception ex)
            {
                Log.Exception("Restauração de " + job.Record?.Id, ex);
                // The journal is kept for a later retry only when job.Phase compares at or above
                // Remove and attempts remain; an exception in an earlier phase clears it.
                Fail(job, "Erro: " + ex.Message, job.Phase >= JobPhase.Remove && job.Attempts < MaxRecoveryAttempts);
            }

            // Measured after the catch, so steps that threw are timed as well.
            double ms = step.Elapsed.TotalMilliseconds;
            if (ms > job.SlowestStepMs)
            {
                job.SlowestStepMs = ms;
                job.SlowestStep = phase;
            }
            // Validate is never reported as slow, though it still updates SlowestStep.
            if (ms >= SlowStepLogMs && phase != JobPhase.Validate)
            {
                Log.Info($"{job.Record?.Id}: etapa {phase} levou {ms:0} ms.");
            }
        }

        // ------------------------------------------------------------------ phases

        private void Validate(RestorationJob job)
        {
            LocationRecord record = job.Record;
            RestorationPlan plan = job.Plan;

            // Recovery jobs skip QuickCheck's configuration toggles and need only a record and
            // SpawnLocation support, so a journaled job can finish even after manual or mode
            // toggles are turned off.
            string reason = plan.Recovery
                ? (record == null ? "Local não encontrado." : (!GameApi.CanSpawnLocations ? "SpawnLocation indisponível." : null))
                : QuickCheck(record, plan);
            if (reason != null)
            {
                Skip(job, reason);
                return;
            }

            // Automatic jobs also need the automatic toggle, except when resuming from a journal.
            if (plan.Automatic && !plan.Recovery && !_config.EnableAutomaticRestoration.Value)
            {
                Skip(job, "Restauração automática desativada.");
                return;
            }

            if (PlayersTooClose(job))
            {
                Defer(job, "Perto de um jogador (área carregada); será tentado depois.");
                return;
            }

            // Fresh classification (covers locations that were never scanned).
            _scanner.Scan(record);
            // Scan refreshes the record, and the switch below reads record.Availability and
            // record.Reason after it.
            LocationAnalysis analysis = _analyzer.Analyze(record.Location);

            switch (record.Availability)
            {
                case LocationAvailability.Excluded:
                    Skip(job, "Excluído permanentemente: " + record.Reason);
                    return;
                case LocationAvailability.NotGenerated:
                    Skip(job, "Zona não gerada.");
                    return;
                case LocationAvailability.NoOriginalData:
                    Skip(job, "Sem dados originais confiáveis (" + record.Reason + "); nenhuma reconstrução aproximada é feita.");
                    return;
                case LocationAvailability.PlayerContent:
                    Skip(job, "Contém construções/objetos de jogadores (Protect Player Buildings): local inteiro ignorado.");
                    return;
                case LocationAvailability.Protected:
                    Skip(job, "Área protegida: " + record.Reason);
                    return;
                case LocationAvailability.CategoryDisabled:
                    // A disabled category blocks new jobs but not recovery, so a journaled job can
                    // still complete.
                    if (!plan.Recovery)
                    {
                        Skip(job, record.Reason);
                        return;
                    }
                    break;
                case LocationAvailability.Eligible:
                    break;
                default:
                    Skip(job, "Estado desconhecido.");
                    return;
            }

            // A Dungeon plan needs an interior; for other modes a missing interior just narrows
            // the plan to the exterior.
            if (plan.Mode == RestorationMode.Dungeon && !analysis.HasInterior)
            {
                Skip(job, "O local não é uma masmorra (sem interior).");
                return;
            }
            if (!analysis.HasInterior)
            {
                // Mutates the job's plan, so later phases and the journal see Interior as false.
                plan.Interior = false;
            }
            if (!plan.Exterior && !plan.Interior)
            {
                Skip(job, "Nenhuma região selecionada.");
                return;
            }
            if (plan.Classes == ElementClass.None)
            {
                Skip(job, "Nenhum elemento selecionado.");
                return;
            }

            int day = GameApi.GetCurrentDay();
            // An automatic job is skipped when the record was already restored in this cycle; a
            // negative CycleId disables this check.
            if (plan.Automatic && !plan.Recovery && plan.CycleId >= 0 && record.LastRestoredCycle == plan.CycleId)
            {
                Skip(job, "Já restaurado neste ciclo.");
                return;
            }
            // Force bypasses the minimum interval; recovery jobs always have Force set.
            if (!plan.Force && !CycleMath.CooldownElapsed(record.LastRestoredDay, day, _config.RestorationIntervalDays.Value))
            {
                Skip(job, $"Restaurado no dia {record.LastRestoredDay}; intervalo mínimo de {_config.RestorationIntervalDays.Value} dia(s) (admin pode usar 'force').");
                return;
            }
            // Only automatic non-recovery jobs honour OnlyRestoreModifiedLocations; manual
            // requests restore intact sites too.
            if (plan.Automatic && !plan.Recovery && _config.OnlyRestoreModifiedLocations.Value
                && record.Condition == LocationCondition.Intact)
            {
                Skip(job, "Intacto (sem alterações).");
                return;
            }
            if (_safety.ServerBusy)
            {
                Defer(job, $"Servidor ocupado ({_safety.AverageFrameMs:0} ms/quadro).");
                return;
            }

            LocationArea area = _scanner.AreaOf(record, analysis);
            if (area.HasInterior && _safety.AnyPlayerInsideInterior(area.Zone))
            {
                Defer(job, "Jogadores dentro da masmorra.");
                return;
            }
            // The search radius adds 16 units to the larger of footprint and exterior radius, e.g.
            // footprint 20 and exterior 30 gives 46.
            if (plan.Exterior && _config.WaitWhenPlayersInside.Value
                && _safety.AnyPlayerOnSurfaceNear(area.Center, Mathf.Max(record.FootprintRadius, area.ExteriorRadius) + 16f))
            {
                Defer(job, "Jogadores no local.");
                return;
            }

            job.Analysis = analysis;
            job.Area = area;
            // The preload starts only after every check has passed, so none of the Skip or Defer
            // paths in this method leave a preload held.
            job.Preload = GameApi.BeginPreload(record.Location, true);
            job.Phase = JobPhase.Load;
        }

        /// <summary>
        /// Applies only to automatic, non-recovery jobs with AutomaticOnlyAwayFromPlayers on; every
        /// other job passes.
        /// </summary>
        private bool PlayersTooClose(RestorationJob job)
        {
            RestorationPlan plan = job.Plan;
            if (!plan.Automatic || plan.Recovery || !_config.AutomaticOnlyAwayFromPlayers.Value)
            {
                return false;
            }
            return _safety.AnyPlayerWithinZones(job.Record.Zone, GameApi.PlayerVisibleZones());
        }

        private void Load(RestorationJob job)
        {
            LocationPreload preload = job.Preload;
            if (preload == null)
            {
                // Nothing has been destroyed yet, so the journal is not kept.
                Fail(job, "Carregamento do prefab não iniciado; nada foi alterado.", false);
                return;
            }

            // Poll returning false means not finished; the job stays in Load and re-polls on each
            // Step until success, an error, or 180 seconds elapse.
            if (!preload.Poll())
            {
                if (preload.Error != null)
                {
                    Fail(job, preload.Error + " Nada foi alterado.", false);
                    return;
                }
                if (Time.realtimeSinceStartup - preload.StartedAt > MaxPreloadSeconds)
                {
                    Fail(job, "O prefab do local não terminou de carregar; nada foi alterado.", false);
                }
                return;
            }

            // Loading can span many frames, so the automatic-proximity and dungeon-occupancy
            // checks from Validate are repeated before anything is destroyed.
            if (PlayersTooClose(job))
            {
                Defer(job, "Um jogador chegou perto durante o carregamento.");
                return;
            }
            if (job.Area.HasInterior && _safety.AnyPlayerInsideInterior(job.Area.Zone))
            {
                Defer(job, "Jogadores dentro da masmorra.");
                return;
            }
            job.Phase = JobPhase.Prepare;
        }

        private void Prepare(RestorationJob job)
        {
            LocationRecord record = job.Record;
            // Load only advances after a successful poll, but a missing asset is still treated as
            // failure before any destruction.
            if (job.Preload == null || job.Preload.Asset == null)
            {
                Fail(job, "Prefab do local não pôde ser carregado; nada foi alterado.", false);
                return;
            }

            // Ids already queued for removal, used so CollapseDuplicates never queues an object
            // twice and so pruned candidates can be found.
            HashSet<ZDOID> queued = new HashSet<ZDOID>();
            // Holds location objects of either region that the plan keeps (wrong region or class);
            // used only as duplicate-collapse input on recovery.
            List<ZDO> kept = new List<ZDO>();
            // Proxies for this location within ProxyDuplicateDistance; proxies for other locations
            // fall through to the continue and are never queued.
            List<ZDO> proxies = new List<ZDO>();

            _scanner.CollectArea(job.Area, 0f, _buffer);
            foreach (ZDO zdo in _buffer)
            {
                if (zdo == null || !zdo.IsValid())
                {
                    continue;
                }
                int prefab = zdo.GetPrefab();

                if (prefab == GameApi.PrefabLocationProxy)
                {
                    if (zdo.GetInt(GameApi.KeyLocation, 0) == record.LocationHash
                        && job.Area.HorizontalDistance(zdo.GetPosition()) <= ProxyDuplicateDistance)
                    {
                        proxies.Add(zdo);
                    }
                    continue;
                }

                AreaRegion region = job.Area.RegionOf(zdo.GetPosition());
                // Objects outside both area regions are ignored.
                if (region == AreaRegion.Outside)
                {
                    continue;
                }
                // Protected objects are never queued, kept as candidates, or indexed here.
                if (_safety.IsProtectedObject(zdo, out _))
                {
                    continue;
                }

                ObjectInfo info = _analyzer.GetObjectInfo(prefab);
                if (!IsLocationObject(prefab, region, info, job.Analysis))
                {
                    continue;
                }

                // Removal needs both the object's region selected and its class inside the mask,
                // e.g. an interior object under an exterior-only plan is kept.
                bool maskSaysRemove = (region == AreaRegion.Exterior ? job.Plan.Exterior : job.Plan.Interior)
                    && (job.Plan.Classes & info.Class) != 0;

                if (!maskSaysRemove)
                {
                    kept.Add(zdo);
                    continue;
                }

                if (region == AreaRegion.Interior || info.IsCharacter)
                {
                    // Interior objects and characters have no fresh twin: always recreated fresh.
                    job.ToRemove.Enqueue(zdo);
                    // Interior objects and characters are destroyed before spawning; other
                    // exterior objects wait in ExteriorCandidates until PostFilter finds a
                    // recreated twin for them.
                    queued.Add(zdo.m_uid);
                }
                else
                {
                    job.ExteriorCandidates.Add(zdo);
                }
            }

            // Keep one proxy.
            for (int i = 1; i < proxies.Count; i++)
            {
                // Keeps proxies[0], the first proxy found, and queues the rest, counting each as a
                // collapsed duplicate.
                job.ToRemove.Enqueue(proxies[i]);
                job.Collapsed++;
            }

            // A recovery run may have died after SpawnLocation already ran.  Collapse those
            // duplicates now so the retried spawn doesn't leave a second copy.
            if (job.Plan.Recovery)
            {
                // Kept objects are listed before candidates, so within a prefab group a kept
                // object survives and a nearby candidate is queued as its duplicate.
                List<ZDO> restoreable = new List<ZDO>(kept);
                restoreable.AddRange(job.ExteriorCandidates);
                CollapseDuplicates(job, restoreable, queued);
                // Candidates queued as duplicates are pruned so TakeTwin can't match them later.
                job.ExteriorCandidates.RemoveAll(z => queued.Contains(z.m_uid));
            }

            // Once marked Restoring, Skip no longer resets the activity to Idle.
            record.Activity = LocationActivity.Restoring;
            // Journal before any destruction: a crash after this point can be finished later.
            WriteJournal(job, "Remove");

            Log.Info($"Restaurando {record.Id} — {job.Plan.Describe()}: {job.ToRemove.Count} objeto(s) a remover antes, " +
                     $"{job.ExteriorCandidates.Count} do exterior a substituir pelos recriados" +
                     (job.Collapsed > 0 ? $" ({job.Collapsed} duplicata(s) de uma execução interrompida)." : ".") +
                     " Motivo: " + DescribeCondition(record));
            // ToRemove may be empty here; Remove then moves straight on to Spawn in the same step.
            job.Phase = JobPhase.Remove;
        }

        /// <summary>
        /// Recovery only: a run that died after SpawnLocation already ran can leave two objects where
        /// one should be.  Keeps the first object of the same prefab at each place and queues the
        /// others for removal.
        /// </summary>
        private static void CollapseDuplicates(RestorationJob job, List<ZDO> objects, HashSet<ZDOID> queued)
        {
            // Grouping by prefab means only objects of the same prefab are ever compared.
            Dictionary<int, List<ZDO>> byPrefab = new Dictionary<int, List<ZDO>>();
            foreach (ZDO zdo in objects)
            {
                int prefab = zdo.GetPrefab();
                if (!byPrefab.TryGetValue(prefab, out List<ZDO> group))
                {
                    byPrefab[prefab] = group = new List<ZDO>();
                }
                group.Add(zdo);
            }

            foreach (List<ZDO> group in byPrefab.Values)
            {
                for (int i = 0; i < group.Count; i++)
                {
                    ZDO a = group[i];
                    // Objects already queued, including interior and character removals from
                    // Prepare, neither survive nor eliminate others.
                    if (queued.Contains(a.m_uid))
                    {
                        continue;
                    }
                    Vector3 posA = a.GetPosition();
                    for (int j = i + 1; j < group.Count; j++)
                    {
                        ZDO b = group[j];
                        // Example: three objects at x = 0, 0.2 and 0.5 with equal y and z: the
                        // first queues the one at 0.2 (within 0.35) but not 0.5 (0.5 away), which
                        // then survives on its own.
                        if (queued.Contains(b.m_uid) || !SamePlace(b.GetPosition(), posA, DuplicateDistance))
                        {
                            continue;
                        }
                        job.ToRemove.Enqueue(b);
                        queued.Add(b.m_uid);
                        job.Collapsed++;
                    }
                }
            }
        }

        private static bool IsLocationObject(int prefabHash, AreaRegion region, ObjectInfo info, LocationAnalysis analysis)
        {
            // Everything inside the interior region counts as part of the location.
            if (region == AreaRegion.Interior)
            {
                return true;
            }
            // Prefabs the location owns, plus its creatures.
            if (analysis.OwnedPrefabs.Contains(prefabHash))
            {
                return true;
            }
            // On the surface only prefabs the location owns qualify, or characters whose prefab is
            // among the location's creatures.
            return info.IsCharacter && analysis.CreaturePrefabs.Contains(prefabHash);
        }

        private void Remove(RestorationJob job, int budget)
        {
            // Invalid entries are dequeued without destruction but still use up one unit of the
            // budget.
            for (int i = 0; i < budget && job.ToRemove.Count > 0; i++)
            {
                ZDO zdo = job.ToRemove.Dequeue();
                if (zdo == null || !zdo.IsValid())
                {
                    continue;
                }
                GameApi.DestroyZdo(zdo);
                job.Removed++;
            }
            if (job.ToRemove.Count == 0)
            {
                // The phase advances only once the queue is empty, which can happen in the same
                // step as the last removal.
                job.Phase = JobPhase.Spawn;
            }
        }

        private void Spawn(RestorationJob job)
        {
            LocationRecord record = job.Record;
            // The journal is written on the first attempt only, not on each NotReady retry.
            if (job.SpawnWaits == 0)
            {
                WriteJournal(job, "Spawn");
            }

            bool zoneWasLoaded = GameApi.IsZoneLoaded(record.Zone);
            Stopwatch spawnWatch = Stopwatch.StartNew();
            GameApi.SpawnResult result = GameApi.SpawnLocation(record.Location, record.Zone, record.Seed,
                record.ProxyPosition, record.ProxyRotation, !zoneWasLoaded, _created, out string error);
            // Accumulates over every attempt, including those that returned NotReady.
            job.SpawnMs += spawnWatch.Elapsed.TotalMilliseconds;
            if (result == GameApi.SpawnResult.NotReady)
            {
                // The job stays in Spawn and retries next step; old objects are already gone, so
                // the final failure may keep the journal.
                if (++job.SpawnWaits < MaxSpawnWaits)
                {
                    return; // terrain not ready yet
                }
                Fail(job, "Terreno da zona não ficou pronto para a recriação.", job.Attempts < MaxRecoveryAttempts);
                return;
            }

            // Results other than Ok and NotReady still continue through indexing and filtering;
            // the failure is stored in Message and turned into Fail at the end of PostFilter.
            bool spawnOk = result == GameApi.SpawnResult.Ok;
            job.LoadedZone = zoneWasLoaded;
            // The preload is released once SpawnLocation has returned a final result.
            ReleasePrefab(job);

            // Seeded with the old exterior candidates as well, so the Kept index excludes both the
            // candidates awaiting replacement and the newly created objects, holding only objects
            // that stay.
            HashSet<ZDOID> createdIds = new HashSet<ZDOID>();
            foreach (ZDO zdo in job.ExteriorCandidates)
            {
                createdIds.Add(zdo.m_uid);
            }

            float queryRadius = job.Area.QueryRadius;
            foreach (ZDO zdo in _created)
            {
                if (zdo == null || !zdo.IsValid())
                {
                    continue;
                }
                createdIds.Add(zdo.m_uid);
                Vector3 p = zdo.GetPosition();
                if (!GameApi.IsInterior(p))
                {
                    // Widens the query to cover every recreated surface object plus 2 units, e.g.
                    // QueryRadius 30 and an object 35 away gives 37.
                    queryRadius = Mathf.Max(queryRadius, job.Area.HorizontalDistance(p) + 2f);
                }
            }

            // Cleared once here; both IndexKept calls below add into it.
            job.Kept.Clear();
            GameApi.FindObjects(job.Area.Center, queryRadius, _buffer);
            IndexKept(job, _buffer, createdIds);

            if (job.Area.HasInterior)
            {
                // Interior objects are gathered zone-wide and filtered by IsInterior, then added
                // to the same index.
                GameApi.FindZoneObjects(job.Area.Zone, _buffer);
                List<ZDO> interior = new List<ZDO>();
                foreach (ZDO zdo in _buffer)
                {
                    if (GameApi.IsInterior(zdo.GetPosition()))
                    {
                        interior.Add(zdo);
                    }
                }
                IndexKept(job, interior, createdIds);
            }

            foreach (ZDO zdo in _created)
            {
                if (zdo != null && zdo.IsValid())
                {
                    // Spawned counts only valid created objects; PostFilter may still discard some
                    // of them.
                    job.NewObjects.Enqueue(zdo);
                    job.Spawned++;
                }
            }
            // Cleared so the next spawn starts with an empty list.
            _created.Clear();

            if (!spawnOk)
            {
                Log.Error($"SpawnLocation falhou em {record.Id}: {error}");
                job.Message = "SpawnLocation falhou: " + error;
            }

            // Recorded before filtering so a recovery run knows the spawn already happened.
            WriteJournal(job, "PostFilter");
            job.Phase = JobPhase.PostFilter;
        }

        /// <summary>
        /// Kept maps each prefab to the positions of objects that remain; this method only appends,
        /// and Spawn clears the map beforehand.
        /// </summary>
        private static void IndexKept(RestorationJob job, List<ZDO> zdos, HashSet<ZDOID> createdIds)
        {
            foreach (ZDO zdo in zdos)
            {
                if (zdo == null || !zdo.IsValid() || createdIds.Contains(zdo.m_uid))
                {
                    continue;
                }
                int prefab = zdo.GetPrefab();
                if (!job.Kept.TryGetValue(prefab, out List<Vector3> list))
                {
                    job.Kept[prefab] = list = new List<Vector3>();
                }
                list.Add(zdo.GetPosition());
            }
        }

        private void PostFilter(RestorationJob job, int budget)
        {
            // Drop recreated objects outside the plan and duplicates of objects that stayed;
            // a recreated exterior object that matches an old candidate replaces it.
            for (int i = 0; i < budget && job.NewObjects.Count > 0; i++)
            {
                ZDO zdo = job.NewObjects.Dequeue();
                if (zdo == null || !zdo.IsValid())
                {
                    continue;
                }
                int prefab = zdo.GetPrefab();
                Vector3 pos = zdo.GetPosition();
                // Interior versus exterior is decided by position, not by the plan.
                bool interior = GameApi.IsInterior(pos);
                ObjectInfo info = _analyzer.GetObjectInfo(prefab);

                bool discard;
                // Proxies and zone controllers produced by the spawn are always destroyed.
                if (prefab == GameApi.PrefabLocationProxy || prefab == GameApi.PrefabZoneCtrl)
                {
                    discard = true;
                }
                else if (interior ? !job.Plan.Interior : !job.Plan.Exterior)
                {
                    discard = true;
                }
                else if ((job.Plan.Classes & info.Class) == 0)
                {
                    discard = true;
                }
                else if (!interior && TakeTwin(job, prefab, pos))
                {
                    discard = false;
                }
                else if (IsDuplicate(job, prefab, pos, info.IsItemDrop ? LooseItemDuplicateDistance : DuplicateDistance))
                {
                    discard = true;
                    job.Duplicates++;
                }
                else
                {
                    discard = false;
                }

                if (discard)
                {
                    GameApi.DestroyZdo(zdo);
                    job.Discarded++;
                }
            }

            // Old twins are removed only after every new object has been filtered, which may take
            // several steps.
            if (job.NewObjects.Count > 0)
            {
                return;
            }

            // Old surface objects whose twins were accepted are removed now, in small budgets.
            for (int i = 0; i < budget && job.Replaced.Count > 0; i++)
            {
                ZDO zdo = job.Replaced.Dequeue();
                if (zdo == null || !zdo.IsValid())
                {
                    continue;
                }
                GameApi.DestroyZdo(zdo);
                job.Removed++;
            }
            // Exterior candidates that no new object matched are never destroyed and stay in the
            // world.
            if (job.Replaced.Count > 0)
            {
                return;
            }

            // This test matches the message prefix set in Spawn, so changing that text changes
            // whether a spawn failure ends in Fail or Finalize.
            if (!string.IsNullOrEmpty(job.Message) && job.Message.StartsWith("SpawnLocation falhou"))
            {
                Fail(job, job.Message, job.Attempts < MaxRecoveryAttempts);
                return;
            }
            job.Phase = JobPhase.Finalize;
        }

        /// <summary>
        /// If an old exterior candidate of the same prefab stands at this spot, the new object takes
        /// its place and the old one is queued for removal.
        /// </summary>
        private static bool TakeTwin(RestorationJob job, int prefab, Vector3 pos)
        {
            // Takes the first matching candidate in list order and removes it from the list, so
            // each old object is replaced at most once.
            for (int i = 0; i < job.ExteriorCandidates.Count; i++)
            {
                ZDO candidate = job.ExteriorCandidates[i];
                if (candidate == null || !candidate.IsValid())
                {
                    continue;
                }
                if (candidate.GetPrefab() != prefab || !SamePlace(candidate.GetPosition(), pos, DuplicateDistance))
                {
                    continue;
                }
                job.ExteriorCandidates.RemoveAt(i);
                job.Replaced.Enqueue(candidate);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only old objects that stayed are compared; other new objects never count as duplicates
        /// of each other.
        /// </summary>
        private static bool IsDuplicate(RestorationJob job, int prefab, Vector3 pos, float tolerance)
        {
            if (!job.Kept.TryGetValue(prefab, out List<Vector3> positions))
            {
                return false;
            }
            foreach (Vector3 other in positions)
            {
                if (SamePlace(other, pos, tolerance))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Horizontal distance is compared squared in the XZ plane; height uses the fixed 2.5
        /// tolerance. Example with 0.35: offsets x 0.2, y 2, z 0.2 give 0.08 ≤ 0.1225 and 2 ≤ 2.5,
        /// so true; x 0.3, z 0.2 gives 0.13, so false.
        /// </summary>
        internal static bool SamePlace(Vector3 a, Vector3 b, float horizontalTolerance)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return dx * dx + dz * dz <= horizontalTolerance * horizontalTolerance
                   && Mathf.Abs(a.y - b.y) <= DuplicateHeight;
        }

        private void FinalizeJob(RestorationJob job)
        {
            LocationRecord record = job.Record;
            int day = GameApi.GetCurrentDay();
            // The day is recorded for every job, which starts the cooldown; the cycle only for
            // automatic ones.
            record.LastRestoredDay = day;
            if (job.Plan.Automatic)
            {
                record.LastRestoredCycle = job.Plan.CycleId;
            }
            record.BaselineFingerprint = 0; // rebuild the reference from the restored state
            record.Activity = LocationActivity.Idle;
            _scanner.Scan(record);

            // Net objects left by the spawn, e.g. 40 spawned with 6 discarded gives 34.
            int spawnedKept = job.Spawned - job.Discarded;
            job.Message = $"Restaurado: -{job.Removed} objetos antigos, +{spawnedKept} recriados, {job.Duplicates} duplicata(s) evitada(s)" +
                          (job.Collapsed > 0 ? $", {job.Collapsed} duplicata(s) antiga(s) removida(s)." : ".");
            Log.Info($"{record.Id}: recriação {job.SpawnMs:0} ms ({(job.LoadedZone ? "zona carregada" : "zona descarregada")}), " +
                     $"etapa mais lenta {job.SlowestStep} {job.SlowestStepMs:0} ms, {job.Preload?.RoomCount ?? 0} sala(s) pré-carregada(s).");
            record.LastResult = "OK dia " + day;

            _history.Record(HistoryResult.Success, record.Id, record.PrefabName, job.Plan.Describe(),
                job.Message, job.Removed, spawnedKept, job.Duplicates, job.Plan.RequestedBy);
            // The journal is removed only after history and record updates, as the final step
            // before Done.
            ClearJournal(job);
            _store.MarkDirty();
            Log.Info(record.Id + ": " + job.Message);
            job.Phase = JobPhase.Done;
        }

        private static string DescribeCondition(LocationRecord record)
        {
            switch (record.Condition)
            {
                case LocationCondition.Damaged:
                    // HealthRatio is formatted with P0, e.g. 0.83 shows as 83 percent in the
                    // current culture.
                    return $"danificado (estruturas {record.PresentStructures}/{record.ExpectedStructures}, vida média {record.HealthRatio:P0} sem contar o desgaste do tempo)";
                case LocationCondition.Modified:
                    return $"modificado (objetos {record.CurrentCount}, referência {record.BaselineCount}; impressão digital diferente)";
                case LocationCondition.Intact:
                    return "intacto (restauração pedida mesmo assim)";
                default:
                    return record.Condition.ToString();
            }
        }

        // ------------------------------------------------------------------ outcomes

        private void Skip(RestorationJob job, string reason)
        {
            job.Message = reason;
            job.Phase = JobPhase.Skipped;
            // A record already marked Restoring keeps that activity.
            if (job.Record != null && job.Record.Activity != LocationActivity.Restoring)
            {
                job.Record.Activity = LocationActivity.Idle;
            }
            // Automatic, non-recovery skips are not written to history.
            if (!job.Plan.Automatic || job.Plan.Recovery)
            {
                _history.Record(HistoryResult.Skipped, job.Record?.Id, job.Record?.PrefabName, job.Plan.Describe(),
                    reason, 0, 0, 0, job.Plan.RequestedBy);
            }
            if (job.Plan.Recovery)
            {
                // A recovery job that is skipped drops its journal, so it is not resumed again.
                ClearJournal(job);
            }
            Log.Debug("Ignorado " + job.Record?.Id + ": " + reason);
        }

        private void Defer(RestorationJob job, string reason)
        {
            // A deferral from Load holds a preload, so it is released here; journal and history
            // are left untouched.
            ReleasePrefab(job);
            job.Message = reason;
            job.Phase = JobPhase.Deferred;
            if (job.Record != null)
            {
                job.Record.Activity = LocationActivity.Deferred;
            }
            Log.Debug("Adiado " + job.Record?.Id + ": " + reason);
        }

        private void Fail(RestorationJob job, string reason, bool keepJournal)
        {
            ReleasePrefab(job);
            job.Message = reason;
            job.Phase = JobPhase.Failed;
            if (job.Record != null)
            {
                job.Record.Activity = LocationActivity.Idle;
                job.Record.LastResult = "FALHA: " + reason;
            }
            // The history entry reports the net kept count, and notes a later resume when the
            // journal is kept.
            _history.Record(HistoryResult.Failed, job.Record?.Id, job.Record?.PrefabName, job.Plan.Describe(),
                reason + (keepJournal ? " (será retomado pelo sistema de recuperação ao reiniciar)" : ""),
                job.Removed, job.Spawned - job.Discarded, job.Duplicates, job.Plan.RequestedBy);
            if (keepJournal)
            {
                // Rewrites the entry with phase "Failed" and the current attempt count instead of
                // deleting it.
                WriteJournal(job, "Failed");
            }
            else
            {
                ClearJournal(job);
            }
            Log.Error("Falha em " + job.Record?.Id + ": " + reason);
        }

        private static void ReleasePrefab(RestorationJob job)
        {
            // Safe to call when no preload was started.
            job.Preload?.Release();
        }

        /// <summary>
        /// Releases the preload and resets activity but leaves journal and history alone, so an
        /// aborted job's journal remains on disk.
        /// </summary>
        public void Abort(RestorationJob job)
        {
            ReleasePrefab(job);
            if (job.Record != null)
            {
                job.Record.Activity = LocationActivity.Idle;
            }
        }

        /// <summary>
        /// Exposes the retry limit used for keeping journals.
        /// </summary>
        public int MaxAttempts => MaxRecoveryAttempts;
    }
}
