using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimLocationRestorer.Configuration;
using ValheimLocationRestorer.Core;
using ValheimLocationRestorer.History;
using ValheimLocationRestorer.Locations;
using ValheimLocationRestorer.Logic;
using ValheimLocationRestorer.Persistence;
using ValheimLocationRestorer.Safety;

namespace ValheimLocationRestorer.Restoration
{
    internal sealed class RestorationEngine
    {
        // Horizontal tolerance within which two objects of the same prefab count as one.
        private const float DuplicateDistance = 0.35f;
        private const float DuplicateHeight = 2.5f;
        // Loose item drops get a larger tolerance.
        private const float LooseItemDuplicateDistance = 2.0f;
        private const float ProxyDuplicateDistance = 6.0f;
        private const int MaxRecoveryAttempts = 3;
        private const int MaxSpawnWaits = 600;

        private readonly ConfigurationManager _config;
        private readonly LocationScanner _scanner;
        private readonly PrefabAnalyzer _analyzer;
        private readonly SafetyManager _safety;
        private readonly HistoryManager _history;
        private readonly WorldStateStore _store;

        private readonly List<ZDO> _buffer = new List<ZDO>();
        private readonly List<ZDO> _created = new List<ZDO>();
        private readonly List<JournalDto> _journals = new List<JournalDto>();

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

        // ---- journal ---------------------------------------------------------------------

        public List<JournalDto> LoadJournals()
        {
            _journals.Clear();
            JournalFileDto file = WorldStateStore.ReadJson<JournalFileDto>(_store.JournalPath);
            if (file?.journals != null) _journals.AddRange(file.journals);
            return new List<JournalDto>(_journals);
        }

        public void ClearJournals() => _journals.Clear();

        private void WriteJournal(RestorationJob job, string phase)
        {
            if (!_config.EnableRecoverySystem.Value) return;

            JournalDto dto = _journals.Find(j => j.jobId == job.Id);
            if (dto == null)
            {
                dto = new JournalDto { jobId = job.Id, startedUtcTicks = DateTime.UtcNow.Ticks };
                _journals.Add(dto);
            }

            dto.locationId = job.Record.Id;
            dto.mode = (int)job.Plan.Mode;
            dto.classes = (int)job.Plan.Classes;
            dto.exterior = job.Plan.Exterior;
            dto.interior = job.Plan.Interior;
            dto.automatic = job.Plan.Automatic;
            dto.force = job.Plan.Force;
            dto.cycleId = job.Plan.CycleId;
            dto.requestedBy = job.Plan.RequestedBy;
            dto.attempts = job.Attempts;
            dto.phase = phase;
            SaveJournalFile();
        }

        private void ClearJournal(RestorationJob job)
        {
            if (_journals.RemoveAll(j => j.jobId == job.Id) > 0) SaveJournalFile();
        }

        public void DropJournal(string jobId)
        {
            if (_journals.RemoveAll(j => j.jobId == jobId) > 0) SaveJournalFile();
        }

        private void SaveJournalFile()
        {
            if (_store.JournalPath == null) return;
            JournalFileDto file = new JournalFileDto { journals = new List<JournalDto>(_journals) };
            WorldStateStore.WriteAtomic(_store.JournalPath, MiniJson.Serialize(file));
        }

        public RestorationJob CreateRecoveryJob(LocationRecord record, JournalDto journal)
        {
            RestorationPlan plan = RestorationPlan.Create((RestorationMode)journal.mode,
                (ElementClass)journal.classes, journal.exterior, journal.interior);
            plan.Automatic = journal.automatic;
            plan.Force = true;
            plan.Recovery = true;
            plan.CycleId = journal.cycleId;
            plan.RequestedBy = journal.requestedBy;

            RestorationJob job = new RestorationJob { Record = record, Plan = plan, Attempts = journal.attempts + 1 };
            journal.jobId = job.Id;
            journal.attempts = job.Attempts;
            SaveJournalFile();
            return job;
        }

        // ---- validation ------------------------------------------------------------------

        public string QuickCheck(LocationRecord record, RestorationPlan plan)
        {
            if (!_config.EnableMod.Value) return "Mod desativado.";
            if (!GameApi.CanSpawnLocations) return "SpawnLocation indisponível nesta versão do jogo.";
            if (!_config.IsModeEnabled(plan.Mode)) return "Modo " + RestorationPlan.ModeName(plan.Mode) + " desativado na configuração.";
            if (!plan.Automatic && !_config.EnableManualRestoration.Value) return "Restauração manual desativada.";
            if (record == null) return "Local não encontrado.";
            return null;
        }

