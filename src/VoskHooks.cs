using System;
using System.Collections.Generic;
using HarmonyLib;
using Mirror;
using UnityEngine;
using YAPYAP;

namespace WandFusion
{
    /// <summary>
    /// Добавляем свои слова в грамматику Vosk — иначе распознаватель их просто отбросит.
    /// </summary>
    [HarmonyPatch(typeof(VoskSpeechToText), "UpdateGrammar", new[] { typeof(List<string>) })]
    internal static class UpdateGrammarPatch
    {
        private static void Prefix(ref List<string> keyPhrases)
        {
            keyPhrases = PhraseUtil.WithPhraseWords(keyPhrases);
        }
    }

    /// <summary>
    /// И в grammer, передаваемый при запуске Vosk. Заодно по пути к модели определяем язык распознавания.
    /// </summary>
    [HarmonyPatch(typeof(VoskSpeechToText), "StartVosk")]
    internal static class StartVoskPatch
    {
        private static void Prefix(VoskSpeechToText __instance, ref List<string> grammer, string modelPath)
        {
            // The model path is lowercased so "-RU-" and "-ru-" match alike. Any path without
            // "-ru-", including a null one, means English.
            string model = (modelPath ?? __instance.ModelPath ?? "").ToLowerInvariant();
            WandFusionPlugin.CurrentLanguage = model.Contains("-ru-") ? "ru" : "en";
            WandFusionPlugin.Log.LogInfo("Язык распознавания: " + WandFusionPlugin.CurrentLanguage
                + ", фраза: \"" + WandFusionPlugin.CurrentPhrase + "\"");

            // The phrase words are added on every start, so a custom phrase is recognized from the
            // first launch.
            grammer = PhraseUtil.WithPhraseWords(grammer);
        }
    }

    internal static class PhraseUtil
    {
        /// <summary>
        /// "Wand-Fusion now" splits into "wand", "fusion", "now". Runs of separators give no empty
        /// words.
        /// </summary>
        public static string[] Words() =>
            (WandFusionPlugin.CurrentPhrase ?? "").ToLowerInvariant().Split(new[] { ' ', '-' }, StringSplitOptions.RemoveEmptyEntries);

        public static List<string> WithPhraseWords(List<string> list)
        {
            // A null or empty grammar is passed through as is, so an empty list never gains words.
            if (list == null || list.Count == 0) return list;

            var merged = new List<string>(list);
            foreach (string w in Words()) if (!merged.Contains(w)) merged.Add(w);
            return merged;
        }

        /// <summary>
        /// Слова фразы ищем по порядку во всей распознанной строке:
        /// Vosk отдаёт результат одной строкой, и он может быть хоть целой репликой.
        /// </summary>
        public static bool Matches(string input)
        {
            if (string.IsNullOrEmpty(input)) return false;

            string text = input.ToLowerInvariant();
            string[] words = Words();

            int at = -1;
            foreach (string w in words)
            {
                // Each search starts after the end of the previous match, so the words must appear
                // in order. For "ab" at index 3, the next search starts at 5.
                int found = text.IndexOf(w, at + 1, StringComparison.Ordinal);
                if (found == -1) return false;
                at = found + w.Length - 1;
            }

            // An empty phrase never matches.
            return words.Length > 0;
        }
    }

    /// <summary>
    /// Подписка на распознанную реплику локального игрока.
    /// </summary>
    [HarmonyPatch(typeof(PawnVoiceCommands), "Start")]
    internal static class ListenVoicePatch
    {
        private static readonly AccessTools.FieldRef<PawnVoiceCommands, Pawn> PawnRef =
            AccessTools.FieldRefAccess<PawnVoiceCommands, Pawn>("_pawn");

        private static void Postfix(PawnVoiceCommands __instance)
        {
            Pawn pawn = PawnRef(__instance);
            // Only the local player's pawn subscribes, so a phrase heard from another pawn never
            // triggers fusion.
            if (pawn == null || !pawn.isLocalPlayer || pawn.Voice == null) return;

            pawn.Voice.OnVoiceResult += input =>
            {
                if (PhraseUtil.Matches(input)) FusionNet.RequestFuse();
            };
        }
    }
}
