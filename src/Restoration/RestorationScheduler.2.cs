using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimLocationRestorer.Configuration;
using ValheimLocationRestorer.Core;
using ValheimLocationRestorer.History;
using ValheimLocationRestorer.Locations;
using ValheimLocationRestorer.Logic;

namespace ValheimLocationRestorer.Restoration
{
    /// <summary>
    /// Job queue with a configurable concurrency cap, one job per location and
    /// per-tick work budgets so the server never freezes.
    /// </summary>
    internal sealed class RestorationScheduler
    {
        /// <summary>
        /// One queued request. NotBefore holds a deferred retry back until Time.time reaches it.
        /// PreparedJob, when set, is reused instead of building a new job.
        /// </summary>
        private sealed class Pending
        {
            public LocationRecord Record;
            public RestorationPlan Plan;
            public float NotBefore;
            public RestorationJob PreparedJob;   // reused, resumable validation
        }

        /// <summary>
        /// A deferred location waits at least this many seconds of game time before it is validated
        /// again.
        /// </summary>
        private const float DeferRetrySeconds = 60f;
        /// <summary>
        /// Caps validations per StartJobs call. Jobs that end during validation never take an
        /// active slot, so without this cap a long queue could be drained in a single tick.
        /// </summary>
        private const int MaxValidationsPerTick = 25;

        private readonly ConfigurationManager _config;
        private readonly LocationDatabase _database;
        private readonly RestorationEngine _engine;
        private readonly DungeonResetManager _dungeons;
        private readonly HistoryManager _history;

        private readonly List<Pending> _queue = new List<Pending>();
        private readonly List<RestorationJob> _active = new List<RestorationJob>();
        /// <summary>
        /// Holds every location that is queued, active, or deferred and re-queued. Enqueue checks
        /// it to keep one job per location.
        /// </summary>
        private readonly HashSet<string> _busyIds = new HashSet<string>();
        /// <summary>
        /// Manual jobs whose deferral has already been reported. An entry is cleared when the job
        /// ends in any other phase.
        /// </summary>
        private readonly HashSet<string> _manualDeferNotified = new HashSet<string>();

        // Current automatic cycle (only one cycle runs at a time).
        private CycleSummary _summary;
        /// <summary>
        /// Counts candidates whose first evaluation in this cycle is still due. At zero the cycle
        /// completes, even if deferred locations are still retrying.
        /// </summary>
        private int _outstanding;                 // candidates not yet finished
        private Action<CycleSummary> _onCycleFinished;

        // Per-cycle bookkeeping: each location is evaluated once per cycle, and
        // `Deferred` counts locations, not reschedule cycles.
        private readonly HashSet<string> _evaluated = new HashSet<string>();
        /// <summary>
        /// Locations counted as Deferred in this cycle, so that a later final result can move them
        /// to their own counter.
        /// </summary>
        private readonly HashSet<string> _deferredInSummary = new HashSet<string>();

        private float _timer;

        public event Action<RestorationJob> JobFinished;
        public event Action<RestorationJob> JobDeferred;

        public int QueueCount => _queue.Count;
        public int ActiveCount => _active.Count;
        public bool CycleRunning => _summary != null;
        public IReadOnlyList<RestorationJob> ActiveJobs => _active;

        public RestorationScheduler(ConfigurationManager config, LocationDatabase database,
            RestorationEngine engine, DungeonResetManager dungeons, HistoryManager history)
        {
            _config = config;
            _database = database;
            _engine = engine;
            _dungeons = dungeons;
            _history = history;
        }

        /// <summary>
        /// Aborts active jobs and forgets the queue and the cycle. It neither invokes the cycle
        /// callback nor records history.
        /// </summary>
        public void Reset()
        {
            foreach (RestorationJob job in _active)
            {
                _engine.Abort(job);   // drop a partially applied job cleanly
            }

            _active.Clear();
            _queue.Clear();
            _busyIds.Clear();
            _manualDeferNotified.Clear();
            _evaluated.Clear();
            _deferredInSummary.Clear();
            _summary = null;
            _outstanding = 0;
            _onCycleFinished = null;
        }

        public bool IsBusy(string locationId)
        {
            return _busyIds.Contains(locationId);
        }

