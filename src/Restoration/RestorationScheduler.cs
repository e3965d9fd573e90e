/*
 * Runs every restoration through one queue. Enqueue, EnqueueRecovery and BeginAutomaticCycle add
 * Pending entries. Tick reorders them every few seconds. StartJobs moves runnable entries into the
 * active list after a first engine step, and HandleFinished retires each finished job or requeues
 * it. _busyIds allows at most one operation per location id from entry to final outcome, including
 * deferred retries. An automatic cycle is tracked through _outstanding and _evaluated, so that
 * each selected location is acknowledged exactly once and CompleteCycle can report the
 * CycleSummary. Tick must be called every frame for anything to advance.
 */
using System.Collections.Generic;
using System.Diagnostics;
using ValheimLocationRestorer.Configuration;
using ValheimLocationRestorer.Core;
using ValheimLocationRestorer.History;
using ValheimLocationRestorer.Locations;
using ValheimLocationRestorer.Logic;
using UnityEngine;

namespace ValheimLocationRestorer.Restoration
{
    /// <summary>
    /// Fila única de operações: recuperação, manual e automática. Por tick, no máximo
    /// uma operação na fase Spawn avança; validações limitadas por contagem E tempo.
    /// </summary>
    internal sealed class RestorationScheduler
    {
        /// <summary>
        /// Delay before a deferred job may start again; HandleFinished stores it as NotBefore on
        /// the requeued entry, and StartJobs steps over that entry until the time has passed.
        /// </summary>
        private const float DeferRetrySeconds = 60f;
        // Espaçamento automático: limites de LOTE E de TEMPO. Os limites de
        // tempo impedem que operações caríssimas disparem em série.
        private const int MaxValidationsPerTick = 25;
        /// <summary>
        /// Measured by the Stopwatch created in Tick, so time spent stepping active jobs earlier in
        /// the same tick also counts against this budget.
        /// </summary>
        private const double ValidationBudgetMs = 4d;
        /// <summary>
        /// Passed to PacingRules.NextAutomaticStart together with the slowest step time of a
        /// finished automatic job when the next automatic start is scheduled.
        /// </summary>
        private const float PauseCostFactor = 20f;
        /// <summary>
        /// Seconds between periodic reorders; ReorderQueue resets this deadline itself, including
        /// when BeginAutomaticCycle calls it.
        /// </summary>
        private const float ReorderSeconds = 5f;
        /// <summary>
        /// Time.time before which paced automatic entries stay queued; manual and recovery entries
        /// ignore it.
        /// </summary>
        private float _nextAutomaticStart;
        private float _nextReorder;

        private readonly ConfigurationManager _config;
        private readonly LocationDatabase _database;
        private readonly RestorationEngine _engine;
        private readonly DungeonResetManager _dungeons;
        private readonly HistoryManager _history;
        /// <summary>
        /// Non-null only while an automatic cycle is open; CycleRunning reads it and CompleteCycle
        /// sets it back to null.
        /// </summary>
        private CycleSummary _summary;
        /// <summary>
        /// Cycle units not yet acknowledged; each enqueued cycle location lowers it once, and
        /// reaching zero completes the cycle.
        /// </summary>
        private int _outstanding;
        private System.Action<CycleSummary> _onCycleFinished;

        public event System.Action<RestorationJob> JobFinished;
        public event System.Action<RestorationJob> JobDeferred;

        public int QueueCount { get { return _queue.Count; } }
        public int ActiveCount { get { return _active.Count; } }
        public bool CycleRunning { get { return _summary != null; } }
        /// <summary>
        /// Returns the live list itself, so callers see jobs that later ticks add and remove.
        /// </summary>
        public IReadOnlyList<RestorationJob> ActiveJobs { get { return _active; } }

        public RestorationScheduler(
            ConfigurationManager config,
            LocationDatabase database,
            RestorationEngine engine,
            DungeonResetManager dungeons,
            HistoryManager history)
        {
            _config = config;
            _database = database;
            _engine = engine;
            _dungeons = dungeons;
            _history = history;
        }

        /// <summary>
        /// One queue entry. NotBefore holds back deferred retries, and a non-null PreparedJob is
        /// started as it is instead of building a new job.
        /// </summary>
        private sealed class Pending
        {
            public LocationRecord Record;
            public RestorationPlan Plan;
            public float NotBefore;
            public RestorationJob PreparedJob;      // recuperação: job já preparado
        }

