/*
 * Adds ambient airborne particles for a map: For picks colour, count, vertical drift, size and
 * glow from the map title, and Add builds one looping particle system from those settings. The
 * emitter starts above the spawn point. The attached component then moves it onto the main camera
 * every frame, so new particles keep appearing around the viewer. Particles are simulated in world
 * space, so ones already emitted stay where they were. Titles without a preset get no particles.
 */
using UnityEngine;

namespace DeadGodLocations
{
    // Общая воздушная примесь карты: хлопья, пылинки, лепестки.
    public class AirParticles : MonoBehaviour
    {
        /// <summary>
        /// Preset per map; amount is both the particle cap and the basis of the emission rate, and
        /// rise sets vertical speed, negative meaning downward.
        /// </summary>
        struct Air
        {
            public Color color;
            public int amount;
            public float rise;
            public float size;
            public bool glow;
        }

        /// <summary>
        /// Returns null for any title not listed, which makes Add do nothing.
        /// </summary>
        static Air? For(string title)
        {
            switch (title)
            {
                case "Луга":
                    return new Air { color = new Color(1.0f, 0.92f, 0.45f), amount = 260, rise = 0.15f, size = 0.09f, glow = true };
                case "Лес":
                    return new Air { color = new Color(0.6f, 1.0f, 0.55f), amount = 320, rise = 0.1f, size = 0.08f, glow = true };
                case "Каньоны":
                    return new Air { color = new Color(0.95f, 0.82f, 0.6f), amount = 240, rise = 0.05f, size = 0.07f };
                case "Болота":
                    return new Air { color = new Color(0.7f, 1.0f, 0.5f), amount = 380, rise = 0.12f, size = 0.09f, glow = true };
                case "Снежные горы":
                    return new Air { color = Color.white, amount = 700, rise = -1.6f, size = 0.08f };
                case "Вулкан":
                    return new Air { color = new Color(1.0f, 0.5f, 0.12f), amount = 420, rise = 1.3f, size = 0.08f, glow = true };
                case "Мёртвые земли":
                    return new Air { color = new Color(0.8f, 0.65f, 1.0f), amount = 320, rise = 0.25f, size = 0.1f, glow = true };
                default:
                    return null;
            }
        }

        public static void Add(WorldData d, Transform parent)
        {
            var af = For(d.title);
            if (af == null) return;
            var f = af.Value;

            var go = new GameObject("Air");
            go.transform.SetParent(parent, false);
            // spawn is a 2D point whose y is used as world z; the emitter sits 6 units above the
            // terrain there.
            go.transform.position = new Vector3(d.spawn.x, d.HeightAt(d.spawn.x, d.spawn.y) + 6f, d.spawn.y);

            var ps = go.AddComponent<ParticleSystem>();
            // Emission is stopped and cleared first, before the main-module settings below are
            // changed; Play at the end restarts it.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.duration = 9f;
            main.startLifetime = 9f;       // частицы живут весь период: непрерывный слой без пустот
            main.maxParticles = f.amount;
            main.startSize = f.size * 2f;
            // Glowing colours are scaled above 1, so they can exceed normal brightness.
            main.startColor = f.glow ? f.color * 2.2f : f.color;
            main.simulationSpace = ParticleSystemSimulationSpace.World; // не едут с камерой
            main.prewarm = true;
            main.gravityModifier = 0f;

            float rf = Mathf.Abs(f.rise);
            // Speed uses the magnitude of rise, so falling snow (rise -1.6) still gets start
            // speeds of about 1.11 to 2.42.
            main.startSpeed = new ParticleSystem.MinMaxCurve(rf * 0.6f + 0.15f, rf * 1.2f + 0.5f);

            var em = ps.emission;
            // With a 9 s lifetime, a rate of amount/9 keeps roughly amount particles alive, e.g.
            // 700/9 ≈ 77.8 per second for snow, matching maxParticles.
            em.rateOverTime = new ParticleSystem.MinMaxCurve(f.amount / 9f);

            var sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Box;
            // Particles spawn in a 76 by 20 by 76 box around the emitter, which the component
            // keeps on the camera.
            sh.scale = new Vector3(76f, 20, 76f);

            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            VelFix.Same(vel);
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(0.2f, 0.5f);                 // обдувает ветром
            // The sign of rise is kept here, so snow drifts down at 0.96 to 1.92 and volcano
            // embers rise.
            vel.y = new ParticleSystem.MinMaxCurve(f.rise * 0.6f, f.rise * 1.2f);
            vel.z = new ParticleSystem.MinMaxCurve(0.05f, 0.25f);

            var prend = go.GetComponent<ParticleSystemRenderer>();
            prend.renderMode = ParticleSystemRenderMode.Billboard;
            var mat = Heaven.GlowParticles("matDGLAir");
            // When the shared glow material exists, colour and size are recomputed for it,
            // replacing the values set above.
            if (mat)
            {
                main.startColor = f.glow ? f.color * 1.6f : f.color * 0.9f;
                main.startSize = f.size * (f.glow ? 3.2f : 2.6f);
            }
            else
            {
                // Otherwise a copy of the palette material is made with its texture cleared and
                // tinted with the preset colour; emission is enabled only for glowing presets.
                mat = new Material(Palette.Material) { name = "matDGLAir" };
                mat.SetTexture("_MainTex", null);
                mat.SetColor("_Color", f.color);
                if (f.glow)
                {
                    mat.SetColor("_EmColor", f.color);
                    mat.SetFloat("_EmPower", 2.5f);
                    mat.EnableKeyword("EMISSION");
                }
            }
            prend.sharedMaterial = mat;
            prend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            go.AddComponent<AirParticles>();
            ps.Play();
        }

        void LateUpdate()
        {
            var cam = Camera.main;
            if (cam) transform.position = cam.transform.position;
        }
    }
}
