/*
 * Keeps a registry of player-built banners and answers whether a location is protected by one.
 * Tick first resolves which prefab names count as banners. It then scans world objects for those
 * prefabs a little on each call and reconciles the results into the registry, which Load and
 * Export round-trip through BannerDto. IsProtected checks nearby live objects first and then the
 * registry, and treats every location as protected while banner types are unresolved. An entry is
 * removed only after it is missing from consecutive scans.
 */
using System.Collections.Generic;
using ValheimLocationRestorer.Configuration;
using ValheimLocationRestorer.Core;
using ValheimLocationRestorer.Logic;
using ValheimLocationRestorer.Persistence;
using UnityEngine;

namespace ValheimLocationRestorer.Protection
{
    /// <summary>
    /// One registered banner, identified by Key. MissingScans counts consecutive scans without it,
    /// and SeenThisScan is the mark used during a single reconcile.
    /// </summary>
    internal sealed class BannerEntry
    {
        public string Prefab;
        public Vector3 Position;
        public long Creator;
        public int FirstSeenDay;
        public int MissingScans;
        public bool SeenThisScan;

        public string Key { get { return MakeKey(Prefab, Position); } }

        /// <summary>
        /// Coordinates are rounded to whole units, so a banner read again with small float
        /// differences keeps the same key. Example: prefab P at (10.4, 2.6, -5.2) gives P@10,3,-5.
        /// </summary>
        public static string MakeKey(string prefab, Vector3 p)
        {
            return prefab + "@" + Mathf.RoundToInt(p.x) + "," + Mathf.RoundToInt(p.y) + "," + Mathf.RoundToInt(p.z);
        }
    }

    /// <summary>
    /// Registro de bandeiras por VARREDURA INCREMENTAL. A varredura sucessiva ADICIONA
    /// as confirmadas e SÓ remove depois de ausentes em N varreduras consecutivas (N=2)
    /// — "faltou na varredura" nunca apaga registro de imediato.
    /// </summary>
    internal sealed class BannerProtectionManager
    {
        /// <summary>
        /// Example: one missed scan raises MissingScans to 1 and keeps the entry; a second
        /// consecutive miss reaches 2 and removes it; any sighting in between resets the count to
        /// 0.
        /// </summary>
        private const int ScansBeforeRemoval = 2;
        /// <summary>
        /// Delay after a finished scan before the next one begins.
        /// </summary>
        private const float RescanSeconds = 120f;

        private readonly ConfigurationManager _config;
        private readonly Dictionary<string, BannerEntry> _registry = new Dictionary<string, BannerEntry>();
        /// <summary>
        /// Stable hashes of the accepted prefab names, matched against ZDO prefab hashes;
        /// _bannerNames holds the same set, in order, for the scan.
        /// </summary>
        private readonly HashSet<int> _bannerHashes = new HashSet<int>();       // hash do prefab VERIFICADO
        private readonly List<string> _bannerNames = new List<string>();        // nomes para a varredura
        private bool _typesResolved;
        /// <summary>
        /// Countdown to the next type-resolution attempt. It starts at zero, so the first Tick
        /// tries at once.
        /// </summary>
        private float _resolveRetry;
        private readonly List<ZDO> _query = new List<ZDO>();
        /// <summary>
        /// Collects matching ZDOs across all StepScan calls of one scan, until Reconcile consumes
        /// them.
        /// </summary>
        private readonly List<ZDO> _scanFound = new List<ZDO>();
        private bool _scanning;
        /// <summary>
        /// Index into _bannerNames of the prefab being scanned; _scanIndex is the position reached
        /// within that prefab.
        /// </summary>
        private int _scanPrefab;
        private int _scanIndex;
        private float _rescanTimer = 5f;    // primeira varredura após ~5 s
        /// <summary>
        /// This class only ever sets it to true; it stays true until something outside clears it.
        /// </summary>
        public bool Changed;    // a varredura alterou o registro

        public bool InitialScanComplete { get; private set; }

        public bool TypesResolved
        {
            get { return _typesResolved; }
        }
        public IReadOnlyList<string> BannerPrefabNames { get { return _bannerNames; } }
        public IEnumerable<BannerEntry> Banners { get { return _registry.Values; } }
        public int Count { get { return _registry.Count; } }

