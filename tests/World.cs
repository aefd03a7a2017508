// What the tests share: the plugin, created once as the loader creates it (its patches stay for the
// whole run), and a new scene for each test, as the host or with no network at all.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mirror;
using UnityEngine;
using WandFusion.Example;
using Xunit;
using YAPYAP;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WandFusion.Tests
{
    internal static class World
    {
        /// <summary>
        /// Written by the static constructor before the plugin component is added, so the file
        /// already exists when the plugin is created.
        /// </summary>
        public const string ConfigPath = "BepInEx/config/yapyap.wandfusion.cfg";
        public static readonly WandFusionPlugin Plugin;
        public static VoskSpeechToText Vosk;
        /// <summary>
        /// Stays null until Start first runs, so calling New before any Start throws.
        /// </summary>
        private static HashSet<GameObject> _before;

        static World()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, "[Voice]\nPhraseEnglish = join-wands\n");
            Plugin = new GameObject("BepInEx_Manager").AddComponent<WandFusionPlugin>();
            // Registered once for the whole run; Scene.HostPawn is read at connect time, so each
            // host connection gets the pawn of the scene most recently built.
            NetworkServer.OnConnectedEvent += conn => NetworkServer.AddPlayerForConnection(conn, Scene.HostPawn.gameObject);
        }

        public static void Start(bool host = true)
        {
            // Networking is shut down before objects are destroyed; only the plugin's object
            // survives, keeping its patches.
            NetworkClient.Disconnect();
            NetworkServer.Shutdown();
            foreach (GameObject go in Object.FindObjectsOfType<GameObject>())
                if (go != Plugin.gameObject) Object.Destroy(go);
            // Object.Destroy takes effect at the end of a frame, so one step runs before the
            // spawned maps are emptied.
            Step();
            NetworkServer.spawned.Clear();
            NetworkClient.spawned.Clear();
            FusionRegistry.Clear();

            Scene.Build(NetworkServer.spawned, NetworkClient.spawned);
            NetworkClient.localPlayer = Scene.HostPawn.netIdentity;
            Vosk = new GameObject("Vosk").AddComponent<VoskSpeechToText>();
            Vosk.StartVosk(Scene.SpellWords(), "vosk-model-small-en-us-0.15");
            // With host false, no server or client is started and the test runs without a network.
            if (host)
            {
                NetworkServer.Listen(0);
                NetworkClient.ConnectHost();
            }
            Step();
            // Taken after a step, so objects made while connecting do not count as new.
            _before = new HashSet<GameObject>(Object.FindObjectsOfType<GameObject>());
        }

        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++) Frame.Step(0.02f);
        }

        public static void Say(string speech)
        {
            Vosk.Recognize(speech);
            // Three steps of 0.02 s advance the scene 0.06 s after the speech is recognised.
            Step(3);
        }

        /// <summary>
        /// Net id 1 maps to Wands[0].
        /// </summary>
        public static NetworkPuppetWandProp Wand(int netId) => Scene.Wands[netId - 1];

        /// <summary>The objects made since the scene was built, by name.</summary>
        public static List<string> New() =>
            Object.FindObjectsOfType<GameObject>().Where(go => !_before.Contains(go)).Select(go => go.name).ToList();
    }
}
