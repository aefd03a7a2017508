using System;
using System.Collections.Generic;
using System.Linq;

namespace WandFusion
{
    /// <summary>
    /// Реестр слияний: netId палки-хозяина -> netId поглощённых ею палок.
    /// Ходит по NetworkIdentity.netId, поэтому работает на любой стороне сети.
    /// </summary>
    internal static class FusionRegistry
    {
        // палка-хозяин -> список поглощённых палок
        private static readonly Dictionary<uint, List<uint>> Absorbed = new Dictionary<uint, List<uint>>();

        /// <summary>
        /// Whatever the absorbed wand had absorbed is moved to the new host, so each absorbed wand
        /// sits under exactly one top-level host and the hider follows a wand that is still
        /// visible.
        /// </summary>
        public static void Add(uint host, uint absorbed)
        {
            // Поглощенную палку тоже можно поглотить (например A поглотил B, C поглотил A).
            if (Absorbed.TryGetValue(absorbed, out List<uint> absorbedByAbsorbed))
            {
                Absorbed.Remove(absorbed);
                // The transfer is recursive through Add, but the nested wands have no entries of
                // their own, so the recursion is at most one level deep.
                foreach (uint w in absorbedByAbsorbed) Add(host, w);
            }

            if (!Absorbed.TryGetValue(host, out List<uint> absorbedByHost))
            {
                absorbedByHost = new List<uint>();
                Absorbed[host] = absorbedByHost;
            }

            // Не добавляем одну и ту же пару повторно
            if (!absorbedByHost.Contains(absorbed)) absorbedByHost.Add(absorbed);
        }

        /// <summary>Все палки, поглощённые этой. null - если таких нет.</summary>
        public static IReadOnlyList<uint> Get(uint host) =>
            Absorbed.TryGetValue(host, out List<uint> list) ? list : null;

        /// <summary>Узнать, поглощена ли палка, и кем.</summary>
        public static bool TryGetHost(uint absorbed, out uint host)
        {
            // This is a linear scan over all hosts and lists.
            foreach (KeyValuePair<uint, List<uint>> pair in Absorbed)
                if (pair.Value.Contains(absorbed))
                {
                    host = pair.Key;
                    return true;
                }
            host = 0;
            return false;
        }

        public static IEnumerable<KeyValuePair<uint, uint>> AllPairs()
        {
            foreach (KeyValuePair<uint, List<uint>> pair in Absorbed)
                foreach (uint absorbed in pair.Value)
                    yield return new KeyValuePair<uint, uint>(pair.Key, absorbed);
        }

        public static void Clear() => Absorbed.Clear();
    }
}
