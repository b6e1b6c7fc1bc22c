/*
 * Builds a revival effect as a hierarchy of Unity objects under a companion's transform. Resolve
 * turns the configured style into a concrete one from the place or the home biome. Create then
 * adds particle copies taken from game prefabs, a procedural afterglow, optional ribbons and a
 * hearth light. It seeds every particle system deterministically and can fast-forward the whole
 * effect to a given age, so one seed and age give the same pattern on each build. All particle
 * renderers are painted through RevivalArt with one tint.
 */
using System;
using UnityEngine;

namespace Ellavex.SagaCompanions
{
    /// <summary>Revival auras built from local particles, lights, ribbons and copied Valheim effects.</summary>
    internal static class RevivalAura
    {
        /// <summary>
        /// Five seconds expressed in 100-nanosecond ticks, the unit used by TimeSpan and DateTime.
        /// </summary>
        internal const long DurationTicks = 5 * 10000000L;

        /// <summary>
        /// The styles available for selection, in display order, with the two automatic modes first
        /// and Off last.
        /// </summary>
        internal static readonly RevivalStyle[] Choices = new[]
        {
            RevivalStyle.ByLocation, RevivalStyle.ByOrigin, RevivalStyle.Guardian,
            RevivalStyle.Runestone, RevivalStyle.Hearth, RevivalStyle.Snowfall,
            RevivalStyle.Wisps, RevivalStyle.Aurora, RevivalStyle.Off
        };

        /// <summary>
        /// ByLocation gives Hearth at a bed and Guardian elsewhere. Any explicit style, Off
        /// included, is returned unchanged. ByOrigin maps the home biome, and a biome without a
        /// case falls back to the location rule; for example, ByOrigin with Swamp away from a bed
        /// gives Guardian.
        /// </summary>
        internal static RevivalStyle Resolve(RevivalStyle choice, bool atBed, Heightmap.Biome origin)
        {
            RevivalStyle target = atBed ? RevivalStyle.Hearth : RevivalStyle.Guardian;
            if (choice == RevivalStyle.ByLocation) return target;
            if (choice != RevivalStyle.ByOrigin) return choice;
            switch (origin)
            {
                case Heightmap.Biome.Meadows: return RevivalStyle.Hearth;
                case Heightmap.Biome.BlackForest: return RevivalStyle.Runestone;
                case Heightmap.Biome.Mountain: return RevivalStyle.Snowfall;
                case Heightmap.Biome.Plains: return RevivalStyle.Guardian;
                case Heightmap.Biome.Mistlands: return RevivalStyle.Wisps;
                case Heightmap.Biome.DeepNorth: return RevivalStyle.Aurora;
                default: return target;
            }
        }

        /// <summary>
        /// Each case passes a French and an English text to Plugin.Text. The default covers
        /// ByLocation and any style without its own case.
        /// </summary>
        internal static string Label(RevivalStyle style)
        {
            switch (style)
            {
                case RevivalStyle.Guardian: return Plugin.Text("Éveil du gardien", "Guardian's awakening");
                case RevivalStyle.Runestone: return Plugin.Text("Écho des stèles", "Runestone echo");
                case RevivalStyle.Hearth: return Plugin.Text("Braises du foyer", "Hearth embers");
                case RevivalStyle.ByOrigin: return Plugin.Text("Selon le biome d’origine", "By home biome");
                case RevivalStyle.Snowfall: return Plugin.Text("Neige des cimes", "Mountain snowfall");
                case RevivalStyle.Wisps: return Plugin.Text("Ronde des feux follets", "Wisp dance");
                case RevivalStyle.Aurora: return Plugin.Text("Voile d’aurore", "Aurora veil");
                case RevivalStyle.Off: return Plugin.Text("Aucune aura", "No aura");
                default: return Plugin.Text("Selon le lieu", "By location");
            }
        }

