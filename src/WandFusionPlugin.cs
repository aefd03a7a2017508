/*
 * Boots the mod under BepInEx: it binds the two fusion phrases, registers message serializers and
 * applies the Harmony patches. Each frame it polls Mirror's server and client state, installing
 * the fusion handlers when a side starts and clearing the registry when it stops. A remote client
 * asks the server for existing fusions once it is ready. Every half second hider components are
 * attached for pairs whose absorbed wand has appeared.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace WandFusion
{
    [BepInPlugin("yapyap.wandfusion", "Wand Fusion", "0.4.0")]
    public class WandFusionPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        internal static string CurrentLanguage = "en";

        internal static ConfigEntry<string> PhraseRussian;
        internal static ConfigEntry<string> PhraseEnglish;

        /// <summary>
        /// Any language other than "ru" uses the English phrase.
        /// </summary>
        internal static string CurrentPhrase =>
            CurrentLanguage == "ru" ? PhraseRussian.Value : PhraseEnglish.Value;

        private bool _serverHandlersSet;
        private bool _clientHandlersSet;
        private bool _clientSynced;
        private float _ensureTimer;

        private void Awake()
        {
            Log = Logger;
            PhraseRussian = Config.Bind("Voice", "PhraseRussian", "соедини-тус",
                "Фраза слияния, когда в игре выбран русский язык распознавания. "
              + "Каждый кусочек между дефисами должен быть словом из словаря Vosk.");
            PhraseEnglish = Config.Bind("Voice", "PhraseEnglish", "fuse-ana",
                "Fusion phrase when the game's voice language is English (also used for other languages). "
              + "Each dash-separated part must be a word known to Vosk.");

            // Serializers are set before any fusion message can be sent or received.
            FusionNet.RegisterSerializers();

            Harmony harmony = new Harmony("yapyap.wandfusion");
            harmony.PatchAll();

            Log.LogInfo("Wand Fusion загружен. RU: \"" + PhraseRussian.Value + "\", EN: \"" + PhraseEnglish.Value + "\"");
        }

        private void Update()
        {
            // Серверные хендлеры нужны только там, где живёт сервер (хост).
            if (NetworkServer.active && !_serverHandlersSet)
            {
                // The true argument makes Mirror accept these only from authenticated connections.
                NetworkServer.ReplaceHandler<FuseRequestMsg>(FusionNet.OnServerFuseRequest, true);
                NetworkServer.ReplaceHandler<FuseSyncRequestMsg>(FusionNet.OnServerSyncRequest, true);
                _serverHandlersSet = true;
            }
            else if (!NetworkServer.active && _serverHandlersSet)
            {
                // Stopping the server clears the shared registry, which on a host also empties the
                // client's view.
                _serverHandlersSet = false;
                FusionRegistry.Clear();
            }

            // Клиентский хендлер.
            if (NetworkClient.active && !_clientHandlersSet)
            {
                NetworkClient.ReplaceHandler<FuseStateMsg>(FusionNet.OnClientFuseState, true);
                _clientHandlersSet = true;
            }
            else if (!NetworkClient.active && _clientHandlersSet)
            {
                _clientHandlersSet = false;
                _clientSynced = false;
                FusionRegistry.Clear();
            }

            // К хосту может подключиться кто угодно - попросим состояние у сервера.
            if (NetworkClient.active && NetworkClient.ready && !NetworkServer.active && !_clientSynced)
            {
                NetworkClient.Send(new FuseSyncRequestMsg());
                _clientSynced = true;
            }

            _ensureTimer -= Time.deltaTime;
            if (_ensureTimer <= 0f)
            {
                // The timer starts at zero, so the first pass runs on the first frame and then
                // every 0.5 s.
                _ensureTimer = 0.5f;
                FusionNet.EnsureHiders();
            }
        }
    }
}
