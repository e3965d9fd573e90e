/*
 * Binds every option of the mod into the BepInEx config file within one constructor, and exposes
 * each option as a public readonly ConfigEntry. A few helpers turn the raw values into enums,
 * flags and display text. The Synchronize Configuration option is bound first and read once into
 * _sync. Every later option goes through Server or Client, which build its attributes and hand out
 * a falling Order number. Server entries get IsAdminOnly equal to that captured flag, and Client
 * entries never get it. The constructor ends with a startup check of the four read-only safety
 * options, so that check has to stay the last step.
 */
using BepInEx.Configuration;
using UnityEngine;
using ValheimLocationRestorer.Restoration;

namespace ValheimLocationRestorer.Configuration;

/// <summary>
/// Todas as opções do mod, agrupadas e descritas.
/// Opções de mundo são marcadas como IsAdminOnly (Jötunn): o servidor impõe o valor e
/// só administradores podem alterá-lo. Opções de cliente ficam fora da sincronia.
/// </summary>
internal sealed class ConfigurationManager
{
    /// <summary>
    /// Section names shared by the Bind calls below. BepInEx identifies an entry by section plus
    /// key, so renaming either one means an existing value in the cfg file no longer matches, and
    /// the entry comes back with its default.
    /// </summary>
    private const string General = "General";
    private const string Restoration = "Restoration";
    private const string Categories = "Location Categories";
    private const string Protection = "Protection";
    private const string WorldCycle = "World Cycle";
    private const string Notifications = "Notifications";
    private const string Multiplayer = "Multiplayer";
    private const string Safety = "Safety";
    private const string History = "History";
    private const string Performance = "Performance";

    /// <summary>
    /// Kept in cfg-escaped form: each \\n here is a literal backslash followed by n, and Unescape
    /// turns it into a real line break. This is the default of Warning Message and also the
    /// fallback that Message returns when that entry is blank.
    /// </summary>
    public const string DefaultWarningMessage =
        "VALHEIM LOCATION RESTORER\\n\\n" +
        "Atenção, guerreiros!\\n\\n" +
        "Amanhã será realizada a restauração periódica do mundo.\\n\\n" +
        "Pedimos que retornem às suas bases e durmam para avançarmos o dia e " +
        "prepararmos a renovação das masmorras, ruínas e estruturas abandonadas." +
        "\\n\\n" +
        "Territórios protegidos pelas bandeiras permanecerão intactos.";

    /// <summary>
    /// Default of Supported Banner Prefabs: eleven prefab names joined by commas with no spaces, so
    /// the whole list fits on a single cfg line.
    /// </summary>
    public const string DefaultBannerPrefabs =
        "piece_banner01,piece_banner02,piece_banner03,piece_banner04,piece_banner05," +
        "piece_banner06,piece_banner07,piece_banner08,piece_banner09,piece_banner10," +
        "piece_banner11";

    /// <summary>
    /// The config file that every entry is bound into; it is only used through Server and Client,
    /// and both are called only from the constructor.
    /// </summary>
    private readonly ConfigFile _file;
    /// <summary>
    /// Snapshot of Synchronize Configuration taken once in the constructor. Later edits to that
    /// entry do not reach attributes that were already built, so the option only takes effect after
    /// a restart.
    /// </summary>
    private readonly bool _sync;
    private int _order = 1000; // ordem decrescente mantém a declaração ordenada na UI

