/*
 * Builds the local fusion visuals on a client. It spawns the game's own impact and spawn VFX
 * prefabs of both wands at the host tip, then creates three short-lived particle systems and a
 * point light. Spell colours frame every gradient, with the first and last collected colour as the
 * two ends. The particle material is looked for on the two wands, then in the scene, then built
 * from a shader; if none turns up, only the light plays. Each created object removes itself, the
 * particle objects after four seconds and the light when FlashFader finishes.
 */
using System.Collections.Generic;
using UnityEngine;
using YAPYAP;

namespace WandFusion
{
    /// <summary>
    /// Визуал слияния: игровые VFX обеих палок + процедурные частицы.
    ///
    /// Процедурные штуки делаются без ассетов “на лету” из материала частиц самой игры
    /// (если найти его не удалось - будет только вспышка света).
    /// </summary>
    internal static class FusionVfx
    {
        /// <summary>
        /// Holds a material found in the scene or built from a shader, so later effects skip that
        /// search; a material taken from either wand is not cached.
        /// </summary>
        private static Material _cachedMaterial;

        public static void Play(NetworkPuppetWandProp host, NetworkPuppetWandProp absorbed,
                                Vector3 absorbedStartPos)
        {
            Transform tip = host.VFXTip != null ? host.VFXTip : host.WandTip;
            Vector3 pos = tip.position;

            List<Color> colors = CollectColors(host, absorbed);
            // With no colours both ends use fixed fallbacks; with exactly one colour it becomes
            // first while last falls back, so gradients still span two colours.
            Color first = colors.Count > 0 ? colors[0] : new Color(0.6f, 0.3f, 1f);
            Color last = colors.Count > 1 ? colors[colors.Count - 1] : new Color(0.3f, 0.9f, 1f);

            SpawnGameVfx(host, absorbed, pos, tip.rotation);
            Material mat = GetParticleMaterial(host, absorbed);

            if (mat != null)
            {
                // The stream runs from where the absorbed wand stood when the message arrived to
                // the host tip.
                SparkStream(absorbedStartPos, pos, first, last, mat);
                SparkBurst(pos, first, last, mat);
                Fog(pos, first, last, mat);
            }
            else
            {
                WandFusionPlugin.Log.LogWarning("Не нашёл материал для частиц - будет только свет.");
            }

            // The light takes the midpoint of the two colours and plays even when no material was
            // found.
            LightFlash(pos, Color.Lerp(first, last, 0.5f));
        }

        private static List<Color> CollectColors(params NetworkPuppetWandProp[] wands)
        {
            List<Color> result = new List<Color>();
            foreach (NetworkPuppetWandProp wand in wands)
            {
                // Host spells are collected before absorbed ones, so first is the host's first
                // spell colour.
                if (!(wand.Spell is VoiceSpell vs)) continue;
                foreach (Spell s in VoiceSpellAccess.Spells(vs) ?? new Spell[0])
                {
                    if (s == null) continue;
                    Color c = s.ChargeableColor;
                    // Alpha is forced to 1 so transparency comes only from the Fade gradients.
                    c.a = 1f;
                    result.Add(c);
                }
            }
            return result;
        }

        private static void SpawnGameVfx(NetworkPuppetWandProp host, NetworkPuppetWandProp absorbed,
                                         Vector3 pos, Quaternion rot)
        {
            if (VfxManager.Instance == null) return;

            HashSet<GameObject> spawned = new HashSet<GameObject>();
            foreach (NetworkPuppetWandProp wand in new[] { absorbed, host })
            {
                if (!(wand.Spell is VoiceSpell vs)) continue;
                foreach (Spell s in VoiceSpellAccess.Spells(vs) ?? new Spell[0])
                {
                    if (s == null || s.SpellData == null) continue;
                    foreach (GameObject prefab in new[] { s.SpellData.impactVFXPrefab, s.SpellData.spawnVFXPrefab })
                    {
                        // At most four distinct prefabs are spawned in total; HashSet.Add returns
                        // false for a prefab already played, so one shared between spells plays
                        // once.
                        if (prefab == null || spawned.Count >= 4 || !spawned.Add(prefab)) continue;
                        VfxManager.Instance.SpawnVfx(prefab, pos, rot, null, 2f);
                    }
                }
            }
        }