        // ---- state machine ---------------------------------------------------------------

        public void Step(RestorationJob job)
        {
            int budget = Mathf.Max(1, _config.RestorationBatchSize.Value);
            try
            {
                switch (job.Phase)
                {
                    case JobPhase.Validate: Validate(job); break;
                    case JobPhase.Prepare: Prepare(job); break;
                    case JobPhase.Remove: Remove(job, budget); break;
                    case JobPhase.Spawn: Spawn(job); break;
                    // In a loaded zone PostFilter runs to completion in a single step.
                    case JobPhase.PostFilter: PostFilter(job, job.LoadedZone ? int.MaxValue : budget); break;
                    case JobPhase.Finalize: FinalizeJob(job); break;
                }
            }
            catch (Exception exception)
            {
                Log.Exception("Restauração de " + job.Record?.Id, exception);
                Fail(job, "Erro: " + exception.Message, keepJournal: job.Phase >= JobPhase.Remove && job.Attempts < MaxRecoveryAttempts);
            }
        }

        private void Validate(RestorationJob job)
        {
            LocationRecord record = job.Record;
            RestorationPlan plan = job.Plan;

            string quick = plan.Recovery ? (record == null ? "Local não encontrado." : !GameApi.CanSpawnLocations ? "SpawnLocation indisponível." : null) : QuickCheck(record, plan);
            if (quick != null) { Skip(job, quick); return; }

            if (plan.Automatic && !plan.Recovery && !_config.EnableAutomaticRestoration.Value)
            {
                Skip(job, "Restauração automática desativada.");
                return;
            }

            _scanner.Scan(record); // refresh availability/reason
            LocationAnalysis analysis = _analyzer.Analyze(record.Location);

            switch (record.Availability)
            {
                case LocationAvailability.Excluded: Skip(job, "Excluído permanentemente: " + record.Reason); return;
                case LocationAvailability.NotGenerated: Skip(job, "Zona não gerada."); return;
                case LocationAvailability.NoOriginalData: Skip(job, "Sem dados originais confiáveis (" + record.Reason + "); nenhuma reconstrução aproximada é feita."); return;
                case LocationAvailability.PlayerContent: Skip(job, "Contém construções/objetos de jogadores (Protect Player Buildings): local inteiro ignorado."); return;
                case LocationAvailability.Protected: Skip(job, "Área protegida: " + record.Reason); return;
                case LocationAvailability.CategoryDisabled:
                    if (!plan.Recovery) { Skip(job, record.Reason); return; }
                    break;
                case LocationAvailability.Eligible:
                    break;
                default: Skip(job, "Estado desconhecido."); return;
            }

            if (plan.Mode == RestorationMode.Dungeon && !analysis.HasInterior)
            {
                Skip(job, "O local não é uma masmorra (sem interior).");
                return;
            }
            if (!analysis.HasInterior) plan.Interior = false;
            if (!plan.Exterior && !plan.Interior) { Skip(job, "Nenhuma região selecionada."); return; }
            if (plan.Classes == 0) { Skip(job, "Nenhum elemento selecionado."); return; }

            int day = GameApi.GetCurrentDay();
            if (plan.Automatic && !plan.Recovery && plan.CycleId >= 0 && record.LastRestoredCycle == plan.CycleId)
            {
                Skip(job, "Já restaurado neste ciclo.");
                return;
            }
            if (!plan.Force && !CycleMath.CooldownElapsed(record.LastRestoredDay, day, _config.RestorationIntervalDays.Value))
            {
                Skip(job, $"Restaurado no dia {record.LastRestoredDay}; intervalo mínimo de {_config.RestorationIntervalDays.Value} dia(s) (admin pode usar 'force').");
                return;
            }
            if (plan.Automatic && !plan.Recovery && _config.OnlyRestoreModifiedLocations.Value && record.Condition == LocationCondition.Intact)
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
            if (plan.Exterior && _config.WaitWhenPlayersInside.Value &&
                _safety.AnyPlayerOnSurfaceNear(area.Center, Mathf.Max(record.FootprintRadius, area.ExteriorRadius) + 16f))
            {
                Defer(job, "Jogadores no local.");
                return;
            }

            job.Analysis = analysis;
            job.Area = area;
            job.Phase = JobPhase.Prepare;
        }

