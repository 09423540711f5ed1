/*
 * Animates a puff that swells, bursts on a fixed 22s loop, and briefly hides and heals survivors
 * standing near it. Every client computes the cycle time from the global clock plus phase, so the
 * scale and the burst are the same everywhere. The burst fires whenever the cycle time wraps
 * around. Only the server, during the first 5s of each cycle, heals survivors in range every 0.5s
 * and gives each one the Cloak once.
 */
namespace DeadGodLocations
{
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.Networking;
    using RoR2;

    // A puff swells until it bursts, throwing a cloud of spores. For the first seconds of each cycle, a
    // survivor standing near it gets a 5s Cloak and, in pulses, a small heal of their maximum health.
    public class SporePuff : MonoBehaviour
    {
        public Transform body;
        /// <summary>
        /// Offset added to the global time, so puffs with different phases burst at different
        /// moments.
        /// </summary>
        public float phase;

        public const float Cycle = 22f;
        public const float Swell = 2f;
        public const float Cloud = 5f;
        public const float Radius = 7f;
        /// <summary>
        /// Survivors already given the Cloak during the current cloud; it is emptied at the cloud's
        /// end.
        /// </summary>
        readonly HashSet<CharacterBody> hidden = new HashSet<CharacterBody>();
        /// <summary>
        /// Starts negative so the first frame can never count as a wrap-around.
        /// </summary>
        float lastT = -1f;

        // the burst's own particles, emitted once per cycle
        ParticleSystem ps;

        void Start()
        {
            Material mat = Heaven.GlowParticles("matDGLSpores");
            var go = new GameObject("spore cloud");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = Vector3.up * 0.4f;
            go.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            ps = go.AddComponent<ParticleSystem>();
            // Emission is turned off and the system stopped, so the only particles are those from
            // Burst's single Emit.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var m = ps.main;
            m.loop = false;
            m.playOnAwake = false;
            m.startLifetime = new ParticleSystem.MinMaxCurve(3.5f, 5f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.3f, 1.4f);
            m.startSize = new ParticleSystem.MinMaxCurve(2.2f, 4.5f);
            m.startColor = new ParticleSystem.MinMaxGradient(new Color(0.50f, 0.72f, 1f, 0.5f), new Color(0.80f, 0.92f, 1f, 0.5f));
            m.maxParticles = 220;
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.gravityModifier = 0f;

            var emission = ps.emission;
            emission.rateOverTime = 0f;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Hemisphere;
            shape.radius = 5.6f;
            shape.radiusThickness = 0.35f;

            var lim = ps.limitVelocityOverLifetime;
            lim.enabled = true;
            lim.limit = 0.6f; // they hover where they settle instead of drifting away
            lim.dampen = 0.15f;

            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.55f, 0.15f), new GradientAlphaKey(0.4f, 0.7f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;

            var pr = go.GetComponent<ParticleSystemRenderer>();
            if (mat) { pr.sharedMaterial = mat; }
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        void Update()
        {
            float t = (Time.time + phase) % Cycle;

            // the swell: grow, stretching taller, over the last seconds before it bursts
            float swell = t > Cycle - Swell ? 1f + 0.35f * (t - (Cycle - Swell)) / Swell : t < 0.4f ? 1.35f - t / 0.4f * 0.35f : 1f;
            if (body) { body.localScale = new Vector3(swell, swell * (2f - swell * 0.95f), swell); }

            // The cycle time only decreases when it wraps from near 22 back to 0, which is the
            // moment of the burst.
            if (lastT >= 0f && t < lastT) { Burst(); }
            lastT = t;

            if (!NetworkServer.active || t >= Cloud) { return; }

            const float HealInterval = 0.5f;
            // The countdown only runs on the server during the first 5s of each cycle. At 3% per
            // tick, a survivor who stays in range for the whole window gets about ten heals.
            healT -= Time.deltaTime;
            bool healTick = healT <= 0f;
            if (healTick) { healT = HealInterval; }

            foreach (var pc in PlayerCharacterMasterController.instances)
            {
                var body = pc.master ? pc.master.GetBody() : null;
                // Range is measured from a point 1.5m above the puff; squared distances are
                // compared, so the limit is 49.
                if (!body || (body.corePosition - (transform.position + Vector3.up * 1.5f)).sqrMagnitude > Radius * Radius) { continue; }

                // three percent of the maximum health, not of the current health
                if (healTick && body.healthComponent && body.healthComponent.alive)
                {
                    body.healthComponent.Heal(body.healthComponent.fullHealth * 0.03f, default, true);
                }

                // the Cloak, once per cloud for each survivor
                if (!body.HasBuff(RoR2Content.Buffs.Cloak) || !hidden.Contains(body))
                {
                    body.AddTimedBuff(RoR2Content.Buffs.Cloak, 5f);
                    body.AddTimedBuff(RoR2Content.Buffs.CloakSpeed, 5f);
                    hidden.Add(body);
                }
            }

            // Emptied in the cloud's last 0.1s so the next cycle can give the Cloak again. If a
            // frame skips that window, the set stays filled into the next cycle.
            if (t > Cloud - 0.1f) { hidden.Clear(); }
        }

        void Burst()
        {
            if (ps) { ps.Emit(190); }
            Util.PlaySound("Play_item_proc_bounce", gameObject);
        }

        float healT;
    }
}
