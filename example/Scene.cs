// The scene that every player's process builds alike, with the same netIds: the host's pawn (10)
// and the joiner's (11), each holding two wands of different types, and a free wand. Wands 1 to 5
// each have two spells, a particle glow, a renderer, a collider and a rigidbody.
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Mirror;
using UnityEngine;
using YAPYAP;

namespace WandFusion.Example
{
    public static class Scene
    {
        /// <summary>
        /// Reaches the VoiceSpell's private spells array, the wand's own spells, so NewWand can
        /// fill it and PutInHand can give each of them a caster.
        /// </summary>
        private static readonly AccessTools.FieldRef<VoiceSpell, Spell[]> Spells =
            AccessTools.FieldRefAccess<VoiceSpell, Spell[]>("spells");

        /// <summary>
        /// The private list that the VoiceSpell rebuilds from its spells and sorts by name;
        /// SpellNames reads it.
        /// </summary>
        private static readonly AccessTools.FieldRef<VoiceSpell, List<Spell>> AllSpells =
            AccessTools.FieldRefAccess<VoiceSpell, List<Spell>>("allSpells");

        /// <summary>
        /// The order sets the netIds: Build gives kind i the netId i + 1, so Fire is wand 1 and
        /// Shadow is wand 5.
        /// </summary>
        private static readonly (string type, (string name, Color color)[] spells)[] Kinds =
        {
            ("Fire", new[] { ("fireball", new Color(1f, 0.35f, 0.1f)), ("ignite", new Color(1f, 0.7f, 0.2f)) }),
            ("Frost", new[] { ("freeze", new Color(0.4f, 0.8f, 1f)), ("shield", new Color(0.6f, 0.6f, 1f)) }),
            ("Storm", new[] { ("lightning", new Color(0.9f, 0.9f, 0.3f)), ("gust", new Color(0.7f, 1f, 0.9f)) }),
            ("Life", new[] { ("heal", new Color(0.3f, 1f, 0.4f)), ("grow", new Color(0.6f, 0.9f, 0.2f)) }),
            ("Shadow", new[] { ("curse", new Color(0.5f, 0.2f, 0.7f)), ("vanish", new Color(0.3f, 0.3f, 0.4f)) }),
        };

        public static Pawn HostPawn, JoinerPawn;
        public static List<NetworkPuppetWandProp> Wands;

        /// <summary>Builds the scene and records its netIds in each of the given `spawned` maps.</summary>
        public static void Build(params Dictionary<uint, NetworkIdentity>[] spawned)
        {
            // Built first so that its Awake sets Instance; a spell plays an effect only while
            // Instance is set.
            new GameObject("VfxManager").AddComponent<VfxManager>();
            // The pawn netIds 10 and 11 stay clear of the wands' 1 to 5, since all netIds share
            // one spawned map per side.
            HostPawn = NewPawn("Host", 10, new Vector3(0f, 0f, 0f), spawned);
            JoinerPawn = NewPawn("Joiner", 11, new Vector3(0f, 0f, 3f), spawned);
            Wands = Kinds.Select((kind, i) => NewWand((uint)i + 1, kind.type, kind.spells, spawned)).ToList();

            // Build runs on host and joiner alike and sets the hands directly, so both processes
            // start with the same holders without any message.
            PutInHand(HostPawn, Wands[0], false);
            PutInHand(HostPawn, Wands[1], true);
            PutInHand(JoinerPawn, Wands[2], false);
            PutInHand(JoinerPawn, Wands[3], true);
            Wands[4].transform.position = new Vector3(2f, 0.8f, 1f);
        }

        /// <summary>The words of every spell: the recognizer's grammar.</summary>
        public static List<string> SpellWords() => Kinds.SelectMany(k => k.spells.Select(s => s.name)).ToList();

        /// <summary>All the spells that the wand can cast.</summary>
        public static IEnumerable<string> SpellNames(NetworkPuppetWandProp wand) =>
            AllSpells((VoiceSpell)wand.Spell).Select(s => s.name);