        /// <summary>
        /// Only a direct child named layer is copied, and only when it is active itself, has no
        /// children, and carries exactly three components: the Transform plus the particle system
        /// and renderer checked above. Any other shape is skipped silently.
        /// </summary>
        private static void CopyParticles(GameObject source, string layer, Transform parent, UnityEngine.Color tint)
        {
            Transform layerTransform = source.transform.Find(layer);
            if (!layerTransform || !layerTransform.gameObject.activeSelf || layerTransform.childCount != 0 ||
                !layerTransform.TryGetComponent(out ParticleSystem original) ||
                !layerTransform.TryGetComponent(out ParticleSystemRenderer originalRenderer) ||
                layerTransform.GetComponents<Component>().Length != 3)
                return;
            ParticleSystem copy = UnityEngine.Object.Instantiate(original, parent, false);
            ParticleSystem.MainModule main = copy.main;
            // The copy must not start by itself, since Create seeds it and decides when to play,
            // and it must not disable or destroy itself when it finishes.
            main.playOnAwake = false;
            main.stopAction = ParticleSystemStopAction.None;
            main.maxParticles = Mathf.Min(main.maxParticles, 80);
            // Hierarchy scaling lets the 0.64 scale of the parent shrink the copied effect.
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            // The prefab's own colours, speed colouring and sprite-sheet frames are removed, so
            // the colour comes from the tinted RevivalArt mask and the Fade alpha curve.
            main.startColor = Color.white;
            ParticleSystem.ColorBySpeedModule colourBySpeed = copy.colorBySpeed;
            colourBySpeed.enabled = false;
            ParticleSystem.TextureSheetAnimationModule sheet = copy.textureSheetAnimation;
            sheet.enabled = false;
            ParticleSystem.ColorOverLifetimeModule colour = copy.colorOverLifetime;
            colour.enabled = true;
            colour.color = Fade(true);
            ParticleSystem.TrailModule trails = copy.trails;
            if (trails.enabled)
            {
                trails.inheritParticleColor = true;
                trails.colorOverLifetime = Color.white;
                trails.colorOverTrail = Color.white;
            }
            ParticleSystemRenderer renderer = copy.GetComponent<ParticleSystemRenderer>();
            // The "gloria" layer gets the Veil mask and the other layers get Spark. Trails use the
            // shared Trail material.
            RevivalArt.Paint(renderer, layer == "gloria" ? RevivalTexture.Veil : RevivalTexture.Spark, tint);
            if (trails.enabled) renderer.trailMaterial = RevivalArt.Get(RevivalTexture.Trail);
        }