    public ConfigurationManager(ConfigFile file)
    {
        _file = file;

        // Bound directly rather than through Server, and before everything else, because _sync is
        // read from it on the next step and Server needs that flag. Its Order of 0 is lower than
        // any of the positive orders that Server and Client hand out.
        SynchronizeConfiguration = _file.Bind(Multiplayer, "Synchronize Configuration", true,
            new ConfigDescription(
                "Sincroniza as configurações do servidor para os clientes via Jötunn " +
                "(valores do servidor prevalecem e só administradores podem alterá-los). " +
                "Requer reiniciar o jogo/servidor.",
                null, new ConfigurationManagerAttributes { Order = 0 }));

        // Every Server call below reads this value for IsAdminOnly, so when synchronization is off
        // no entry is marked admin-only.
        _sync = SynchronizeConfiguration.Value;

        // EnableMod is the first entry built by a factory and takes Order 1000; EnableDebugLogs
        // gets 999, and each following entry gets one less.
        EnableMod = Server(General, "Enable Mod", true,
            "Liga/desliga todo o mod. Desligado: nenhuma varredura, aviso ou restauração é executada.");
        // Client entries carry no IsAdminOnly flag whatever _sync holds, unlike every Server
        // entry.
        EnableDebugLogs = Client(General, "Enable Debug Logs", false,
            "Registra mensagens detalhadas no LogOutput.log do BepInEx.");
        // Only the two listed strings are acceptable values. EnglishUi compares against English
        // while ignoring case, and treats any other value as the Portuguese interface.
        Language = Client(General, "Language", "Português",
            "Idioma da interface e do console deste computador.",
            new AcceptableValueList<string>("Português", "English"));
        ShowNotifications = Client(General, "Show Notifications", true,
            "Mostra neste cliente as notificações do mod (avisos de restauração).");
        UiToggleKey = Client(General, "UI Toggle Key", new KeyboardShortcut(KeyCode.F8),
            "Tecla que abre/fecha o painel de administração (somente administradores).");

        EnableAutomaticRestoration = Server(Restoration, "Enable Automatic Restoration", true,
            "Executa restaurações automaticamente ao fim de cada ciclo (ver World Cycle).");
        // The range is 0 to 1000, so this per-location gap may be 0, unlike Days Between
        // Restorations whose range starts at 1. BepInEx clamps ranged values, so a cfg value of
        // 5000 reads back as 1000.
        RestorationIntervalDays = Server(Restoration, "Restoration Interval Days", 10,
            "Intervalo mínimo, em dias do jogo, entre duas restaurações do MESMO local " +
            "(vale para automáticas e manuais sem 'force'). O tamanho do ciclo global é " +
            "'World Cycle > Days Between Restorations'.",
            new AcceptableValueRange<int>(0, 1000));
        EnableManualRestoration = Server(Restoration, "Enable Manual Restoration", true,
            "Permite restaurações manuais pelo painel (F8) ou comandos de console.");

        // Modes A to D map onto RestorationMode values through IsModeEnabled further down.
        EnableCompleteRestoration = Server(Restoration, "Enable Complete Restoration", true,
            "Modo A: recria o local inteiro a partir dos dados originais de geração.");
        EnableStructuralRestoration = Server(Restoration, "Enable Structural Restoration", true,
            "Modo B: recupera apenas estruturas e portas, preservando o restante.");
        EnableDungeonReset = Server(Restoration, "Enable Dungeon Reset", true,
            "Modo C: reinicializa o interior de masmorras (salas, portas, inimigos, baús).");
        EnableCustomRestoration = Server(Restoration, "Enable Custom Restoration", true,
            "Modo D: o administrador escolhe quais elementos e regiões restaurar.");

        // Only two of the four modes can be chosen for automatic runs; AutomaticMode converts this
        // string into the enum.
        AutomaticRestorationMode = Server(Restoration, "Automatic Restoration Mode", "Complete",
            "Modo usado nas restaurações automáticas. Complete = modo A; Structural = modo B.",
            new AcceptableValueList<string>("Complete", "Structural"));

        OnlyRestoreModifiedLocations = Server(Restoration, "Only Restore Modified Locations", true,
            "Restaurações automáticas ignoram locais cuja impressão digital não mudou desde a " +
            "última varredura/restauração (evita trabalho inútil).");
        OnlyDiscoveredLocations = Server(Restoration, "Only Discovered Locations", true,
            "A lista e o ciclo automático só incluem locais já descobertos por jogadores " +
            "(alguém chegou perto deles).");
        // The range is 5 to 500 metres, the same bounds that Protection Radius uses.
        DiscoveryDistance = Server(Restoration, "Discovery Distance", 40f,
            "Distância, em metros, da borda de um local a que um jogador precisa chegar para descobri-lo.",
            new AcceptableValueRange<float>(5f, 500f));

        // One toggle per location category; IsCategoryEnabled maps each LocationCategory value
        // onto one of these eight entries.
        EnableDungeons = Server(Categories, "Enable Dungeons", true,
            "Burial Chambers, Troll Caves, Sunken Crypts, Frost Caves, Infested Mines e outras masmorras.");
        EnableRuins = Server(Categories, "Enable Ruins", true,
            "Torres, muros, ruínas e estruturas antigas de pedra.");
        EnableAbandonedBuildings = Server(Categories, "Enable Abandoned Buildings", true,
            "Cabanas, casas abandonadas, abrigos e construções de madeira.");
        EnableVillages = Server(Categories, "Enable Villages", true,
            "Aldeias Fuling, acampamentos inimigos, vilarejos e assentamentos.");
        EnableFortifications = Server(Categories, "Enable Fortifications", true,
            "Fortes, torres de vigia, paliçadas, portões e estruturas defensivas.");
        EnableMonuments = Server(Categories, "Enable Monuments", true,
            "Monumentos e locais especiais (locais de boss são sempre excluídos).");
        EnableCoastalStructures = Server(Categories, "Enable Coastal Structures", true,
            "Docas, cais, destroços e construções costeiras.");
        EnableDamagedLocations = Server(Categories, "Enable Damaged Locations", true,
            "Locais gerados já danificados/destruídos.");

        EnableBannerProtection = Server(Protection, "Enable Banner Protection", true,
            "Bandeiras do jogo colocadas por jogadores criam uma área protegida contra restauração.");
        ProtectionRadius = Server(Protection, "Protection Radius", 50f,
            "Raio, em metros, da área protegida por cada bandeira.",
            new AcceptableValueRange<float>(5f, 500f));
        // Bound with readOnly so the settings UI shows the option but does not let anyone edit it.
        // The null range argument is passed only to reach the readOnly parameter. The value can
        // still be changed in the cfg file, and WarnIfSafetyDisabled reports that case at startup.
        ProtectPartiallyOverlappingLocations = Server(Protection, "Protect Partially Overlapping Locations", true,
            "SEMPRE ATIVO (regra de segurança): um local que encoste no círculo de proteção é excluído por inteiro.",
            null, readOnly: true);
        DetectAllSupportedBanners = Server(Protection, "Detect All Supported Banners", true,
            "Além da lista abaixo, reconhece qualquer peça construível do Martelo cujo nome " +
            "interno seja de bandeira ($piece_banner*).");
        // Free-text list whose default is DefaultBannerPrefabs; nothing in this class splits or
        // checks it.
        SupportedBannerPrefabs = Server(Protection, "Supported Banner Prefabs", DefaultBannerPrefabs,
            "Prefabs de bandeira aceitos (separados por vírgula). Só contam se existirem no " +
            "jogo e forem peças construíveis do Martelo. Adicione aqui novos tipos de bandeira.");

        EnableWorldCycle = Server(WorldCycle, "Enable World Cycle", true,
            "Conta os dias do ciclo, envia avisos e dispara a restauração automática.");
        // The range is 1 to 1000, so a cycle is never zero days long. With the defaults of 10 days
        // and 1 warning day, the warning falls on day 9.
        DaysBetweenRestorations = Server(WorldCycle, "Days Between Restorations", 10,
            "Duração do ciclo em dias. Padrão 10: dia 9 = aviso, dia 10 = restauração " +
            "após a virada do dia.",
            new AcceptableValueRange<int>(1, 1000));
        // 0 is inside the range and means that no warning is sent; the upper bound of 30 is
        // checked on its own, separately from the cycle length.
        WarningDaysBeforeRestoration = Server(WorldCycle, "Warning Days Before Restoration", 1,
            "Quantos dias antes da restauração o aviso é enviado (0 = sem aviso).",
            new AcceptableValueRange<int>(0, 30));
        RequireSleepTransition = Server(WorldCycle, "Require Sleep Transition", true,
            "A restauração só ocorre numa virada de dia causada pelo sono dos jogadores. " +
            "O mod NUNCA força o sono; se ninguém dormir, espera a próxima virada válida.");
        WaitWhenPlayersInside = Server(WorldCycle, "Wait When Players Are Inside Affected Locations", true,
            "Adia a restauração de um local enquanto houver jogadores nele. Jogadores DENTRO de " +
            "masmorras sempre adiam (regra de segurança).");
        AutomaticOnlyAwayFromPlayers = Server(WorldCycle, "Automatic Only Away From Players", true,
            "Restaurações automáticas adiam locais nas zonas que o jogo mantém carregadas em volta " +
            "de algum jogador.");
        PrioritizeNearestToPlayers = Server(WorldCycle, "Prioritize Nearest To Players", true,
            "No ciclo automático, restaura primeiro os locais mais próximos dos jogadores.");

        EnablePlayerNotifications = Server(Notifications, "Enable Player Notifications", true,
            "Envia as mensagens abaixo a todos os jogadores conectados.");
        // Its default comes from DefaultWarningMessage, and Message falls back to that default
        // when the cfg line is blank.
        WarningMessage = Server(Notifications, "Warning Message", DefaultWarningMessage,
            "Aviso enviado no dia anterior à restauração. Use \\n para quebra de linha.");
        RestorationStartedMessage = Server(Notifications, "Restoration Started Message",
            "VALHEIM LOCATION RESTORER\\n\\nA restauração periódica do mundo começou.",
            "Mensagem ao iniciar a restauração automática.");
        // The description lists three placeholders, {0} restored, {1} ignored and {2} delayed, but
        // the default text only uses {0}.
        RestorationCompletedMessage = Server(Notifications, "Restoration Completed Message",
            "VALHEIM LOCATION RESTORER\\n\\nRestauração concluída: {0} locais renovados.",
            "Mensagem ao concluir. {0} = locais restaurados, {1} = ignorados, {2} = adiados.");
        RestorationDelayedMessage = Server(Notifications, "Restoration Delayed Message",
            "VALHEIM LOCATION RESTORER\\n\\nA restauração foi adiada: aguardando uma virada de " +
            "dia pelo sono ou jogadores saírem dos locais afetados.",
            "Mensagem quando a restauração é adiada.");

        // The same read-only pattern as the other safety rules: the UI cannot change it, but if
        // the cfg file sets it to false, the startup warning is logged.
        ServerAuthoritativeMode = Server(Multiplayer, "Server Authoritative Mode", true,
            "SEMPRE ATIVO (regra de segurança): apenas o servidor executa restaurações; " +
            "clientes só enviam pedidos.", null, readOnly: true);
        // A separate entry from Synchronize Configuration: this one covers querying location state
        // and history, not the synchronization of option values.
        SynchronizeRestorationState = Server(Multiplayer, "Synchronize Restoration State", true,
            "Permite que clientes autorizados consultem a lista de locais, estados e histórico " +
            "do servidor.");
        ValidateServerPermissions = Server(Multiplayer, "Validate Server Permissions", true,
            "Exige que o jogador esteja no adminlist.txt do servidor para CONSULTAR a lista, o " +
            "histórico e as bandeiras. Restaurar e forçar varreduras SEMPRE exige administrador, " +
            "com ou sem esta opção.");

        // Unlike the read-only safety rules, this option can be edited, and WarnIfSafetyDisabled
        // does not check it.
        ProtectPlayerBuildings = Server(Safety, "Protect Player Buildings", true,
            "Ignora locais que contenham construções, objetos, portais, lápides ou animais " +
            "domesticados de jogadores. Desligado: o local é restaurado em volta deles. " +
            "Objetos de jogadores NUNCA são apagados.");
        PreventDuplicateObjects = Server(Safety, "Prevent Duplicate Objects", true,
            "SEMPRE ATIVO (regra de segurança): objetos recriados que coincidam com objetos " +
            "existentes são removidos.", null, readOnly: true);
        ProtectBossAltars = Server(Safety, "Protect Boss Altars", true,
            "SEMPRE ATIVO (regra permanente): altares, pedras de invocação e locais de " +
            "progressão de bosses nunca são tocados.", null, readOnly: true);
        EnableRecoverySystem = Server(Safety, "Enable Recovery System", true,
            "Mantém um diário da operação em andamento; se o servidor cair no meio, a restauração " +
            "é retomada com segurança ao reiniciar.");
        // A separate entry from Enable History in the History section; the two are read
        // independently.
        EnableRestorationHistory = Server(Safety, "Enable Restoration History", true,
            "Grava o histórico em disco (sobrevive a reinicializações).");

        EnableHistory = Server(History, "Enable History", true, "Registra o histórico de operações.");
        // The default is 300, and BepInEx clamps the value into the range 10 to 5000.
        MaximumHistoryEntries = Server(History, "Maximum History Entries", 300,
            "Número máximo de entradas mantidas.", new AcceptableValueRange<int>(10, 5000));
        RecordSuccessfulOperations = Server(History, "Record Successful Operations", true,
            "Registra restaurações concluídas.");
        RecordFailedOperations = Server(History, "Record Failed Operations", true,
            "Registra operações ignoradas, adiadas ou com falha.");

        // With the defaults, each step handles 40 objects and steps are 0.2 seconds apart; the
        // batch size is clamped into 1 to 1000 and the interval into 0.02 to 5 seconds.
        RestorationBatchSize = Server(Performance, "Restoration Batch Size", 40,
            "Objetos removidos/verificados por passo de processamento.",
            new AcceptableValueRange<int>(1, 1000));
        ProcessingInterval = Server(Performance, "Processing Interval", 0.2f,
            "Segundos entre passos de processamento.",
            new AcceptableValueRange<float>(0.02f, 5f));
        // Clamped into 1 to 8; the default of 1 allows only a single location at a time.
        MaximumSimultaneousOperations = Server(Performance, "Maximum Simultaneous Operations", 1,
            "Quantos locais podem ser restaurados ao mesmo tempo.",
            new AcceptableValueRange<int>(1, 8));
        EnableBackgroundScanning = Server(Performance, "Enable Background Scanning", true,
            "Varre continuamente os locais gerados para manter estado e proteção atualizados. " +
            "Desligado: varre só sob demanda.");
        // Clamped into 1 to 100 locations per background scan step.
        ScanLocationsPerStep = Server(Performance, "Scan Locations Per Step", 6,
            "Locais verificados por passo da varredura em segundo plano.",
            new AcceptableValueRange<int>(1, 100));
        // The range starts at 0, so the pause between automatic restorations may be removed
        // entirely.
        SecondsBetweenAutomaticRestorations = Server(Performance, "Seconds Between Automatic Restorations", 5f,
            "Pausa, em segundos, entre duas restaurações automáticas; cresce com o tamanho da última.",
            new AcceptableValueRange<float>(0f, 600f));

        // Runs last because it reads four entries that must already be bound. It only checks at
        // startup, so later edits are not reported.
        WarnIfSafetyDisabled();
    }

