using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace DeadGodLocations {

    // Constructed jump pads: a trigger that launches any body standing on it, optionally with a
    // particle spray marking the column.
    public static class JumpPads {

        /// <summary>
        /// The trigger needs a Rigidbody to receive contacts; kinematic keeps the pad from falling.
        /// The capsule is 2.4 tall with its centre at 1.2, so its base sits on the pad origin, and
        /// its radius is 1.5.
        /// </summary>
        public static UnityEngine.GameObject Add(Transform parent, Vector3 pos, float power, float rise, float columnHeight, Color color) {
            GameObject pad = new GameObject("Jump Pad");
            pad.layer = LayerIndex.pickups.intVal;
            pad.transform.SetParent(parent, false);
            pad.transform.position = pos;
            Rigidbody rb = pad.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            CapsuleCollider col = pad.AddComponent<CapsuleCollider>();
            col.isTrigger = true;
            col.radius = 1.5f;
            col.height = 2f * 1.2f;
            col.center = new Vector3(0f, 1.2f, 0f);

            GameObject target = new GameObject("Target");
            target.transform.SetParent(pad.transform, false);
            // The target always sits at least 4 units above the pad.
            target.transform.localPosition = new Vector3(0f, Mathf.Max(rise, 4f), 0f);

            JumpVolume jv = pad.AddComponent<JumpVolume>();
            jv.targetElevationTransform = target.transform;
            jv.jumpVelocity = Vector3.up * power;
            // This is the time an upward speed of `power` takes to stop under 9.8 gravity. For
            // example, power 30 gives about 3.06 s.
            jv.time = power / 9.8f;
            jv.disableFallDamage = true;
            jv.AllowAirControl = true;
            // Set to an empty event so the field is not left null.
            jv.onJump = new UnityEngine.Events.UnityEvent<CharacterBody>();
            jv.jumpSoundString = "Play_env_geyser_launch";

            // Heights of 0.5 or less get no spray; the pad still launches.
            if (columnHeight > 0.5f) Spray(pad.transform, columnHeight, color);
            return pad;
        }

        // A geyser-style spray: particles spawned inside a cone on the pad and launched up along
        // +Y, drawn alpha-blended.
        //   Mist  - slow, overlarge particles; the vapour bloom around the pad.
        //   Jet   - fast and thin; the streak that gives the column its direction and height.
        private static void Spray(Transform parent, float height, Color color) {
            Material geyserMat = Heaven.GlowParticles("matDGLGeyser");
            // Without the material there is no spray, but the pad is already complete.
            if (!(bool)geyserMat) return;
            // HasProperty guards each set, so a shader without blend properties keeps its own
            // blending.
            if (geyserMat.HasProperty("_SrcBlend")) geyserMat.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            if (geyserMat.HasProperty("_DstBlend")) geyserMat.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
            // Tint mostly white with a touch of the pad colour, kept partly transparent.
            Color tint = Color.Lerp(Color.white, new Color(color.r, color.g, color.b, 1f), 0.25f);
            const float g = 9.8f;
            // Heights below 3 count as 3. For height 10: sqrt(196) = 14, times 0.95 gives 13.3,
            // which peaks near 9.0 (0.95² of the height). Life is then 2*13.3/9.8*0.9, about 2.44
            // s.
            float speed = Mathf.Sqrt(2f * g * Mathf.Max(height, 3f)) * 0.95f;   // enough to reach the column height
            float life = 2f * speed / g * 0.9f;                                 // most of the up-and-down flight time

            ParticleSystem jet = Emitter(parent, "Jet", geyserMat, 0.15f, 3f, life, 70f);
            ParticleSystem.MainModule jm = jet.main;
            jm.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.8f, speed);
            jm.gravityModifier = 1f;                          // droplets fall back once they've spent their thrust
            jm.startSize = new ParticleSystem.MinMaxCurve(0.5f, 1.1f);
            jm.startColor = new Color(tint.r, tint.g, tint.b, 0.55f);
            ParticleSystem.SizeOverLifetimeModule so = jet.sizeOverLifetime;
            so.enabled = true;
            // Particles grow from 0.6 to 2.2 times their start size over their life.
            so.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 2.2f));
            Fade(jet, 0.55f);

            // A wide 70-degree cone with no gravity, so the mist spreads and drifts instead of
            // falling.
            ParticleSystem mist = Emitter(parent, "Mist", geyserMat, 1.2f, 70f, 2.2f, 14f);
            ParticleSystem.MainModule mm = mist.main;
            mm.startSpeed = new ParticleSystem.MinMaxCurve(0.4f, 1.2f);
            mm.startSize = new ParticleSystem.MinMaxCurve(1.2f, 2.2f);
            mm.startColor = new Color(tint.r, tint.g, tint.b, 0.35f);
            Fade(mist, 0.35f);
        }

        // Ambient motes over a shrine: emitted from a cone aimed upward, drifting under a noise
        // field, with a slight buoyancy.
        public static ParticleSystem Spores(Transform parent, Vector3 pos, float radius, Color color, float rate) {
            // Returns null when the material is unavailable; callers must handle that.
            Material mat = Heaven.GlowParticles("matDGLSpores");
            if (!(bool)mat) return null;
            GameObject host = new GameObject("Spores");
            host.transform.SetParent(parent, false);
            host.transform.position = pos;
            ParticleSystem ps = Emitter(host.transform, "Spores", mat, radius, 25f, 3f, rate);
            // This cancels the 0.2 lift from Emitter, so spores start exactly at `pos`.
            ps.transform.localPosition = Vector3.zero;
            ParticleSystem.MainModule m = ps.main;
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.6f, 2.2f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.2f);
            // Slightly dimmed.
            m.startColor = new Color(color.r, color.g, color.b, 1f) * 0.9f;
            m.gravityModifier = -0.02f;                      // a whisp of buoyancy, not a fountain
            // This replaces the cap Emitter computed from rate and lifetime.
            m.maxParticles = 120;
            ParticleSystem.NoiseModule n = ps.noise;
            n.enabled = true;
            n.strength = 0.6f;
            n.frequency = 0.5f;
            Fade(ps, 1f);
            return ps;
        }

        // A looping cone emitter. `angle` is the cone half-angle off +Z, which the
        // -90 degree X rotation aims at the sky.
        private static ParticleSystem Emitter(Transform parent, string name, Material mat, float radius, float angle, float life, float rate) {
            GameObject emitter = new GameObject(name);
            emitter.transform.SetParent(parent, false);
            emitter.transform.localPosition = new Vector3(0f, 0.2f, 0f);
            emitter.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            ParticleSystem ps = emitter.AddComponent<ParticleSystem>();
            // Stopped before any module is configured, since a new ParticleSystem plays on awake.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.duration = life;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.8f, life);
            // Allows 30% over the steady count of rate × life, plus 8. For example, rate 70 and
            // life 2.44 give 222 + 8 = 230.
            main.maxParticles = (int)(rate * life * 1.3f) + 8;
            // World space keeps emitted particles in place if the parent moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.prewarm = true;                               // start mid-flow, not empty
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = rate;
            ParticleSystem.ShapeModule shp = ps.shape;
            shp.shapeType = ParticleSystemShapeType.Cone;
            shp.radius = radius;
            shp.angle = angle;
            // Adding a ParticleSystem also adds this renderer.
            ParticleSystemRenderer rend = emitter.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = mat;
            rend.shadowCastingMode = ShadowCastingMode.Off;
            rend.receiveShadows = false;
            // Play is needed because of the Stop above.
            ps.Play();
            return ps;
        }

        /// <summary>
        /// The alpha curve rises from 0 to 1 over the first 10% of life, falls to 0.7 by 60%, and
        /// reaches 0 at death. It multiplies each particle's start alpha.
        /// </summary>
        private static void Fade(ParticleSystem ps, float a) {
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.1f), new GradientAlphaKey(0.7f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
        }

        /// <summary>
        /// Builds the side wall of a tapered tube. Vertices alternate bottom and top, and the seam
        /// pair is repeated at i == sides. Each quad is emitted in both windings, so the wall shows
        /// from inside and outside. sides must be above 0.
        /// </summary>
        private static Mesh Column(float bottom, float top, float height, int sides) {
            List<Vector3> verts = new List<Vector3>();
            List<int> tris = new List<int>();
            for (int i = 0; i <= sides; i++) {
                float a = 2f * Mathf.PI * i / sides;
                verts.Add(new Vector3(Mathf.Cos(a) * bottom, 0f, Mathf.Sin(a) * bottom));
                verts.Add(new Vector3(Mathf.Cos(a) * top, height, Mathf.Sin(a) * top));
            }
            for (int i = 0; i < sides; i++) {
                int v = i * 2;
                tris.AddRange(new[] { v, v + 1, v + 2, v + 1, v + 3, v + 2 });
                tris.AddRange(new[] { v, v + 2, v + 1, v + 1, v + 2, v + 3 });
            }
            Mesh mesh = new Mesh { name = "dglJumpColumn" };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