        /// <summary>
        /// Colour stays white and only alpha varies. A burst starts fully visible, while a fade-in
        /// starts at 0. Both peak at 0.94 at 13 % of the lifetime, are at 0.72 by 56 %, and reach 0
        /// at the end.
        /// </summary>
        private static Gradient Fade(bool burst)
        {
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(burst ? 1f : 0f, 0f), new GradientAlphaKey(0.94f, 0.13f),
                    new GradientAlphaKey(0.72f, 0.56f), new GradientAlphaKey(0f, 1f) });
            return gradient;
        }

        /// <summary>
        /// Adds one procedural particle system to every effect: falling snowflakes for Snowfall,
        /// rising embers for Hearth, and lingering sparks for every other style.
        /// </summary>
        private static void AddAfterglow(Transform root, RevivalStyle style, UnityEngine.Color tint)
        {
            bool embers = style == RevivalStyle.Hearth, snow = style == RevivalStyle.Snowfall;
            GameObject glow = new GameObject(snow ? "Falling snowflakes" :
                embers ? "Rising embers" : "Lingering sparks");
            glow.transform.SetParent(root, false);
            // Snow starts 2.46 above the root and its cone is turned +90° about x, so it emits
            // downward. The other variants start near the feet with the cone turned −90°, so they
            // emit upward.
            glow.transform.localPosition = Vector3.up * (snow ? 2.46f : 0.12f);
            ParticleSystem system = glow.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = system.main;
            main.playOnAwake = false;
            // Emission stops after 3.4 s. Particles live up to 1.6 s more, so the whole system is
            // dead by about 5 s.
            main.loop = false;
            main.duration = 3.4f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.05f, 1.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.8f, 1.4f);
            main.startSize = snow ? new ParticleSystem.MinMaxCurve(0.13f, 0.22f) :
                new ParticleSystem.MinMaxCurve(embers ? 0.05f : 0.035f, embers ? 0.13f : 0.07f);
            main.startColor = Color.white;
            // Local simulation keeps the particles attached to the companion while it moves.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = snow ? 72 : 50;
            ParticleSystem.ShapeModule shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.radius = snow ? 1f : 0.48f;
            shape.radiusThickness = snow ? 0.85f : 0.35f;
            shape.angle = 6f;
            shape.rotation = new Vector3(snow ? 90f : -90f, 0f, 0f);
            if (snow)
            {
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                ParticleSystem.RotationOverLifetimeModule spin = system.rotationOverLifetime;
                spin.enabled = true;
                spin.z = new ParticleSystem.MinMaxCurve(0.85f);
            }
            ParticleSystem.VelocityOverLifetimeModule velocity = system.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.Local;
            // Orbital speed about local Y swirls particles around the companion, slowest for snow
            // and fastest for sparks.
            velocity.orbitalY = snow ? 0.48f : embers ? 0.8f : 1.65f;
            ParticleSystem.EmissionModule emission = system.emission;
            // The rate is multiplied by a curve falling from 1 to 0.12 across the duration: embers
            // start at 21 per second and end near 2.5, on top of the opening burst.
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(
                snow ? 35f : embers ? 21f : 11f, AnimationCurve.Linear(0f, 1f, 1f, 0.12f));
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)(snow ? 20 : embers ? 12 : 6)) });
            ParticleSystem.ColorOverLifetimeModule colour = system.colorOverLifetime;
            colour.enabled = true;
            colour.color = Fade(false);
            ParticleSystemRenderer renderer = glow.GetComponent<ParticleSystemRenderer>();
            RevivalArt.Paint(renderer, snow ? RevivalTexture.Flake : RevivalTexture.Spark, tint);
        }

        /// <summary>
        /// Returns the root of the effect, already playing. ribbons is set only for Wisps and
        /// Aurora and stays null for every other style. age is in seconds and seed fixes the random
        /// pattern.
        /// </summary>
        internal static GameObject Create(Transform viking, RevivalStyle style,
            UnityEngine.Color tint, float age, uint seed, out RevivalRibbons ribbons)
        {
            ribbons = null;
            GameObject root = new GameObject("VikingCompanions revival " + style);
            // The root stays inactive while its children are assembled and is switched on only
            // once the hierarchy is complete.
            root.SetActive(false);
            root.transform.SetParent(viking, false);
            if (style == RevivalStyle.Guardian || style == RevivalStyle.Runestone)
            {
                Transform effects = new GameObject("Guardian particles").transform;
                effects.SetParent(root.transform, false);
                effects.localScale = Vector3.one * 0.64f;
                GameObject prefab = ZNetScene.instance.GetPrefab(style == RevivalStyle.Guardian
                    ? "fx_GP_Activation" : "fx_GP_Player");
                // A missing prefab leaves the "Guardian particles" holder empty, and the afterglow
                // below is still added.
                if (prefab)
                {
                    CopyParticles(prefab, "Particle System _expl", effects, tint);
                    CopyParticles(prefab, "trails _expl", effects, tint);
                    CopyParticles(prefab, "gloria", effects, tint);
                }
            }
            AddAfterglow(root.transform, style, tint);
            if (style == RevivalStyle.Wisps || style == RevivalStyle.Aurora)
                ribbons = RevivalRibbons.Create(root.transform, style, tint, seed);
            if (style == RevivalStyle.Hearth)
            {
                GameObject lightObject = new GameObject("Hearth glow");
                lightObject.transform.SetParent(root.transform, false);
                lightObject.transform.localPosition = new Vector3(0f, 0.8f, 0.35f);
                Light light = lightObject.AddComponent<Light>();
                light.type = LightType.Point;
                light.shadows = LightShadows.None;
                light.range = 2.4f;
                light.color = tint;
                // The light is created with zero intensity.
                light.intensity = 0f;
            }
            root.SetActive(true);
            // Seeds are assigned in hierarchy order. Each system gets the previous seed plus a
            // fixed step, with wrap-around, so equal inputs give equal patterns. Zero is replaced
            // by 1. The seeds are set before any Play or Simulate call.
            foreach (ParticleSystem system in root.GetComponentsInChildren<ParticleSystem>())
            {
                system.useAutoRandomSeed = false;
                seed = unchecked(seed + 0x9E3779B9U);
                system.randomSeed = seed == 0U ? 1U : seed;
                // Fast-forwards by age seconds and restarts from the start. A system already
                // finished by then is left stopped instead of replaying; for example, at age 6 the
                // afterglow (3.4 + 1.6 = 5 s) is skipped.
                if (age > 0f)
                {
                    system.Simulate(age, false, true, false);
                    if (!system.IsAlive(false)) continue;
                }
                system.Play(false);
            }
            ribbons?.Draw(age);
            return root;
        }
    }
}