        /// <summary>
        /// Sort key built by ReorderQueue. Order is the entry's index before sorting and breaks
        /// ties, because Array.Sort is not stable.
        /// </summary>
        private struct QueueKey
        {
            public Pending Pending;
            public int Class;
            public float DistanceSq;
            public int Order;
        }

        /// <summary>
        /// Reused buffers for player positions, so reordering does not allocate new lists on each
        /// pass.
        /// </summary>
        private readonly List<Vector3> _players = new List<Vector3>();
        private readonly List<float> _playerXs = new List<float>();
        private readonly List<float> _playerZs = new List<float>();
        private readonly List<Pending> _queue = new List<Pending>();
        private readonly List<RestorationJob> _active = new List<RestorationJob>();
        /// <summary>
        /// Location ids with a queued, active or deferred operation. An id leaves this set only on
        /// a non-deferred finish or when BeginAutomaticCycle drops a stale entry.
        /// </summary>
        private readonly HashSet<string> _busyIds = new HashSet<string>();
        /// <summary>
        /// Manual ids whose deferral was already reported, so repeated deferrals notify only once;
        /// an id is removed when its location finally finishes.
        /// </summary>
        private readonly HashSet<string> _manualDeferNotified = new HashSet<string>();
        /// <summary>
        /// Ids already acknowledged in the current cycle, which guarantees a single decrement of
        /// _outstanding per location.
        /// </summary>
        private readonly HashSet<string> _evaluated = new HashSet<string>();
        /// <summary>
        /// Cycle ids whose deferral is currently counted in _summary.Deferred, so a later outcome
        /// can take that count back.
        /// </summary>
        private readonly HashSet<string> _deferredInSummary = new HashSet<string>();
        /// <summary>
        /// Accumulates frame time until ProcessingInterval is reached. It is reset to zero rather
        /// than reduced, so any excess time is dropped.
        /// </summary>
        private float _timer;

        public void Reset()
        {
            // Running jobs are aborted through the engine before the lists are cleared; queued
            // entries are simply dropped and their record Activity is not touched.
            foreach (RestorationJob job in _active)
            {
                _engine.Abort(job);
            }
            _active.Clear();
            _queue.Clear();
            _busyIds.Clear();
            _manualDeferNotified.Clear();
            _evaluated.Clear();
            _deferredInSummary.Clear();
            _summary = null;
            _outstanding = 0;
            // A pending cycle callback is discarded without being called.
            _onCycleFinished = null;
            _nextAutomaticStart = 0f;
            _nextReorder = 0f;
        }

        public bool IsBusy(string locationId)
        {
            return _busyIds.Contains(locationId);
        }

        public bool Enqueue(LocationRecord record, RestorationPlan plan, out string error)
        {
            error = null;
            if (record == null)
            {
                error = "Local não encontrado.";
                return false;
            }
            if (_busyIds.Contains(record.Id))
            {
                // Um pedido manual passa à frente de restauração AUTOMÁTICA pendente
                // do MESMO local; uma recuperação pendente não é substituída.
                if (!plan.Automatic && TryPromoteToManual(record, plan, out error))
                {
                    return true;
                }
                // Keeps the specific message set by TryPromoteToManual and otherwise falls back to
                // the generic duplicate message.
                error = error ?? "Já existe uma operação pendente para este local.";
                return false;
            }
            // Marking the id busy on entry is what sends later requests for the same location down
            // the duplicate path above.
            _busyIds.Add(record.Id);
            _queue.Add(new Pending { Record = record, Plan = plan });
            record.Activity = LocationActivity.Queued;
            return true;
        }

