using System;
using System.IO;
using System.Linq;
using BepInEx;
using Example;
using UnityEngine;
using ValheimLocationRestorer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Starts the mod as the example host does, on a small world, and captures what a user sees.
    /// Objects: the ruin at (100,50) near the player at (140,60), a crypt (60,140) beyond the map's
    /// explored area, a boss altar, and a house whose zone is not generated.
    /// </summary>
    internal sealed class Game : IDisposable
    {
        public const string Ruin = "StoneTowerRuins03@2,1", Crypt = "Crypt2@1,2", Altar = "Eikthyrnir@-1,-1", House = "WoodHouse3@14,14";

        public const string World = @"{ ""name"": ""Teste"", ""uid"": 7, ""dayLength"": 20, ""startDay"": 8,
  ""prefabs"": [
    { ""name"": ""stone_wall"", ""components"": { ""WearNTear"": { ""m_health"": 1000 } } },
    { ""name"": ""dungeon_wall"", ""components"": { ""WearNTear"": { ""m_health"": 1000 } } },
    { ""name"": ""chest"", ""components"": { ""Container"": {} } },
    { ""name"": ""altar"", ""components"": { ""OfferingBowl"": {} } },
    { ""name"": ""piece_banner01"", ""components"": { ""Piece"": { ""m_name"": ""$piece_banner01"" }, ""WearNTear"": {} } } ],
  ""locations"": [
    { ""name"": ""StoneTowerRuins03"", ""exteriorRadius"": 16, ""objects"": [ { ""prefab"": ""stone_wall"", ""x"": 6 },
      { ""prefab"": ""stone_wall"", ""x"": -6 }, { ""prefab"": ""stone_wall"", ""z"": 6 }, { ""prefab"": ""stone_wall"", ""z"": -6 },
      { ""prefab"": ""chest"", ""x"": 2, ""z"": 2 } ] },
    { ""name"": ""Crypt2"", ""exteriorRadius"": 12, ""interior"": true, ""rooms"": [ ""Room1"" ], ""objects"": [
      { ""prefab"": ""stone_wall"", ""z"": 3 }, { ""prefab"": ""dungeon_wall"", ""y"": 5000 }, { ""prefab"": ""chest"", ""y"": 5000, ""z"": 3 } ] },
    { ""name"": ""Eikthyrnir"", ""objects"": [ { ""prefab"": ""altar"" } ] },
    { ""name"": ""WoodHouse3"", ""objects"": [ { ""prefab"": ""chest"" } ] } ],
  ""instances"": [
    { ""location"": ""StoneTowerRuins03"", ""x"": 100, ""z"": 50, ""seed"": 11, ""placed"": true },
    { ""location"": ""Crypt2"", ""x"": 60, ""z"": 140, ""seed"": 3, ""placed"": true },
    { ""location"": ""Eikthyrnir"", ""x"": -60, ""z"": -40, ""placed"": true },
    { ""location"": ""WoodHouse3"", ""x"": 900, ""z"": 900 } EXTRA ],
  ""player"": { ""name"": ""Ragnar"", ""x"": 140, ""z"": 60 },
  ""hammer"": [ ""piece_banner01"" ] }";

        public readonly string Dir;
        private readonly StringWriter _out = new StringWriter();
        private readonly TextWriter _old = System.Console.Out;

        /// <summary>settings: lines of the .cfg file written before the start, "[Section]" lines included.</summary>
        public Game(string settings = null, string dir = null, string extraInstances = "")
        {
            Dir = dir ?? Directory.CreateTempSubdirectory("mod-test").FullName;
            if (settings != null) File.WriteAllText(Path.Combine(Dir, Plugin.PluginGuid + ".cfg"), settings);
            File.WriteAllText(Path.Combine(Dir, "world.json"), World.Replace("EXTRA", extraInstances));
            System.Console.SetOut(_out);
            Host.Start(Path.Combine(Dir, "world.json"), Dir);
        }

        public string StateDir => Path.Combine(Dir, Plugin.PluginGuid, "worlds", "Teste_7");

        /// <summary>Runs the lines as the example does and returns what they printed.</summary>
        public string Do(params string[] lines)
        {
            int start = _out.GetStringBuilder().Length;
            foreach (string line in lines) Host.Do(line);
            return _out.ToString().Substring(start);
        }

        public string Output => _out.ToString();

        /// <summary>Live objects of a prefab within radius of (x, z), interiors included.</summary>
        public static int Count(string prefab, float x, float z, float radius) => ZDOMan.instance.All.Count(o =>
            o.GetPrefab() == prefab.GetStableHashCode() && (o.GetPosition().x - x) * (o.GetPosition().x - x) + (o.GetPosition().z - z) * (o.GetPosition().z - z) <= radius * radius);

        public void Dispose()
        {
            if (ZNet.instance) GameHost.Quit();
            System.Console.SetOut(_old);
        }
    }
}