        private void Prepare(RestorationJob job)
        {
            LocationRecord record = job.Record;

            // The prefab is loaded once per job and released when the spawn is done or the job ends.
            GameObject prefab = GameApi.LoadLocationPrefab(record.Location, out Action release);
            job.ReleasePrefab = release;

            if (prefab == null)
            {
                Fail(job, "Prefab do local não pôde ser carregado; nada foi alterado.", keepJournal: false);
                return;
            }

            HashSet<ZDOID> queued = new HashSet<ZDOID>();

            // Objects outside the selected regions or classes are left standing. In a recovery
            // run they still take part in collapsing duplicates left by an interrupted attempt.
            List<ZDO> earlierAttempt = new List<ZDO>();
            List<ZDO> proxyCandidates = new List<ZDO>();

            _scanner.CollectArea(job.Area, 0f, _buffer);
            foreach (ZDO zdo in _buffer)
            {
                if (zdo == null || !zdo.IsValid()) continue;

                int prefabHash = zdo.GetPrefab();
                if (prefabHash == GameApi.PrefabLocationProxy)
                {
                    if (zdo.GetInt(GameApi.KeyLocation, 0) == record.LocationHash
                        && job.Area.HorizontalDistance(zdo.GetPosition()) <= ProxyDuplicateDistance)
                        proxyCandidates.Add(zdo);
                    continue;
                }

                AreaRegion region = job.Area.RegionOf(zdo.GetPosition());
                if (region == AreaRegion.Outside) continue;
                if (_safety.IsProtectedObject(zdo, out _)) continue;

                ObjectInfo info = _analyzer.GetObjectInfo(prefabHash);
                if (!IsLocationObject(prefabHash, region, info, job.Analysis)) continue;

                bool wanted = region == AreaRegion.Exterior ? job.Plan.Exterior : job.Plan.Interior;
                bool classWanted = wanted && (job.Classes & info.Class) != 0;

                if (!classWanted)
                {
                    earlierAttempt.Add(zdo);
                    continue;
                }

                if (region == AreaRegion.Interior || info.IsCharacter)
                {
                    // Creatures and interior objects are removed up front and recreated fresh;
                    // exterior objects are kept as twins for the new spawn.
                    job.ToRemove.Enqueue(zdo);
                    queued.Add(zdo.m_uid);
                }
                else
                {
                    job.ExteriorCandidates.Add(zdo);
                }
            }

            // Only one location proxy is kept; any extra ones are removed.
            for (int i = 1; i < proxyCandidates.Count; i++)
            {
                job.ToRemove.Enqueue(proxyCandidates[i]);
                job.Collapsed++;
            }

            if (job.Plan.Recovery)
            {
                List<ZDO> all = new List<ZDO>(earlierAttempt);
                all.AddRange(job.ExteriorCandidates);
                CollapseDuplicates(job, all, queued);
                job.ExteriorCandidates.RemoveAll(z => queued.Contains(z.m_uid));
            }

            record.Activity = LocationActivity.Restoring;
            WriteJournal(job, "Remove");
            Log.Info($"Restaurando {record.Id} — {job.Plan.Describe()}: {job.ToRemove.Count} objeto(s) a remover antes, " +
                     $"{job.ExteriorCandidates.Count} do exterior a substituir pelos recriados" +
                     (job.Collapsed > 0 ? $" ({job.Collapsed} duplicata(s) de uma execução interrompida)." : "."));

            job.Phase = JobPhase.Remove;
        }

        // Among objects of the same prefab, any that stand in the same place as an earlier one
        // are duplicates and are queued for removal.
        private static void CollapseDuplicates(RestorationJob job, List<ZDO> objects, HashSet<ZDOID> queued)
        {
            Dictionary<int, List<ZDO>> byPrefab = new Dictionary<int, List<ZDO>>();
            foreach (ZDO zdo in objects)
            {
                int prefab = zdo.GetPrefab();
                if (!byPrefab.TryGetValue(prefab, out List<ZDO> list)) byPrefab[prefab] = list = new List<ZDO>();
                list.Add(zdo);
            }

            foreach (List<ZDO> list in byPrefab.Values)
                for (int i = 0; i < list.Count; i++)
                {
                    if (queued.Contains(list[i].m_uid)) continue;
                    Vector3 position = list[i].GetPosition();

                    for (int k = i + 1; k < list.Count; k++)
                    {
                        if (queued.Contains(list[k].m_uid)) continue;
                        if (!SamePlace(list[k].GetPosition(), position, DuplicateDistance)) continue;

                        job.ToRemove.Enqueue(list[k]);
                        queued.Add(list[k].m_uid);
                        job.Collapsed++;
                    }
                }
        }