        /// <summary>
        /// Returns true only when a queued automatic, non-recovery entry for the same location
        /// exists; that entry is removed and replaced by the manual plan. An active job or a queued
        /// manual or recovery entry wins instead, with an error that says which. The id stays in
        /// _busyIds throughout, because the location changes owner but not state.
        /// </summary>
        private bool TryPromoteToManual(LocationRecord record, RestorationPlan plan, out string error)
        {
            error = null;
            // "Já está em execução" tem prioridade diagnóstica MESMO sem pendência na
            // fila — o jogador precisa saber que sua restauração válida está ocorrendo.
            foreach (RestorationJob active in _active)
            {
                if (active.Record != null && active.Record.Id == record.Id)
                {
                    error = "Este local já está sendo restaurado agora.";
                    return false;
                }
            }
            // With no active job and no queued entry, this returns false with a null error, and
            // Enqueue then reports the generic duplicate message.
            int index = _queue.FindIndex(p => p.Record != null && p.Record.Id == record.Id);
            if (index < 0)
            {
                return false;
            }
            Pending pending = _queue[index];
            // Recovery nunca degrada; manual sobre manual segue a regra de "já existe".
            if (!pending.Plan.Automatic || pending.Plan.Recovery)
            {
                error = pending.Plan.Recovery
                    ? "Uma recuperação deste local está pendente; tente depois."
                    : "Já existe uma restauração manual pendente para este local.";
                return false;
            }
            _queue.RemoveAt(index);
            // contabilidade do ciclo: a unidade automática sai da fila e é
            // reconhecida antes de o manual assumir.
            string locationId = record.Id;
            // The removed automatic unit is settled here because its job will never reach
            // HandleFinished. If it was not yet evaluated, it is acknowledged now; for example,
            // three outstanding units drop to two. If it had already been deferred, that deferral
            // is withdrawn from the summary.
            bool inCycle = _summary != null && pending.Plan.CycleId == _summary.CycleId;
            if (inCycle && _evaluated.Add(locationId))
            {
                DecrementOutstanding();
            }
            else if (inCycle && _deferredInSummary.Remove(locationId))
            {
                _summary.Deferred--;
            }
            // Manual entra APÓS recoveries e ANTES de automáticos.
            int insertAt = 0;
            // Example: for a queue of recovery, recovery, automatic, the loop stops at index 2 and
            // the manual entry goes in before the automatic one.
            while (insertAt < _queue.Count && _queue[insertAt].Plan.Recovery)
            {
                insertAt++;
            }
            // The manual plan is not automatic, so HandleFinished never counts this job toward the
            // cycle.
            _queue.Insert(insertAt, new Pending { Record = record, Plan = plan });
            record.Activity = LocationActivity.Queued;
            Log.Info(locationId + ": pedido manual passou à frente da fila automática.");
            return true;
        }

        /// <summary>
        /// Puts an already prepared job at the head of the queue. The call does nothing if the
        /// record is null or the location already has an operation.
        /// </summary>
        public void EnqueueRecovery(LocationRecord record, RestorationJob job)
        {
            if (record == null || _busyIds.Contains(record.Id))
            {
                return;
            }
            _busyIds.Add(record.Id);
            _queue.Insert(0, new Pending { Record = record, Plan = job.Plan, PreparedJob = job });
            record.Activity = LocationActivity.Queued;
        }

