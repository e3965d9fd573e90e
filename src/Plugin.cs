/*
 * BepInEx entry point that creates the configuration, the ModContext, the Harmony patches and the
 * chat command. It forwards each frame to ModContext.Tick and shuts it down and unpatches on
 * destroy, logging any exception instead of letting it escape.
 */
using BepInEx;
using HarmonyLib;
using ValheimLocationRestorer.Configuration;
using ValheimLocationRestorer.Commands;
using ValheimLocationRestorer.Core;
using ValheimLocationRestorer.Patches;

namespace ValheimLocationRestorer
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [Jotunn.Utils.NetworkCompatibility(Jotunn.Utils.CompatibilityLevel.VersionCheckOnly, Jotunn.Utils.VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "Dorlatra.ValheimLocationRestorer";
        public const string PluginName = "Valheim Location Restorer";
        public const string PluginVersion = "0.3.2";

        private Harmony _harmony;
        private ModContext _context;

        private void Awake()
        {
            Log.Init(Logger);
            try
            {
                ConfigurationManager config = new ConfigurationManager(Config);
                // A delegate, so the debug flag is read live and config changes apply without a
                // restart.
                Log.DebugEnabled = () => config.EnableDebugLogs.Value;
                _context = new ModContext(config);
                _harmony = new Harmony(PluginGuid);
                _harmony.PatchAll(typeof(Plugin).Assembly);
                // Optional patches are applied after PatchAll and receive the context they need.
                OptionalPatches.Apply(_harmony, _context);
                RestorerCommand.Register();
                Log.Info("Valheim Location Restorer " + PluginVersion + " carregado.");
            }
            catch (System.Exception e)
            {
                Log.Exception("Valheim Location Restorer falhou ao iniciar", e);
            }
        }

        private void Update()
        {
            // Unscaled delta keeps the timers independent of the game's time scale. The context is
            // null if Awake failed, and then nothing runs.
            try { _context?.Tick(UnityEngine.Time.unscaledDeltaTime); }
            catch (System.Exception e) { Log.Exception("Update", e); }
        }

        private void OnDestroy()
        {
            try { _context?.Shutdown(); }
            catch (System.Exception e) { Log.Exception("Shutdown", e); }
            // Patches are removed after shutdown, so the context still unloads with them in place.
            _harmony?.UnpatchSelf();
        }
    }
}