        /// <summary>
        /// Fails when the location already has a pending job. On success the location is marked
        /// busy and Queued.
        /// </summary>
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
                error = "Já existe uma operação pendente para este local.";
                return false;
            }

            _busyIds.Add(record.Id);
            _queue.Add(new Pending { Record = record, Plan = plan });
            record.Activity = LocationActivity.Queued;
            return true;
        }

        /// <summary>Re-queues an interrupted job at the front of the queue, with
        /// its validation result intact so the snapshot is not re-read.</summary>
        public void EnqueueRecovery(LocationRecord record, RestorationJob job)
        {
            // A location that is already busy keeps its existing entry, and the recovery job is
            // dropped.
            if (record == null || _busyIds.Contains(record.Id)) return;
            _busyIds.Add(record.Id);
            // Inserted at index 0, so StartJobs considers it before anything else.
            _queue.Insert(0, new Pending { Record = record, Plan = job.Plan, PreparedJob = job });
            record.Activity = LocationActivity.Queued;
        }

        /// <summary>Starts an automatic cycle; returns how many candidates were queued.</summary>
        public int BeginAutomaticCycle(int cycleId, Action<CycleSummary> onFinished)
        {
            // Jobs from an older cycle still waiting in the queue are dropped
            // so the summary count stays honest.
            _queue.RemoveAll(p =>
            {
                // Manual and recovery jobs survive. Dropped entries lose their busy flag and
                // activity, so the loop below can queue them again for this cycle.
                bool stale = p.Plan.Automatic && !p.Plan.Recovery && p.Plan.CycleId != cycleId;
                if (stale)
                {
                    _busyIds.Remove(p.Record.Id);
                    p.Record.Activity = LocationActivity.Idle;
                }
                return stale;
            });

            _summary = new CycleSummary { CycleId = cycleId };
            _onCycleFinished = onFinished;
            _evaluated.Clear();
            _deferredInSummary.Clear();
            _outstanding = 0;

            RestorationMode mode = _config.AutomaticMode;
            foreach (LocationRecord record in _database.All)
            {
                if (!record.Placed) continue;
                if (record.Availability == LocationAvailability.Excluded) continue;   // never automatic
                // A location already restored in this cycle is not queued again.
                if (record.LastRestoredCycle == cycleId) continue;
                // The category filter applies only to scanned records. Unscanned ones are queued
                // regardless.
                if (record.Scanned && !_config.IsCategoryEnabled(record.Category)) continue;

                RestorationPlan plan = _dungeons.AutomaticPlanFor(record, mode);
                plan.Automatic = true;
                plan.CycleId = cycleId;
                plan.RequestedBy = "ciclo automático";

                // A location that is already busy, for example with a manual job, is not queued
                // and not counted.
                if (Enqueue(record, plan, out _)) _outstanding++;
            }

            int queued = _outstanding;
            _summary.Total = queued;
            Log.Info($"Ciclo {cycleId}: {queued} local(is) candidato(s) na fila.");

            // With no candidates the cycle completes at once, so onFinished runs before this
            // method returns.
            if (_outstanding == 0) CompleteCycle();
            return queued;
        }

        public void Tick(float deltaTime)
        {
            _timer += deltaTime;
            // Runs at most once per ProcessingInterval. With 0.5 and 0.2 s frames it runs on every
            // third frame at 0.6 s. The 0.1 s excess is discarded, not carried over.
            if (_timer < _config.ProcessingInterval.Value) return;
            _timer = 0f;

            StartJobs();

            // Iterates backwards so RemoveAt skips nothing. Jobs started this tick get their first
            // Step after validation here.
            for (int i = _active.Count - 1; i >= 0; i--)
            {
                RestorationJob job = _active[i];
                _engine.Step(job);
                if (!job.Finished) continue;

                _active.RemoveAt(i);
                HandleFinished(job);
            }
        }

        private void StartJobs()
        {
            // A zero or negative setting still allows one job.
            int maximum = Mathf.Max(1, _config.MaximumSimultaneousOperations.Value);
            int validated = 0;
            float now = Time.time;

            int index = 0;
            while (index < _queue.Count && _active.Count < maximum && validated < MaxValidationsPerTick)
            {
                Pending pending = _queue[index];
                // Entries that are not yet due keep their place in the queue. After a removal the
                // index stays put.
                if (pending.NotBefore > now) { index++; continue; }

                _queue.RemoveAt(index);

                RestorationJob job = pending.PreparedJob ?? new RestorationJob { Record = pending.Record, Plan = pending.Plan };
                // A prepared job is reused as it is, but it still restarts at the Validate phase.
                job.Phase = JobPhase.Validate;
                _engine.Step(job);           // validate (ZDO access belongs here)
                validated++;

                // A job can end during validation (deferred, skipped or failed) without ever being
                // active.
                if (job.Finished)
                {
                    HandleFinished(job);
                    continue;
                }
                _active.Add(job);
            }
        }

        private void HandleFinished(RestorationJob job)
        {
            string locationId = job.Record.Id;
            // Only automatic jobs of the running cycle touch the summary. Manual jobs and
            // leftovers from an older cycle only notify.
            bool counted = _summary != null && job.Plan.Automatic && job.Plan.CycleId == _summary.CycleId;
            // Only a location's first result in the cycle decrements _outstanding. Retries after a
            // deferral do not.
            bool firstEvaluation = counted && _evaluated.Add(locationId);

            // A deferred location is re-queued and left busy: the accounting
            // must not treat it as handled.
            if (job.Phase == JobPhase.Deferred)
            {
                if (firstEvaluation)
                {
                    _summary.Deferred++;
                    _deferredInSummary.Add(locationId);
                }
                try { JobDeferred?.Invoke(job); }
                catch (Exception ex) { Log.Exception("JobDeferred", ex); }

                // A deferred manual restoration is reported once.
                if (!job.Plan.Automatic && _manualDeferNotified.Add(locationId))
                {
                    Notify(job);
                }

                // The busy flag stays set, so nothing else can be enqueued for the location while
                // it waits. The retry builds a fresh job, because PreparedJob is not carried over.
                _queue.Add(new Pending { Record = job.Record, Plan = job.Plan, NotBefore = Time.time + DeferRetrySeconds });

                // A deferral counts as an evaluation, so the cycle can finish while this location
                // is still retrying.
                if (firstEvaluation) DecrementOutstanding();
                return;
            }

            _busyIds.Remove(locationId);
            _manualDeferNotified.Remove(locationId);

            if (counted)
            {
                // Moves a location deferred earlier in this cycle from Deferred to its final
                // counter, so each location is counted once.
                if (_deferredInSummary.Remove(locationId)) _summary.Deferred--;
                switch (job.Phase)
                {
                    case JobPhase.Done: _summary.Restored++; break;
                    case JobPhase.Skipped: _summary.Skipped++; break;
                    case JobPhase.Failed: _summary.Failed++; break;
                }
                if (firstEvaluation) DecrementOutstanding();
            }

            Notify(job);
        }

        private void DecrementOutstanding()
        {
            _outstanding--;
            if (_outstanding <= 0) CompleteCycle();
        }

        /// <summary>
        /// State is cleared before the callback runs, so a callback that starts a new cycle finds
        /// the scheduler clean.
        /// </summary>
        private void CompleteCycle()
        {
            CycleSummary summary = _summary;
            Action<CycleSummary> callback = _onCycleFinished;
            _summary = null;
            _onCycleFinished = null;
            _outstanding = 0;
            _evaluated.Clear();
            _deferredInSummary.Clear();

            if (summary == null) return;

            _history.Record(HistoryResult.Info, "-", $"Ciclo {summary.CycleId}", "Automático",
                summary.ToString());
            Log.Info("Ciclo concluído: " + summary);

            // Exceptions from the callback are logged and never propagate into Tick.
            try { callback?.Invoke(summary); }
            catch (Exception ex) { Log.Exception("Cycle callback", ex); }
        }

        /// <summary>
        /// Handler exceptions are logged so that one failing listener cannot break the scheduling
        /// loop.
        /// </summary>
        private void Notify(RestorationJob job)
        {
            try { JobFinished?.Invoke(job); }
            catch (Exception ex) { Log.Exception("JobFinished", ex); }
        }
    }
}
