/*
 * Drives the automatic restoration cycle from the world's day counter, keeping its progress in a
 * CycleStateDto that WorldStateStore persists. Load must supply the state before Tick does
 * anything, and Unload drops it. Once per second Tick reads the day, resumes a cycle that was
 * running at shutdown, sends the single warning and detects day changes. Sleep-driven changes are
 * told apart from natural ones through OnSleepSkip and EnvMan's time-skip flag. A due transition
 * starts the RestorationScheduler, whose callback moves the state on to the next cycle.
 */
using ValheimLocationRestorer.Configuration;
using ValheimLocationRestorer.Core;
using ValheimLocationRestorer.Logic;
using ValheimLocationRestorer.Persistence;
using ValheimLocationRestorer.Restoration;
using UnityEngine;

namespace ValheimLocationRestorer.Cycle
{
    /// <summary>Ciclo automático baseado no dia do mundo.</summary>
    internal sealed class WorldCycleManager
    {
        private readonly ConfigurationManager _config;
        private readonly RestorationScheduler _scheduler;
        private readonly SleepNotificationManager _notifications;
        private readonly WorldStateStore _store;
        /// <summary>
        /// Null while no world is loaded. executingCycle equal to cycleId marks a running
        /// restoration, and -1 in the day and cycle fields means unset.
        /// </summary>
        private CycleStateDto? _state;
        private float _timer;
        /// <summary>
        /// Set by OnSleepSkip until EnvMan stops skipping. _sleepCompleted then marks the next
        /// transition as caused by sleep, and _resumePending defers resuming to the first Tick.
        /// </summary>
        private bool _sleepSkipRunning;
        private bool _sleepCompleted;
        private bool _resumePending;

        public int CurrentDay { get; private set; }

        public WorldCycleManager(ConfigurationManager config, RestorationScheduler scheduler,
            SleepNotificationManager notifications, WorldStateStore store)
        {
            _config = config;
            _scheduler = scheduler;
            _notifications = notifications;
            _store = store;
        }

        /// <summary>Sinaliza que o tempo do mundo avança por sono.</summary>
        public void OnSleepSkip()
        {
            _sleepSkipRunning = true;
            Log.Debug("Sono detectado: avanço para a manhã em andamento.");
        }

        public void Load(CycleStateDto state, int currentDay)
        {
            _state = state;
            CurrentDay = currentDay;
            // A fresh or reset state starts a cycle on the current day. cycleId is raised to at
            // least 1, so it never equals the -1 that AdvanceCycle writes to executingCycle.
            if (!_state.initialized || _state.cycleStartDay < 0)
            {
                _state.initialized = true;
                _state.cycleId = Mathf.Max(1, _state.cycleId);
                _state.cycleStartDay = currentDay;
                _state.lastSeenDay = currentDay;
                _store.MarkDirty();
                Log.Info($"Novo ciclo iniciado no dia {currentDay}; restauração prevista para o dia {TargetDay}.");
            }
            if (_state.lastSeenDay < 0)
            {
                _state.lastSeenDay = currentDay;
            }

            // Because StartExecution saves before running, a state saved mid-restoration still has
            // executingCycle equal to cycleId here.
            _resumePending = _state.executingCycle == _state.cycleId;
            if (_resumePending)
            {
                Log.Info($"Ciclo {_state.cycleId} estava em execução quando o servidor parou; será retomado.");
            }
        }

        public void Unload()
        {
            _state = null;
            _resumePending = false;
            _sleepSkipRunning = false;
            _sleepCompleted = false;
        }

        /// <summary>
        /// -1 when no state is loaded.
        /// </summary>
        public int TargetDay => _state == null ? -1 : CycleMath.TargetDay(_state.cycleStartDay, _config.DaysBetweenRestorations.Value);

        public bool Executing => _state != null && _state.executingCycle == _state.cycleId;

        public void Tick(float deltaTime)
        {
            if (_state == null)
            {
                return;
            }
            // Work runs only after one accumulated second. The timer resets to 0, dropping any
            // excess.
            _timer += deltaTime;
            if (_timer < 1f)
            {
                return;
            }
            _timer = 0f;

            int day = GameApi.GetCurrentDay();
            CurrentDay = day;

            if (_resumePending)
            {
                _resumePending = false;
                // Resumes on the saved execution day when there is one, and skips the started
                // notification.
                StartExecution(_state.executionDay >= 0 ? _state.executionDay : day, resumed: true);
            }

            // With the cycle disabled only lastSeenDay follows the day, so turning the cycle back
            // on does not treat the skipped days as a transition.
            if (!_config.EnableWorldCycle.Value)
            {
                _state.lastSeenDay = day;
                return;
            }

            int target = TargetDay;
            // Tying the warning to warningSentCycle means it is sent at most once per cycle.
            bool warningSent = _state.warningSentCycle == _state.cycleId;
            if (_config.EnableAutomaticRestoration.Value && CycleMath.ShouldWarn(day, target,
                    _config.WarningDaysBeforeRestoration.Value, warningSent))
            {
                _state.warningSentCycle = _state.cycleId;
                _store.MarkDirty();
                _notifications.SendWarning();
                Log.Info($"Dia {day}: aviso de restauração enviado (restauração no dia {target}).");
            }

            // Fim do avanço de tempo causado por sono.
            if (_sleepSkipRunning && !GameApi.IsTimeSkipping)
            {
                _sleepSkipRunning = false;
                _sleepCompleted = true;
            }

            // A sleep that ends without the day changing still counts as a sleep transition on the
            // same day. Otherwise an unchanged day does nothing.
            if (day == _state.lastSeenDay)
            {
                if (_sleepCompleted)
                {
                    _sleepCompleted = false;
                    Log.Info($"Dia {day}: manhã alcançada pelo sono.");
                    OnDayTransition(day, bySleep: true);
                }
                return;
            }

            // Virada de dia em andamento (transição de tempo no servidor). Espera estabilizar.
            if (_sleepSkipRunning)
            {
                return;
            }

            // Trace: lastSeenDay is 5 and the day becomes 6 during a sleep skip, so the check
            // above waits. When the skip ends, _sleepCompleted is set and this tick sees 6 > 5
            // with bySleep true. A jump of several days still gives a single transition.
            bool forward = day > _state.lastSeenDay;
            bool bySleep = forward && _sleepCompleted;
            _sleepCompleted = false;
            int previous = _state.lastSeenDay;
            _state.lastSeenDay = day;
            _store.MarkDirty();

            // A backward day move fires no transition. cycleStartDay is only pulled back so that
            // it is not later than the current day.
            if (!forward)
            {
                Log.Warn($"O dia do mundo voltou de {previous} para {day}; ajustando o ciclo.");
                if (_state.cycleStartDay > day)
                {
                    _state.cycleStartDay = day;
                }
                return;
            }

            Log.Info($"Virada de dia: {previous} → {day} ({(bySleep ? "por sono" : "natural")}).");
            OnDayTransition(day, bySleep);
        }