        /// <summary>
        /// Opens a cycle and returns how many locations were queued for it. Stale automatic entries
        /// from other cycles are dropped first so their locations can be selected again. A location
        /// that is busy for another reason fails Enqueue and is not counted. When nothing is
        /// selected, CompleteCycle runs and onFinished is invoked before this method returns.
        /// </summary>
        public int BeginAutomaticCycle(int cycleId, System.Action<CycleSummary> onFinished)
        {
            // Sobras de um ciclo anterior não bloqueiam o novo ciclo para sempre:
            // pendentes automáticos de outro ciclo viram seleção nova.
            _queue.RemoveAll(p =>
            {
                bool stale = p.Plan.Automatic && !p.Plan.Recovery && p.Plan.CycleId != cycleId;
                if (stale)
                {
                    _busyIds.Remove(p.Record.Id);
                    p.Record.Activity = LocationActivity.Idle;
                }
                return stale;
            });
            // The summary exists before the selection loop, so CycleRunning is already true while
            // entries are being added.
            _summary = new CycleSummary { CycleId = cycleId };
            _onCycleFinished = onFinished;
            // Cada unidade enfileirada é reconhecida exatamente 1x em HandleFinished.
            _evaluated.Clear();
            _deferredInSummary.Clear();
            _outstanding = 0;
            RestorationMode mode = _config.AutomaticMode;
            _database.RefreshAllPlaced();
            // Apenas posicionados entram no ciclo.
            foreach (LocationRecord record in _database.All)
            {
                // só locais já DESCOBERTOS, quando configurado
                if (!record.Placed || (_config.OnlyDiscoveredLocations.Value && !record.Discovered))
                {
                    continue;
                }
                // Só locais com varredura concluída filtram por categoria; os demais seguem.
                if (record.Availability == LocationAvailability.Excluded ||
                    record.LastRestoredCycle == cycleId ||
                    (record.Scanned && !_config.IsCategoryEnabled(record.Category)))
                {
                    continue;
                }
                RestorationPlan plan = _dungeons.AutomaticPlanFor(record, mode);
                plan.Automatic = true;
                plan.CycleId = cycleId;
                plan.RequestedBy = "ciclo automático";
                string ignored;
                // Only successful enqueues raise _outstanding, so Total counts exactly the units
                // that HandleFinished or TryPromoteToManual will later acknowledge.
                if (Enqueue(record, plan, out ignored))
                {
                    _outstanding++;
                }
            }
            int selected = _outstanding;
            _summary.Total = selected;
            // Reorders at once so the first StartJobs already sees the sorted order; this also
            // pushes the next periodic reorder back by ReorderSeconds.
            ReorderQueue();
            Log.Info("Ciclo " + cycleId + ": " + selected + " local(is) candidato(s) na fila"
                     + (_config.PrioritizeNearestToPlayers.Value
                        ? ", dos mais próximos dos jogadores para os mais distantes." : "."));
            if (_outstanding == 0)
            {
                CompleteCycle();
            }
            return selected;
        }

        /// <summary>Avança o escalonamento; deve ser chamado a cada frame.</summary>
        public void Tick(float deltaTime)
        {
            // Work runs at most once per ProcessingInterval. For example, with an interval of 0.5
            // and 0.2 s frames, the third frame reaches 0.6, runs, and resets the timer to zero.
            _timer += deltaTime;
            if (_timer < _config.ProcessingInterval.Value)
            {
                return;
            }
            _timer = 0f;
            if (Time.time >= _nextReorder)
            {
                ReorderQueue();
            }
            // Started before the active jobs are stepped, so the validation budget in StartJobs
            // covers the whole tick.
            Stopwatch watch = Stopwatch.StartNew();
            bool spawnRanThisTick = false;
            // Iterates backwards so that RemoveAt on a finished job does not shift entries still
            // to be visited. Only the first Spawn-phase job met this way is stepped; other Spawn
            // jobs wait for a later tick, while jobs in other phases all advance.
            for (int i = _active.Count - 1; i >= 0; i--)
            {
                RestorationJob job = _active[i];
                if (job.Phase == JobPhase.Spawn)
                {
                    if (spawnRanThisTick)
                    {
                        continue;           // no máximo um Spawn por tick
                    }
                    // Set before stepping, so a Spawn job that finishes in this step still blocks
                    // further Spawn steps and new starts.
                    spawnRanThisTick = true;
                }
                _engine.Step(job);
                if (job.Finished)
                {
                    _active.RemoveAt(i);
                    HandleFinished(job);
                }
            }
            // New jobs start only on ticks without a Spawn step, so a spawn and validations never
            // share a tick.
            if (!spawnRanThisTick)
            {
                StartJobs(watch);           // só quando nenhum Spawn ocorreu neste tick
            }
        }

        /// <summary>
        /// Automatic non-recovery entries are the only ones held back by _nextAutomaticStart.
        /// </summary>
        private bool IsPacedAutomatic(Pending pending)
        {
            return pending.Plan.Automatic && !pending.Plan.Recovery;
        }

