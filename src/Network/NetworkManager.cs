/*
 * Carries this mod's requests, replies and notifications between clients and the server over the
 * game's per-peer RPC channel. A client announces itself once with a hello, then sends packages
 * that start with an int request type followed by fields that the server reads back in the same
 * order. The server checks each request against admin status and configuration flags, then answers
 * with a typed response package. On a listen host no connection is used: the written request
 * package is rewound and handled directly, and replies addressed to a null peer go straight into
 * the client-side response handler. Responses raise events and may also be printed to the console.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace ValheimLocationRestorer.Network
{
    internal sealed class NetworkManager
    {
        /// <summary>
        /// These names must match on both sides, since the handlers are registered and invoked by
        /// these exact strings.
        /// </summary>
        public const string RpcHello = "VLR_Hello";
        public const string RpcRequest = "VLR_Request";
        public const string RpcResponse = "VLR_Response";
        public const string RpcNotify = "VLR_Notify";

        /// <summary>
        /// Rows per page for both the location list and the history, used when the server slices
        /// and clamps pages.
        /// </summary>
        public const int PageSize = 12;

        private readonly Configuration.ConfigurationManager _config;
        /// <summary>
        /// Uids of peers that sent a hello. BroadcastNotification uses them to choose the mod RPC
        /// over the game's center message; entries are removed on disconnect and cleared when
        /// ZNet.instance is gone.
        /// </summary>
        private readonly HashSet<long> _moddedPeers = new HashSet<long>();
        /// <summary>
        /// Client-side flag so Tick sends the hello once per connection; reset by OnNewConnection
        /// and whenever ZNet.instance is null.
        /// </summary>
        private bool _helloSent;

        public event Action<LocationPage> LocationPageReceived;
        public event Action<HistoryPage> HistoryPageReceived;
        public event Action<string> TextReceived;

        public NetworkManager(Configuration.ConfigurationManager config)
        {
            _config = config;
        }

        public void OnNewConnection(ZNetPeer peer)
        {
            if (peer?.m_rpc == null || ZNet.instance == null) return;

            // The server side listens for hello and requests, and the client side listens for
            // responses and notifications, so each RPC is registered only where it is handled.
            if (ZNet.instance.IsServer())
            {
                // The hello package content is ignored; the peer comes from the closure.
                peer.m_rpc.Register<ZPackage>(RpcHello, (_, __) => OnHello(peer));
                // The requester is resolved on each call, so admin status is checked again for
                // every request.
                peer.m_rpc.Register<ZPackage>(RpcRequest, (_, pkg) => OnRequest(ResolveRemote(peer), pkg));
            }
            else
            {
                peer.m_rpc.Register<ZPackage>(RpcResponse, (_, pkg) => OnResponse(pkg));
                peer.m_rpc.Register<string>(RpcNotify, (_, text) => ShowNotification(text));
                // A new connection clears the flag so that Tick announces again to the new server.
                _helloSent = false;
            }
        }

        public void OnDisconnect(ZNetPeer peer)
        {
            if (peer != null) _moddedPeers.Remove(peer.m_uid);
        }

        /// <summary>O cliente anuncia-se ao servidor quando a conexão está pronta.</summary>
        public void Tick()
        {
            // Leaving the session resets both the hello flag and the modded-peer set, so the next
            // session starts clean.
            if (ZNet.instance == null) { _helloSent = false; _moddedPeers.Clear(); return; }
            if (_helloSent || ZNet.instance.IsServer()) return;

            // Tick keeps retrying on each call until a server RPC exists; only then is the hello
            // sent and the flag set.
            var rpc = ZNet.instance.GetServerRPC();
            if (rpc == null) return;

            rpc.Invoke(RpcHello, new ZPackage());
            _helloSent = true;
        }

        /// <summary>
        /// Falls back to the uid as text when the player name is empty, so log lines and messages
        /// always carry some name.
        /// </summary>
        private static Requester ResolveRemote(ZNetPeer peer)
        {
            return new Requester
            {
                Peer = peer,
                PeerId = peer.m_uid,
                Name = string.IsNullOrEmpty(peer.m_playerName) ? peer.m_uid.ToString() : peer.m_playerName,
                Admin = Core.GameApi.IsPeerAdmin(peer)
            };
        }

        /// <summary>
        /// The local host is always treated as admin. A null Peer is what later sends its replies
        /// through the local path in SendResponse.
        /// </summary>
        private static Requester LocalHost()
        {
            return new Requester { Peer = null, PeerId = Core.GameApi.GetLocalPeerId(), Name = Core.GameApi.LocalPlayerName(), Admin = true };
        }

        // ---- cliente → servidor -------------------------------------------

        private void SendRequest(ZPackage pkg)
        {
            if (ZNet.instance == null) { Core.GameApi.PrintConsole(Core.Texts.Get("not.connected")); return; }

            // On a host the package was just written, so its read position is at the end;
            // SetPos(0) rewinds it so OnRequest reads the type field first.
            if (ZNet.instance.IsServer())
            {
                pkg.SetPos(0);
                OnRequest(LocalHost(), pkg);
                return;
            }

            var rpc = ZNet.instance.GetServerRPC();
            if (rpc == null) { Core.GameApi.PrintConsole(Core.Texts.Get("not.connected")); return; }

            rpc.Invoke(RpcRequest, pkg);
        }

        /// <summary>
        /// Every request begins with the int request type, which OnRequest reads before any other
        /// field.
        /// </summary>
        private static ZPackage NewRequest(RequestType type)
        {
            var pkg = new ZPackage();
            pkg.Write((int)type);
            return pkg;
        }

        public void RequestStatus() { SendRequest(NewRequest(RequestType.Status)); }
        public void RequestBanners() { SendRequest(NewRequest(RequestType.Banners)); }

        /// <summary>
        /// The write order here (category, page, reference, onlyEligible, search) must match the
        /// read order in HandleList. A negative category means all categories, and a null search is
        /// sent as empty, which turns the text filter off.
        /// </summary>
        public void RequestList(int category, int page, Vector3 reference, bool onlyEligible, string search)
        {
            var pkg = NewRequest(RequestType.List);
            pkg.Write(category);
            pkg.Write(page);
            pkg.Write(reference);
            pkg.Write(onlyEligible);
            pkg.Write(search ?? string.Empty);
            SendRequest(pkg);
        }

        /// <summary>
        /// The field order must match the reads in HandleRestore.
        /// </summary>
        public void RequestRestore(string locationId, Restoration.RestorationMode mode, Logic.ElementClass classes, bool exterior, bool interior, bool force)
        {
            var pkg = NewRequest(RequestType.Restore);
            pkg.Write(locationId ?? string.Empty);
            pkg.Write((int)mode);
            pkg.Write((int)classes);
            pkg.Write(exterior);
            pkg.Write(interior);
            pkg.Write(force);
            SendRequest(pkg);
        }

        public void RequestHistory(int page)
        {
            var pkg = NewRequest(RequestType.History);
            pkg.Write(page);
            SendRequest(pkg);
        }

        public void RequestRescan(string locationIdOrAll)
        {
            var pkg = NewRequest(RequestType.Rescan);
            // A null argument is sent as "all".
            pkg.Write(locationIdOrAll ?? "all");
            SendRequest(pkg);
        }

        // ---- servidor -----------------------------------------------------

        private void OnHello(ZNetPeer peer)
        {
            // Ignores a hello that reaches a process that is not the server.
            if (!Core.GameApi.IsServer) return;
            _moddedPeers.Add(peer.m_uid);
            Core.Log.Debug("Cliente com o mod conectado: " + peer.m_uid);
        }

        private void OnRequest(Requester from, ZPackage pkg)
        {
            if (!Core.GameApi.IsServer) return;
            var ctx = ModContext.Current;
            try
            {
                var type = (RequestType)pkg.ReadInt();

                // The type is read before this check, but the rest of the package is left unread
                // when the world is not ready.
                if (ctx == null || !ctx.WorldReady)
                {
                    SendText(from, "Servidor ainda carregando o Valheim Location Restorer. Tente novamente em instantes.");
                    return;
                }

                // A non-admin is permitted only when the server does not validate permissions.
                // Status ignores this check, and Rescan and Restore always require admin whatever
                // this value is.
                bool permitted = from.Admin || !_config.ValidateServerPermissions.Value;

                switch (type)
                {
                    case RequestType.Status:
                        SendText(from, ctx.StatusText());
                        break;

                    case RequestType.List:
                        if (!CheckRead(from, permitted)) return;
                        HandleList(from, pkg, ctx);
                        break;

                    case RequestType.History:
                        if (!CheckRead(from, permitted)) return;
                        HandleHistory(from, pkg.ReadInt(), ctx);
                        break;

                    case RequestType.Banners:
                        if (!CheckRead(from, permitted)) return;
                        SendText(from, ctx.BannersText());
                        break;

                    case RequestType.Rescan:
                        if (!from.Admin) { Refuse(from, type); return; }
                        SendText(from, ctx.Rescan(pkg.ReadString()));
                        break;

                    case RequestType.Restore:
                        if (!from.Admin) { Refuse(from, type); return; }
                        HandleRestore(from, pkg, ctx);
                        break;

                    default:
                        SendText(from, "Pedido desconhecido.");
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from a malformed package, is logged, and its
                // message is sent back to the requester instead of being thrown.
                Core.Log.Exception("Pedido de " + from.Name, ex);
                SendText(from, "Erro ao processar o pedido: " + ex.Message);
            }
        }

        private void Refuse(Requester from, RequestType type)
        {
            Core.Log.Warn($"Pedido '{type}' recusado: {from.Name} ({from.PeerId}) não está no adminlist do servidor.");
            SendText(from, Core.Texts.Get("no.permission"));
        }

        /// <summary>Leitura da lista/histórico exige estado partilhado (ou admin) e permissão.</summary>
        private bool CheckRead(Requester from, bool permitted)
        {
            // When state is not synchronized, non-admins are refused whatever permitted says.
            // Admins pass this check, and permitted is always true for them.
            if (!_config.SynchronizeRestorationState.Value && !from.Admin)
            {
                SendText(from, "O servidor não compartilha o estado de restauração (Synchronize Restoration State = false).");
                return false;
            }
            if (!permitted) { SendText(from, Core.Texts.Get("no.permission")); return false; }
            return true;
        }

        private void HandleList(Requester from, ZPackage pkg, ModContext ctx)
        {
            int category = pkg.ReadInt();
            int page = pkg.ReadInt();
            var reference = pkg.ReadVector3();
            bool onlyEligible = pkg.ReadBool();
            string search = pkg.ReadString();

            // Only placed records are listed. Each later filter is applied only when its input
            // asks for it.
            var filtered = ctx.Database.All.Where(r => r.Placed);
            // As in the cycle, only discovered records while OnlyDiscoveredLocations is on.
            if (_config.OnlyDiscoveredLocations.Value) filtered = filtered.Where(r => r.Discovered);
            if (category >= 0) filtered = filtered.Where(r => (int)r.Category == category);
            if (onlyEligible) filtered = filtered.Where(r => r.Availability == Locations.LocationAvailability.Eligible);
            // The search is a case-insensitive substring match against either the prefab name or
            // the id.
            if (!string.IsNullOrEmpty(search))
                filtered = filtered.Where(r => r.PrefabName.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
                                            || r.Id.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0);

            // Sorted by distance in the XZ plane from the requester's reference point, with height
            // ignored.
            var ordered = filtered.OrderBy(r => HorizontalDistance(r.Center, reference)).ToList();

            // For example, 25 records give ceil(25/12) = 3 pages. Zero records still give 1 page,
            // so the clamp range below stays valid.
            int totalPages = Mathf.Max(1, Mathf.CeilToInt(ordered.Count / (float)PageSize));
            // Out-of-range pages are clamped. Page 7 with 3 pages becomes page 2, and a negative
            // page becomes 0.
            page = Mathf.Clamp(page, 0, totalPages - 1);

            var response = new LocationPage { Page = page, TotalPages = totalPages, Total = ordered.Count };
            // Page 2 of 25 records skips 24 and takes the single remaining row.
            foreach (var record in ordered.Skip(page * PageSize).Take(PageSize))
            {
                // Records that are unscanned with unknown activity are scanned just before their
                // row is built, so only rows on the served page trigger a scan here.
                if (!record.Scanned && record.Activity == Locations.LocationActivity.Unknown) ctx.Scanner.Scan(record);

                response.Rows.Add(new LocationRow
                {
                    Id = record.Id,
                    Name = record.PrefabName,
                    Category = (int)record.Category,
                    Biome = record.Biome,
                    Position = record.Center,
                    Distance = HorizontalDistance(record.Center, reference),
                    Condition = (int)record.Condition,
                    Availability = (int)record.Availability,
                    Reason = record.Reason,
                    Activity = (int)record.Activity,
                    LastRestoredDay = record.LastRestoredDay,
                    HasInterior = record.HasInterior,
                });
            }

            // Wire layout: response type, page, total pages, total, row count, then each row.
            // OnResponse reads these fields in the same order.
            var reply = new ZPackage();
            reply.Write((int)ResponseType.LocationPage);
            reply.Write(response.Page);
            reply.Write(response.TotalPages);
            reply.Write(response.Total);
            reply.Write(response.Rows.Count);
            foreach (var row in response.Rows) row.Write(reply);
            SendResponse(from, reply);
        }

        private void HandleHistory(Requester from, int page, ModContext ctx)
        {
            var entries = ctx.History.Entries;
            // Uses the same pagination as HandleList. Empty history still yields one page, and the
            // page is clamped into range.
            int totalPages = Mathf.Max(1, Mathf.CeilToInt(entries.Count / (float)PageSize));
            page = Mathf.Clamp(page, 0, totalPages - 1);

            var pkg = new ZPackage();
            pkg.Write((int)ResponseType.HistoryPage);
            pkg.Write(page);
            pkg.Write(totalPages);
            // Entries are formatted into strings on the server, so the client receives only lines
            // of text.
            var slice = entries.Skip(page * PageSize).Take(PageSize).Select(e => History.HistoryManager.Format(e)).ToList();
            pkg.Write(slice.Count);
            foreach (var line in slice) pkg.Write(line);
            SendResponse(from, pkg);
        }

        private void HandleRestore(Requester from, ZPackage pkg, ModContext ctx)
        {
            // Reads the fields in the order RequestRestore writes them.
            string id = pkg.ReadString();
            var mode = (Restoration.RestorationMode)pkg.ReadInt();
            var classes = (Logic.ElementClass)pkg.ReadInt();
            bool exterior = pkg.ReadBool();
            bool interior = pkg.ReadBool();
            bool force = pkg.ReadBool();

            // A mode value outside the enum is rejected before any lookup or planning.
            if (!Enum.IsDefined(typeof(Restoration.RestorationMode), mode)) { SendText(from, "Modo inválido."); return; }

            var record = ctx.Database.Get(id);
            // The class bits are masked with All, so any bits outside that set are dropped.
            var plan = Restoration.RestorationPlan.Create(mode, classes & Logic.ElementClass.All, exterior, interior);
            plan.Force = force;
            plan.RequestedBy = from.Name;
            plan.RequesterPeer = from.PeerId;

            // Checks run in sequence, and each runs only while there is no refusal yet. Dungeon
            // mode adds a dungeon check, and Enqueue reports its own refusal through the out
            // parameter.
            string refusal = ctx.Engine.QuickCheck(record, plan);
            if (refusal == null && mode == Restoration.RestorationMode.Dungeon)
                refusal = ctx.Dungeons.Check(record);
            if (refusal == null) ctx.Scheduler.Enqueue(record, plan, out refusal);

            if (refusal != null)
            {
                SendText(from, "Restauração recusada: " + refusal);
                return;
            }

            SendText(from, $"Restauração de {record.PrefabName} ({record.Id}) na fila — {plan.Describe()}.");
            Core.Log.Info($"{plan.RequestedBy} pediu {plan.Describe()} em {record.Id}.");
        }

        /// <summary>O resultado vai para quem pediu; planos automáticos não notificam.</summary>
        public void OnJobFinished(Restoration.RestorationJob job)
        {
            // Automatic plans and plans with requester id 0 produce no message.
            if (job.Plan.Automatic || job.Plan.RequesterPeer == 0) return;

            // Maps the job phase to an outcome word. Any phase other than Done, Deferred or
            // Skipped is reported as failed.
            string outcome = job.Phase == Restoration.JobPhase.Done ? "concluída"
                           : job.Phase == Restoration.JobPhase.Deferred ? "adiada (será tentada de novo automaticamente)"
                           : job.Phase == Restoration.JobPhase.Skipped ? "não executada"
                           : "falhou";

            SendTextToPeer(job.Plan.RequesterPeer, $"Restauração de {job.Record.PrefabName} ({job.Record.Id}) {outcome}: {job.Message}");
        }

        // ---- servidor → cliente -------------------------------------------

        private void SendText(Requester to, string text)
        {
            var pkg = new ZPackage();
            pkg.Write((int)ResponseType.Text);
            pkg.Write(text ?? string.Empty);
            SendResponse(to, pkg);
        }

        private void SendTextToPeer(long peerId, string text)
        {
            if (ZNet.instance == null) return;

            // A message for the local host's own id goes through the local path rather than a peer
            // lookup.
            if (peerId == Core.GameApi.GetLocalPeerId()) { SendText(LocalHost(), text); return; }

            // When the peer is no longer connected, the message is dropped.
            var peer = ZNet.instance.GetPeer(peerId);
            // SendText and SendResponse use only Peer from the requester, so Name and Admin can be
            // left unset here.
            if (peer != null) SendText(new Requester { Peer = peer, PeerId = peerId }, text);
        }

        private void SendResponse(Requester to, ZPackage pkg)
        {
            // Rewinds the just-written package so OnResponse reads it from the response type.
            if (to.Peer == null) // host local (solo): não há conexão
            {
                pkg.SetPos(0);
                OnResponse(pkg);
                return;
            }
            // A peer without an RPC is skipped without any message.
            if (to.Peer.m_rpc != null) to.Peer.m_rpc.Invoke(RpcResponse, pkg);
        }

        /// <summary>Clientes sem o mod só recebem a mensagem central nativa do jogo.</summary>
        public void BroadcastNotification(string text)
        {
            if (ZNet.instance == null) return;

            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (peer == null) continue;

                // Peers that sent a hello get the mod RPC, and every other peer gets the game's
                // center message instead.
                if (_moddedPeers.Contains(peer.m_uid) && peer.m_rpc != null) peer.m_rpc.Invoke(RpcNotify, text);
                else Core.GameApi.SendVanillaCenterMessage(peer.m_uid, text);
            }

            // Any process that is not a dedicated server also shows the text locally, subject to
            // the ShowNotifications setting.
            if (!Core.GameApi.IsDedicated) ShowNotification(text);
        }

        private void ShowNotification(string text)
        {
            // This setting gates both notifications received over RPC and the local copy from
            // BroadcastNotification.
            if (!_config.ShowNotifications.Value) return;
            Core.GameApi.ShowLocalCenterMessage(text);
        }

        // ---- cliente: recepção ---------------------------------------------

        private void OnResponse(ZPackage pkg)
        {
            try
            {
                // Unknown response types fall through the switch and are ignored.
                var type = (ResponseType)pkg.ReadInt();

                switch (type)
                {
                    case ResponseType.Text:
                        string text = pkg.ReadString();
                        Core.GameApi.PrintConsole("[VLR] " + text);
                        TextReceived?.Invoke(text);
                        break;

                    case ResponseType.LocationPage:
                        var page = new LocationPage
                        {
                            Page = pkg.ReadInt(),
                            TotalPages = pkg.ReadInt(),
                            Total = pkg.ReadInt(),
                        };
                        int rows = pkg.ReadInt();
                        // Each row is read with LocationRow.Read, which must mirror
                        // LocationRow.Write used by HandleList.
                        for (int i = 0; i < rows; i++) page.Rows.Add(LocationRow.Read(pkg));

                        // Keeps the latest page so later code can use it without waiting for the
                        // event.
                        LastLocationPage = page;
                        LocationPageReceived?.Invoke(page);

                        // A consola só recebe a página quando a janela não está aberta.
                        if (!PanelOpen()) Core.GameApi.PrintConsole(FormatPage(page));
                        break;

                    case ResponseType.HistoryPage:
                        var history = new HistoryPage { Page = pkg.ReadInt(), TotalPages = pkg.ReadInt() };
                        int lines = pkg.ReadInt();
                        for (int i = 0; i < lines; i++) history.Lines.Add(pkg.ReadString());

                        HistoryPageReceived?.Invoke(history);
                        if (!PanelOpen()) Core.GameApi.PrintConsole(FormatHistory(history));
                        break;
                }
            }
            catch (Exception ex)
            {
                Core.Log.Exception("Resposta do servidor", ex);
            }
        }

        /// <summary>
        /// False when there is no context or no UI, so console output is the fallback.
        /// </summary>
        private static bool PanelOpen() => ModContext.Current?.UI != null && ModContext.Current.UI.IsOpen;

        public LocationPage LastLocationPage { get; private set; }

        /// <summary>
        /// Page numbers are shown 1-based, and only x and z are shown, rounded to whole units.
        /// Condition and availability texts are looked up with keys built from the enum names.
        /// </summary>
        public static string FormatPage(LocationPage page)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Locais — página {page.Page + 1}/{page.TotalPages} ({page.Total} no filtro):");
            foreach (var row in page.Rows)
                sb.AppendLine($"  {row.Id} | {Core.Texts.Category((Logic.LocationCategory)row.Category)} | {row.Biome} | "
                            + $"({row.Position.x:0},{row.Position.z:0}) | {row.Distance:0} m | "
                            + $"{Core.Texts.Get("cond." + ((Locations.LocationCondition)row.Condition))} | "
                            + $"{Core.Texts.Get("avail." + ((Locations.LocationAvailability)row.Availability))}"
                            + (string.IsNullOrEmpty(row.Reason) ? "" : " — " + row.Reason));
            return sb.ToString();
        }

        public static string FormatHistory(HistoryPage page)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Histórico — página {page.Page + 1}/{page.TotalPages}:");
            foreach (var line in page.Lines) sb.AppendLine("  " + line);
            return sb.ToString();
        }

        /// <summary>
        /// Ignores y, so height differences do not affect list order or the distances shown.
        /// </summary>
        private static float HorizontalDistance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Describes who a request came from. A null Peer marks the local host, whose replies skip
        /// the network.
        /// </summary>
        private sealed class Requester
        {
            public ZNetPeer Peer;
            public long PeerId;
            public string Name;
            public bool Admin;
        }
    }
}
