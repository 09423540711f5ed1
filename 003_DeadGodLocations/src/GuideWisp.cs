/*
 * Moves a glowing wisp from from to to on a repeating cycle. Start attaches a point light and a
 * world-space particle emitter. Update then places the object on an eased path with wobble and a
 * midway rise, and scales light and emission by one shared fade. A cycle lasts Travel + 3 = 17
 * seconds: 14 of travel, then 3 hidden at to. Phase shifts both the cycle and the sideways wobble.
 */
using UnityEngine;

namespace DeadGodLocations
{
    public class GuideWisp : MonoBehaviour
    {
        public Vector3 from;
        public Vector3 to;
        public float phase;
        Light glow;
        ParticleSystem ps;
        const float Travel = 14f;

        void Start()
        {
            glow = gameObject.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(0.55f, 1f, 0.75f);
            glow.range = 7f;
            glow.intensity = 2.2f;
            glow.shadows = LightShadows.None;
            Material mat = Heaven.GlowParticles("matDGLWisp");
            ps = gameObject.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared before setup, so emission starts only at Play
            // below.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.startLifetime = 0.9f;
            main.startSpeed = 0.2f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.35f, 0.7f);
            main.startColor = new Color(0.6f, 1f, 0.8f) * 1.8f;
            main.maxParticles = 60;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = ps.emission;
            emission.rateOverTime = 30f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.15f;
            ParticleSystemRenderer pr = GetComponent<ParticleSystemRenderer>();
            if (mat) pr.sharedMaterial = mat;
            ps.Play();
        }

        void Update()
        {
            // Example: Time.time + phase = 20 gives 20 % 17 = 3, so t ≈ 0.21. At 15.5, t ≈ 1.11,
            // which falls in the hidden pause.
            float t = ((Time.time + phase) % (Travel + 3f)) / Travel;
            float tc = Mathf.Clamp01(t);
            Vector3 p = Vector3.Lerp(from, to, Mathf.SmoothStep(0f, 1f, tc));
            p += new Vector3(Mathf.Sin(Time.time * 1.7f + phase) * 0.8f, Mathf.Sin(Time.time * 2.3f) * 0.5f + Mathf.Sin(tc * Mathf.PI) * 4f, Mathf.Cos(Time.time * 1.3f) * 0.8f);
            transform.position = p;
            // Fades in over the first sixth of travel and falls to 0.3 at the end. It drops to
            // zero once t passes 1. At tc = 0.05, vis is 0.3.
            float vis = t > 1f ? 0f : Mathf.Clamp01(tc * 6f) * Mathf.Clamp01((1f - tc) * 6f + 0.3f);
            if (glow) glow.intensity = 2.2f * vis;
            if (ps) { var em = ps.emission; em.rateOverTime = 30f * vis; }
        }
    }
}
