// The rules that the jobs rest on.
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;
using WandFusion.Example;
using Xunit;
using YAPYAP;

namespace WandFusion.Tests
{
    public class RuleTests
    {
        // The plugin is loaded, as for every job, before any rule is tried.
        public RuleTests() => Assert.NotNull(World.Plugin);

        /// <summary>
        /// The phrase words must appear in order but may sit among other words; reversed, partial
        /// or empty speech fails, and only the current language's phrase is tried, so English words
        /// do not match in "ru".
        /// </summary>
        [Theory]
        [InlineData("en", "well join all the wands now", true)]
        [InlineData("en", "wands join", false)]
        [InlineData("en", "join", false)]
        [InlineData("en", "", false)]
        [InlineData("ru", "соедини тус", true)]
        [InlineData("ru", "join wands", false)]
        public void PhraseWordsMustComeInOrder(string language, string speech, bool matches)
        {
            WandFusionPlugin.CurrentLanguage = language;
            Assert.Equal(matches, PhraseUtil.Matches(speech));
        }

        [Fact]
        public void AnEmptyPhraseNeverMatches()
        {
            WandFusionPlugin.CurrentLanguage = "en";
            // The phrase setting is shared by every test, so the finally block puts the default
            // back.
            WandFusionPlugin.PhraseEnglish.Value = "";
            try
            {
                Assert.False(PhraseUtil.Matches("join wands"));
            }
            finally
            {
                WandFusionPlugin.PhraseEnglish.Value = "join-wands";
            }
        }

        [Fact]
        public void GrammarGainsThePhraseWordsOnceAndANullOrEmptyOneStays()
        {
            WandFusionPlugin.CurrentLanguage = "en";
            // Words are added only when they are missing: "wands" is already in the list, so only
            // "join" is appended after "heal". An empty list stays empty rather than gaining the
            // phrase.
            Assert.Equal(new[] { "wands", "heal", "join" }, PhraseUtil.WithPhraseWords(new List<string> { "wands", "heal" }));
            Assert.Null(PhraseUtil.WithPhraseWords(null));
            Assert.Empty(PhraseUtil.WithPhraseWords(new List<string>()));
        }

        /// <summary>
        /// Each case breaks one condition for fusing, and none of them may give a pair or create
        /// any effect.
        /// </summary>
        [Theory]
        [InlineData("same type")]
        [InlineData("left hand empty")]
        [InlineData("not a voice spell")]
        [InlineData("one wand in both hands")]
        public void ServerFusesNothingFromHandsThatCannotFuse(string hands)
        {
            World.Start();
            PawnPropInteractions slots = Scene.HostPawn.PropInteractions;
            switch (hands)
            {
                case "same type":
                    World.Wand(1).WandType = World.Wand(2).WandType;
                    break;
                case "left hand empty":
                    slots.NetworkCurrentLeftHandNetworkProp = null;
                    break;
                case "not a voice spell":
                    // The voice spell is destroyed, and one frame runs so that the delayed destroy
                    // takes effect, before a plain Spell is put in its place.
                    Object.Destroy(World.Wand(1).Spell);
                    World.Step();
                    World.Wand(1).gameObject.AddComponent<Spell>();
                    break;
                case "one wand in both hands":
                    slots.NetworkCurrentLeftHandNetworkProp = World.Wand(2);
                    break;
            }
            World.Say("join wands");

            Assert.Empty(FusionRegistry.AllPairs());
            Assert.Empty(World.New());
        }

        [Fact]
        public void OnlyTheServerBindsAbsorbedSpellsToTheCaster()
        {
            // On a client the merge of spell names still happens, but the absorbed spells keep
            // their null caster.
            World.Start(host: false);
            Spell[] absorbed = VoiceSpellAccess.Spells((VoiceSpell)World.Wand(1).Spell);
            foreach (Spell spell in absorbed) spell.Initialize(null);
            FusionRegistry.Add(2, 1);
            World.Wand(2).Spell.OnPickedUpWandsChanged();

            Assert.Equal(new[] { "fireball", "freeze", "ignite", "shield" }, Scene.SpellNames(World.Wand(2)));
            Assert.All(absorbed, spell => Assert.Null(spell.CasterIdentity));
        }

        [Fact]
        public void EffectNeedsTheFlagSkipsAShortStreamAndItsLightFadesAway()
        {
            World.Start();
            // As a late joiner gets it: no effect.
            FusionNet.OnClientFuseState(new FuseStateMsg { hostWand = 2, absorbedWand = 1 });
            Assert.Empty(World.New());

            // From the tip itself there is no stream; of the game's effects, the absorbed wand's four.
            FusionVfx.Play(World.Wand(2), World.Wand(1), World.Wand(2).WandTip.position);
            List<string> made = World.New();
            Assert.DoesNotContain("WandFusion_Stream", made);
            Assert.Contains("WandFusion_Burst", made);
            // The game's effects come only from the absorbed wand's spells, fireball and ignite,
            // and each gives a spawn and an impact effect.
            Assert.Equal(new[] { "fireball_impact", "fireball_spawn", "ignite_impact", "ignite_spawn" },
                         made.Where(name => !name.StartsWith("WandFusion_")).OrderBy(name => name));

            Light light = Object.FindObjectsOfType<Light>().Single();
            // The light stays dark for the first 10 steps, passes an intensity of 6 by step 20,
            // has dimmed by at least 1 below its peak by step 45, and is destroyed by step 65.
            World.Step(10);
            Assert.Equal(0f, light.intensity);
            World.Step(10);
            float peak = light.intensity;
            Assert.True(peak > 6f);
            World.Step(25);
            Assert.InRange(light.intensity, 0.1f, peak - 1f);
            World.Step(20);
            Assert.Empty(Object.FindObjectsOfType<Light>());
        }
    }
}