    // ==== fábricas ==========================================================

    private ConfigEntry<T> Server<T>(string section, string key, T def, string description,
        AcceptableValueBase? range = null, bool readOnly = false)
    {
        // Order is post-decremented: this entry gets the current value and the next call gets one
        // less. IsAdminOnly mirrors the captured _sync flag.
        var attrs = new ConfigurationManagerAttributes
        {
            IsAdminOnly = _sync,
            Order = _order--,
            ReadOnly = readOnly
        };
        // BepInEx Bind returns the value stored for this section and key in the file, or writes
        // def when there is none yet.
        return _file.Bind(section, key, def,
            new ConfigDescription(description, range, attrs));
    }

    /// <summary>
    /// Same as Server, but without IsAdminOnly or ReadOnly, so it takes no readOnly parameter.
    /// </summary>
    private ConfigEntry<T> Client<T>(string section, string key, T def, string description,
        AcceptableValueBase? range = null)
    {
        var attrs = new ConfigurationManagerAttributes { Order = _order-- };
        return _file.Bind(section, key, def,
            new ConfigDescription(description, range, attrs));
    }

    /// <summary>
    /// Logs one warning if any of the four read-only safety options reads false. It does not change
    /// their values.
    /// </summary>
    private void WarnIfSafetyDisabled()
    {
        // As regras fixas são impostas no código; este aviso alerta quem editar o
        // cfg manualmente.
        if (!ProtectPartiallyOverlappingLocations.Value || !PreventDuplicateObjects.Value ||
            !ProtectBossAltars.Value || !ServerAuthoritativeMode.Value)
        {
            Core.Log.Warn("Uma ou mais regras de segurança foram desativadas no arquivo de " +
                          "configuração. Elas são obrigatórias e continuam sendo aplicadas pelo " +
                          "código.");
        }
    }