        /// <summary>Материал обычных частиц игры (или замена).</summary>
        private static Material GetParticleMaterial(params NetworkPuppetWandProp[] wands)
        {
            foreach (NetworkPuppetWandProp wand in wands)
            {
                ParticleSystemRenderer psr = wand.GetComponentInChildren<ParticleSystemRenderer>(true);
                // The first wand whose particle renderer has a material wins, which is the host
                // because it is passed first.
                if (psr != null && psr.sharedMaterial != null) return psr.sharedMaterial;
            }

            if (_cachedMaterial != null) return _cachedMaterial;

            // Inactive objects are not returned by this search, and the first material found is
            // cached.
            foreach (ParticleSystemRenderer psr in Object.FindObjectsOfType<ParticleSystemRenderer>())
            {
                if (psr.sharedMaterial != null)
                {
                    _cachedMaterial = psr.sharedMaterial;
                    return _cachedMaterial;
                }
            }

            // Tried in order; the first shader that exists builds a new material, which is cached.
            string[] shaders =
            {
                "Universal Render Pipeline/Particles/Unlit",
                "Sprites/Default",
            };
            foreach (string name in shaders)
            {
                Shader sh = Shader.Find(name);
                if (sh != null)
                {
                    _cachedMaterial = new Material(sh);
                    return _cachedMaterial;
                }
            }

            return null;
        }

        private static ParticleSystem NewSystem(string name, Vector3 pos, Material mat,
                                                out ParticleSystemRenderer renderer)
        {
            GameObject go = new GameObject(name);
            go.transform.position = pos;
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Unity does not allow duration to be set while a system plays, and AddComponent
            // starts it, so it is stopped and cleared first.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.duration = 1f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            var emission = ps.emission;
            // Continuous emission is off, so only the bursts each effect adds produce particles.
            emission.rateOverTime = 0f;

            renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = mat;

            // Four seconds outlasts the longest particle: a fog puff starts after 0.25 s and lives
            // at most 2.6 s, ending at 2.85 s.
            Object.Destroy(go, 4f);
            return ps;
        }

        /// <summary>Градиент, который растворяется к концу (прозрачный).</summary>
        private static Gradient Fade(Color a, Color b, float startAlpha)
        {
            Gradient g = new Gradient();
            // Colour moves from a to b over the whole life, while alpha holds at startAlpha for
            // the first 40% and then falls linearly to zero.
            g.SetKeys(
                new[] { new GradientColorKey(a, 0f), new GradientColorKey(b, 1f) },
                new[] { new GradientAlphaKey(startAlpha, 0f), new GradientAlphaKey(startAlpha, 0.4f),
                        new GradientAlphaKey(0f, 1f) });
            return g;
        }

        /// <summary>Поток искр от поглощённой палки к кончику нашей.</summary>
        private static void SparkStream(Vector3 from, Vector3 to, Color a, Color b, Material mat)
        {
            Vector3 delta = to - from;
            float dist = delta.magnitude;
            // Skipped when the start point is within 5 cm of the tip, where the stream would have
            // almost no length and LookRotation a near-zero direction.
            if (dist < 0.05f) return;

            ParticleSystem ps = NewSystem("WandFusion_Stream", from, mat, out var r);
            ps.transform.rotation = Quaternion.LookRotation(delta.normalized);

            var main = ps.main;
            main.startLifetime = 0.35f;
            // Speed is distance over lifetime so each spark dies as it reaches the tip; at 0.7 m
            // that is 0.7 / 0.35 = 2 m/s.
            main.startSpeed = dist / 0.35f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.015f, 0.035f);
            main.startColor = new ParticleSystem.MinMaxGradient(a, b);
            main.maxParticles = 100;

            // Three bursts of 15 at 0, 0.08 and 0.16 s give 45 sparks, under the cap of 100.
            ps.emission.SetBursts(new[]
            {
                new ParticleSystem.Burst(0f, 15),
                new ParticleSystem.Burst(0.08f, 15),
                new ParticleSystem.Burst(0.16f, 15),
            });

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            // A narrow cone along the LookRotation forward axis keeps sparks aimed at the tip.
            shape.angle = 4f;
            shape.radius = 0.04f;

            var col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = Fade(a, b, 1f);

            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.velocityScale = 0.04f;
            r.lengthScale = 1f;

            ps.Play();
        }

        /// <summary>Взрыв искр в точке кончика.</summary>
        private static void SparkBurst(Vector3 pos, Color a, Color b, Material mat)
        {
            ParticleSystem ps = NewSystem("WandFusion_Burst", pos, mat, out var r);

            var main = ps.main;
            // Starts at 0.3 s, close to when the first stream sparks arrive after their 0.35 s
            // life.
            main.startDelay = 0.3f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.4f, 1.0f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 4.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.02f, 0.05f);
            main.startColor = new ParticleSystem.MinMaxGradient(a, b);
            main.gravityModifier = 0.4f;
            main.maxParticles = 200;

