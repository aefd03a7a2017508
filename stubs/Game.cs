// Stand-in for the game the plugin is made for, in the namespace that the plugin imports: a plain
// one, with only the members that the plugin and the start use. Wands carry a VoiceSpell that lists
// their spells, pawns hold a prop in each hand and hear their player through the recognizer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Mirror;
using UnityEngine;

namespace YAPYAP
{
    public enum SpellEffectType
    {
        Spawn,
        Impact,
    }

    public class SpellData
    {
        public GameObject spawnVFXPrefab;
        public GameObject impactVFXPrefab;
    }

    public class Spell : NetworkBehaviour
    {
        public Color ChargeableColor;
        public SpellData SpellData;

        public NetworkIdentity CasterIdentity { get; private set; }

        public void Initialize(NetworkIdentity caster) => CasterIdentity = caster;

        public virtual void OnPickedUpWandsChanged()
        {
        }

        /// <summary>Spawns the effect's prefab through the VfxManager.</summary>
        public void RpcPlayEffect(SpellEffectType type, Vector3 position, Quaternion rotation)
        {
            GameObject prefab = type == SpellEffectType.Spawn ? SpellData?.spawnVFXPrefab : SpellData?.impactVFXPrefab;
            if (prefab != null && VfxManager.Instance != null) VfxManager.Instance.SpawnVfx(prefab, position, rotation, null, 2f);
        }
    }

    /// <summary>The spell of a wand: its own spells, and all that it can cast, sorted by name.</summary>
    public class VoiceSpell : Spell
    {
        private Spell[] spells = new Spell[0];
        private List<Spell> allSpells = new List<Spell>();

        public override void OnPickedUpWandsChanged() => CollectHeldSpells();

        // Not inlined into its callers, so that a patch on it is always run.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CollectHeldSpells()
        {
            allSpells = spells.ToList();
            SortSpells();
        }

        private void SortSpells() => allSpells.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
    }

    public class NetworkPuppetWandProp : NetworkBehaviour
    {
        public string WandType;
        public Transform WandTip;
        public Transform VFXTip;

        public Spell Spell => GetComponent<Spell>();

        public bool IsSameTypeWand(NetworkIdentity other) => other.GetComponent<NetworkPuppetWandProp>()?.WandType == WandType;

        /// <summary>Takes the wand out of the hand that holds it.</summary>
        public void ServerHandleDrop(bool fromServer, Vector3 velocity)
        {
            foreach (PawnPropInteractions hands in UnityEngine.Object.FindObjectsOfType<PawnPropInteractions>())
            {
                if (hands.NetworkCurrentLeftHandNetworkProp == this) hands.NetworkCurrentLeftHandNetworkProp = null;
                if (hands.NetworkCurrentRightHandNetworkProp == this) hands.NetworkCurrentRightHandNetworkProp = null;
            }
        }
    }

    public class Pawn : NetworkBehaviour
    {
        public PawnPropInteractions PropInteractions => GetComponent<PawnPropInteractions>();
        public PawnVoice Voice => GetComponent<PawnVoice>();
    }

    public class PawnPropInteractions : NetworkBehaviour
    {
        public NetworkBehaviour NetworkCurrentLeftHandNetworkProp { get; set; }
        public NetworkBehaviour NetworkCurrentRightHandNetworkProp { get; set; }
    }

    /// <summary>What the recognizer heard from this pawn's player.</summary>
    public class PawnVoice : MonoBehaviour
    {
        public event Action<string> OnVoiceResult;

        public void HandleResult(string text) => OnVoiceResult?.Invoke(text);
    }

    public class PawnVoiceCommands : MonoBehaviour
    {
        private Pawn _pawn;

        private void Start()
        {
            _pawn = GetComponent<Pawn>();
        }
    }

    /// <summary>The speech recognizer: a grammar limits what it can hear to the grammar's words.</summary>
    public class VoskSpeechToText : MonoBehaviour
    {
        public string ModelPath;
        private List<string> _grammar;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartVosk(List<string> grammer = null, string modelPath = null)
        {
            if (modelPath != null) ModelPath = modelPath;
            UpdateGrammar(grammer);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateGrammar(List<string> keyPhrases) => _grammar = keyPhrases;

        /// <summary>What the local player said: the words it knows go to the local pawn's voice.</summary>
        public void Recognize(string speech)
        {
            IEnumerable<string> words = Regex.Split(speech.ToLowerInvariant(), @"[^\p{L}\p{N}']+").Where(w => w != "");
            if (_grammar != null && _grammar.Count > 0) words = words.Where(_grammar.Contains);
            NetworkClient.localPlayer?.GetComponent<Pawn>()?.Voice?.HandleResult(string.Join(" ", words));
        }
    }

    public class VfxManager : MonoBehaviour
    {
        public static VfxManager Instance { get; private set; }

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>An object named after the prefab, removed after its lifetime.</summary>
        public GameObject SpawnVfx(GameObject prefab, Vector3 position, Quaternion rotation, Transform parent, float lifetime)
        {
            GameObject vfx = new GameObject(prefab.name);
            vfx.transform.parent = parent;
            vfx.transform.SetPositionAndRotation(position, rotation);
            UnityEngine.Object.Destroy(vfx, lifetime);
            return vfx;
        }
    }
}
