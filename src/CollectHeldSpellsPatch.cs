/*
 * Runs after the game's VoiceSpell collects its held spells. It looks up, by this wand's net id,
 * the wands it has absorbed, finds each one and appends that wand's spells to this wand's list. On
 * the server, each borrowed spell is bound to this wand's caster, and the list is re-sorted only
 * when something was added.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Mirror;
using UnityEngine;
using YAPYAP;

namespace WandFusion
{
    /// <summary>
    /// Добавляет заклинания впитанных палочек в список заклинаний палочки, которая их впитала,
    /// и затем пересортировывает этот список.
    /// </summary>
    [HarmonyPatch(typeof(VoiceSpell), "CollectHeldSpells")]
    internal static class CollectHeldSpellsPatch
    {
        private static void Postfix(VoiceSpell __instance)
        {
            IReadOnlyList<uint> absorbed = FusionRegistry.Get(__instance.netIdentity.netId);
            if (absorbed == null) return;

            List<Spell> all = VoiceSpellAccess.AllSpells(__instance);
            if (all == null || all.Count == 0) return;

            NetworkIdentity caster = __instance.CasterIdentity;
            bool appended = false;

            foreach (uint wandId in absorbed)
            {
                NetworkPuppetWandProp wandProp = FusionNet.FindWand(wandId);
                // Wands that can't be found, or whose spell is not a VoiceSpell, are skipped.
                if (wandProp == null || !(wandProp.Spell is VoiceSpell other)) continue;

                var spells = VoiceSpellAccess.Spells(other);
                if (spells == null) continue;

                foreach (Spell spell in spells)
                {
                    if (spell == null)
                    {
                        continue;
                    }

                    // Server-only, and only when the caster differs, so spells already bound are
                    // left alone.
                    if (NetworkServer.active && caster != null && spell.CasterIdentity != caster) spell.Initialize(caster);
                    // Prevents duplicate entries if this postfix runs more than once over the same
                    // absorbed wands.
                    if (!all.Contains(spell))
                    {
                        all.Add(spell);
                        appended = true;
                    }
                }
            }

            if (appended) VoiceSpellAccess.SortSpells(__instance);
        }
    }
}
