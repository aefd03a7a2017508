// The start: plays the loader's and the game's part around the plugin. `host` is the hosting player
// (server and local client), `join` a second player who connects to the host on this machine.
// Each line of standard input is what the local player says; `left N` / `right N` put wand N into
// that hand (host only). A second after each line, every wand and the fusion effects alive are
// printed. End of input ends the run.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using Mirror;
using UnityEngine;
using YAPYAP;

namespace WandFusion.Example
{
    public static class Program
    {
        private const int DefaultPort = 7777;
        private const string DefaultModel = "vosk-model-small-en-us-0.15";

        public static int Main(string[] args)
        {
            string mode = args.FirstOrDefault();
            if (mode != "host" && mode != "join")
            {
                Console.Error.WriteLine("usage: host|join [--port N] [--model PATH]");
                return 2;
            }
            // A --port with no value after it, given as the last argument, falls back to 7777,
            // while a value that is not an integer makes int.Parse throw before anything is built.
            int port = int.Parse(Option(args, "--port") ?? DefaultPort.ToString());
            string model = Option(args, "--model") ?? DefaultModel;
            // Makes the F2 intensities and the Vector3 positions in the printout use a dot as
            // decimal separator whatever the machine's locale.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

            // As the loader does: the plugin is added to a GameObject of its own.
            new GameObject("BepInEx_Manager").AddComponent<WandFusionPlugin>();

            bool host = mode == "host";
            // The host is server and client in one process, so both of its spawned maps must know
            // the same netIds, while the joiner has only a client side.
            if (host) Scene.Build(NetworkServer.spawned, NetworkClient.spawned);
            else Scene.Build(NetworkClient.spawned);
            Pawn me = host ? Scene.HostPawn : Scene.JoinerPawn;
            if (host)
            {
                // The host's own connection comes first, then the joiner's.
                int players = 0;
                // ConnectHost below raises this at once on the main thread, while a socket
                // connection is only posted and handled in a later frame step, so the counter's 0
                // goes to the host's pawn and 1 to the joiner's, and any further connection would
                // also get the joiner's pawn.
                NetworkServer.OnConnectedEvent += conn =>
                    NetworkServer.AddPlayerForConnection(conn, (players++ == 0 ? Scene.HostPawn : Scene.JoinerPawn).gameObject);
                NetworkServer.Listen(port);
                NetworkClient.ConnectHost();
            }
            else NetworkClient.Connect("localhost", port);
            // Set by hand on both sides: the recognizer hands what it heard to the pawn of
            // localPlayer, and isLocalPlayer compares against it.
            NetworkClient.localPlayer = me.netIdentity;

            VoskSpeechToText vosk = new GameObject("Vosk").AddComponent<VoskSpeechToText>();
            // The grammar is the ten spell words, so any other word of a line is dropped before it
            // reaches the pawn's voice.
            vosk.StartVosk(Scene.SpellWords(), model);

            // Everything built so far, the spells' prefabs included; Print reports any object that
            // is not in this set as an effect.
            HashSet<GameObject> scene = new HashSet<GameObject>(UnityEngine.Object.FindObjectsOfType<GameObject>());
            BlockingCollection<string> lines = new BlockingCollection<string>();
            // Console.ReadLine blocks, so it runs on its own thread, and as a background thread it
            // does not keep the process alive at the end.
            new Thread(() =>
            {
                for (string line; (line = Console.ReadLine()) != null;) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            Stopwatch clock = Stopwatch.StartNew();
            double last = 0, printAt = -1;
            string said = null;
            // IsCompleted turns true only when input has ended and every line is taken, and the
            // pending print keeps the loop going so the last line still gets its printout.
            while (printAt >= 0 || !lines.IsCompleted)
            {
                double now = clock.Elapsed.TotalSeconds;
                // Passes the seconds since the previous pass; messages that other threads received
                // are handled in this step.
                Frame.Step((float)(now - last));
                last = now;
                if (printAt >= 0 && now >= printAt)
                {
                    Print(said, scene);
                    printAt = -1;
                }
                // A new line is taken only once the previous one has been printed, so lines typed
                // together are handled a second or more apart.
                if (printAt < 0 && lines.TryTake(out said))
                {
                    Say(said, me, vosk);
                    printAt = now + 1;
                }
                Thread.Sleep(15);
            }

            NetworkClient.Disconnect();
            NetworkServer.Shutdown();
            return 0;
        }

        private static string Option(string[] args, string name)
        {
            int at = Array.IndexOf(args, name);
            // With args { "host", "--port" } the name is the last argument, so this gives null and
            // the caller's default is used.
            return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
        }

        private static void Say(string line, Pawn me, VoskSpeechToText vosk)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Only exactly two words such as "right 5", with a whole number, are a hand command;
            // "right five" or "left 5 now" go to the recognizer as speech.
            if (words.Length == 2 && (words[0] == "left" || words[0] == "right") && uint.TryParse(words[1], out uint id))
            {
                NetworkPuppetWandProp wand = Scene.Wands.FirstOrDefault(w => w.netIdentity.netId == id);
                if (!NetworkServer.active) Console.WriteLine("Only the host puts wands in hands.");
                else if (wand == null) Console.WriteLine("There is no wand " + id + ".");
                else Scene.PutInHand(me, wand, words[0] == "right");
            }
            else vosk.Recognize(line);
        }

        private static void Print(string said, HashSet<GameObject> scene)
        {
            Console.WriteLine($"--- a second after \"{said}\" ---");
            foreach (NetworkPuppetWandProp wand in Scene.Wands)
            {
                string hand = "in no hand";
                foreach (Pawn pawn in new[] { Scene.HostPawn, Scene.JoinerPawn })
                {
                    if (pawn.PropInteractions.NetworkCurrentLeftHandNetworkProp == wand) hand = "in " + pawn.name + "'s left hand";
                    if (pawn.PropInteractions.NetworkCurrentRightHandNetworkProp == wand) hand = "in " + pawn.name + "'s right hand";
                }
                string seen = wand.GetComponent<MeshRenderer>().enabled ? "seen" : "hidden";
                Console.WriteLine($"wand {wand.netIdentity.netId} ({wand.WandType}): {hand}, {seen} at {wand.transform.position}, "
                                + "spells: " + string.Join(", ", Scene.SpellNames(wand)));
            }

            // Effects are the objects created since the snapshot, such as the copies the
            // VfxManager spawns, which last two seconds; one with a Light shows its intensity.
            List<string> effects = UnityEngine.Object.FindObjectsOfType<GameObject>().Where(go => !scene.Contains(go))
                .Select(go => go.GetComponent<Light>() is Light light ? $"{go.name} (intensity {light.intensity:F2})" : go.name)
                .ToList();
            Console.WriteLine("effects: " + (effects.Count > 0 ? string.Join(", ", effects) : "none"));
        }
    }
}
