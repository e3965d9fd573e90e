/*
 * Builds every subsystem of the restorer once, wires them together, and drives them from one
 * per-frame Tick. Tick waits until the server world is ready, a warmup has passed and the game has
 * generated its locations. LoadWorld then opens the per-world store and seeds banners, the
 * location database and the cycle from its state before resuming interrupted jobs. On each later
 * frame the subsystems run in a fixed order, and any Changed flag they raise is cleared and turned
 * into a dirty mark on the store. When the world goes away, state is saved and everything is
 * cleared; the chat commands read the same shared objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ValheimLocationRestorer.Configuration;
using ValheimLocationRestorer.Cycle;
using ValheimLocationRestorer.Core;
using ValheimLocationRestorer.History;
using ValheimLocationRestorer.Locations;
using ValheimLocationRestorer.Network;
using ValheimLocationRestorer.Persistence;
using ValheimLocationRestorer.Protection;
using ValheimLocationRestorer.Restoration;
using ValheimLocationRestorer.Safety;
using ValheimLocationRestorer.UI;

namespace ValheimLocationRestorer
{
    internal sealed class ModContext
    {
        /// <summary>
        /// Seconds the world must stay ready before a load is attempted. A failed load sets the
        /// counter to -60, so the next try waits about 70 seconds.
        /// </summary>
        private const float WarmupSeconds = 10f;

        public readonly ConfigurationManager Config;
        public readonly PrefabAnalyzer Analyzer;
        public readonly LocationDatabase Database;
        public readonly SafetyManager Safety;
        public readonly BannerProtectionManager Banners;
        public readonly LocationScanner Scanner;
        public readonly DiscoveryTracker Discovery;
        public readonly WorldStateStore Store;
        public readonly HistoryManager History;
        public readonly RestorationEngine Engine;
        public readonly DungeonResetManager Dungeons;
        public readonly RestorationScheduler Scheduler;
        public readonly NetworkManager Network;
        public readonly SleepNotificationManager Notifications;
        public readonly WorldCycleManager Cycle;
        public readonly UIManager UI;

        /// <summary>
        /// Set by the constructor to the newest instance; Shutdown clears it only if it still
        /// points at this one.
        /// </summary>
        public static ModContext Current { get; private set; }
        /// <summary>
        /// True between a successful LoadWorld and UnloadWorld; the world subsystems in Tick run
        /// only while it holds.
        /// </summary>
        public bool WorldReady { get; private set; }

        /// <summary>
        /// Seconds counted since the server world became ready; reset to zero whenever it is not
        /// ready.
        /// </summary>
        private float _warmup;
        /// <summary>
        /// Cycle id that last produced a delay notice, so each automatic cycle sends at most one;
        /// -1 means none has been sent yet.
        /// </summary>
        private int _delayNotifiedCycle = -1;

        public ModContext(ConfigurationManager config)
        {
            Current = this;
            Config = config;
            // Each subsystem receives only objects created on the lines above it, so this order
            // follows their dependencies.
            Analyzer = new PrefabAnalyzer();
            Database = new LocationDatabase();
            Safety = new SafetyManager(config, Analyzer);
            Banners = new BannerProtectionManager(config);
            Scanner = new LocationScanner(config, Database, Analyzer, Safety, Banners);
            Discovery = new DiscoveryTracker(config, Database);
            Store = new WorldStateStore();
            History = new HistoryManager(config, Store);
            Engine = new RestorationEngine(config, Scanner, Analyzer, Safety, History, Store);
            Dungeons = new DungeonResetManager(Analyzer, Safety);
            Scheduler = new RestorationScheduler(config, Database, Engine, Dungeons, History);
            Network = new NetworkManager(config);
            Notifications = new SleepNotificationManager(config, Network);
            Cycle = new WorldCycleManager(config, Scheduler, Notifications, Store);
            UI = new UIManager(config, Network);

            // Before every save the store pulls the live database and banner data into its state
            // object, so the written state matches the in-memory records.
            Store.BeforeSave += ExportState;
            Scheduler.JobFinished += Network.OnJobFinished;
            Scheduler.JobDeferred += OnJobDeferred;
        }

        // ----------------------------------------------------------------- lifecycle

        public void Tick(float deltaTime)
        {
            Texts.English = Config.EnglishUi;
            // Network and UI keep ticking even with no world loaded or with the mod disabled.
            Network.Tick();
            UI.Tick();

            if (!GameApi.ServerWorldReady)
            {
                // If the world vanishes while loaded, state is saved and cleared, and the warmup
                // restarts so a later world waits the full delay again.
                if (WorldReady) UnloadWorld();
                _warmup = 0f;
                return;
            }
            // Disabling the mod only pauses the world subsystems; loaded state stays in memory and
            // is not unloaded.
            if (!Config.EnableMod.Value)
            {
                return;
            }

            if (!WorldReady)
            {
                _warmup += deltaTime;
                if (_warmup < WarmupSeconds || !ZoneSystem.instance.LocationsGenerated) return;
                LoadWorld();
                // LoadWorld can fail and leave WorldReady false, in which case nothing else runs
                // this frame.
                if (!WorldReady) return;
            }

            // Safety is sampled first and the current day is read once, because the banner tick
            // needs it.
            Safety.SampleFrame(deltaTime);
            int day = Cycle.CurrentDay;
            Banners.Tick(deltaTime, day);
            // Changed flags are consumed here, and each one makes the store save on a later tick.
            if (Banners.Changed) { Banners.Changed = false; Store.MarkDirty(); }
            Scanner.Tick(deltaTime);
            if (Scanner.Changed) { Scanner.Changed = false; Store.MarkDirty(); }
            Discovery.Tick(deltaTime, Store.State);
            if (Discovery.Changed) { Discovery.Changed = false; Store.MarkDirty(); }
            Cycle.Tick(deltaTime);
            Scheduler.Tick(deltaTime);
            History.Tick(deltaTime);
            Store.Tick(deltaTime);
        }

        /// <summary>
        /// The store opens first because banners, the database and the cycle are seeded from
        /// Store.State. Analyzer rules are reloaded before Database.Build uses the analyzer.
        /// </summary>
        private void LoadWorld()
        {
            try
            {
                Store.Open(GameApi.GetWorldName(), GameApi.GetWorldUid());
                Analyzer.ClearCache();
                Analyzer.LoadUserRules();
                Banners.Reset();
                Banners.Load(Store.State.banners);
                Database.Build(Analyzer, Store.State.locations);
                Scanner.Reset();
                Discovery.Reset();
                Scheduler.Reset();
                History.Load();
                Cycle.Load(Store.State.cycle, GameApi.GetCurrentDay());

                // A missing spawn capability only logs an error; the load still completes, and
                // scanning and protection keep working.
                if (!GameApi.CanSpawnLocations)
                    Log.Error("Restauração indisponível nesta versão do jogo (SpawnLocation não encontrado). Varredura e proteção continuam ativas.");

                // Recovery needs the database, scheduler and history already set up. WorldReady is
                // set only after it, so Tick never runs the subsystems on a half-loaded world.
                RecoverInterruptedJobs();
                WorldReady = true;
                Log.Info("Mundo '" + GameApi.GetWorldName() + "' pronto. " + Cycle.Describe());
            }
            catch (Exception e)
            {
                Log.Exception("Falha ao carregar o mundo no Location Restorer", e);
                WorldReady = false;
                // A negative warmup delays the retry instead of retrying every frame: it must
                // climb from -60 past 10, about 70 seconds.
                _warmup = -60f;
            }
        }

        /// <summary>
        /// Each journal is either dropped, because its location is unknown, or recorded as failed
        /// and dropped, because its attempts reached MaxAttempts, or requeued as a recovery job.
        /// For example, with MaxAttempts 3, a journal at 3 attempts fails. When recovery is
        /// disabled, journals are only reported and left in place.
        /// </summary>
        private void RecoverInterruptedJobs()
        {
            List<JournalDto> journals = Engine.LoadJournals();
            if (journals.Count == 0) return;
            if (!Config.EnableRecoverySystem.Value)
            {
                Log.Warn(string.Format("{0} restauração(ões) interrompida(s) encontradas, mas o sistema de recuperação está desativado.", journals.Count));
                return;
            }
            foreach (JournalDto journal in journals)
            {
                LocationRecord record = Database.Get(journal.locationId);
                if (record == null)
                {
                    Log.Warn("Diário de recuperação para local inexistente descartado: " + journal.locationId);
                    Engine.DropJournal(journal.jobId);
                    continue;
                }
                if (journal.attempts >= Engine.MaxAttempts)
                {
                    History.Record(HistoryResult.Failed, record.Id, record.PrefabName, "Recuperação",
                        "Tentativas de recuperação esgotadas; verifique o local manualmente.", 0, 0, 0, null);
                    Engine.DropJournal(journal.jobId);
                    continue;
                }
                RestorationJob job = Engine.CreateRecoveryJob(record, journal);
                Scheduler.EnqueueRecovery(record, job);
                Log.Warn(string.Format("Retomando restauração interrompida de {0} (fase '{1}', tentativa {2}).", record.Id, journal.phase, job.Attempts));
            }
        }

        /// <summary>
        /// Only the scheduler reset and the saves are guarded. The cleanup after them runs even if
        /// saving throws, so the next world starts from empty subsystems.
        /// </summary>
        private void UnloadWorld()
        {
            Log.Info("Mundo descarregado: salvando estado do Location Restorer.");
            try
            {
                Scheduler.Reset();
                History.Flush();
                Store.SaveNow();
            }
            catch (Exception e)
            {
                Log.Exception("Salvar ao descarregar", e);
            }
            Store.Close();
            Cycle.Unload();
            Database.Clear();
            Banners.Reset();
            Engine.ClearJournals();
            History.Clear();
            WorldReady = false;
        }

        public void Shutdown()
        {
            // Unload saves world state only if a world was loaded; the UI is torn down in every
            // case.
            if (WorldReady) UnloadWorld();
            UI.Destroy();
            if (Current == this) Current = null;
        }

        /// <summary>Salvamento periódico do jogo: garante que o estado nosso acompanha o mundo.</summary>
        public void OnWorldSaved()
        {
            // Store first, then history, so both files follow the game save.
            if (!WorldReady) return;
            Store.SaveNow();
            History.Flush();
        }

        private void ExportState()
        {
            // The store may hold no state, for example after Close, and then there is nothing to
            // export into.
            if (Store.State == null) return;
            Database.Export(Store.State.locations);
            Banners.Export(Store.State.banners);
        }

        private void OnJobDeferred(RestorationJob job)
        {
            // Only automatic jobs notify, and only once per cycle id.
            if (!job.Plan.Automatic || job.Plan.CycleId == _delayNotifiedCycle) return;
            // A notice is sent only for deferrals whose message contains "Jogadores" in any letter
            // case; other deferral reasons stay silent.
            if (job.Message == null || job.Message.IndexOf("Jogadores", StringComparison.OrdinalIgnoreCase) < 0) return;
            _delayNotifiedCycle = job.Plan.CycleId;
            Notifications.SendDelayed();
        }

        // -------------------------------------------------------------- commands

        public string StatusText()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Valheim Location Restorer " + Plugin.PluginVersion);
            sb.AppendLine(Cycle.Describe());
            // The world count is taken before RefreshAllPlaced, and the generated count after it,
            // so it reflects the refreshed placement flags.
            int total = Database.Count;
            Database.RefreshAllPlaced();
            int placed = Database.All.Count(r => r.Placed);
            int eligible = Database.All.Count(r => r.Availability == LocationAvailability.Eligible);
            int protectedCount = Database.All.Count(r => r.Availability == LocationAvailability.Protected);
            int discovered = Discovery.DiscoveredCount;
            sb.AppendLine(string.Format("Locais: {0} no mundo, {1} gerados, {2} descobertos por jogadores, {3} livres, {4} protegidos por bandeira.",
                total, placed, discovered, eligible, protectedCount));
            sb.AppendLine(Config.OnlyDiscoveredLocations.Value
                ? string.Format("Lista e ciclo: só os {0} descobertos (chegar a {1:0} m de um local).", discovered, Config.DiscoveryDistance.Value)
                : string.Format("Lista e ciclo: todos os {0} gerados pelo jogo.", placed));
            sb.AppendLine(string.Format("Fila: {0} | em execução: {1} | bandeiras ativas: {2}", Scheduler.QueueCount, Scheduler.ActiveCount, Banners.Count)
                + (Banners.InitialScanComplete ? "" : " (primeira varredura em andamento)"));
            sb.Append("Restauração disponível: " + (GameApi.CanSpawnLocations ? "sim" : "NÃO (SpawnLocation ausente)"));
            return sb.ToString();
        }

        public string BannersText()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Tipos reconhecidos: " + string.Join(", ", Banners.BannerPrefabNames.ToArray()));
            sb.AppendLine(string.Format("Raio: {0:0} m | bandeiras registradas: {1}", Config.ProtectionRadius.Value, Banners.Count));
            // At most 40 banners are listed, to keep the chat reply bounded.
            foreach (BannerEntry banner in Banners.Banners.Take(40))
                sb.AppendLine(string.Format("  {0} em ({1:0}, {2:0}) desde o dia {3}", banner.Prefab, banner.Position.x, banner.Position.z, banner.FirstSeenDay)
                    + (banner.MissingScans > 0 ? string.Format(" [ausente em {0} varredura(s)]", banner.MissingScans) : ""));
            return sb.ToString();
        }

        /// <summary>Reavalia um local específico ou todos (varredura de bandeiras também).</summary>
        public string Rescan(string idOrAll)
        {
            // An empty argument or "all" rescans nothing directly. It schedules a banner rescan
            // and clears every Scanned flag so the scanner re-evaluates locations over later
            // ticks; a single id is scanned at once.
            if (string.IsNullOrEmpty(idOrAll) || idOrAll.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                Banners.RequestRescan();
                foreach (LocationRecord record in Database.All) record.Scanned = false;
                return "Nova varredura de bandeiras agendada; locais serão reavaliados.";
            }
            LocationRecord found = Database.Get(idOrAll);
            if (found == null) return "Local não encontrado: " + idOrAll;
            Scanner.Scan(found);
            return found.Id + ": " + found.Condition + ", " + found.Availability + " " + found.Reason;
        }
    }
}