        public BannerProtectionManager(ConfigurationManager config)
        {
            _config = config;
        }

        /// <summary>
        /// Empties the registry and returns to an unresolved, unscanned state, so IsProtected
        /// reports everything as protected until types are resolved again.
        /// </summary>
        public void Reset()
        {
            _registry.Clear();
            _bannerHashes.Clear();
            _bannerNames.Clear();
            _typesResolved = false;
            _scanning = false;
            InitialScanComplete = false;
            _rescanTimer = 5f;
        }

        // ============================================================
        // Persistência
        // ============================================================
        public void Load(List<BannerDto> saved)
        {
            // Replaces the registry. Entries with an empty prefab are dropped, and entries sharing
            // a rounded key keep the last one. Saved MissingScans carry over, so an entry saved
            // with 1 is removed after one more missed scan.
            _registry.Clear();
            if (saved == null) return;
            foreach (BannerDto b in saved)
            {
                if (string.IsNullOrEmpty(b.prefab)) continue;
                BannerEntry e = new BannerEntry
                {
                    Prefab = b.prefab,
                    Position = new Vector3(b.x, b.y, b.z),
                    Creator = b.creator,
                    FirstSeenDay = b.firstSeenDay,
                    MissingScans = b.missingScans,
                };
                _registry[e.Key] = e;
            }
            Log.Info(_registry.Count + " bandeira(s) protegida(s) restaurada(s) do registro.");
        }

        public void Export(List<BannerDto> target)
        {
            // Clears the target first, so it ends as an exact copy of the registry.
            target.Clear();
            foreach (BannerEntry e in _registry.Values)
            {
                target.Add(new BannerDto
                {
                    prefab = e.Prefab, x = e.Position.x, y = e.Position.y, z = e.Position.z,
                    creator = e.Creator, firstSeenDay = e.FirstSeenDay, missingScans = e.MissingScans
                });
            }
        }

        /// <summary>
        /// Resolve SÓ quais nomes de prefab são bandeiras de jogador. O prefab precisa
        /// existir em ZNetScene, precisa ser uma Peça (componente Piece), e — quando a
        /// lista do Martelo está disponível — precisa ser construível com o Martelo.
        /// Retorna true se ao menos um tipo de bandeira foi reconhecido.
        /// </summary>
        private bool ResolveTypes()
        {
            // Before ZNetScene exists nothing changes and false is returned, so Tick retries
            // later.
            if (ZNetScene.instance == null)
            {
                return false;
            }
            _bannerHashes.Clear();
            _bannerNames.Clear();
            List<GameObject> hammer = GameApi.GetHammerPieces();
            // Case-insensitive, so a configured name matches a Hammer piece regardless of letter
            // case.
            HashSet<string> hammerNames = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (GameObject piece in hammer)
            {
                if (piece != null)
                {
                    hammerNames.Add(GameApi.CleanPrefabName(piece.name));
                }
            }
            // An empty Hammer list relaxes the check to the prefab existing and having a Piece
            // component.
            bool hammerAvailable = hammerNames.Count > 0;
            if (!hammerAvailable)
            {
                Log.Warn("Lista de peças do Martelo indisponível; bandeiras validadas só por prefab + componente Piece.");
            }
            // The setting is a comma-separated list: entries are trimmed, blanks are skipped, and
            // a null setting yields no names.
            string[] wanted = (_config.SupportedBannerPrefabs.Value ?? string.Empty).Split(',');
            for (int i = 0; i < wanted.Length; i++)
            {
                string name = wanted[i].Trim();
                if (name.Length == 0)
                {
                    continue;
                }
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab == null || prefab.GetComponent<Piece>() == null)
                {
                    Log.Warn("Bandeira '" + name + "' ignorada: não existe no jogo ou não é uma peça.");
                    continue;
                }
                if (hammerAvailable && !hammerNames.Contains(name))
                {
                    Log.Warn("Bandeira '" + name + "' ignorada: não é construível com o Martelo.");
                    continue;
                }
                AddBannerType(name);
            }
            // Adds every Hammer piece whose display name starts with the banner token, even if it
            // is not in the configured list; AddBannerType drops repeats.
            if (_config.DetectAllSupportedBanners.Value)
            {
                foreach (GameObject piece in hammer)
                {
                    if (piece == null)
                    {
                        continue;
                    }
                    Piece component = piece.GetComponent<Piece>();
                    if (component == null || string.IsNullOrEmpty(component.m_name))
                    {
                        continue;
                    }
                    // peças cujo nome começa por "$piece_banner" contam como bandeiras
                    if (component.m_name.StartsWith("$piece_banner", System.StringComparison.OrdinalIgnoreCase))
                    {
                        AddBannerType(GameApi.CleanPrefabName(piece.name));
                    }
                }
            }
            // Returning false keeps _typesResolved false, so Tick retries in 60 s and IsProtected
            // keeps protecting everything.
            if (_bannerNames.Count == 0)
            {
                Log.Error("Nenhum tipo de bandeira válido foi encontrado. "
                          + "Até corrigir 'Supported Banner Prefabs', TODOS os locais serão tratados como protegidos (nada será restaurado).");
                return false;
            }
            Log.Info("Bandeiras reconhecidas (" + _bannerNames.Count + "): " + string.Join(", ", _bannerNames.ToArray()));
            return true;
        }