        // Everything in the interior belongs to the location; outside it, only the location's own
        // prefabs and its creatures do.
        private static bool IsLocationObject(int prefabHash, AreaRegion region, ObjectInfo info, LocationAnalysis analysis)
        {
            if (region == AreaRegion.Interior) return true;

            if (analysis.OwnedPrefabs.Contains(prefabHash)) return true;

            return info.IsCharacter && analysis.CreaturePrefabs.Contains(prefabHash);
        }

        private void Remove(RestorationJob job, int budget)
        {
            for (int i = 0; i < budget && job.ToRemove.Count > 0; i++)
            {
                ZDO zdo = job.ToRemove.Dequeue();
                if (zdo == null || !zdo.IsValid()) continue;
                GameApi.DestroyZdo(zdo);
                job.Removed++;
            }

            if (job.ToRemove.Count == 0) job.Phase = JobPhase.Spawn;
        }

        private void Spawn(RestorationJob job)
        {
            LocationRecord record = job.Record;

            if (job.SpawnWaits == 0) WriteJournal(job, "Spawn"); // crash here is retried

            bool useLoadingLocation = !GameApi.IsZoneLoaded(record.Zone);
            GameApi.SpawnResult result;

            // The prefab loaded in Prepare is released once the spawn has run.
            result = GameApi.SpawnLocation(record.Location, record.Zone, record.Seed,
                record.ProxyPosition, record.ProxyRotation, useLoadingLocation, _created, out string error);

            if (result == GameApi.SpawnResult.NotReady)
            {
                if (++job.SpawnWaits >= MaxSpawnWaits)
                    Fail(job, "Terreno da zona não ficou pronto para a recriação.", keepJournal: job.Attempts < MaxRecoveryAttempts);
                return;
            }

            bool ok = result == GameApi.SpawnResult.Ok;
            job.LoadedZone = !useLoadingLocation;

            ReleasePrefab(job);

            // Exterior candidates and the newly created objects are left out of the kept index.
            HashSet<ZDOID> createdIds = new HashSet<ZDOID>();
            foreach (ZDO zdo in job.ExteriorCandidates) createdIds.Add(zdo.m_uid);
            float query = job.Area.QueryRadius;

            foreach (ZDO zdo in _created)
            {
                if (zdo == null || !zdo.IsValid()) continue;
                createdIds.Add(zdo.m_uid);
                Vector3 p = zdo.GetPosition();
                if (!GameApi.IsInterior(p)) query = Mathf.Max(query, job.Area.HorizontalDistance(p) + 2f);
            }

            // Anything that survived the removal (protected objects, objects of unselected
            // classes) is what new spawns must be checked against.
            job.Kept.Clear();
            GameApi.FindObjects(job.Area.Center, query, _buffer);
            IndexKept(job, _buffer, createdIds);
            if (job.Area.HasInterior)
            {
                GameApi.FindZoneObjects(job.Area.Zone, _buffer);
                List<ZDO> interior = new List<ZDO>();
                foreach (ZDO zdo in _buffer)
                    if (GameApi.IsInterior(zdo.GetPosition())) interior.Add(zdo);
                IndexKept(job, interior, createdIds);
            }

            foreach (ZDO zdo in _created)
            {
                if (zdo != null && zdo.IsValid())
                {
                    job.NewObjects.Enqueue(zdo);
                    job.Spawned++;
                }
            }
            _created.Clear();

            if (!ok)
            {
                Log.Error($"SpawnLocation falhou em {record.Id}: {error}");
                job.Message = "SpawnLocation falhou: " + error;
            }

            WriteJournal(job, "PostFilter");
            job.Phase = JobPhase.PostFilter;
        }

        private static void IndexKept(RestorationJob job, List<ZDO> zdos, HashSet<ZDOID> createdIds)
        {
            foreach (ZDO zdo in zdos)
            {
                if (zdo == null || !zdo.IsValid() || createdIds.Contains(zdo.m_uid)) continue;
                int prefab = zdo.GetPrefab();
                if (!job.Kept.TryGetValue(prefab, out List<Vector3> list)) job.Kept[prefab] = list = new List<Vector3>();
                list.Add(zdo.GetPosition());
            }
        }