        /// <summary>
        /// Sorts the queue by class and, for class-2 entries, by squared distance to the nearest
        /// player. With fewer than two entries, or with the nearest-first option off, the order is
        /// left unchanged, but the next reorder time is still advanced.
        /// </summary>
        private void ReorderQueue()
        {
            _nextReorder = Time.time + ReorderSeconds;
            if (_queue.Count < 2 || !_config.PrioritizeNearestToPlayers.Value)
            {
                return;
            }
            GameApi.GetPlayerPositions(_players);
            _playerXs.Clear();
            _playerZs.Clear();
            foreach (Vector3 p in _players)
            {
                _playerXs.Add(p.x);
                _playerZs.Add(p.z);
            }
            // Sort ESTÁVEL explícito, por classe e proximidade: recuperação à frente
            // de manual, manual de automático; entre automáticos o mais próximo de
            // qualquer jogador vem primeiro. Desempate determinístico pela ordem.
            QueueKey[] keyed = new QueueKey[_queue.Count];
            for (int i = 0; i < _queue.Count; i++)
            {
                Pending pending = _queue[i];
                int cls = QueuePriority.ClassOf(pending.Plan.Automatic, pending.Plan.Recovery);
                float distance = 0f;
                // Only class-2 entries get a distance; other classes sort with 0 and rely on class
                // and original order.
                if (cls == 2)
                {
                    Vector3 center = pending.Record.Center;
                    distance = QueuePriority.NearestPlayerDistanceSq(center.x, center.z, _playerXs, _playerZs);
                }
                keyed[i] = new QueueKey { Pending = pending, Class = cls, DistanceSq = distance, Order = i };
            }
            System.Array.Sort(keyed, (a, b) =>
                QueuePriority.Compare(a.Class, a.DistanceSq, a.Order, b.Class, b.DistanceSq, b.Order));
            // Writes the sorted entries back in place, so the scheduler keeps the same list
            // object.
            for (int i = 0; i < keyed.Length; i++)
            {
                _queue[i] = keyed[i].Pending;
            }
        }

        /// <summary>
        /// Moves runnable entries from the queue into _active. It stops when the queue is
        /// exhausted, when maxActive jobs are running, or when PacingRules.HasBudget rejects the
        /// validation count or the elapsed milliseconds. Entries still waiting on NotBefore or on
        /// the automatic pause are stepped over, so later manual or recovery entries can start
        /// ahead of them.
        /// </summary>
        private void StartJobs(Stopwatch watch)
        {
            // A configured value below 1 is raised to 1, so the queue can always drain.
            int maxActive = Mathf.Max(1, _config.MaximumSimultaneousOperations.Value);
            int validations = 0;
            float now = Time.time;
            // Respiro automático: só automáticos esperam; manuais e recuperações passam.
            bool automaticStartsLocked = now < _nextAutomaticStart;
            int pos = 0;
            while (pos < _queue.Count && _active.Count < maxActive && PacingRules.HasBudget(validations, MaxValidationsPerTick, watch.Elapsed.TotalMilliseconds, ValidationBudgetMs))
            {
                Pending pending = _queue[pos];
                if (pending.NotBefore > now)
                {
                    pos++;
                    continue;
                }
                if (automaticStartsLocked && IsPacedAutomatic(pending))
                {
                    pos++;                       // manuais/recoveries ainda podem passar à frente
                    continue;
                }
                // pos is not advanced after the removal, because the next entry has moved into
                // this index.
                _queue.RemoveAt(pos);
                RestorationJob job = pending.PreparedJob;
                if (job == null)
                {
                    job = new RestorationJob { Record = pending.Record, Plan = pending.Plan };
                }
                // Every job, including a prepared recovery job, is reset to Validate and stepped
                // once immediately; a job that finishes in that step never enters _active.
                job.Phase = JobPhase.Validate;
                _engine.Step(job);
                validations++;
                if (job.Finished)
                {
                    HandleFinished(job);
                }
                else
                {
                    _active.Add(job);
                }
            }
        }

