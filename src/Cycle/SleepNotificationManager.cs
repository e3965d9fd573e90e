using System;
using ValheimLocationRestorer.Configuration;
using ValheimLocationRestorer.Core;
using ValheimLocationRestorer.Network;
using ValheimLocationRestorer.Restoration;

namespace ValheimLocationRestorer.Cycle
{
    /// <summary>
    /// Textos de aviso antes da dormida e da restauração — 100% configuráveis, sem
    /// aviso fixo no código. Nunca interrompe o sono.
    /// </summary>
    internal sealed class SleepNotificationManager
    {
        private readonly ConfigurationManager _config;
        private readonly NetworkManager _network;

        public SleepNotificationManager(ConfigurationManager config, NetworkManager network)
        {
            _config = config;
            _network = network;
        }

        public void SendWarning() { Broadcast(_config.Message(_config.WarningMessage)); }
        public void SendStarted() { Broadcast(_config.Message(_config.RestorationStartedMessage)); }
        public void SendDelayed() { Broadcast(_config.Message(_config.RestorationDelayedMessage)); }

        public void SendCompleted(CycleSummary summary)
        {
            string text = _config.Message(_config.RestorationCompletedMessage);
            string msg;
            try
            {
                // {0} is restored, {1} skipped and {2} deferred. A null summary gives zeros.
                msg = string.Format(text, summary != null ? summary.Restored : 0,
                    summary != null ? summary.Skipped : 0, summary != null ? summary.Deferred : 0);
            }
            catch (FormatException)
            {
                // Stray braces or an index above 2 throw FormatException.
                msg = text; // formato do jogador inválido: envia o texto cru
            }
            Broadcast(msg);
        }

        private void Broadcast(string text)
        {
            // When disabled or empty, nothing is logged or sent.
            if (!_config.EnablePlayerNotifications.Value || string.IsNullOrEmpty(text)) return;
            // Também registra no log do BepInEx: mods/relay podem consumi-lo.
            Log.Info("[Notificação] " + text.Replace('\n', ' '));
            _network.BroadcastNotification(text);
        }
    }
}
