/*
 * The console command "vlr". Each subcommand sends one request through the NetworkManager, so it
 * works alike on the host and on a client with the mod; the server's answer comes back as console
 * text. Arguments are read loosely: a number is a page, a known name a category, mode or region.
 */
using System;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ValheimLocationRestorer.Core;
using ValheimLocationRestorer.Logic;
using ValheimLocationRestorer.Restoration;

namespace ValheimLocationRestorer.Commands
{
    internal sealed class RestorerCommand : ConsoleCommand
    {
        /// <summary>
        /// Printed for an unknown or missing subcommand and for "restore" without an id.
        /// </summary>
        private const string Usage =
            "Uso: vlr status | banners | list [categoria|all] [página] [eligible] [texto] | history [página] | " +
            "rescan [id|all] | restore <id> [Complete|Structural|Dungeon|Custom] [classes] [exterior|interior] [force]";

        public override string Name => "vlr";
        public override string Help => "Locais do mundo: estado, lista, histórico, varredura e restauração.";

        public static void Register()
        {
            CommandManager.Instance.AddConsoleCommand(new RestorerCommand());
        }

        public override void Run(string[] args)
        {
            // Before the mod has started there is no context or network, so the command only
            // reports that and sends nothing.
            Network.NetworkManager network = ModContext.Current?.Network;
            if (network == null)
            {
                GameApi.PrintConsole("[VLR] Mod não iniciado.");
                return;
            }
            // With no arguments the switch sees an empty string and falls to the usage text;
            // subcommand names match in any letter case.
            switch (args.Length > 0 ? args[0].ToLowerInvariant() : string.Empty)
            {
                case "status": network.RequestStatus(); break;
                case "banners": network.RequestBanners(); break;
                case "list": List(network, args); break;
                // A console page counts from 1 and is sent from 0, so "history 3" asks for page 2;
                // a missing or non-numeric argument asks for the first page.
                case "history": network.RequestHistory(args.Length > 1 && int.TryParse(args[1], out int page) ? page - 1 : 0); break;
                // "rescan" with no argument rescans everything.
                case "rescan": network.RequestRescan(args.Length > 1 ? args[1] : "all"); break;
                case "restore": Restore(network, args); break;
                default: GameApi.PrintConsole(Usage); break;
            }
        }

        /// <summary>Enum.TryParse takes numbers too, so only a defined name counts.</summary>
        private static bool TryName<T>(string text, out T value) where T : struct, Enum
        {
            // Numbers and negatives are rejected before IsDefined, so "2" is never read as a
            // category or mode, while "ruins" gives Ruins.
            return Enum.TryParse(text, true, out value) && !char.IsDigit(text[0]) && text[0] != '-' && Enum.IsDefined(typeof(T), value);
        }

        /// <summary>Pages are shown from 1 and sent from 0; distances are measured from the local player, as in the panel.</summary>
        private static void List(Network.NetworkManager network, string[] args)
        {
            // Category -1 means every category, so "all" can reset an earlier category word.
            int category = -1, page = 0;
            bool eligible = false;
            string search = string.Empty;
            for (int i = 1; i < args.Length; i++)
            {
                // Numbers are tested first and a later number replaces an earlier one, so "list 2
                // 5" asks for page 4; words matching no keyword or category join the search text,
                // so "list stone house" searches "stone house".
                if (int.TryParse(args[i], out int number)) page = number - 1;
                else if (args[i].Equals("all", StringComparison.OrdinalIgnoreCase)) category = -1;
                else if (args[i].Equals("eligible", StringComparison.OrdinalIgnoreCase)) eligible = true;
                else if (TryName(args[i], out LocationCategory named)) category = (int)named;
                else search = (search + " " + args[i]).Trim();
            }
            // Without a local player the distances are measured from the world origin.
            Vector3 position = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            network.RequestList(category, page, position, eligible, search);
        }

        private static void Restore(Network.NetworkManager network, string[] args)
        {
            if (args.Length < 2)
            {
                GameApi.PrintConsole(Usage);
                return;
            }
            RestorationMode mode = RestorationMode.Complete;
            ElementClass classes = ElementClass.All;
            // Each region word clears the other flag, so giving both "exterior" and "interior"
            // leaves neither region selected.
            bool exterior = true, interior = true, force = false;
            for (int i = 2; i < args.Length; i++)
            {
                string arg = args[i].ToLowerInvariant();
                if (arg == "force") force = true;
                else if (arg == "exterior") interior = false;
                else if (arg == "interior") exterior = false;
                else if (TryName(args[i], out RestorationMode named)) mode = named;
                else
                {
                    // Any other word is read as classes; a later class argument replaces the
                    // earlier one, and an unknown class stops the command before any request is
                    // sent.
                    classes = ElementClassNames.Parse(args[i], out string error);
                    if (error != null)
                    {
                        GameApi.PrintConsole("[VLR] Classes desconhecidas: " + error);
                        return;
                    }
                }
            }
            // The id in args[1] is sent as typed.
            network.RequestRestore(args[1], mode, classes, exterior, interior, force);
        }
    }
}
