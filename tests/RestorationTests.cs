/*
 * End-to-end tests of how the restore scheduler orders, defers and retries jobs, and of why the
 * engine refuses, skips or defers a request. Each test starts its own `Game`, changes the world
 * with commands and reads the console text and object counts that result. Several tests move the
 * player far away first so that a player standing at the location does not defer the job.
 */
using Xunit;

namespace Tests
{
    /// <summary>The scheduler's and the engine's rules, through the mod as it runs.</summary>
    public class RestorationTests
    {
        /// <summary>
        /// Config for a 2-day cycle that covers every generated location, not only discovered ones.
        /// </summary>
        private const string Cycle = "[World Cycle]\nDays Between Restorations = 2\n[Restoration]\nOnly Discovered Locations = false\n";

        [Fact]
        public void ManualRequestOvertakesAPendingAutomaticOne()
        {
            using Game game = new Game(Cycle + "[Performance]\nSeconds Between Automatic Restorations = 600\n");
            game.Do("wait 15", "destroy 102 52 1", "damage 60 143 1 0.1", "move 2000 2000", "wait 10", "sleep", "wait 10");
            string output = game.Do("vlr restore " + Game.Ruin, "vlr restore " + Game.Crypt, "wait 10");
            Assert.Contains("pedido manual passou à frente da fila automática", output);
            // The cycle summary counts 2 locations and reports 1 restored, matching the ruin that
            // the manual request put first.
            Assert.Contains("ciclo 1: 1 restaurado(s), 0 ignorado(s), 0 adiado(s), 0 falha(s) de 2", output);
            Assert.Contains("StoneTowerRuins03 (" + Game.Ruin + ") concluída", output);
        }

        [Fact]
        public void DeferralCountsInTheCycleAndTheRetryRestoresLater()
        {
            using Game game = new Game(Cycle);
            // The player stays near the start, and the cycle records both locations as deferred,
            // not failed. After the player moves away, the retry within 65 s restores the ruin as
            // an automatic full job.
            game.Do("wait 15", "destroy 102 52 1", "wait 10");
            string cycle = game.Do("sleep", "wait 10");
            Assert.Contains("Restauração concluída: 0 locais renovados.", cycle);
            Assert.Contains("ciclo 1: 0 restaurado(s), 0 ignorado(s), 2 adiado(s), 0 falha(s) de 2", cycle);
            game.Do("move 2000 2000", "wait 65");
            Assert.Equal(1, Game.Count("chest", 100, 50, 10));
            Assert.Contains("Success A-Completa [All] exterior (automática) StoneTowerRuins03", game.Do("vlr history"));
        }

        [Fact]
        public void EngineSkipsAndDefersWithItsReasons()
        {
            using Game game = new Game();
            game.Do("wait 15");
            // Each request is answered with its own reason. An excluded name or an ungenerated
            // zone is not run; a ruin without a dungeon interior or an unknown id is refused up
            // front. A player on the spot defers the job, a second manual request for the same
            // location is refused while one is pending, and a placed player wall blocks the crypt.
            Assert.Contains("não executada: Excluído permanentemente: Local de boss/progressão (Eikthyrnir*)", game.Do("vlr restore " + Game.Altar, "wait 1"));
            Assert.Contains("não executada: Zona não gerada.", game.Do("vlr restore " + Game.House, "wait 1"));
            Assert.Contains("recusada: O local não possui interior de masmorra.", game.Do("vlr restore " + Game.Ruin + " Dungeon"));
            Assert.Contains("recusada: Local não encontrado.", game.Do("vlr restore Nada@0,0"));
            Assert.Contains("adiada (será tentada de novo automaticamente): Jogadores no local.", game.Do("move 110 50", "vlr restore " + Game.Ruin, "wait 1"));
            Assert.Contains("recusada: Já existe uma restauração manual pendente para este local.", game.Do("vlr restore " + Game.Ruin));
            Assert.Contains("não executada: Contém construções/objetos de jogadores", game.Do("place stone_wall 62 140", "vlr restore " + Game.Crypt, "wait 1"));
        }

        [Fact]
        public void RestorationAvoidsDuplicatesAndRecreatesTheInterior()
        {
            using Game game = new Game("[Safety]\nProtect Player Buildings = false\n");
            game.Do("wait 15", "destroy 106 50 1", "place stone_wall 106 50", "move 1000 1000");
            string output = game.Do("vlr restore " + Game.Ruin, "wait 5");
            // The placed wall sits where the destroyed one stood, so it counts as a duplicate and
            // is not created again, leaving exactly 1 wall there. The crypt restore removes 3
            // interior objects and recreates 3.
            Assert.Contains("1 duplicata(s) evitada(s)", output);
            Assert.Equal(1, Game.Count("stone_wall", 106, 50, 1));
            Assert.Contains("concluída: Restaurado: -3 objetos antigos, +3 recriados", game.Do("vlr restore " + Game.Crypt, "wait 5"));
            Assert.Equal(1, Game.Count("dungeon_wall", 60, 140, 1));
        }
    }
}
