// One test a job, through the plugin as the loader and the game run it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using HarmonyLib;
using Mirror;
using UnityEngine;
using WandFusion.Example;
using Xunit;
using YAPYAP;

namespace WandFusion.Tests
{
    public class JobTests
    {
        /// <summary>
        /// This is the single pair that one fusion should leave, keyed by the host wand (2) with
        /// the absorbed wand (1) as value, which matches FusionRegistry.Add(2, 1) and FuseStateMsg
        /// { hostWand = 2, absorbedWand = 1 } elsewhere.
        /// </summary>
        private static readonly KeyValuePair<uint, uint>[] TwoAbsorbedOne = { new KeyValuePair<uint, uint>(2, 1) };

        [Fact]
        public void LoadBindsThePhrasesFromTheConfigAndPatchesTheGame()
        {
            Assert.NotNull(World.Plugin);
            Assert.Equal("join-wands", WandFusionPlugin.PhraseEnglish.Value);
            Assert.Equal("соедини-тус", WandFusionPlugin.PhraseRussian.Value);
            // The Russian value must reach the config file on disk as the literal Cyrillic text,
            // so the file is read back and searched for the whole line.
            Assert.Contains("PhraseRussian = соедини-тус", File.ReadAllText(World.ConfigPath));

            MethodBase[] patched =
            {
                AccessTools.Method(typeof(VoskSpeechToText), "StartVosk"),
                AccessTools.Method(typeof(VoskSpeechToText), "UpdateGrammar"),
                AccessTools.Method(typeof(VoiceSpell), "CollectHeldSpells"),
                AccessTools.Method(typeof(PawnVoiceCommands), "Start"),
            };
            // Every patched method must list the plugin's Harmony id among its owners;
            // Harmony.GetPatchInfo returns null for a method with no patches, so a missing patch
            // fails here with a null reference rather than a plain assertion.
            foreach (MethodBase method in patched) Assert.Contains("yapyap.wandfusion", Harmony.GetPatchInfo(method).Owners);
        }

        [Fact]
        public void RecognizerStartSetsTheLanguageByModelPathAndTheGrammarGainsThePhrase()
        {
            World.Start(host: false);
            // The language is taken from the model path passed to StartVosk: the Russian model
            // folder gives "ru", and the English one below gives "en".
            World.Vosk.StartVosk(new List<string> { "heal" }, "models/Vosk-Model-Small-RU-0.22");
            Assert.Equal("ru", WandFusionPlugin.CurrentLanguage);
            // The phrase words come after the caller's list, split at the hyphen of "соедини-тус"
            // into two grammar words.
            Assert.Equal(new[] { "heal", "соедини", "тус" }, Grammar());

            World.Vosk.StartVosk(new List<string> { "heal" }, "models/vosk-model-small-en-us-0.15");
            Assert.Equal("en", WandFusionPlugin.CurrentLanguage);
            // UpdateGrammar is patched as well, so a new word list gets the English words "join"
            // and "wands" added after it.
            World.Vosk.UpdateGrammar(new List<string> { "gust" });
            Assert.Equal(new[] { "gust", "join", "wands" }, Grammar());
        }

        [Fact]
        public void OnlyTheLocalPlayersPhraseRequestsAFusion()
        {
            World.Start();
            // The phrase is heard on the joiner's pawn, and three frames later there must still be
            // no pair; only a phrase from the local player counts.
            Scene.JoinerPawn.Voice.HandleResult("join wands");
            World.Step(3);
            Assert.Empty(FusionRegistry.AllPairs());

            // Extra words before, between and after "join" and "wands" still make a match.
            World.Say("please join both wands");
            Assert.Equal(TwoAbsorbedOne, FusionRegistry.AllPairs());
        }

        [Fact]
        public void ServerFusesRightOverLeftDropsTheLeftAndTellsEveryone()
        {
            World.Start();
            World.Say("join wands");

            PawnPropInteractions hands = Scene.HostPawn.PropInteractions;
            // Right over left: the left hand ends up empty, the right-hand wand 2 stays held, and
            // wand 1 from the left hand is the one absorbed.
            Assert.Null(hands.NetworkCurrentLeftHandNetworkProp);
            Assert.Same(World.Wand(2), hands.NetworkCurrentRightHandNetworkProp);
            Assert.Equal(TwoAbsorbedOne, FusionRegistry.AllPairs());
            // Both wands' spawn effects, and the fusion effect that the message's flag asks for.
            Assert.Subset(World.New().ToHashSet(), new HashSet<string> { "fireball_spawn", "ignite_spawn", "freeze_spawn", "shield_spawn" });
            Assert.Contains("WandFusion_Light", World.New());
        }