        private void AddBannerType(string name)
        {
            // The hash set decides uniqueness, so a name whose hash is already present is not
            // added to the name list again.
            int hash = name.GetStableHashCode();
            if (_bannerHashes.Add(hash))
            {
                _bannerNames.Add(name);
            }
        }

        public bool IsBannerPrefab(int prefabHash)
        {
            return _bannerHashes.Contains(prefabHash);
        }

        /// <summary>
        /// Avança a resolução de tipos (nova tentativa a cada 60 s) e a varredura
        /// incremental, um passo por chamada.
        /// </summary>
        public void Tick(float deltaTime, int currentDay)
        {
            if (!_config.EnableBannerProtection.Value)
            {
                return;
            }
            // Type resolution is retried at most every 60 s, and no scan starts before it
            // succeeds.
            if (!_typesResolved)
            {
                _resolveRetry -= deltaTime;
                if (_resolveRetry > 0f)
                {
                    return;
                }
                _resolveRetry = 60f;
                _typesResolved = ResolveTypes();
                if (!_typesResolved)
                {
                    // Antes do primeiro resolve bem-sucedido, IsProtected() vira true para tudo.
                    return;
                }
            }
            // A new scan starts only when the rescan timer runs out; once scanning, each call
            // performs one StepScan.
            if (!_scanning)
            {
                // A varredura não pode prender o frame inteiro.
                _rescanTimer -= deltaTime;
                if (_rescanTimer > 0f)
                {
                    return;
                }
                StartScan();
            }
            StepScan(currentDay);
        }

        /// <summary>
        /// Força uma nova varredura na próxima chamada de Tick. NÃO remove do registro.
        /// </summary>
        public void RequestRescan()
        {
            // A request made while a scan is running has no lasting effect, because Reconcile then
            // sets the timer to RescanSeconds.
            _rescanTimer = 0f;
        }

        private void StartScan()
        {
            // Clears SeenThisScan on every entry, so Reconcile can tell which entries this scan
            // did not find.
            _scanning = true;
            _scanPrefab = 0;
            _scanIndex = 0;
            _scanFound.Clear();
            foreach (BannerEntry e in _registry.Values)
            {
                e.SeenThisScan = false;
            }
        }

        private void StepScan(int currentDay)
        {
            if (ZDOMan.instance == null)
            {
                return;
            }
            // The collected results are reconciled one call after the last prefab finishes.
            if (_scanPrefab >= _bannerNames.Count)
            {
                Reconcile(currentDay);
                return;
            }
            // A true result moves on to the next prefab from index 0; otherwise the same prefab
            // continues from _scanIndex on the next call.
            if (ZDOMan.instance.GetAllZDOsWithPrefabIterative(_bannerNames[_scanPrefab], _scanFound, ref _scanIndex))
            {
                _scanPrefab++;
                _scanIndex = 0;
            }
        }