            ps.emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 90) });

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.05f;

            var col = ps.colorOverLifetime;
            col.enabled = true;
            // Burst sparks begin white and fade into the last colour.
            col.color = Fade(Color.white, b, 1f);

            var lim = ps.limitVelocityOverLifetime;
            lim.enabled = true;
            // Sparks faster than 6 are slowed, with dampen setting how much of the excess is
            // removed.
            lim.dampen = 0.15f;
            lim.limit = 6f;

            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.velocityScale = 0.05f;
            r.lengthScale = 1f;

            ps.Play();
        }

        /// <summary>Клубящийся туман: медленный, раздувающийся, угасает в сером.</summary>
        private static void Fog(Vector3 pos, Color a, Color b, Material mat)
        {
            ParticleSystem ps = NewSystem("WandFusion_Fog", pos, mat, out var r);

            // pale moves the first colour 30% toward white, and dim moves the last 40% toward a
            // grey-blue.
            Color pale = Color.Lerp(a, Color.white, 0.3f);
            Color dim = Color.Lerp(b, new Color(0.4f, 0.4f, 0.5f), 0.4f);

            var main = ps.main;
            main.startDelay = 0.25f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.6f, 2.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.45f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.25f, 0.5f);
            // startRotation takes radians, so this range covers a full turn.
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 360f * Mathf.Deg2Rad);
            main.startColor = new ParticleSystem.MinMaxGradient(pale, dim);
            // A small negative gravity lets the fog drift upward.
            main.gravityModifier = -0.03f;
            main.maxParticles = 40;

            ps.emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 18) });

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.15f;

            var col = ps.colorOverLifetime;
            col.enabled = true;
            // Fog starts at alpha 0.35, so it stays translucent before fading out.
            col.color = Fade(pale, dim, 0.35f);

            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // Size multiplier grows linearly from 0.6 to 2.2 over a particle's life, so a 0.5 puff
            // starts at 0.3 and ends at 1.1.
            size.size = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.Linear(0f, 0.6f, 1f, 2.2f));

            var rot = ps.rotationOverLifetime;
            rot.enabled = true;
            // Spin rate in radians per second, picked per particle between the two bounds.
            rot.z = new ParticleSystem.MinMaxCurve(-0.6f, 0.6f);

            r.renderMode = ParticleSystemRenderMode.Billboard;

            ps.Play();
        }

        private static void LightFlash(Vector3 pos, Color color)
        {
            GameObject go = new GameObject("WandFusion_Light");
            go.transform.position = pos;
            Light light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.range = 5f;
            // Starts dark so FlashFader alone drives intensity.
            light.intensity = 0f;

            // Waits 0.3 s, peaks at intensity 8 and runs 0.9 s after the delay.
            go.AddComponent<FlashFader>().Init(light, 0.3f, 8f, 0.9f);
        }
    }

    /// <summary>Вспышка: растёт, потом гаснет, и объект удаляется.</summary>
    internal class FlashFader : MonoBehaviour
    {
        private Light _light;
        private float _delay, _peak, _duration, _t;

        /// <summary>
        /// Update divides by _duration, so Init must set a non-zero duration.
        /// </summary>
        public void Init(Light light, float delay, float peak, float duration)
        {
            _light = light;
            _delay = delay;
            _peak = peak;
            _duration = duration;
        }

        private void Update()
        {
            _t += Time.deltaTime;
            // f is the fraction of the flash elapsed after the delay; it stays negative during the
            // delay.
            float f = (_t - _delay) / _duration;
            // With LightFlash's values this ends 0.3 + 0.9 = 1.2 s after creation.
            if (f >= 1f)
            {
                Destroy(gameObject);
                return;
            }
            if (f < 0f)
            {
                _light.intensity = 0f;
                return;
            }
            // Rises linearly over the first 12% and falls over the remaining 88%; with duration
            // 0.9 the peak comes 0.108 s after the delay, and at f = 0.56 intensity is 8 × (1 −
            // 0.44 / 0.88) = 4.
            if (f < 0.12f) _light.intensity = _peak * (f / 0.12f);
            else _light.intensity = _peak * (1f - (f - 0.12f) / 0.88f);
        }
    }
}
