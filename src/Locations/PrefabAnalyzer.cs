/*
 * Inspects location prefabs and individual object prefabs and caches one result per stable name
 * hash. Analyze first applies name-based exclusion, then loads the location prefab, scans its
 * networked children for owned, structure and creature prefabs, releases the prefab, fills default
 * radii and picks a category from Rules. GetObjectInfo sorts one registered prefab into an element
 * class by the first component that matches. Both caches keep their first result, including failed
 * ones, until ClearCache, so LoadUserRules has to run before analysis for its rules to affect
 * cached categories.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using ValheimLocationRestorer.Core;
using ValheimLocationRestorer.Logic;

namespace ValheimLocationRestorer.Locations
{
    /// <summary>Análise estática de um prefab de Location.</summary>
    internal sealed class LocationAnalysis
    {
        public string PrefabName;
        /// <summary>
        /// Cache key from GameApi.LocationHash; Analyze stores the result under this same value.
        /// </summary>
        public int LocationHash;
        public string Error;
        /// <summary>
        /// Stays true unless the prefab could not be loaded or inspecting it threw; invalid results
        /// are still cached and classified.
        /// </summary>
        public bool Valid = true;
        public bool HasInterior;
        public bool HasDungeonGenerator;
        public bool ApplyRandomDamage;
        public float ExteriorRadius;
        public float InteriorRadius;
        public bool Excluded;
        public string ExclusionReason;
        public LocationCategory Category;
        /// <summary>
        /// Counts WearNTear children outside any RandomSpawn, one per child, so repeated pieces
        /// each count.
        /// </summary>
        public int ExpectedStructures;
        /// <summary>
        /// Counts every registered networked child, while OwnedPrefabs keeps only distinct hashes:
        /// three identical registered walls give 3 here and 1 in OwnedPrefabs.
        /// </summary>
        public int NetworkedChildCount;
        public readonly HashSet<int> OwnedPrefabs = new HashSet<int>();
        /// <summary>
        /// Hashes of creatures the location can spawn, taken from CreatureSpawner and SpawnArea
        /// children, not from the children themselves.
        /// </summary>
        public readonly HashSet<int> CreaturePrefabs = new HashSet<int>();
        public readonly HashSet<int> StructurePrefabs = new HashSet<int>();
    }

    /// <summary>Classificação estática de um prefab de objeto de jogo.</summary>
    internal sealed class ObjectInfo
    {
        /// <summary>
        /// False when the hash has no registered prefab; every other field then keeps its default
        /// and Class stays Other.
        /// </summary>
        public bool Known;
        public ElementClass Class = ElementClass.Other;
        public bool IsItemDrop;
        public bool IsCharacter;
        public bool IsGuarded;
        /// <summary>
        /// Taken from WearNTear health on the prefab root, and 0 when there is none.
        /// </summary>
        public float MaxHealth;
        public bool IsBanner;
        public bool IsTombstone;
    }

    internal sealed class PrefabAnalyzer
    {
        /// <summary>
        /// Failed analyses are stored too, so a prefab that failed to load is not retried until
        /// ClearCache.
        /// </summary>
        private readonly Dictionary<int, LocationAnalysis> _locations = new Dictionary<int, LocationAnalysis>();
        private readonly Dictionary<int, ObjectInfo> _objects = new Dictionary<int, ObjectInfo>();
        public readonly CategoryRules Rules = new CategoryRules();

        /// <summary>Caminho do arquivo de regras personalizadas.</summary>
        public static string UserRulesPath
        {
            // The file sits in the BepInEx config folder, next to the plugin's other settings.
            get { return System.IO.Path.Combine(Paths.ConfigPath, "Dorlatra.ValheimLocationRestorer.categories.txt"); }
        }

        public void ClearCache()
        {
            _locations.Clear();
            _objects.Clear();
        }

        /// <summary>
        /// Carrega o arquivo de regras do usuário (ou cria um comentado se não existir).
        /// Linha inválida é pulada com Warn informativo; jogo não deve quebrar.
        /// </summary>
        public void LoadUserRules()
        {
            try
            {
                // On first run a commented template is written and then read back in the same
                // call.
                if (!System.IO.File.Exists(UserRulesPath))
                {
                    System.IO.File.WriteAllLines(UserRulesPath, new[]
                    {
                        "# Valheim Location Restorer — regras de categoria personalizadas",
                        "# Formato: PadraoDoPrefab=Categoria   (curinga * permitido)",
                        "# Categorias: Dungeons, Ruins, AbandonedBuildings, Villages, Fortifications, Monuments, CoastalStructures, DamagedLocations, Unclassified",
                        "# Estas regras têm prioridade sobre as regras padrão. Locais de boss continuam SEMPRE excluídos.",
                        "# Exemplo:",
                        "# MeuModLocal_*=Ruins"
                    });
                }
                List<string> warnings = new List<string>();
                // Bad lines come back as warnings instead of exceptions, so one broken line does
                // not discard the rest.
                List<CategoryRules.Rule> rules = CategoryRules.Parse(System.IO.File.ReadAllLines(UserRulesPath), warnings);
                Rules.SetUserRules(rules);
                foreach (string w in warnings) Log.Warn("Regra de categoria inválida, " + w);
                if (rules.Count > 0) Log.Info(rules.Count + " regra(s) de categoria personalizada(s) carregada(s).");
            }
            catch (Exception ex)
            {
                // An IO failure before SetUserRules leaves the rules that were already set in
                // place.
                Log.Warn("Não foi possível ler regras personalizadas: " + ex.Message);
            }
        }

        public bool IsAnalyzed(ZoneSystem.ZoneLocation location)
        {
            // Looks at the cache only; it never loads or inspects a prefab.
            return location != null && _locations.ContainsKey(GameApi.LocationHash(location));
        }

        public LocationAnalysis Analyze(ZoneSystem.ZoneLocation location)
        {
            if (location == null) return null;
            int locationHash = GameApi.LocationHash(location);
            LocationAnalysis cached;
            // A cached call returns the same instance, so callers share and can see any changes
            // made to it.
            if (_locations.TryGetValue(locationHash, out cached)) return cached;

            LocationAnalysis a = new LocationAnalysis
            {
                PrefabName = location.m_prefabName,
                LocationHash = locationHash,
                ExteriorRadius = location.m_exteriorRadius,
                InteriorRadius = location.m_interiorRadius
            };

            string exclusionReason;
            // Name exclusion runs before inspection, and a guard component found later does not
            // overwrite this reason.
            if (ExclusionRules.IsExcludedName(a.PrefabName, out exclusionReason))
            {
                a.Excluded = true;
                a.ExclusionReason = exclusionReason;
            }

            Action release;
            // The prefab is held only until release runs; the finally block calls it on success,
            // on a null prefab and when inspection throws.
            GameObject root = GameApi.LoadLocationPrefab(location, out release);
            try
            {
                if (root == null)
                {
                    a.Valid = false;
                    a.Error = "Prefab do local indisponível";
                }
                else
                {
                    InspectPrefab(root, a);
                }
            }
            catch (Exception ex)
            {
                a.Valid = false;
                a.Error = ex.Message;
                Log.Warn("Falha ao analisar " + a.PrefabName + ": " + ex.Message);
            }
            finally
            {
                release();
            }

            // Defaults apply only after InspectPrefab had its chance to fill missing radii from
            // the Location component.
            if (a.ExteriorRadius <= 0f) a.ExteriorRadius = 20f;
            if (a.InteriorRadius <= 0f) a.InteriorRadius = 32f;
            // Excluded locations skip the rules entirely and are always Unclassified.
            a.Category = a.Excluded
                ? LocationCategory.Unclassified
                : Rules.Classify(a.PrefabName, a.HasInterior, a.HasDungeonGenerator, a.ApplyRandomDamage);

            _locations[locationHash] = a;
            Log.Debug("Analisado " + a.PrefabName + ": cat=" + a.Category + " interior=" + a.HasInterior
                + " objs=" + a.OwnedPrefabs.Count + " excluído=" + a.Excluded + " " + a.ExclusionReason);
            return a;
        }

        private void InspectPrefab(GameObject prefab, LocationAnalysis a)
        {
            // Only the root is checked for Location, and its radii fill in only values the zone
            // entry left at zero or below.
            Location location = prefab.GetComponent<Location>();
            if (location != null)
            {
                a.HasInterior = location.m_hasInterior;
                a.ApplyRandomDamage = location.m_applyRandomDamage;
                if (a.ExteriorRadius <= 0f) a.ExteriorRadius = location.m_exteriorRadius;
                if (a.InteriorRadius <= 0f) a.InteriorRadius = location.m_interiorRadius;
            }
            // Inactive children are searched too, and any DungeonGenerator forces HasInterior even
            // when the Location flag says otherwise.
            DungeonGenerator dungeon = prefab.GetComponentInChildren<DungeonGenerator>(true);
            a.HasDungeonGenerator = dungeon != null;
            if (dungeon != null) a.HasInterior = true;

            string guarded = FindGuardedComponent(prefab);
            if (guarded != null && !a.Excluded)
            {
                a.Excluded = true;
                a.ExclusionReason = guarded;
            }

            ZNetView[] views = prefab.GetComponentsInChildren<ZNetView>(true);
            foreach (ZNetView view in views)
            {
                string childName = GameApi.CleanPrefabName(view.gameObject.name);
                // Hashing the cleaned name makes a child match the registered prefab it was
                // instanced from.
                int childHash = childName.GetStableHashCode();
                if (GameApi.GetPrefab(childHash) == null)
                {
                    // Objetos não registrados no ZNetScene nunca existem no mundo — não entram na assinatura.
                    Log.Debug(a.PrefabName + ": filho '" + childName + "' não é prefab registrado; ignorado.");
                    continue;
                }
                a.OwnedPrefabs.Add(childHash);
                a.NetworkedChildCount++;

                // WearNTear dentro de RandomSpawn é peça ALEATÓRIA da geração original —
                // não pode contar como estrutura esperada.
                if (view.GetComponent<WearNTear>() != null)
                {
                    a.StructurePrefabs.Add(childHash);
                    // Structures under a RandomSpawn still join StructurePrefabs but not the
                    // expected count, since they may be absent in a generated instance.
                    if (!IsUnderRandomSpawn(view.transform, prefab.transform)) a.ExpectedStructures++;
                }
                CreatureSpawner creatureSpawner = view.GetComponent<CreatureSpawner>();
                if (creatureSpawner != null && creatureSpawner.m_creaturePrefab != null)
                    a.CreaturePrefabs.Add(GameApi.CleanPrefabName(creatureSpawner.m_creaturePrefab.name).GetStableHashCode());
                SpawnArea spawnArea = view.GetComponent<SpawnArea>();
                if (spawnArea != null) AddSpawnAreaPrefabs(spawnArea, a.CreaturePrefabs);
            }
        }

        private static bool IsUnderRandomSpawn(Transform t, Transform root)
        {
            // The walk checks the child itself and each parent up to, but not including, the
            // prefab root, so a RandomSpawn on the root never counts.
            for (Transform p = t; p != null && p != root; p = p.parent)
            {
                if (p.GetComponent<RandomSpawn>() != null) return true;
            }
            return false;
        }

        private static void AddSpawnAreaPrefabs(SpawnArea area, HashSet<int> output)
        {
            // Null lists and null entries are skipped; only entries with a prefab add a hash.
            if (area.m_prefabs == null) return;
            foreach (SpawnArea.SpawnData data in area.m_prefabs)
            {
                if (data != null && data.m_prefab != null)
                    output.Add(GameApi.CleanPrefabName(data.m_prefab.name).GetStableHashCode());
            }
        }

        /// <summary>Nome do componente-guarda relevante ou nulo. Componentes verificados por <b>tipo exato</b> (requisito).</summary>
        public static string FindGuardedComponent(GameObject root)
        {
            // Nunca por nome de prefab: só por tipo de componente exato.
            if (root.GetComponentInChildren<OfferingBowl>(true) != null) return "Altar de invocação de boss (OfferingBowl)";
            // Checks run in a fixed order and the first match decides the reason, so a prefab with
            // both an OfferingBowl and a Trader reports the altar.
            if (root.GetComponentInChildren<BossStone>(true) != null) return "Pedra de boss (BossStone)";
            if (root.GetComponentInChildren<Vegvisir>(true) != null) return "Vegvisir (progressão de boss)";
            if (root.GetComponentInChildren<Trader>(true) != null) return "Mercador";
            ItemStand[] stands = root.GetComponentsInChildren<ItemStand>(true);
            foreach (ItemStand s in stands)
            {
                // Only stands bound to a guardian power count; ordinary item stands do not guard a
                // location.
                if (s.m_guardianPower != null) return "Suporte de poder de boss (ItemStand)";
            }
            RuneStone[] runes = root.GetComponentsInChildren<RuneStone>(true);
            foreach (RuneStone r in runes)
            {
                // Only rune stones that name a location to reveal count; plain text stones are
                // ignored.
                if (!string.IsNullOrEmpty(r.m_locationName)) return "Pedra rúnica de progressão (revela local)";
            }
            return null;
        }

        /// <summary>
        /// Unknown hashes are cached as well, as entries with Known false, so repeated lookups of a
        /// missing prefab stay cheap.
        /// </summary>
        public ObjectInfo GetObjectInfo(int prefabHash)
        {
            ObjectInfo cached;
            if (_objects.TryGetValue(prefabHash, out cached)) return cached;

            ObjectInfo info = new ObjectInfo();
            GameObject prefab = GameApi.GetPrefab(prefabHash);
            if (prefab != null)
            {
                info.Known = true;
                // The guard search covers children, but every other check looks at components on
                // the prefab root only.
                info.IsGuarded = FindGuardedComponent(prefab) != null;
                info.IsItemDrop = prefab.GetComponent<ItemDrop>() != null;
                info.IsCharacter = prefab.GetComponent<Character>() != null;
                info.IsTombstone = prefab.GetComponent<TombStone>() != null;
                WearNTear wnt = prefab.GetComponent<WearNTear>();
                if (wnt != null) info.MaxHealth = wnt.m_health;

                // The first matching branch wins: a prefab with both Door and WearNTear becomes
                // Doors, and one with both Container and ItemDrop becomes Containers.
                if (prefab.GetComponent<DungeonGenerator>() != null) info.Class = ElementClass.DungeonLayout;
                else if (info.IsCharacter || prefab.GetComponent<CreatureSpawner>() != null || prefab.GetComponent<SpawnArea>() != null) info.Class = ElementClass.Creatures;
                else if (prefab.GetComponent<Door>() != null) info.Class = ElementClass.Doors;
                else if (prefab.GetComponent<Container>() != null) info.Class = ElementClass.Containers;
                else if (wnt != null) info.Class = ElementClass.Structures;
                else if (info.IsItemDrop || prefab.GetComponent<Pickable>() != null || prefab.GetComponent<Destructible>() != null
                    || prefab.GetComponent<MineRock>() != null || prefab.GetComponent<MineRock5>() != null
                    || prefab.GetComponent<TreeBase>() != null || prefab.GetComponent<TreeLog>() != null) info.Class = ElementClass.Resources;
                else info.Class = ElementClass.Other;
            }
            _objects[prefabHash] = info;
            return info;
        }
    }
}