        private void PostFilter(RestorationJob job, int budget)
        {
            for (int done = 0; done < budget && job.NewObjects.Count > 0; done++)
            {
                ZDO zdo = job.NewObjects.Dequeue();
                if (zdo == null || !zdo.IsValid()) continue;

                int prefab = zdo.GetPrefab();
                Vector3 position = zdo.GetPosition();
                bool interior = GameApi.IsInterior(position);
                ObjectInfo info = _analyzer.GetObjectInfo(prefab);
                bool destroy;

                if (prefab == GameApi.PrefabLocationProxy || prefab == GameApi.PrefabZoneCtrl)
                {
                    destroy = true;
                }
                else if (interior ? !job.Plan.Interior : !job.Plan.Exterior)
                {
                    destroy = true;
                }
                else if ((job.Plan.Classes & info.Class) == 0)
                {
                    // disabled class: element spawned by the location prefab but not selected
                    destroy = true;
                }
                else if (!interior && TakeTwin(job, prefab, position))
                {
                    // The original object still stands there: the new one is kept and the
                    // original is queued for removal.
                    destroy = false;
                }
                else if (IsDuplicate(job, prefab, position, info.IsItemDrop ? LooseItemDuplicateDistance : DuplicateDistance))
                {
                    destroy = true;
                    job.Duplicates++;
                }
                else
                {
                    destroy = false;
                }

                if (destroy)
                {
                    GameApi.DestroyZdo(zdo);
                    job.Discarded++;
                }
            }

            if (job.NewObjects.Count > 0) return;

            // Twin originals are removed only once every new object has been filtered.
            for (int done = 0; done < budget && job.Replaced.Count > 0; done++)
            {
                ZDO zdo = job.Replaced.Dequeue();
                if (zdo == null || !zdo.IsValid()) continue;
                GameApi.DestroyZdo(zdo);
                job.Removed++;
            }
            if (job.Replaced.Count > 0) return;

            if (!string.IsNullOrEmpty(job.Message) && job.Message.StartsWith("SpawnLocation falhou"))
            {
                // A recoverable failure: no cooldown is set (the cooldown is only written by
                // FinalizeJob) and the journal is kept for the next attempt.
                Fail(job, job.Message, keepJournal: job.Attempts < MaxRecoveryAttempts);
            }
            else
            {
                job.Phase = JobPhase.Finalize;
            }
        }

        // When an original exterior object of the same prefab still stands in the same place, the
        // new object is kept and the original is queued for removal.
        private static bool TakeTwin(RestorationJob job, int prefab, Vector3 position)
        {
            for (int i = 0; i < job.ExteriorCandidates.Count; i++)
            {
                ZDO twin = job.ExteriorCandidates[i];
                if (twin == null || !twin.IsValid() || twin.GetPrefab() != prefab) continue;
                if (!SamePlace(twin.GetPosition(), position, DuplicateDistance)) continue;

                job.ExteriorCandidates.RemoveAt(i);
                job.Replaced.Enqueue(twin);
                return true;
            }
            return false;
        }

        private static bool IsDuplicate(RestorationJob job, int prefab, Vector3 position, float tolerance)
        {
            if (!job.Kept.TryGetValue(prefab, out List<Vector3> list)) return false;
            foreach (Vector3 other in list)
            {
                if (SamePlace(other, position, tolerance)) return true;
            }
            return false;
        }

        // Two positions are the same place when they lie within the horizontal tolerance and
        // within DuplicateHeight of each other vertically.
        internal static bool SamePlace(Vector3 a, Vector3 b, float horizontalTolerance)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return dx * dx + dz * dz <= horizontalTolerance * horizontalTolerance && Mathf.Abs(a.y - b.y) <= DuplicateHeight;
        }

        private void FinalizeJob(RestorationJob job)
        {
            LocationRecord record = job.Record;
            int day = GameApi.GetCurrentDay();

            record.LastRestoredDay = day;
            if (job.Plan.Automatic) record.LastRestoredCycle = job.Plan.CycleId;
            // Invalidate the baseline: the next scan re-reads the location's state fresh and
            // records the baseline again.
            record.BaselineFingerprint = 0;
            record.Activity = LocationActivity.Idle;

            _scanner.Scan(record);

            int spawnedKept = job.Spawned - job.Discarded;
            job.Message = $"Restaurado: -{job.Removed} objetos antigos, +{spawnedKept} recriados, {job.Duplicates} duplicata(s) evitada(s)" +
                          (job.Collapsed > 0 ? $", {job.Collapsed} duplicata(s) antiga(s) removida(s)." : ".");
            record.LastResult = "OK dia " + day;

            _history.Record(HistoryResult.Success, record.Id, record.PrefabName, job.Plan.Describe(),
                job.Message, job.Removed, spawnedKept, job.Duplicates, job.Plan.RequestedBy);
            ClearJournal(job);
            _store.MarkDirty();
            Log.Info(record.Id + ": " + job.Message);

            job.Phase = JobPhase.Done;
        }

