/*
 * Exposes VoiceSpell's private spells array, allSpells list and SortSpells method through
 * AccessTools, resolved by name once.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using YAPYAP;

namespace WandFusion
{
    /// <summary>
    /// Доступ к закрытым полям и методам VoiceSpell через Harmony.
    /// </summary>
    internal static class VoiceSpellAccess
    {
        /// <summary>
        /// A FieldRef returns a reference, so assigning through it writes into the VoiceSpell.
        /// </summary>
        public static readonly AccessTools.FieldRef<VoiceSpell, Spell[]> Spells =
            AccessTools.FieldRefAccess<VoiceSpell, Spell[]>("spells");

        public static readonly AccessTools.FieldRef<VoiceSpell, List<Spell>> AllSpells =
            AccessTools.FieldRefAccess<VoiceSpell, List<Spell>>("allSpells");

        public static readonly Action<VoiceSpell> SortSpells =
            AccessTools.MethodDelegate<Action<VoiceSpell>>(
                AccessTools.Method(typeof(VoiceSpell), "SortSpells"));
    }
}
