/*
 * Drives the volcano crater effects: a point light and a particle fountain whose brightness and
 * spray follow the meteor countdown read from the TraitRunner each frame, plus a rock thrown from
 * the crater on every meteor warning. Eruption installs its Launch as the single
 * MeteorWarning.OnWarning handler in Start, and on destroy clears that handler only if it still
 * holds it. Each warning spawns a CraterRock that flies a parabola from the crater to the warned
 * point, then stops its trail and removes itself.
 */
using UnityEngine;
using RoR2;
using static DeadGodLocations.WorldTraits;
using static DeadGodLocations.Heaven;

namespace DeadGodLocations {
    // ---- Erupting Peak visuals ----
    // 火山口：发光 + 喷泉 = 落石源头；每次落石预警时从这里抛出一块火光石
    [DisallowMultipleComponent]
    public class Eruption : MonoBehaviour {
        /// <summary>
        /// World-space crater point; it must be set before Start, since the light, the fountain and
        /// every launched rock are placed from it.
        /// </summary>
        public Vector3 crater;
        /// <summary>
        /// Source of meteorTimer; while it is unassigned, Update leaves the light and the fountain
        /// at their Start values.
        /// </summary>
        public TraitRunner runner;
        Light glow;
        ParticleSystem fountain;
        bool rumbled;

        void Start() {
            var go = new GameObject("Crater Glow");
            go.transform.SetParent(transform, false);
            go.transform.position = crater + Vector3.up * 10f;
            glow = go.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(1f, 0.4f, 0.1f);
            glow.range = 160f;
            glow.intensity = 1f;
            glow.shadows = LightShadows.None;

            var f = new GameObject("Crater Fountain");
            f.transform.SetParent(transform, false);
            f.transform.position = crater;
            fountain = f.AddComponent<ParticleSystem>();
            // The freshly added system is stopped and cleared before its modules are configured,
            // and it starts with emission at zero so that only Update sets the spray rate.
            fountain.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var mm = fountain.main;
            mm.startLifetime = new ParticleSystem.MinMaxCurve(1.5f, 3.0f);
            mm.startSpeed = new ParticleSystem.MinMaxCurve(25f, 45f);
            mm.startSize = new ParticleSystem.MinMaxCurve(1.5f, 4.0f);
            mm.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.5f, 0.1f) * 2f, new Color(1f, 0.8f, 0.3f) * 2f);
            mm.gravityModifier = 1.2f;
            mm.maxParticles = 400;
            mm.simulationSpace = ParticleSystemSimulationSpace.World;
            var em = fountain.emission;
            em.rateOverTime = 0f;
            var sh = fountain.shape;
            sh.shapeType = ParticleSystemShapeType.Cone;
            sh.angle = 18f;
            sh.radius = 5f;
            sh.rotation = new Vector3(-90f, 0f, 0f);
            var fr = f.GetComponent<ParticleSystemRenderer>();
            fr.sharedMaterial = GlowParticles("matDGLFountain");
            fr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            fountain.Play();

            // Plain assignment, not +=, so only the most recently started Eruption receives
            // warnings.
            MeteorWarning.OnWarning = Launch;
        }

        void OnDestroy() {
            // Delegate equality compares the target object and the method, so this clears the hook
            // only if this instance still owns it and leaves another Eruption's handler in place.
            if (MeteorWarning.OnWarning == (System.Action<Vector3, float>)Launch)
                MeteorWarning.OnWarning = null;
        }

        void Update() {
            if (!runner) return;
            float t = runner.meteorTimer;
            bool brewing = t > 20f;                // 酝酿期：猛喷、高亮
            bool imminent = !brewing && t < 4f;    // 逼近：逐渐增亮 + 雷鸣
            // Breathing factor between 0 and 1, fast while imminent. Example: a timer of 2 is
            // imminent, so target = 3 + 6·(1 − 2/4) + 2·breath, which is 6 to 8; a timer of 10
            // falls in neither window and gives the idle 1.2 to 1.8.
            float breath = 0.5f + 0.5f * Mathf.Sin(Time.time * (imminent ? 9f : 1.3f));
            float target = brewing ? 9f + 3f * breath
                         : imminent ? 3f + 6f * (1f - t / 4f) + 2f * breath
                                    : 1.2f + 0.6f * breath;
            // The intensity eases toward the target at rate 4 per second instead of jumping, so
            // changes of phase fade in.
            if (glow) glow.intensity = Mathf.Lerp(glow.intensity, target, Time.deltaTime * 4f);
            if (fountain) {
                var em = fountain.emission;
                em.rateOverTime = brewing ? 90f : imminent ? 25f : 2f;
            }
            if (imminent && !rumbled) {
                rumbled = true;
                Util.PlaySound("Play_grandParent_attack1_boulderLarge_impact", gameObject);
            }
            // Resetting outside the imminent window lets the rumble play once per countdown rather
            // than every frame.
            if (!imminent) rumbled = false;
        }

        void Launch(Vector3 at, float life) {
            var go = new GameObject("Crater Rock");
            go.transform.position = crater;
            var rock = go.AddComponent<CraterRock>();
            rock.from = crater;
            rock.to = at;
            // The 0.8 second floor keeps the flight visible and keeps the divisor in
            // CraterRock.Update above zero.
            rock.life = Mathf.Max(life, 0.8f);
        }
    }

    // 抛物线火光石：从火山口起飞，沿弧线落到目标点；
    // 拖着粒子尾
    [DisallowMultipleComponent]
    public class CraterRock : MonoBehaviour {
        public Vector3 from, to;
        public float life;
        /// <summary>
        /// Flight progress, scaled to the range 0 to 1 by life.
        /// </summary>
        float t;
        /// <summary>
        /// Created once and shared by every rock.
        /// </summary>
        static Material mat;

        void Start() {
            if (!mat) mat = GlowParticles("matDGLCraterRock");
            var ps = gameObject.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var mm = ps.main;
            mm.startLifetime = 0.8f;
            mm.startSpeed = 0.5f;
            mm.startSize = new ParticleSystem.MinMaxCurve(1.2f, 2.6f);
            mm.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.45f, 0.1f) * 2f, new Color(0.35f, 0.3f, 0.3f));
            mm.maxParticles = 120;
            mm.simulationSpace = ParticleSystemSimulationSpace.World;
            var em = ps.emission;
            em.rateOverTime = 70f;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(0.4f, 0.4f, 0.4f), 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            var pr = GetComponent<ParticleSystemRenderer>();
            if (mat) pr.sharedMaterial = mat;
            ps.Play();
        }

        void Update() {
            t += Time.deltaTime / life;
            if (t >= 1f) {
                // The 0.9 second delay outlasts the 0.8 second lifetime of the trail particles, so
                // embers already emitted finish fading before the object is removed.
                Destroy(gameObject, 0.9f); // 停止发射，让尾迹余烬烧完
                enabled = false;
                var ps = GetComponent<ParticleSystem>();
                if (ps) {
                    var em = ps.emission;
                    em.rateOverTime = 0f;
                }
                return;
            }
            float arc = Vector3.Distance(from, to) * 0.35f + 30f;
            // 4t(1−t) is 0 at both ends and 1 at t = 0.5, so the apex sits arc units above the
            // straight line. Example: a 100 unit throw gives arc = 35 + 30 = 65.
            transform.position = Vector3.Lerp(from, to, t) + Vector3.up * (arc * 4f * t * (1f - t));
        }
    }
}