        private void Skip(RestorationJob job, string reason)
        {
            job.Message = reason;
            job.Phase = JobPhase.Skipped;
            if (job.Record != null && job.Record.Activity != LocationActivity.Restoring)
                job.Record.Activity = LocationActivity.Idle;

            bool manual = !job.Plan.Automatic || job.Plan.Recovery;
            if (manual)
                _history.Record(HistoryResult.Skipped, job.Record?.Id, job.Record?.PrefabName, job.Plan.Describe(),
                    reason, 0, 0, 0, job.Plan.RequestedBy);

            if (job.Plan.Recovery) ClearJournal(job);

            Log.Debug($"Ignorado {job.Record?.Id}: {reason}");
        }

        private void Defer(RestorationJob job, string reason)
        {
            job.Message = reason;
            job.Phase = JobPhase.Deferred;
            if (job.Record != null) job.Record.Activity = LocationActivity.Deferred;
            Log.Debug($"Adiado {job.Record?.Id}: {reason}");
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
            _history.Record(HistoryResult.Failed, job.Record?.Id, job.Record?.PrefabName, job.Plan.Describe(),
                reason + (keepJournal ? " (será retomado pelo sistema de recuperação ao reiniciar)" : ""), job.Removed, job.Spawned - job.Discarded, job.Duplicates, job.Plan.RequestedBy);

            if (keepJournal) WriteJournal(job, "Failed"); else ClearJournal(job);
            Log.Error("Falha em " + job.Record?.Id + ": " + reason);
        }

        private static void ReleasePrefab(RestorationJob job)
        {
            Action release = job.ReleasePrefab;
            job.ReleasePrefab = null;
            release?.Invoke();
        }

        public void Abort(RestorationJob job)
        {
            ReleasePrefab(job);
            if (job.Record != null) job.Record.Activity = LocationActivity.Idle;
        }

        public int MaxAttempts => MaxRecoveryAttempts;
    }

    internal sealed class RestorationPlan
    {
        public RestorationMode Mode;
        public ElementClass Classes = ElementClass.All;
        public bool Exterior = true;
        public bool Interior = true;
        public bool Automatic;
        public bool Force;
        public bool Recovery;
        public int CycleId = -1;
        public long RequesterPeer;
        public string RequestedBy = "-";

        public static RestorationPlan Create(RestorationMode mode, ElementClass customClasses = ElementClass.All,
            bool customExterior = true, bool customInterior = true)
        {
            RestorationPlan plan = new RestorationPlan { Mode = mode };
            switch (mode)
            {
                case RestorationMode.Complete:
                    plan.Classes = ElementClass.All;
                    break;
                case RestorationMode.Structural:
                    plan.Classes = ElementClass.Structures | ElementClass.Doors;
                    break;
                case RestorationMode.Dungeon:
                    plan.Classes = ElementClass.All;
                    plan.Exterior = false;
                    plan.Interior = true;
                    break;
                case RestorationMode.Custom:
                    plan.Classes = customClasses;
                    plan.Exterior = customExterior;
                    plan.Interior = customInterior;
                    break;
            }
            return plan;
        }

        public static string ModeName(RestorationMode mode)
        {
            switch (mode)
            {
                case RestorationMode.Complete: return "A-Completa";
                case RestorationMode.Structural: return "B-Estrutural";
                case RestorationMode.Dungeon: return "C-Masmorra";
                case RestorationMode.Custom: return "D-Personalizada";
                default: return mode.ToString();
            }
        }

        public string Describe()
        {
            string where = (Exterior ? "exterior" : "") + (Exterior && Interior ? "+" : "") + (Interior ? "interior" : "");
            return ModeName(Mode) + " [" + Classes + "] " + where + (Automatic ? " (automática)" : "") + (Recovery ? " (recuperação)" : "");
        }
    }

    internal sealed class CycleSummary
    {
        public int CycleId;
        public int Total;
        public int Restored;
        public int Skipped;
        public int Deferred;
        public int Failed;

        public override string ToString() =>
            $"ciclo {CycleId}: {Restored} restaurado(s), {Skipped} ignorado(s), {Deferred} adiado(s), {Failed} falha(s) de {Total}";
    }
}