        [Fact]
        public void ClientsPlayTheEffectInTheSpellsColoursAndHideTheAbsorbedWand()
        {
            World.Start();
            World.Say("join wands");

            Assert.Subset(World.New().ToHashSet(), new HashSet<string> { "WandFusion_Stream", "WandFusion_Burst", "WandFusion_Fog", "WandFusion_Light" });
            // From the host's first spell (freeze) to the absorbed wand's last (ignite).
            ParticleSystem stream = UnityEngine.Object.FindObjectsOfType<ParticleSystem>().Single(ps => ps.name == "WandFusion_Stream");
            // The stream's start colour runs from colorMin to colorMax, so these two checks also
            // fix which end belongs to which wand.
            Assert.Equal(new Color(0.4f, 0.8f, 1f), stream.main.startColor.colorMin);
            Assert.Equal(new Color(1f, 0.7f, 0.2f), stream.main.startColor.colorMax);
            Assert.False(World.Wand(1).GetComponent<MeshRenderer>().enabled);
        }

        [Fact]
        public void HostWandGainsTheAbsorbedSpellsOnceBoundToItsCaster()
        {
            World.Start();
            // The absorbed wand's spells are first initialised with a null caster, so the check
            // below shows that the fusion itself binds them to the host pawn.
            Spell[] absorbed = VoiceSpellAccess.Spells((VoiceSpell)World.Wand(1).Spell);
            foreach (Spell spell in absorbed) spell.Initialize(null);
            World.Say("join wands");

            string[] merged = { "fireball", "freeze", "ignite", "shield" };
            Assert.Equal(merged, Scene.SpellNames(World.Wand(2)));
            Assert.All(absorbed, spell => Assert.Same(Scene.HostPawn.netIdentity, spell.CasterIdentity));
            // A second run of the wand-change handler must give the same four names, so the merged
            // spells are neither lost nor doubled when it repeats.
            World.Wand(2).Spell.OnPickedUpWandsChanged();
            Assert.Equal(merged, Scene.SpellNames(World.Wand(2)));
        }

        [Fact]
        public void AbsorbedWandIsHiddenFollowsTheTipAndGoesWithItsHost()
        {
            World.Start();
            World.Say("join wands");
            NetworkPuppetWandProp absorbed = World.Wand(1), host = World.Wand(2);

            // Hiding means no rendering, no collider, and a kinematic body with collisions off, so
            // the absorbed wand can neither be seen nor bump into anything.
            Assert.False(absorbed.GetComponent<MeshRenderer>().enabled);
            Assert.False(absorbed.GetComponent<Collider>().enabled);
            Assert.True(absorbed.GetComponent<Rigidbody>().isKinematic);
            Assert.False(absorbed.GetComponent<Rigidbody>().detectCollisions);
            // After the host moves, one frame is enough for the absorbed wand to sit exactly on
            // the host's tip.
            host.transform.position = new Vector3(4f, 1f, 4f);
            World.Step();
            Assert.Equal(host.WandTip.position, absorbed.transform.position);

            // Destroying the host through the server must also take the absorbed wand: id 1 leaves
            // the spawned table and its GameObject leaves the scene.
            NetworkServer.Destroy(host.gameObject);
            World.Step(2);
            Assert.False(NetworkServer.spawned.ContainsKey(1));
            Assert.DoesNotContain(absorbed.gameObject, UnityEngine.Object.FindObjectsOfType<GameObject>());
        }

        [Fact]
        public void AWandThatAbsorbedOthersCanBeAbsorbed()
        {
            World.Start();
            World.Say("join wands");
            // The hands are swapped so that wand 5 becomes the host and wand 2, which already
            // holds wand 1, becomes the absorbed wand.
            Scene.PutInHand(Scene.HostPawn, World.Wand(5), true);
            Scene.PutInHand(Scene.HostPawn, World.Wand(2), false);
            World.Say("join wands");

            // The chain is flattened: wand 5 records both 1 and 2, wand 2 keeps no entry of its
            // own, and wand 5 carries all six spells.
            Assert.Equal(new uint[] { 1, 2 }, FusionRegistry.Get(5));
            Assert.Null(FusionRegistry.Get(2));
            Assert.Equal(new[] { "curse", "fireball", "freeze", "ignite", "shield", "vanish" }, Scene.SpellNames(World.Wand(5)));
            foreach (int id in new[] { 1, 2 })
            {
                Assert.False(World.Wand(id).GetComponent<MeshRenderer>().enabled);
                Assert.Equal(World.Wand(5).WandTip.position, World.Wand(id).transform.position);
            }
        }