        /// <summary>Moves the wand out of any hand into this one; the pawn becomes its spells' caster.</summary>
        public static void PutInHand(Pawn pawn, NetworkPuppetWandProp wand, bool right)
        {
            // Clears every hand that holds this wand, so moving wand 1 from the left to the right
            // hand leaves the left one empty; the wand that was in the chosen hand is only
            // replaced, and it keeps its position and its caster.
            wand.ServerHandleDrop(true, default);
            if (right) pawn.PropInteractions.NetworkCurrentRightHandNetworkProp = wand;
            else pawn.PropInteractions.NetworkCurrentLeftHandNetworkProp = wand;
            // Beside the pawn: the host at the origin gets a right-hand wand at (0.3, 1, 0.3) and
            // a left-hand one at (-0.3, 1, 0.3).
            wand.transform.position = pawn.transform.position + new Vector3(right ? 0.3f : -0.3f, 1f, 0.3f);

            VoiceSpell voice = (VoiceSpell)wand.Spell;
            // Prepend adds the VoiceSpell itself, so it and each of its two spells take the pawn
            // as caster.
            foreach (Spell spell in Spells(voice).Prepend(voice)) spell.Initialize(pawn.netIdentity);
            voice.OnPickedUpWandsChanged();
        }

        private static Pawn NewPawn(string name, uint netId, Vector3 position, Dictionary<uint, NetworkIdentity>[] spawned)
        {
            GameObject go = new GameObject(name);
            go.transform.position = position;
            Register(go, netId, spawned);
            go.AddComponent<PawnPropInteractions>();
            go.AddComponent<PawnVoice>();
            go.AddComponent<PawnVoiceCommands>();
            return go.AddComponent<Pawn>();
        }

        private static NetworkPuppetWandProp NewWand(uint netId, string type, (string name, Color color)[] spells,
                                                    Dictionary<uint, NetworkIdentity>[] spawned)
        {
            GameObject go = new GameObject("Wand " + netId);
            Register(go, netId, spawned);
            go.AddComponent<MeshRenderer>();
            go.AddComponent<Collider>();
            go.AddComponent<Rigidbody>();
            Child(go, "Glow", default).AddComponent<ParticleSystem>().GetComponent<ParticleSystemRenderer>().sharedMaterial =
                new Material(Shader.Find("Particles/Standard Unlit"));

            NetworkPuppetWandProp wand = go.AddComponent<NetworkPuppetWandProp>();
            wand.WandType = type;
            // The tip is 0.3 ahead of the wand's origin along its local z.
            wand.WandTip = Child(go, "Tip", new Vector3(0f, 0f, 0.3f)).transform;

            VoiceSpell voice = go.AddComponent<VoiceSpell>();
            Spells(voice) = spells.Select(s =>
            {
                // Each spell sits on a child named after it, and a component's name is its
                // GameObject's, so the sort by name and SpellNames both use the spell words.
                Spell spell = Child(go, s.name, default).AddComponent<Spell>();
                spell.ChargeableColor = s.color;
                // The prefabs are plain objects made now, before Program takes its snapshot, so
                // only the copies spawned from them count as effects.
                spell.SpellData = new SpellData
                {
                    spawnVFXPrefab = new GameObject(s.name + "_spawn"),
                    impactVFXPrefab = new GameObject(s.name + "_impact"),
                };
                return spell;
            }).ToArray();
            // Fills the sorted list while no pawn holds the wand, so the free wand 5 lists its
            // spells too.
            voice.OnPickedUpWandsChanged();
            return wand;
        }

        private static void Register(GameObject go, uint netId, Dictionary<uint, NetworkIdentity>[] spawned)
        {
            NetworkIdentity identity = go.AddComponent<NetworkIdentity>();
            identity.netId = netId;
            // The same identity goes into every map given, keyed by its netId; a repeated netId
            // would overwrite the earlier entry.
            foreach (Dictionary<uint, NetworkIdentity> side in spawned) side[netId] = identity;
        }

        private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
        {
            GameObject child = new GameObject(name);
            // The parent is set before localPosition, so the offset is measured from the parent.
            child.transform.parent = parent.transform;
            child.transform.localPosition = localPosition;
            return child;
        }
    }
}