    // ==== utilidades ========================================================

    /// <summary>Idioma da interface e do console deste cliente (opção Language).</summary>
    public bool EnglishUi => string.Equals(Language.Value, "English", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>Mensagens usam \n e \t escapados para caber em uma linha de cfg.</summary>
    public static string Unescape(string value) =>
        (value ?? string.Empty).Replace("\\n", "\n").Replace("\\t", "\t");

    /// <summary>
    /// Builds the display text for a message entry by unescaping the stored value. If the result is
    /// empty or only whitespace, it unescapes the entry's default instead. For example, a cfg value
    /// of \\n becomes a single newline, which counts as whitespace, so the default text is
    /// returned. A null value becomes an empty string and takes the same fallback.
    /// </summary>
    public string Message(ConfigEntry<string> entry)
    {
        string text = Unescape(entry.Value);
        if (string.IsNullOrWhiteSpace(text))
            text = Unescape((string)entry.DefaultValue);
        return text;
    }

    /// <summary>
    /// Maps each category to its toggle; any value not listed returns false, so it is treated as
    /// disabled.
    /// </summary>
    public bool IsCategoryEnabled(Logic.LocationCategory category) => category switch
    {
        Logic.LocationCategory.Dungeons => EnableDungeons.Value,
        Logic.LocationCategory.Ruins => EnableRuins.Value,
        Logic.LocationCategory.AbandonedBuildings => EnableAbandonedBuildings.Value,
        Logic.LocationCategory.Villages => EnableVillages.Value,
        Logic.LocationCategory.Fortifications => EnableFortifications.Value,
        Logic.LocationCategory.Monuments => EnableMonuments.Value,
        Logic.LocationCategory.CoastalStructures => EnableCoastalStructures.Value,
        Logic.LocationCategory.DamagedLocations => EnableDamagedLocations.Value,
        _ => false
    };

    /// <summary>
    /// Maps each mode to its enable flag; any value not listed returns false.
    /// </summary>
    public bool IsModeEnabled(RestorationMode mode) => mode switch
    {
        RestorationMode.Complete => EnableCompleteRestoration.Value,
        RestorationMode.Structural => EnableStructuralRestoration.Value,
        RestorationMode.Dungeon => EnableDungeonReset.Value,
        RestorationMode.Custom => EnableCustomRestoration.Value,
        _ => false
    };

    /// <summary>
    /// Only Structural, in any letter case, selects RestorationMode.Structural. Complete and every
    /// other string fall through to RestorationMode.Complete.
    /// </summary>
    public RestorationMode AutomaticMode =>
        string.Equals(AutomaticRestorationMode.Value, "Structural", System.StringComparison.OrdinalIgnoreCase)
            ? RestorationMode.Structural
            : RestorationMode.Complete;

    // ==== entradas ==========================================================
    public readonly ConfigEntry<bool> EnableMod;
    /// <summary>
    /// Each entry field below is assigned once in the constructor. readonly fixes the reference
    /// only, and each Value can still change at runtime.
    /// </summary>
    public readonly ConfigEntry<bool> EnableDebugLogs;
    public readonly ConfigEntry<string> Language;
    public readonly ConfigEntry<bool> ShowNotifications;
    public readonly ConfigEntry<KeyboardShortcut> UiToggleKey;

    public readonly ConfigEntry<bool> EnableAutomaticRestoration;
    public readonly ConfigEntry<int> RestorationIntervalDays;
    public readonly ConfigEntry<bool> EnableManualRestoration;
    public readonly ConfigEntry<bool> EnableCompleteRestoration;
    public readonly ConfigEntry<bool> EnableStructuralRestoration;
    public readonly ConfigEntry<bool> EnableDungeonReset;
    public readonly ConfigEntry<bool> EnableCustomRestoration;
    public readonly ConfigEntry<string> AutomaticRestorationMode;
    public readonly ConfigEntry<bool> OnlyRestoreModifiedLocations;
    public readonly ConfigEntry<bool> OnlyDiscoveredLocations;
    public readonly ConfigEntry<float> DiscoveryDistance;

    public readonly ConfigEntry<bool> EnableDungeons;
    public readonly ConfigEntry<bool> EnableRuins;
    public readonly ConfigEntry<bool> EnableAbandonedBuildings;
    public readonly ConfigEntry<bool> EnableVillages;
    public readonly ConfigEntry<bool> EnableFortifications;
    public readonly ConfigEntry<bool> EnableMonuments;
    public readonly ConfigEntry<bool> EnableCoastalStructures;
    public readonly ConfigEntry<bool> EnableDamagedLocations;

    public readonly ConfigEntry<bool> EnableBannerProtection;
    public readonly ConfigEntry<float> ProtectionRadius;
    public readonly ConfigEntry<bool> ProtectPartiallyOverlappingLocations;
    public readonly ConfigEntry<bool> DetectAllSupportedBanners;
    public readonly ConfigEntry<string> SupportedBannerPrefabs;

    public readonly ConfigEntry<bool> EnableWorldCycle;
    public readonly ConfigEntry<int> DaysBetweenRestorations;
    public readonly ConfigEntry<int> WarningDaysBeforeRestoration;
    public readonly ConfigEntry<bool> RequireSleepTransition;
    public readonly ConfigEntry<bool> WaitWhenPlayersInside;
    public readonly ConfigEntry<bool> AutomaticOnlyAwayFromPlayers;
    public readonly ConfigEntry<bool> PrioritizeNearestToPlayers;

    public readonly ConfigEntry<bool> EnablePlayerNotifications;
    public readonly ConfigEntry<string> WarningMessage;
    public readonly ConfigEntry<string> RestorationStartedMessage;
    public readonly ConfigEntry<string> RestorationCompletedMessage;
    public readonly ConfigEntry<string> RestorationDelayedMessage;

    public readonly ConfigEntry<bool> ServerAuthoritativeMode;
    /// <summary>
    /// Declared among the Multiplayer entries, but it is the first one assigned in the constructor,
    /// because _sync is read from it.
    /// </summary>
    public readonly ConfigEntry<bool> SynchronizeConfiguration;
    public readonly ConfigEntry<bool> SynchronizeRestorationState;
    public readonly ConfigEntry<bool> ValidateServerPermissions;

    public readonly ConfigEntry<bool> ProtectPlayerBuildings;
    /// <summary>
    /// Read by WarnIfSafetyDisabled together with ProtectPartiallyOverlappingLocations,
    /// ProtectBossAltars and ServerAuthoritativeMode.
    /// </summary>
    public readonly ConfigEntry<bool> PreventDuplicateObjects;
    public readonly ConfigEntry<bool> ProtectBossAltars;
    public readonly ConfigEntry<bool> EnableRecoverySystem;
    public readonly ConfigEntry<bool> EnableRestorationHistory;

    public readonly ConfigEntry<bool> EnableHistory;
    public readonly ConfigEntry<int> MaximumHistoryEntries;
    public readonly ConfigEntry<bool> RecordSuccessfulOperations;
    public readonly ConfigEntry<bool> RecordFailedOperations;

    public readonly ConfigEntry<int> RestorationBatchSize;
    public readonly ConfigEntry<float> ProcessingInterval;
    public readonly ConfigEntry<int> MaximumSimultaneousOperations;
    public readonly ConfigEntry<bool> EnableBackgroundScanning;
    public readonly ConfigEntry<int> ScanLocationsPerStep;
    /// <summary>
    /// A float in seconds clamped into 0 to 600. The growth with the size of the last restoration,
    /// mentioned in its description, is not computed in this class.
    /// </summary>
    public readonly ConfigEntry<float> SecondsBetweenAutomaticRestorations;
}