        [Fact]
        public async Task LateJoinerGetsEveryPairWithoutTheEffect()
        {
            // Only a client runs in this process, with the joiner's pawn as its local player; the
            // host runs as a separate Example.dll process.
            World.Start(host: false);
            NetworkClient.localPlayer = Scene.JoinerPawn.netIdentity;
            int port = FreePort();
            ProcessStartInfo start = new ProcessStartInfo("dotnet")
            {
                Arguments = $"\"{Path.Combine(AppContext.BaseDirectory, "Example.dll")}\" host --port {port}",
                WorkingDirectory = Directory.CreateTempSubdirectory().FullName,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            using Process host = Process.Start(start);
            try
            {
                host.StandardInput.WriteLine("fuse ana");
                // The host's output is read until a line holding the fusion word appears, or until
                // the output ends; the test allows 30 seconds for this.
                Task<bool> fused = Task.Run(() =>
                {
                    for (string line; (line = host.StandardOutput.ReadLine()) != null;)
                        if (line.Contains("поглощена")) return true;
                    return false;
                });
                Assert.True(await fused.WaitAsync(TimeSpan.FromSeconds(30)));

                NetworkClient.Connect("127.0.0.1", port);
                // The test steps up to 250 frames 20 ms apart (about 5 s) and stops early once
                // wand 1's renderer goes off, which shows the pair has arrived.
                for (int i = 0; i < 250 && World.Wand(1).GetComponent<MeshRenderer>().enabled; i++)
                {
                    World.Step();
                    System.Threading.Thread.Sleep(20);
                }

                Assert.Equal(TwoAbsorbedOne, FusionRegistry.AllPairs());
                Assert.False(World.Wand(1).GetComponent<MeshRenderer>().enabled);
                Assert.Equal(new[] { "fireball", "freeze", "ignite", "shield" }, Scene.SpellNames(World.Wand(2)));
                // A late joiner gets the pair only, so nothing is created here.
                Assert.Empty(World.New());
            }
            finally
            {
                // This is in finally so that the host's input is closed, and the process awaited
                // for up to 10 s, even after a failed assertion.
                host.StandardInput.Close();
                host.WaitForExit(10000);
            }
        }

        [Fact]
        public void SessionStopClearsTheRecordAndEachConnectionAsksOnce()
        {
            World.Start();
            // A recorded pair must be gone one frame after the server shuts down.
            FusionRegistry.Add(2, 1);
            NetworkServer.Shutdown();
            World.Step();
            Assert.Empty(FusionRegistry.AllPairs());

            World.Start(host: false);
            // A bare TCP listener on port 0 takes the server's place, so the test can read exactly
            // what the client sends when it connects.
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            int port = ((IPEndPoint)server.LocalEndpoint).Port;
            // There are two rounds; each new connection must send exactly one sync request, and
            // the second round ends after that check.
            foreach (bool again in new[] { false, true })
            {
                NetworkClient.Connect("127.0.0.1", port);
                using TcpClient conn = server.AcceptTcpClient();
                World.Step(10);
                Assert.Equal(new[] { "WandFusion.FuseSyncRequestMsg" }, Received(conn));
                if (again) break;

                // A pair is put into the record before the connection is dropped, so the check
                // below shows that the client's disconnect clears it.
                FusionRegistry.Add(2, 1);
                conn.Close();
                // The loop steps up to 100 frames, 20 ms apart, until the client sees the closed
                // socket; one more frame then lets the clearing run.
                for (int i = 0; i < 100 && NetworkClient.active; i++)
                {
                    World.Step();
                    System.Threading.Thread.Sleep(20);
                }
                World.Step();
                Assert.Empty(FusionRegistry.AllPairs());
            }
            server.Stop();
        }

        /// <summary>
        /// The recogniser's private _grammar list is read by reflection.
        /// </summary>
        private static List<string> Grammar() =>
            (List<string>)AccessTools.Field(typeof(VoskSpeechToText), "_grammar").GetValue(World.Vosk);

        private static int FreePort()
        {
            // Binding to port 0 lets the OS pick an unused loopback port, which is read back and
            // then released.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>The type names of the messages that arrived, in Mirror's stand-in framing.</summary>
        private static List<string> Received(TcpClient conn)
        {
            List<string> types = new List<string>();
            // Each frame is a 32-bit length followed by that many bytes, which begin with the
            // message type name; the loop ends when a read waits longer than 500 ms or the stream
            // ends, as both throw an IOException.
            conn.ReceiveTimeout = 500;
            BinaryReader reader = new BinaryReader(conn.GetStream());
            try
            {
                while (true)
                {
                    byte[] frame = reader.ReadBytes(reader.ReadInt32());
                    types.Add(new BinaryReader(new MemoryStream(frame)).ReadString());
                }
            }
            catch (IOException)
            {
                return types;
            }
        }
    }
}
