/*
 * The host's part, as the game and BepInEx would do it: set the config folder, build the stand-in
 * world from a file or its last save in that folder, start the mod through the loader, and run
 * frames while reading lines from standard input. A line is a host action (what players and the
 * server do) or else a line for the game's console, where the mod's "vlr" command answers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using ValheimLocationRestorer;
using ValheimLocationRestorer.Network;

namespace Example
{
    public static class Host
    {
        public static void Start(string worldPath, string configPath)
        {
            Paths.ConfigPath = configPath;
            GameHost.Load(worldPath, configPath);
            Loader.Start(typeof(Plugin));
        }

        private static float F(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        /// <summary>Carries out one line; false once the game has closed.</summary>
        public static bool Do(string line)
        {
            string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || w[0].StartsWith("#")) return true;
            switch (w[0].ToLowerInvariant())
            {
                case "wait": GameHost.Run(F(w[1])); break;
                case "sleep": GameHost.Sleep(); break;
                case "move": GameHost.Move(F(w[1]), F(w[2])); break;
                case "place": GameHost.Place(w[1], F(w[2]), F(w[3])); break;
                case "destroy": Say(GameHost.Destroy(F(w[1]), F(w[2]), F(w[3])) + " objeto(s) quebrado(s)."); break;
                case "damage": Say(GameHost.Damage(F(w[1]), F(w[2]), F(w[3]), F(w[4])) + " peça(s) desgastada(s)."); break;
                case "connect":
                    ZNetPeer peer = GameHost.Connect(w[1], w.Contains("admin"));
                    // A client with the mod announces itself, as its NetworkManager does.
                    if (w.Contains("modded")) peer.m_rpc.Receive(NetworkManager.RpcHello, new ZPackage());
                    break;
                case "leave": GameHost.Leave(w[1]); break;
                case "key":
                    Engine.Press((KeyCode)Enum.Parse(typeof(KeyCode), w[1], true));
                    Engine.Frame(0.05f);
                    break;
                case "click": Click(w); break;
                case "screen": Screen(); break;
                case "save": ZNet.instance.Save(false); break;
                case "quit": GameHost.Quit(); return false;
                default: Console.instance.TryRunCommand(line.Trim()); break;
            }
            return true;
        }

        private static void Say(string text) => System.Console.Out.WriteLine("[Jogo] " + text);

        /// <summary>A text's place on screen: a button's label stands where its button does.</summary>
        private static Vector2 Place(Component c)
        {
            Transform t = c.transform.parent != null && c.transform.parent.GetComponent<Button>() != null ? c.transform.parent : c.transform;
            return ((RectTransform)t).anchoredPosition;
        }

        /// <summary>The visible texts of the open panel, top to bottom, left to right.</summary>
        private static List<Text> Visible() => Jotunn.Managers.GUIManager.CustomGUIFront.GetComponentsInChildren<Text>()
            .Where(t => t.gameObject.activeInHierarchy && !string.IsNullOrEmpty(t.text))
            .OrderByDescending(t => Place(t).y).ThenBy(t => Place(t).x).ToList();

        private static void Screen()
        {
            foreach (var row in Visible().GroupBy(t => Place(t).y))
                System.Console.Out.WriteLine("| " + string.Join("  ", row.Select(t => t.transform.parent.GetComponent<Button>() != null ? "[" + t.text + "]" : t.text)));
        }

        private static void Click(string[] w)
        {
            bool numbered = w.Length > 2 && int.TryParse(w[w.Length - 1], out _);
            int n = numbered ? int.Parse(w[w.Length - 1]) : 1;
            string label = string.Join(" ", w.Skip(1).Take(w.Length - (numbered ? 2 : 1)));
            Button button = Visible().Select(t => t.transform.parent.GetComponent<Button>())
                .Where(b => b != null && b.GetComponentInChildren<Text>().text == label).Skip(n - 1).FirstOrDefault();
            if (button == null) Say("Botão não encontrado: " + label);
            else if (!button.interactable) Say("Botão inativo: " + label);
            else button.onClick.Invoke();
        }
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                System.Console.Error.WriteLine("Uso: Example <mundo.json> [pasta de configuração]");
                return 2;
            }
            Host.Start(args[0], args.Length > 1 ? args[1] : Path.Combine(Directory.GetCurrentDirectory(), "config"));
            string line;
            while ((line = System.Console.In.ReadLine()) != null)
            {
                System.Console.Out.WriteLine("> " + line);
                if (!Host.Do(line)) return 0;
            }
            GameHost.Quit();
            return 0;
        }
    }
}
