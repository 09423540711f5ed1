/*
 * Adds weather for the current location as one or two looping particle layers chosen by the
 * location title. Add builds a "Weather" root under the given parent and passes its transform to
 * Layer, which creates one fully configured ParticleSystem child per layer. LateUpdate then keeps
 * the root on the main camera each frame. The particles simulate in world space, so particles
 * already emitted stay where they are while the emitter box travels with the viewer.
 */
using UnityEngine;

namespace DeadGodLocations
{
    /// Погода локации: снег в метель на снежных горах, дождь на болотах,
    /// пепел и искры на вулкане. Следует за камерой.
    public class Weather : MonoBehaviour
    {
        /// <summary>
        /// Global switch checked only at the start of Add; turning it off does not remove weather
        /// that already exists.
        /// </summary>
        public static bool Enabled = true;
        static Material flakes;

        public static void Add(WorldData d, Transform parent)
        {
            if (!Enabled) return;
            var go = new GameObject("Weather");
            go.transform.SetParent(parent, false);
            // The root starts 10 m above the terrain at the spawn point and is repositioned once
            // LateUpdate finds a camera.
            go.transform.position = new Vector3(d.spawn.x,
                d.HeightAt(d.spawn.x, d.spawn.y) + 10f, d.spawn.y);
            switch (d.title)
            {
                case "Снежные горы":
                    Layer(go.transform, "Snow", 2600, new Color(1, 1, 1, .9f),
                        .12f, .30f, 2.2f, 3.6f, 18f, new Vector3(1.2f, 0, .5f), .8f, false, 0);
                    break;
                case "Болота":
                    Layer(go.transform, "Rain", 3200, new Color(.86f, .90f, .96f, .75f),
                        .05f, .08f, 24f, 30f, 2.2f, new Vector3(1.5f, 0, .6f), 0, false, 0.09f);
                    break;
                case "Вулкан":
                    Layer(go.transform, "Ash", 1400, new Color(.12f, .11f, .11f, .9f),
                        .07f, .17f, .7f, 1.4f, 30f, new Vector3(.8f, 0, .3f), .5f, false, 0);
                    // Multiplying by 2.5 scales all four components, so the values go above 1 (red
                    // 2.5, alpha 2.5).
                    Layer(go.transform, "Embers", 320, new Color(1f, .45f, .1f) * 2.5f,
                        .07f, .12f, -1.8f, -.8f, 12f, new Vector3(.4f, 0, .2f), .6f, true, 0);
                    break;
                default:
                    // Any title without a case gets no weather, and the empty root is removed
                    // instead of being left behind.
                    Object.Destroy(go);
                    return;
            }
            go.AddComponent<Weather>();
        }

        static void Layer(Transform parent, string name, int amount, Color color,
                          float sizeMin, float sizeMax, float fallMin, float fallMax,
                          float life, Vector3 wind, float sway, bool glow, float stretch)
        {
            var obj = new GameObject(name);
            obj.transform.SetParent(parent, false);
            var p = obj.AddComponent<ParticleSystem>();
            // A newly added system is stopped and cleared first because Unity only lets the
            // duration be changed while the system is stopped; Play at the end restarts it.
            p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = p.main;
            main.loop = true;
            main.duration = life;
            main.startLifetime = life;
            main.maxParticles = amount;
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            main.startColor = color;
            // Start speed and gravity are zero, so all motion comes from velocityOverLifetime
            // below.
            main.startSpeed = 0f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.prewarm = true;
            main.gravityModifier = 0f;
            var emission = p.emission;
            // With a rate of amount/life and a lifetime of life, about amount particles are alive
            // at once, which matches maxParticles. For snow, 2600/18 is about 144 per second.
            emission.rateOverTime = amount / life;
            var shape = p.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // Falling layers emit from a box 30 m tall centred 22 m above the root (7 to 37 m).
            // Rising layers emit from a 6 m box centred 8 m below it.
            float top = fallMax > 0f ? 22f : -8f;
            shape.position = new Vector3(0, top, 0);
            shape.scale = new Vector3(90f, fallMax > 0f ? 30f : 6f, 90f);
            var vel = p.velocityOverLifetime;
            vel.enabled = true;
            VelFix.Same(vel);
            vel.space = ParticleSystemSimulationSpace.World;
            // Each horizontal wind component is randomised between 0.6 and 1.3 times its value.
            // For snow, x=1.2 gives 0.72 to 1.56 m/s. wind.y is ignored.
            vel.x = new ParticleSystem.MinMaxCurve(wind.x * .6f, wind.x * 1.3f);
            vel.y = new ParticleSystem.MinMaxCurve(-fallMax, -fallMin);
            vel.z = new ParticleSystem.MinMaxCurve(wind.z * .6f, wind.z * 1.3f);
            // Rain passes sway 0 and gets no noise, so its drops fall in straight lines.
            if (sway > 0f)
            {
                var noise = p.noise;
                noise.enabled = true;
                noise.strength = sway;
                noise.frequency = 0.35f;
                noise.scrollSpeed = 0.25f;
                noise.quality = ParticleSystemNoiseQuality.Low;
            }
            var fade = p.colorOverLifetime;
            fade.enabled = true;
            var g = new Gradient();
            // The white colour keys leave startColor unchanged, so only alpha varies. It fades in
            // over the first 8% of a particle's life and fades out after 85%; for snow, that is
            // 1.44 s and from 15.3 s.
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(1, .08f),
                        new GradientAlphaKey(1, .85f), new GradientAlphaKey(0, 1) });
            fade.color = g;
            var rend = obj.GetComponent<ParticleSystemRenderer>();
            // Only rain passes a positive stretch, so only rain is drawn as streaks that lengthen
            // with speed.
            if (stretch > 0f)
            {
                rend.renderMode = ParticleSystemRenderMode.Stretch;
                rend.velocityScale = stretch;
                rend.lengthScale = 1f;
            }
            else rend.renderMode = ParticleSystemRenderMode.Billboard;
            rend.sharedMaterial = glow ? Heaven.GlowParticles("matDGLEmbers") : Flakes();
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            p.Play();
        }

        static Material Flakes()
        {
            // A destroyed Material counts as false, so the cached material is created again in
            // that case.
            if (flakes) return flakes;
            // обычное альфа-смешивание вместо аддитива
            flakes = Heaven.GlowParticles("matDGLFlakes");
            // A null result is not cached, so the next call tries again.
            if (!flakes) return null;
            if (flakes.HasProperty("_SrcBlend")) flakes.SetFloat("_SrcBlend", 5f);
            if (flakes.HasProperty("_DstBlend")) flakes.SetFloat("_DstBlend", 10f);
            return flakes;
        }

        void LateUpdate()
        {
            var cam = Camera.main;
            // Without a main camera the root stays where it was.
            if (cam) transform.position = cam.transform.position;
        }
    }
}