        /// <summary>Aditiva: confirma/adiciona; remova só após N varreduras ausentes.</summary>
        private void Reconcile(int currentDay)
        {
            // The scan is closed and the timer rearmed first, so the next scan starts
            // RescanSeconds after this one ends.
            _scanning = false;
            _rescanTimer = RescanSeconds;
            int added = 0;
            int removed = 0;
            foreach (ZDO z in _scanFound)
            {
                if (z == null || !z.IsValid())
                {
                    continue;
                }
                long creator = z.GetLong(GameApi.KeyCreator, 0L);
                // Objects with no creator id are skipped and never enter the registry.
                if (creator == 0L)
                {
                    continue;   // não player-built
                }
                GameObject prefab = GameApi.GetPrefab(z.GetPrefab());
                // When the prefab cannot be looked up, its numeric hash becomes the name, so that
                // entry gets a key of its own.
                string name = prefab != null ? prefab.name : z.GetPrefab().ToString();
                string key = BannerEntry.MakeKey(name, z.GetPosition());
                BannerEntry entry;
                if (!_registry.TryGetValue(key, out entry))
                {
                    entry = new BannerEntry
                    {
                        Prefab = name,
                        Position = z.GetPosition(),
                        Creator = creator,
                        FirstSeenDay = currentDay,
                    };
                    _registry[key] = entry;
                    added++;
                }
                // A found entry, old or new, is marked as seen and its miss count is reset.
                entry.SeenThisScan = true;
                entry.MissingScans = 0;
            }
            // Keys are collected first and removed afterwards, because removing from a Dictionary
            // while enumerating it throws.
            List<string> dead = new List<string>();
            foreach (KeyValuePair<string, BannerEntry> pair in _registry)
            {
                if (!pair.Value.SeenThisScan)
                {
                    pair.Value.MissingScans++;
                    if (pair.Value.MissingScans >= ScansBeforeRemoval)
                    {
                        dead.Add(pair.Key);
                    }
                }
            }
            foreach (string key in dead)
            {
                _registry.Remove(key);
                removed++;
            }
            _scanFound.Clear();
            // Logs the first completed scan and any later scan that changed the registry.
            if (!InitialScanComplete || added > 0 || removed > 0)
            {
                Log.Info("Varredura de bandeiras: " + _registry.Count + " ativa(s), +" + added + ", -" + removed
                         + " (remoção só após " + ScansBeforeRemoval + " varreduras sem a bandeira).");
            }
            InitialScanComplete = true;
            Changed = Changed || added > 0 || removed > 0;
        }

        /// <summary>
        /// Returns true with a reason when a banner lies near the location, as judged by
        /// ProtectionGeometry.IsLocationProtected from the footprint radius and the configured
        /// protection radius. With protection disabled it returns false; with banner types
        /// unresolved it returns true for every location.
        /// </summary>
        public bool IsProtected(Vector3 center, float footprintRadius, out string reason)
        {
            reason = null;
            if (!_config.EnableBannerProtection.Value)
            {
                return false;
            }
            if (!_typesResolved)
            {
                reason = "Tipos de bandeira ainda não identificados (proteção preventiva)";
                return true;
            }
            float protection = _config.ProtectionRadius.Value;
            // Confirmação ao vivo (bandeira recém-colocada antes da varredura).
            GameApi.FindObjects(center, protection + footprintRadius + 1f, _query);
            foreach (ZDO z in _query)
            {
                // A live object counts only when its prefab hash is a resolved banner type and it
                // was created by a player.
                if (!_bannerHashes.Contains(z.GetPrefab()))
                {
                    continue;
                }
                if (!GameApi.IsPlayerCreated(z))
                {
                    continue;
                }
                Vector3 bp = z.GetPosition();
                if (ProtectionGeometry.IsLocationProtected(center.x, center.z, footprintRadius, bp.x, bp.z, protection, true))
                {
                    // The distance in the reason is rounded to a whole number.
                    reason = "Bandeira a " + ProtectionGeometry.HorizontalDistance(center.x, center.z, bp.x, bp.z).ToString("0") + " m";
                    return true;
                }
            }
            // The registry is checked after the live search, so a banner recorded by earlier scans
            // still protects the location when no live object matched here.
            foreach (BannerEntry e in _registry.Values)
            {
                if (ProtectionGeometry.IsLocationProtected(center.x, center.z, footprintRadius, e.Position.x, e.Position.z, protection, true))
                {
                    reason = "Bandeira registrada a " + ProtectionGeometry.HorizontalDistance(center.x, center.z, e.Position.x, e.Position.z).ToString("0") + " m";
                    return true;
                }
            }
            return false;
        }
    }
}