        /// <summary>
        /// Starts a restoration only when none is running and CycleMath reports the day as due.
        /// With automatic restoration off, the cycle is skipped forward. With sleep required, a
        /// natural transition only records the delay, and a later sleep transition on a still-due
        /// day starts the run.
        /// </summary>
        private void OnDayTransition(int day, bool bySleep)
        {
            if (Executing)
            {
                return; // restauração já em andamento
            }
            if (!CycleMath.IsDue(day, TargetDay))
            {
                return;
            }
            if (!_config.EnableAutomaticRestoration.Value)
            {
                Log.Info("Restauração automática desativada: ciclo avançado sem restaurar.");
                AdvanceCycle(day);
                return;
            }
            if (_config.RequireSleepTransition.Value && !bySleep)
            {
                // Keeping the first due day means the delayed notice is sent once. StartExecution
                // and AdvanceCycle reset the field to -1.
                if (_state!.pendingDueSinceDay < 0)
                {
                    _state.pendingDueSinceDay = day;
                    _notifications.SendDelayed();
                }
                Log.Info($"Dia {day}: restauração devida, aguardando uma virada de dia causada pelo sono.");
                return;
            }

            StartExecution(day, resumed: false);
        }

        private void StartExecution(int day, bool resumed)
        {
            _state!.executingCycle = _state.cycleId;
            _state.executionDay = day;
            _state.pendingDueSinceDay = -1;
            // Saved immediately, before the scheduler starts, so that Load can resume an
            // interrupted run.
            _store.SaveNow();
            if (!resumed)
            {
                _notifications.SendStarted();
            }
            Log.Info($"Ciclo {_state.cycleId}: restauração automática {(resumed ? "retomada" : "iniciada")} no dia {day}.");
            // Captured by value so OnCycleFinished can ignore a callback for a cycle that is no
            // longer current.
            int cycleId = _state.cycleId;
            _scheduler.BeginAutomaticCycle(cycleId, summary => OnCycleFinished(cycleId, summary));
        }

        private void OnCycleFinished(int cycleId, CycleSummary summary)
        {
            // Ignores late callbacks after Unload or after the cycle has already advanced.
            if (_state == null || _state.cycleId != cycleId)
            {
                return;
            }
            _notifications.SendCompleted(summary);
            // The next cycle is counted from the day execution began, falling back to the current
            // day.
            AdvanceCycle(_state.executionDay >= 0 ? _state.executionDay : CurrentDay);
        }

        private void AdvanceCycle(int executionDay)
        {
            // Records the finished cycle, moves to the next id, clears every execution marker and
            // saves immediately.
            _state!.lastCompletedCycle = _state.cycleId;
            _state.cycleId++;
            _state.cycleStartDay = CycleMath.NextCycleStartDay(executionDay);
            _state.executingCycle = -1;
            _state.executionDay = -1;
            _state.pendingDueSinceDay = -1;
            _store.SaveNow();
            Log.Info($"Próximo ciclo {_state.cycleId}: começa no dia {_state.cycleStartDay}, restauração no dia {TargetDay}.");
        }

        public string Describe()
        {
            if (_state == null)
            {
                return "Ciclo: mundo não carregado.";
            }
            int target = TargetDay;
            // Status priority is running first, then waiting for a sleep transition, then counting
            // or disabled according to EnableWorldCycle.
            string status = Executing ? "EM EXECUÇÃO" : (_state.pendingDueSinceDay >= 0 ? "aguardando virada por sono" : (_config.EnableWorldCycle.Value ? "contando" : "desativado"));
            return $"Dia atual {CurrentDay} | ciclo {_state.cycleId} (início dia {_state.cycleStartDay}) | " +
                   $"aviso dia {CycleMath.WarningDay(target, _config.WarningDaysBeforeRestoration.Value)} | " +
                   $"restauração dia {target} | {status}";
        }
    }
}