        /// <summary>
        /// Settles one finished job. A Deferred job keeps its busy id and is requeued with a retry
        /// delay. Any other outcome frees the id, may set the automatic pause, updates the cycle
        /// summary and notifies listeners.
        /// </summary>
        private void HandleFinished(RestorationJob job)
        {
            string id = job.Record.Id;
            // Cada unidade do ciclo é contada uma única vez.
            bool inCycle = _summary != null && job.Plan.Automatic && job.Plan.CycleId == _summary.CycleId;
            // _evaluated.Add is true only the first time this id finishes in the current cycle, so
            // retries after a deferral do not lower _outstanding again.
            bool counted = inCycle && _evaluated.Add(id);
            if (job.Phase == JobPhase.Deferred)
            {
                if (counted)
                {
                    _summary.Deferred++;
                    _deferredInSummary.Add(id);
                }
                try
                {
                    JobDeferred?.Invoke(job);
                }
                catch (System.Exception ex)
                {
                    Log.Exception("JobDeferred", ex);
                }
                if (!job.Plan.Automatic && _manualDeferNotified.Add(id))
                {
                    Notify(job);
                }
                // A recovery job is requeued as itself, so the journal entry that it clears is its
                // own; any other retry is rebuilt from the record and plan, keeping the plan's flags
                // and cycle id.
                _queue.Add(new Pending { Record = job.Record, Plan = job.Plan,
                    NotBefore = Time.time + DeferRetrySeconds, PreparedJob = job.Plan.Recovery ? job : null });
                // Decrementing last means that CompleteCycle, if it is triggered, already sees
                // this deferral in the summary.
                if (counted)
                {
                    DecrementOutstanding();
                }
                return;
            }
            _busyIds.Remove(id);
            _manualDeferNotified.Remove(id);
            if (job.Phase == JobPhase.Done && job.Plan.Automatic)
            {
                // The pause grows with the larger of the removed and spawned counts, and
                // NextAutomaticStart also takes the slowest step time into account, weighted by
                // PauseCostFactor.
                float pause = PacingRules.SizedPause(
                    _config.SecondsBetweenAutomaticRestorations.Value, System.Math.Max(job.Removed, job.Spawned));
                _nextAutomaticStart = PacingRules.NextAutomaticStart(Time.time, pause, job.SlowestStepMs, PauseCostFactor);
                Log.Debug("Próxima restauração automática em " + (_nextAutomaticStart - Time.time).ToString("0") + " s.");
            }
            // Um adiamento anterior desta unidade deixa de contar no resumo.
            if (inCycle)
            {
                // Example: a location deferred earlier (Deferred 1) that now finishes Done ends
                // with Deferred 0 and Restored 1. _outstanding is not touched again, because the
                // unit was already counted at the deferral.
                if (_deferredInSummary.Remove(id))
                {
                    _summary.Deferred--;
                }
                switch (job.Phase)
                {
                    case JobPhase.Done: _summary.Restored++; break;
                    case JobPhase.Skipped: _summary.Skipped++; break;
                    case JobPhase.Failed: _summary.Failed++; break;
                }
                if (counted)
                {
                    DecrementOutstanding();
                }
            }
            // Listeners hear of every non-deferred finish. A deferral reaches JobFinished only as
            // the first deferral of a manual job, through the Notify call above.
            Notify(job);
        }

        /// <summary>
        /// Completes the cycle as soon as the last outstanding unit is acknowledged.
        /// </summary>
        private void DecrementOutstanding()
        {
            _outstanding--;
            if (_outstanding <= 0)
            {
                CompleteCycle();
            }
        }

        /// <summary>
        /// Clears all cycle state before recording history and calling back, so a callback that
        /// begins another cycle is not overwritten afterwards. With no open cycle, it only clears
        /// state.
        /// </summary>
        private void CompleteCycle()
        {
            CycleSummary summary = _summary;
            System.Action<CycleSummary> callback = _onCycleFinished;
            _summary = null;
            _onCycleFinished = null;
            _outstanding = 0;
            _evaluated.Clear();
            _deferredInSummary.Clear();
            if (summary == null)
            {
                return;
            }
            _history.Record(HistoryResult.Info, "-", "Ciclo " + summary.CycleId, "Automático", summary.ToString(), 0, 0, 0);
            Log.Info("Ciclo concluído: " + summary);
            // Callback exceptions are logged and swallowed, so they cannot interrupt the tick or
            // the call that completed the cycle.
            try
            {
                if (callback != null)
                {
                    callback(summary);
                }
            }
            catch (System.Exception ex)
            {
                Log.Exception("Cycle callback", ex);
            }
        }

        /// <summary>
        /// Listener exceptions are logged instead of propagating into the scheduler's processing.
        /// </summary>
        private void Notify(RestorationJob job)
        {
            try
            {
                JobFinished?.Invoke(job);
            }
            catch (System.Exception ex)
            {
                Log.Exception("JobFinished", ex);
            }
        }
    }
}
