/*
 * Tests that run whole jobs end to end by starting a `Game` against a temporary directory, feeding
 * it text commands through `Do` and checking the console, message, panel or world-object output
 * that comes back. Each test builds its own `Game`, sometimes with config text, a preset directory
 * or extra location instances, and disposes it at the end. Typical flows wait for the world to
 * load, change the world with commands such as `destroy`, `damage`, `place` or `move`, and then
 * issue `vlr` commands or panel clicks. The resume test reuses one directory across three `Game`
 * instances so that state and journal files written by one run are read by the next.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using ValheimLocationRestorer;
using Xunit;

namespace Tests
{
    /// <summary>One test per job, through the mod as the plugin joins it.</summary>
    public class JobTests
    {
        /// <summary>
        /// Before any world wait, checks the written config file for its six sections and the
        /// default of showing only discovered locations. It also checks that a bare `vlr` prints
        /// usage and that `vlr status` reports the server still loading. Each of the five listed
        /// game methods must carry a patch owned by the plugin's GUID.
        /// </summary>
        [Fact]
        public void StartWritesSettingsAnswersTheCommandAndPatchesTheGame()
        {
            using Game game = new Game();
            string cfg = File.ReadAllText(Path.Combine(game.Dir, Plugin.PluginGuid + ".cfg"));
            foreach (string section in new[] { "General", "Restoration", "Location Categories", "Protection", "World Cycle", "Performance" })
                Assert.Contains("[" + section + "]", cfg);
            Assert.Contains("Only Discovered Locations = true", cfg);
            Assert.Contains("Uso: vlr status", game.Do("vlr"));
            Assert.Contains("Servidor ainda carregando", game.Do("vlr status"));
            foreach (var method in new[] { AccessTools.Method(typeof(ZNet), "OnNewConnection"), AccessTools.Method(typeof(ZNet), "Disconnect"),
                AccessTools.Method(typeof(ZNet), "Save"), AccessTools.Method(typeof(ZDOMan), "CreateNewZDO"), AccessTools.Method(typeof(EnvMan), "SkipToMorning") })
                Assert.Contains(Plugin.PluginGuid, Harmony.GetPatchInfo(method).Owners);
        }

        [Fact]
        public void WorldLoadReadsRulesAndSavedState()
        {
            // Both the category rules file and the saved world state must exist before the `Game`
            // is built on this directory, because they are read at world load.
            string dir = Directory.CreateTempSubdirectory("mod-test").FullName;
            File.WriteAllText(Path.Combine(dir, Plugin.PluginGuid + ".categories.txt"), "StoneTower*=Fortifications\n");
            string state = Path.Combine(dir, Plugin.PluginGuid, "worlds", "Teste_7");
            Directory.CreateDirectory(state);
            // The saved crypt entry is marked discovered and last restored on day 7, which the
            // later manual restore reports as its refusal reason.
            File.WriteAllText(Path.Combine(state, "state.json"), "{\"discoverySeeded\": true, \"locations\": [{\"id\": \"" + Game.Crypt +
                "\", \"discovered\": true, \"fingerprintVersion\": 1, \"baselineFingerprint\": 5, \"baselineCount\": 9, \"lastRestoredDay\": 7}]}");
            using Game game = new Game(dir: dir);
            string output = game.Do("wait 15", "vlr list");
            // The user rule `StoneTower*=Fortifications` overrides the ruin's category, and the
            // list shows the localized label.
            Assert.Contains(Game.Ruin + " | Fortificações", output);
            // The crypt appears with no walk-up because its saved `discovered` flag was loaded;
            // its row shows category, biome, position, distance and condition.
            Assert.Contains(Game.Crypt + " | Masmorras | Ocean | (60,140) | 113 m | Modificado", output);
            Assert.Contains("Restaurado no dia 7", game.Do("vlr restore " + Game.Crypt, "wait 1"));
            // After the restore attempt, a state file exists in the `Game`'s state directory.
            Assert.True(File.Exists(Path.Combine(game.StateDir, "state.json")));
        }

        /// <summary>
        /// Rescans the ruin after each world change so the reported condition follows the latest
        /// scan: Intact, then Modified after an object is destroyed, then Damaged after health is
        /// reduced. The altar is reported as excluded by name, and the house as not yet generated.
        /// </summary>
        [Fact]
        public void ScanFollowsTheWorld()
        {
            using Game game = new Game();
            game.Do("wait 15");
            Assert.Contains(": Intact, Eligible", game.Do("vlr rescan " + Game.Ruin));
            game.Do("destroy 102 52 1");
            Assert.Contains(": Modified, Eligible", game.Do("vlr rescan " + Game.Ruin));
            game.Do("damage 100 50 10 0.2");
            Assert.Contains(": Damaged, Eligible", game.Do("vlr rescan " + Game.Ruin));
            Assert.Contains(": Unknown, Excluded Local de boss/progressão (Eikthyrnir*)", game.Do("vlr rescan " + Game.Altar));
            Assert.Contains(": Unknown, NotGenerated Zona ainda não gerada", game.Do("vlr rescan " + Game.House));
        }

        /// <summary>
        /// A banner placed 40 m from the ruin protects it. After the banner is destroyed, it stays
        /// registered and keeps protecting for one scan in which it is missing. The second full
        /// scan without it drops it, and the ruin becomes eligible again.
        /// </summary>
        [Fact]
        public void BannerProtectsUntilMissingFromTwoScans()
        {
            using Game game = new Game();
            game.Do("place piece_banner01 100 90", "wait 15");
            Assert.Contains("Protected Bandeira a 40 m", game.Do("vlr rescan " + Game.Ruin));
            Assert.Contains("bandeiras registradas: 1", game.Do("vlr banners"));
            // `vlr rescan all` is followed by `wait 1` so the scheduled banner scan runs before
            // `vlr banners` is read.
            game.Do("destroy 100 90 1", "vlr rescan all", "wait 1");
            Assert.Contains("[ausente em 1 varredura(s)]", game.Do("vlr banners"));
            Assert.Contains("Protected Bandeira registrada a 40 m", game.Do("vlr rescan " + Game.Ruin));
            game.Do("vlr rescan all", "wait 1");
            Assert.Contains("bandeiras registradas: 0", game.Do("vlr banners"));
            Assert.Contains(": Intact, Eligible", game.Do("vlr rescan " + Game.Ruin));
        }

        [Fact]
        public void WalkingNearDiscovers()
        {
            using Game game = new Game();
            // The crypt stays out of the default list until the player walks near it, because by
            // default only discovered locations are listed.
            Assert.DoesNotContain(Game.Crypt, game.Do("wait 15", "vlr list"));
            string output = game.Do("move 60 110", "wait 2", "vlr list");
            Assert.Contains("Local descoberto: " + Game.Crypt, output);
            Assert.Contains(Game.Crypt + " | Masmorras", output);
        }

        /// <summary>
        /// Config snippet that shortens the world cycle to 2 days, so the warning, delay and
        /// restoration happen within a few waits.
        /// </summary>
        private const string ShortCycle = "[World Cycle]\nDays Between Restorations = 2\n";

        [Fact]
        public void CycleWarnsWaitsForSleepAndRestores()
        {
            using Game game = new Game(ShortCycle);
            // The warning message arrives during the first wait. The next wait reports the
            // restoration as postponed, and only `sleep` starts it.
            Assert.Matches(@"\[Mensagem\] .* / Atenção, guerreiros!", game.Do("wait 15"));
            Assert.Matches(@"\[Mensagem\] .* / A restauração foi adiada", game.Do("wait 10"));
            string output = game.Do("sleep", "wait 5");
            Assert.Contains("A restauração periódica do mundo começou", output);
            // Nothing was modified, so the cycle renews 0 locations and then announces cycle 2.
            Assert.Contains("Restauração concluída: 0 locais renovados.", output);
            Assert.Contains("Próximo ciclo 2", output);
        }

        [Fact]
        public void CycleRestoresAModifiedLocation()
        {
            using Game game = new Game(ShortCycle);
            // The player is moved to 2000,2000 so nobody stands at the ruin when the cycle runs.
            // The two destroys leave 3 stone walls within radius 10 of 100,50.
            game.Do("wait 15", "destroy 106 50 1", "destroy 102 52 1", "move 2000 2000");
            Assert.Equal(3, Game.Count("stone_wall", 100, 50, 10));
            string output = game.Do("wait 10", "sleep", "wait 10");
            Assert.Contains("Restauração concluída: 1 locais renovados.", output);
            // After the restore the ruin is back to 4 walls, and its one chest is present again.
            Assert.Equal(4, Game.Count("stone_wall", 100, 50, 10));
            Assert.Equal(1, Game.Count("chest", 100, 50, 10));
            Assert.Contains("ciclo 1: 1 restaurado(s), 0 ignorado(s), 0 adiado(s), 0 falha(s) de 1", game.Do("vlr history"));
        }

        /// <summary>
        /// In structural mode, the rebuild covers only Structures and Doors, so the 4th wall
        /// returns and the chest stays absent. An unforced second restore is refused because the
        /// minimum interval of 10 days has not passed since day 8. `force` skips that check, and
        /// the full restore brings the chest back.
        /// </summary>
        [Fact]
        public void ManualRestoreInAModeAndCooldownRefusal()
        {
            using Game game = new Game();
            game.Do("wait 15", "destroy 106 50 1", "destroy 102 52 1");
            Assert.Contains("na fila — B-Estrutural [Structures, Doors] exterior+interior", game.Do("vlr restore " + Game.Ruin + " structural"));
            Assert.Contains("concluída", game.Do("wait 5"));
            Assert.Equal(4, Game.Count("stone_wall", 100, 50, 10));
            Assert.Equal(0, Game.Count("chest", 100, 50, 10));
            Assert.Contains("não executada: Restaurado no dia 8; intervalo mínimo de 10 dia(s) (admin pode usar 'force')", game.Do("vlr restore " + Game.Ruin, "wait 2"));
            Assert.Contains("concluída", game.Do("vlr restore " + Game.Ruin + " force", "wait 5"));
            Assert.Equal(1, Game.Count("chest", 100, 50, 10));
        }

        [Fact]
        public void ConsoleListsPagesFiltersHistoryAndRescans()
        {
            // Builds 12 extra ruin instances at x = 300, 364, ... 1004 as JSON fragments, each
            // starting with a comma so they can be appended to a list; doubled braces are literal
            // braces in the interpolated string.
            string extra = string.Concat(Enumerable.Range(0, 12).Select(i => $", {{ \"location\": \"StoneTowerRuins03\", \"x\": {300 + 64 * i}, \"z\": 0, \"placed\": true }}"));
            using Game game = new Game("[Restoration]\nOnly Discovered Locations = false\n", extraInstances: extra);
            game.Do("wait 15");
            Assert.Contains("Lista e ciclo: todos os 15 gerados pelo jogo.", game.Do("vlr status"));
            // With 15 entries the list spans 2 pages. The category filter `Dungeons` leaves 1,
            // `eligible` leaves 14, and the name fragment `Eikth` matches only the altar.
            Assert.Contains("página 1/2 (15 no filtro)", game.Do("vlr list"));
            string second = game.Do("vlr list all 2");
            Assert.Contains("página 2/2 (15 no filtro)", second);
            Assert.Contains("StoneTowerRuins03@16,0", second);
            string crypts = game.Do("vlr list Dungeons");
            Assert.Contains("(1 no filtro)", crypts);
            Assert.Contains(Game.Crypt, crypts);
            Assert.Contains("(14 no filtro)", game.Do("vlr list eligible"));
            Assert.Contains("(1 no filtro)", game.Do("vlr list Eikth"));
            // `vlr rescan` with no target only schedules a banner scan. `Custom` mode reports
            // class names it does not recognize.
            Assert.Contains("Nova varredura de bandeiras agendada", game.Do("vlr rescan"));
            Assert.Contains("Histórico — página 1/1", game.Do("vlr history"));
            Assert.Contains("Classes desconhecidas: janelas", game.Do("vlr restore " + Game.Ruin + " Custom janelas"));
        }

        /// <summary>
        /// Opens the panel with F8 and reads its text rendering. The modified ruin's row shows
        /// condition, status, and `Ver`/`Restaurar` buttons. Clicking `Restaurar` and then
        /// `Confirmar` queues a full restore, the panel shows that the request was sent, and after
        /// the wait the chest is back.
        /// </summary>
        [Fact]
        public void PanelOpensAndQueuesARowsRestore()
        {
            using Game game = new Game();
            game.Do("wait 15", "destroy 102 52 1", "wait 1");
            string screen = game.Do("key F8", "screen");
            Assert.Contains("| [Locais]  [Histórico]  [Atualizar]  [Fechar]", screen);
            Assert.Contains("StoneTowerRuins03  Ocean  100, 50  41 m  Modificado  Livre  [Ver]  [Restaurar]", screen);
            Assert.Contains("Restauração de StoneTowerRuins03 (" + Game.Ruin + ") na fila", game.Do("click Restaurar", "click Confirmar"));
            Assert.Contains("Pedido enviado ao servidor. StoneTowerRuins03 — Completa", game.Do("screen"));
            Assert.Contains("concluída", game.Do("wait 5"));
            Assert.Equal(1, Game.Count("chest", 100, 50, 10));
        }

        [Fact]
        public void InterruptedJobResumesOnTheNextLoad()
        {
            // Not a `using` declaration, because the first run must be disposed partway through
            // the test to cut the job off.
            Game game = new Game();
            game.Do("wait 15", "destroy 106 50 1", "vlr restore " + Game.Ruin);
            string journal = Path.Combine(game.StateDir, "journal.json");
            // Steps the engine 0.05 s at a time for at most 40 frames, until the journal shows the
            // job has reached its `Remove` phase. Disposing at that point leaves an unfinished job
            // on disk.
            for (int i = 0; i < 40 && !(File.Exists(journal) && File.ReadAllText(journal).Contains("Remove")); i++) UnityEngine.Engine.Frame(0.05f);
            game.Dispose();
            // A new `Game` on the same directory reads that journal and resumes the job as attempt
            // 1.
            Game again = new Game(dir: game.Dir);
            string output = again.Do("move 100 50", "wait 20", "vlr history");
            Assert.Contains("Retomando restauração interrompida de " + Game.Ruin + " (fase 'Remove', tentativa 1)", output);
            // While the player stands at the ruin, the resumed job has not finished within 20 s.
            // After the player moves away and 65 s pass, history records a recovery entry, the 4th
            // wall is back, and the journal no longer names the ruin.
            Assert.DoesNotContain("(recuperação)", output);
            Assert.Contains("(recuperação)", again.Do("move 140 60", "wait 65", "vlr history"));
            Assert.Equal(4, Game.Count("stone_wall", 100, 50, 10));
            Assert.DoesNotContain(Game.Ruin, File.ReadAllText(journal));
            again.Dispose();
            using Game third = new Game(dir: game.Dir);
            // A third load finds nothing to resume, since the journal was cleared.
            Assert.DoesNotContain("Retomando", third.Do("wait 15"));
            Assert.DoesNotContain(Game.Ruin, File.ReadAllText(journal));
        }

        /// <summary>
        /// The modded admin client `Bjorn` gets notices through the `VLR_Notify` call, while the
        /// plain client `Sigrid` gets `ShowMessage`. Once Bjorn leaves, the delay notice reaches
        /// only Sigrid.
        /// </summary>
        [Fact]
        public void ClientsGetNoticesTheirWay()
        {
            using Game game = new Game(ShortCycle);
            game.Do("connect Bjorn modded admin", "connect Sigrid");
            string warning = game.Do("wait 15");
            Assert.Matches(@"\[Bjorn\] VLR_Notify: .* / Atenção, guerreiros!", warning);
            Assert.Matches(@"\[Sigrid\] ShowMessage: .* / Atenção, guerreiros!", warning);
            string delayed = game.Do("leave Bjorn", "wait 10");
            Assert.Matches(@"\[Sigrid\] ShowMessage: .* / A restauração foi adiada", delayed);
            Assert.DoesNotContain("[Bjorn]", delayed);
        }

        /// <summary>
        /// The English setting switches panel tab labels and row status words.
        /// </summary>
        [Fact]
        public void EnglishSwitchesThePanel()
        {
            using Game game = new Game("[General]\nLanguage = English\n");
            string screen = game.Do("wait 15", "key F8", "screen");
            Assert.Contains("[Locations]  [History]  [Refresh]  [Close]", screen);
            Assert.Contains("Intact  Free", screen);
        }
    }
}
