/*
 * Gives each generated world its own gameplay trait, chosen by comparing WorldData.title with
 * fixed world names. Add and FromStructures run while a world is built: they place effects and
 * markers and register zones, water levels, meteors or souls on the one TraitRunner attached to
 * the world root. On the server, each runner's Update checks every live body four times a second
 * against that data, then heals, slows or flags bodies as on ice. Init must run once beforehand to
 * install the death and stat hooks. Those hooks read static state (OnIce, accelMul, soulRoot), and
 * a runner's OnDestroy resets most of it.
 */
using System.Collections.Generic;
using BepInEx;
using DeadGodLocations.Structures;
using HG;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadGodLocations
{
    // Особенности миров: у каждого мира своя.
    public static partial class WorldTraits
    {
        public enum ZoneKind { Heal, Slow, Ice }

        /// <summary>
        /// Both Add and FromStructures return at once when this is false, so no trait is built for
        /// any world.
        /// </summary>
        public static bool Enabled = true;
        /// <summary>
        /// Saved gravity, written back by OnDestroy only while gravityChanged is set.
        /// </summary>
        private static Vector3 normalGravity;
        private static bool gravityChanged;
        public static BuffDef HealBuff;
        /// <summary>
        /// Root that souls are spawned under. While it is null or destroyed, the death hook in Init
        /// spawns nothing; Add sets it for the "Мёртвые земли" world.
        /// </summary>
        private static Transform soulRoot;
        /// <summary>
        /// Factor applied to every body's acceleration after stats are recalculated; the value 1
        /// means no change, and OnDestroy restores it.
        /// </summary>
        private static float accelMul = 1f;

        /// <summary>
        /// Installs two global hooks, so call it only once: a second call would subscribe the
        /// handlers again and make them act twice.
        /// </summary>
        public static void Init()
        {
            GlobalEventManager.onCharacterDeathGlobal += rep =>
            {
                try
                {
                    // Souls are spawned only on the server, only while a soul root exists, and
                    // only for deaths that have a victim body.
                    if (!soulRoot || !NetworkServer.active || !rep.victimBody) return;
                    if (rep.victimTeamIndex == TeamIndex.Player) return;
                    Soul.Make(soulRoot, rep.victimBody.corePosition);
                }
                catch (System.Exception x) { Plugin.Log.LogError("[DGL] души: " + x); }
            };
            // Runs after the original RecalculateStats so the multipliers scale the freshly
            // computed value. A body on ice keeps 22% of its acceleration, and both factors stack
            // when accelMul is also set.
            On.RoR2.CharacterBody.RecalculateStats += (orig, self) =>
            {
                orig(self);
                if (accelMul != 1f && self) self.acceleration *= accelMul;
                // на льду разгон и торможение слабее: скользко
                if (self && OnIce.Contains(self)) self.acceleration *= 0.22f;
            };
        }

        /// <summary>
        /// Runs an action and logs any exception under the given label, so one failing builder does
        /// not stop the builders after it.
        /// </summary>
        private static void Safe2(string what, System.Action a)
        {
            try { a(); }
            catch (System.Exception x) { Plugin.Log.LogError($"[DGL] {what}: {x}"); }
        }

        /// <summary>
        /// Round area on the ground: the distance check ignores height in XZ, and the Y difference
        /// has its own, tighter limit.
        /// </summary>
        public class Zone
        {
            public ZoneKind kind;
            public Vector3 center;
            public float radius;
        }

        /// <summary>
        /// Per-world driver that holds every zone and level for one world root. Get it through
        /// Runner(root) so that traits of the same world share a single instance.
        /// </summary>
        public class TraitRunner : MonoBehaviour
        {
            /// <summary>
            /// Static, so the heal buff icon is loaded only once per session, on the first heal in
            /// any world.
            /// </summary>
            private static bool iconSet;
            public readonly System.Collections.Generic.List<Zone> zones = new System.Collections.Generic.List<Zone>();
            /// <summary>
            /// NaN means that level is turned off. Update tests IsNaN before it compares heights.
            /// </summary>
            public float mireLevel = float.NaN;
            public float healLevel = float.NaN;
            public bool meteors;
            /// <summary>
            /// Seconds until the first meteor storm; after each storm it is reset to the storm
            /// length plus the pause.
            /// </summary>
            public float meteorTimer = 15f;
            private float tick;
            // кого уже вылечили в этот такт
            private static readonly HashSet<CharacterBody> healedThisTick = new HashSet<CharacterBody>();
            // метеоритный дождь: длительность и пауза между дождями
            public const float StormSeconds = 20f;
            public const float PauseSeconds = 20f;
            /// <summary>
            /// Storm spawned last, kept so that MeteorWarning can track it every frame.
            /// </summary>
            private MeteorStormController storm;
            private static GameObject meteorPrefab;

            private void Update()
            {
                // All trait effects run on the server only; clients just receive the buffs and
                // stat results.
                if (!NetworkServer.active) return;
                tick -= Time.deltaTime;
                if (tick <= 0f)
                {
                    // Four checks per second. The slow buffs last 0.4 s, longer than the 0.25 s
                    // gap, so a body that stays inside is slowed without a break, and the slow
                    // wears off about 0.4 s after it leaves.
                    tick = 0.25f;
                    healedThisTick.Clear();
                    foreach (CharacterBody cb in CharacterBody.readOnlyInstancesList)
                    {
                        if (!cb || !cb.healthComponent || !cb.healthComponent.alive) continue;
                        Vector3 fp = cb.footPosition;
                        foreach (Zone z in zones)
                        {
                            // Zones above or below the feet by more than 3 units are skipped, so a
                            // zone does not act on bridges or ledges that pass over it.
                            if (Mathf.Abs(fp.y - z.center.y) > 3f) continue;
                            Vector2 d = new Vector2(fp.x - z.center.x, fp.z - z.center.z);
                            // Squared distances are compared to avoid a square root. A 7-unit
                            // zone, for example, catches feet up to 49 squared units from its
                            // center.
                            if (d.sqrMagnitude > z.radius * z.radius) continue;
                            if (z.kind == ZoneKind.Slow) cb.AddTimedBuff(RoR2Content.Buffs.Slow50, 0.4f);
                            else if (z.kind == ZoneKind.Heal) Heal(cb);
                        }
                        // кто стоит на льду: при смене пересчитываем характеристики
                        bool ice = false;
                        // Ice uses a tighter 1.5-unit height band and a strict less-than on the
                        // radius, so it is tested in its own loop.
                        foreach (Zone z in zones)
                            if (z.kind == ZoneKind.Ice && Mathf.Abs(fp.y - z.center.y) < 1.5f)
                            {
                                Vector2 id = new Vector2(fp.x - z.center.x, fp.z - z.center.z);
                                if (id.sqrMagnitude < z.radius * z.radius) ice = true;
                            }
                        // Stats are marked dirty only when the ice state changes, which makes the
                        // RecalculateStats hook apply or drop the 0.22 factor.
                        if (ice != OnIce.Contains(cb))
                        {
                            if (ice) OnIce.Add(cb); else OnIce.Remove(cb);
                            cb.MarkAllStatsDirty();
                        }
                        // Heals anyone whose feet are less than 8 units below the water surface
                        // and up to 0.1 above it. With a level of 5, feet between -3 and 5.1
                        // count.
                        if (!float.IsNaN(healLevel) && fp.y < healLevel + 0.1f && fp.y > healLevel - 8f)
                            Heal(cb);
                        // Mire slow, for bodies that are not flying. With the mire at 10, feet at
                        // 9.6 get no slow, feet at 9.5 get Slow50, and feet below 9.3 get Slow80.
                        if (!float.IsNaN(mireLevel) && fp.y < mireLevel - 0.25f && !cb.isFlying)
                            cb.AddTimedBuff(fp.y < mireLevel - 0.7f ? RoR2Content.Buffs.Slow80 : RoR2Content.Buffs.Slow50, 0.4f);
                    }
                }
                if (meteors && Run.instance)
                {
                    meteorTimer -= Time.deltaTime;
                    if (meteorTimer <= 0f)
                    {
                        // Storm lasts 20 s and the pause 20 s, so after the first storm at 15 s a
                        // new one starts every 40 s.
                        meteorTimer = StormSeconds + PauseSeconds;
                        Meteors();
                    }
                    // предупреждение о падающих камнях
                    if (storm) MeteorWarning.Track(storm);
                }
            }

            private static void Heal(CharacterBody body)
            {
                // Only bodies on the player team are healed; enemies standing in healing water are
                // ignored.
                if (!body.teamComponent || body.teamComponent.teamIndex != TeamIndex.Player) return;
                if (healedThisTick.Contains(body)) return; // несколько зон вокруг одного родника — одно исцеление
                healedThisTick.Add(body);
                // 2.5% of maximum health per tick, at four ticks a second, gives at most 10% of
                // maximum health per second.
                body.healthComponent.HealFraction(0.025f, default);
                if (HealBuff)
                {
                    if (!iconSet)
                    {
                        iconSet = true;
                        HealBuff.iconSprite = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<Sprite>(
                            "RoR2/Base/Characters/Croco/texBuffRegenBoostIcon.tif").WaitForCompletion();
                    }
                    // A 0.5 s buff outlasts the 0.25 s tick, so its icon stays up for as long as
                    // the body keeps being healed.
                    body.AddTimedBuff(HealBuff, 0.5f);
                }
            }

            // метеоритный дождь над первым живым игроком
            private void Meteors()
            {
                // Prefab is loaded synchronously on the first storm and cached in a static field
                // for later storms.
                if (!meteorPrefab)
                {
                    var h = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Meteor/MeteorStorm.prefab");
                    meteorPrefab = h.WaitForCompletion();
                }
                // When the prefab cannot be loaded, meteors are turned off for this runner, so the
                // load is not retried every 40 s.
                if (!meteorPrefab)
                {
                    Plugin.Log.LogWarning("[DGL] метеоры: нет заготовки");
                    meteors = false;
                    return;
                }
                // Fallback maximum health used when no player has a body. Otherwise the first
                // player with a body sets both the damage and the storm position.
                float hpMax = 110f;
                foreach (PlayerCharacterMasterController pcmc in PlayerCharacterMasterController.instances)
                {
                    CharacterBody b = pcmc && pcmc.master ? pcmc.master.GetBody() : null;
                    if (b) { hpMax = b.maxHealth; break; }
                }
                Vector3 at = Vector3.zero;
                foreach (PlayerCharacterMasterController pcmc in PlayerCharacterMasterController.instances)
                {
                    CharacterBody b = pcmc && pcmc.master ? pcmc.master.GetBody() : null;
                    // With no living player, the storm spawns at the world origin.
                    if (b) { at = b.corePosition; break; }
                }
                GameObject go = Object.Instantiate(meteorPrefab, at, Quaternion.identity);
                var storm = go.GetComponent<MeteorStormController>();
                // постобработку шторма отключаем: она затемняет обзор
                foreach (UnityEngine.Rendering.PostProcessing.PostProcessVolume v in go.GetComponentsInChildren<UnityEngine.Rendering.PostProcessing.PostProcessVolume>(true))
                    v.enabled = false;
                go.AddComponent<MeteorNoDarken>();
                // без владельца и без команды: камни бьют всех
                storm.owner = null;
                storm.teamIndex = TeamIndex.None;
                storm.waveMinInterval = 0.6f; storm.waveMaxInterval = 1.2f;
                // волн примерно на двадцать секунд; урон за камень — доля здоровья игрока
                storm.waveCount = Mathf.RoundToInt(StormSeconds / 0.9f);
                // Divides by the blast coefficient so that one rock deals 15% of hpMax. With 110
                // health that is 16.5 damage whatever the coefficient; the 0.01 floor prevents a
                // division by zero.
                storm.ownerDamage = hpMax * 0.15f / Mathf.Max(storm.blastDamageCoefficient, 0.01f);
                storm.isCrit = false;
                // Impact delay is raised to at least 2.5 s and never lowered.
                storm.impactDelay = Mathf.Max(storm.impactDelay, 2.5f);
                this.storm = storm;
                // Storm is configured before Spawn, so the settings are in place when it is sent
                // to clients.
                NetworkServer.Spawn(go);
                bool ru = Content.IsRussian(Language.currentLanguageName);
                Chat.AddMessage("<color=#ff9a5a>" + (ru ? "Метеоритный дождь!" : "Meteor shower!") + "</color>");
                Plugin.Log.LogInfo($"[DGL] метеоры: волн {storm.waveCount}, урон за камень {storm.ownerDamage * storm.blastDamageCoefficient:0}");
            }

            /// <summary>
            /// Static state outlives the runner, so destroying the world root resets acceleration,
            /// the ice set and gravity for the next world.
            /// </summary>
            private void OnDestroy()
            {
                accelMul = 1f;
                OnIce.Clear();
                if (gravityChanged)
                {
                    Physics.gravity = normalGravity;
                    gravityChanged = false;
                }
            }
        }

        // у кого лёд под ногами сейчас
        public static readonly HashSet<CharacterBody> OnIce = new HashSet<CharacterBody>();

        // огоньки над целебной водой Лугов
        public class WaterMotes : MonoBehaviour
        {
            /// <summary>
            /// Positions where motes can appear. Each particle picks one at random, and the list
            /// must not be empty.
            /// </summary>
            private List<Vector3> pts;
            private ParticleSystem ps;
            private float acc, rate;

            /// <summary>
            /// Builds a particle system that has no emission of its own; the attached component
            /// emits particles by hand at random water points. An empty list creates nothing.
            /// </summary>
            public static void Create(Transform parent, List<Vector3> points)
            {
                if (points.Count == 0) return;
                var go = new GameObject("Trait Water Motes");
                go.transform.SetParent(parent, false);
                var ps = go.AddComponent<ParticleSystem>();
                // Stopped first so the main-module settings below can be changed, then started
                // again with Play.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = ps.main;
                main.loop = true;
                main.playOnAwake = false;
                main.startLifetime = 2.6f;
                main.startSpeed = 0f;
                main.gravityModifier = 0f;
                main.maxParticles = 900;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                // Emission and shape are turned off because Update places every particle through
                // Emit.
                var em = ps.emission; em.enabled = false;
                var sh = ps.shape; sh.enabled = false;
                var col = ps.colorOverLifetime;
                col.enabled = true;
                var grad = new Gradient();
                grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                             new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.3f), new GradientAlphaKey(0f, 1f) });
                col.color = grad;
                var ren = go.GetComponent<ParticleSystemRenderer>();
                ren.renderMode = ParticleSystemRenderMode.Billboard;
                Material mat = Heaven.GlowParticles("matDGLWaterMotes");
                if (mat) ren.sharedMaterial = mat;
                ren.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                ps.Play();
                var wm = go.AddComponent<WaterMotes>();
                wm.pts = points; wm.ps = ps;
                // One particle per second for every 12 points, kept between 10 and 300. For
                // example, 600 points give 50 per second, 50 points give 10, and 6000 give 300.
                wm.rate = Mathf.Clamp(points.Count / 12f, 10f, 300f);
                Plugin.Log.LogInfo($"[DGL] луга: огоньки над водой, точек {points.Count}, {wm.rate:0} в секунду");
            }

            private void Update()
            {
                // Fractions are carried over between frames. At 50 per second and 0.016 s frames,
                // the first frame reaches 0.8 and emits nothing, and the next reaches 1.6, emits
                // one and keeps 0.6.
                acc += Time.deltaTime * rate;
                // At most 40 particles per frame. On a long frame the excess whole count is
                // dropped, because only the fractional part is kept afterwards.
                int n = Mathf.Min((int)acc, 40);
                acc -= (int)acc;
                for (int i = 0; i < n; i++)
                {
                    var ep = new ParticleSystem.EmitParams();
                    ep.position = pts[Random.Range(0, pts.Count)];
                    ep.velocity = new Vector3(Random.Range(-0.08f, 0.08f), Random.Range(0.25f, 0.6f), Random.Range(-0.08f, 0.08f));
                    ep.startSize = Random.Range(0.1f, 0.22f);
                    ep.startLifetime = Random.Range(1.8f, 3.2f);
                    ep.startColor = new Color(0.16f, 0.36f, 0.2f, 1f);
                    ps.Emit(ep, 1);
                }
            }
        }

        /// <summary>
        /// Returns the trait hint for a world title in Russian or English. Titles without a trait
        /// return null, and "Лес" and "Грибная пещера" share the same text.
        /// </summary>
        public static string Text(string title, bool ru)
        {
            switch (title)
            {
                case "Луга": return ru
                    ? "Целебная вода: в озере, ручьях и у водопадов раны затягиваются."
                    : "Healing waters: lakes, streams and waterfalls heal you.";
                case "Лес":
                case "Грибная пещера": return ru
                    ? "Телепорт наверху: лезь по спирали вдоль стен, фонари показывают путь. Оранжевые грибы бросают вверх и ловят в пропасти. Голубые грибы прячут от врагов и лечат. Светлячки кружат над тайниками."
                    : "The teleporter is at the top: climb the spiral along the walls, lanterns mark the way. Orange mushrooms launch you up and catch you in the abyss. Pale blue mushrooms hide you from enemies and heal. Fireflies circle above hidden chests.";
                case "Каньоны": return ru
                    ? "Зыбучие пески: тёмный песок замедляет всех, кто в нём."
                    : "Quicksand: dark sand slows everyone in it.";
                case "Болота": return ru
                    ? "Вязкая топь: в воде все двигаются медленнее. Держись мостков."
                    : "Sticky mire: everyone in the water is slow. Keep to the boardwalks.";
                case "Снежные горы": return ru
                    ? "Ледяные озёра: на льду скользко. Метель накатывает волнами."
                    : "Frozen lakes: ice is slippery. Blizzards come in waves.";
                case "Вулкан": return ru
                    ? "Извержения: вулкан разгорается и швыряет камни. Бьют всех, и врагов тоже. Лава жжёт."
                    : "Eruptions: the volcano glows, then hurls rocks at everyone, enemies too. Lava burns.";
                case "Мёртвые земли": return ru
                    ? "Души павших: из убитого врага вылетает огонёк. Подбери - побежишь быстрее."
                    : "Souls of the fallen: slain enemies leave a wisp. Grab it to run faster.";
                default: return null;
            }
        }

        // особенности, чьи предметы лежат в Structures
        public static void FromStructures(DeadGodLocations.Structures.Built b, WorldData d, Transform parent)
        {
            // Builders that take pieces from the Built structures. The ones not wrapped in Safe2
            // pass their exceptions on to the caller.
            if (!Enabled) return;
            if (d.title == "Лес")
            {
                Shrooms.Build(b, d, parent);      // цветные грибы
                Cavern.Build(b, d, parent);       // тайники
            }
            if (d.title == "Болота")
                Swamp.Build(d, parent);           // мостки над топью
            if (d.title == "Вулкан")
                Volcano.Build(d, parent);         // кратер и лава
            // арки каньона, рисовые чеки лугов
            if (d.title == "Каньоны") Safe2("canyon arches", () => Canyon.Build(d, parent));
            if (d.title == "Луга") Safe2("rice paddies", () => Meadows.Build(d, parent));
            // пандусы по рельефу
            Safe2("ramp stairs", () => Stairs.Build(d, parent));
            if (d.title == "Луга")
            {
                // колокольня на суше в лугах
                Safe2("bell tower", () =>
                {
                    // Clears Shrooms.HighSpots and sets its seed before the tower spot is
                    // searched.
                    Shrooms.HighSpots.Clear();
                    Shrooms.HighSpotsSeed = d.runSeed;
                    // Same seed formula as the fallback spring search in Springs, so both draw the
                    // same random sequence from runSeed.
                    var rndB = new System.Random(d.runSeed * 17 + 3);
                    Vector3? spot = Swamp.FindLand(d, rndB, 7f, new List<Vector3>(), false);
                    if (spot.HasValue) Swamp.Tower(parent, spot.Value, new System.Random(d.runSeed), true);
                    Plugin.Log.LogInfo("[DGL] луга: колокольня " + (spot.HasValue ? spot.Value.ToString() : "нет места"));
                });
            }
            // целебные родники: особенность Лугов, лечит и на земле, и в озере
            if (d.title == "Луга") Springs(b, d, parent);
        }

        /// <summary>
        /// Converts a Structures.Vec3 into a Unity Vector3 field by field.
        /// </summary>
        static UnityEngine.Vector3 V(DeadGodLocations.Structures.Vec3 v) { return new UnityEngine.Vector3(v.x, v.y, v.z); }

        /// <summary>
        /// Gathers spring points, sets the heal water level, and adds heal zones and mote points
        /// for springs, waterfall pools, ponds and streams. It then hands every mote point to
        /// WaterMotes.
        /// </summary>
        static void Springs(DeadGodLocations.Structures.Built b, WorldData d, Transform parent)
        {
            var points = new List<UnityEngine.Vector3>();
            foreach (DeadGodLocations.Structures.Piece p in b.Pieces)
            {
                // A spring piece's center is the average of its vertices. Pieces without vertices
                // are skipped, which also avoids dividing by zero.
                if (p.Kind != "spring" || p.Vertices == null || p.Vertices.Length == 0) continue;
                UnityEngine.Vector3 c = UnityEngine.Vector3.zero;
                foreach (DeadGodLocations.Structures.Vec3 v in p.Vertices) c += V(v);
                c /= p.Vertices.Length;
                bool keep = true;
                // Centers closer than 6 units to an already kept spring are treated as the same
                // spring.
                foreach (UnityEngine.Vector3 q in points) if (UnityEngine.Vector3.Distance(q, c) < 6f) keep = false;
                if (keep) points.Add(c);
            }
            // мало родников в постройках: добираем на суше у кромки воды
            if (points.Count < 3 && d.HasLiquid)
            {
                var rndP = new System.Random(d.runSeed * 17 + 3);
                for (int t = 0; t < 4000 && points.Count < 4; t++)
                {
                    float tx = 30f + (float)rndP.NextDouble() * 500f, tz = 30f + (float)rndP.NextDouble() * 500f;
                    float g = StageBuilder.GroundY(tx, tz, d);
                    // Keeps only dry land 0.3 to 2.5 units above the water, the strip along the
                    // shore.
                    if (g < d.liquidLevel + 0.3f || g > d.liquidLevel + 2.5f) continue;
                    UnityEngine.Vector3 c = new UnityEngine.Vector3(tx, g, tz);
                    bool keep = true;
                    // Fallback springs must be at least 70 units from every spring kept so far,
                    // including those from the pieces.
                    foreach (UnityEngine.Vector3 q in points) if (UnityEngine.Vector3.Distance(q, c) < 70f) keep = false;
                    if (keep) points.Add(c);
                }
            }
            var runner = Runner(parent);
            // Turns on the heal-water band in TraitRunner.Update, keyed to the liquid surface.
            if (d.HasLiquid) runner.healLevel = d.liquidLevel;
            var water = new System.Collections.Generic.List<Vector3>();
            var wr = new System.Random(d.runSeed * 31 + 7);
            System.Action<Vector3, float> pool = (c, r) =>
            {
                // Mote count grows with pool area and is kept between 6 and 60. A radius of 3
                // gives 6 (4.5 is raised), 5 gives 12, and 12 gives 60.
                int n = Mathf.Clamp((int)(r * r * 0.5f), 6, 60);
                for (int i = 0; i < n; i++)
                {
                    // Taking the square root of the random radius spreads the points evenly over
                    // the disc rather than bunching them at the center.
                    float a = (float)wr.NextDouble() * 6.2832f, rr = Mathf.Sqrt((float)wr.NextDouble()) * r;
                    water.Add(c + new Vector3(Mathf.Cos(a) * rr, 0.1f, Mathf.Sin(a) * rr));
                }
            };
            // Walks a polyline in steps of about 1.5 units. Each step adds one mote, jittered up
            // to 1 unit sideways, and every other step adds a 2.4-unit heal zone. A 9-unit segment
            // gives 6 steps and 3 zones.
            System.Action<List<UnityEngine.Vector3>> line = line2 =>
            {
                for (int i = 0; i + 1 < line2.Count; i++)
                {
                    Vector3 a = line2[i], q = line2[i + 1];
                    float dist = Vector3.Distance(a, q);
                    int n = Mathf.Max(1, (int)(dist / 1.5f));
                    Vector3 side = Vector3.Cross(Vector3.up, (q - a).normalized);
                    for (int j = 0; j < n; j++)
                    {
                        float tt = (j + 0.5f) / n;
                        Vector3 center = Vector3.Lerp(a, q, tt);
                        water.Add(center + side * ((float)wr.NextDouble() * 2 - 1f) + Vector3.up * 0.1f);
                        if (j % 2 == 0) runner.zones.Add(new Zone { kind = ZoneKind.Heal, center = center, radius = 2.4f });
                    }
                }
            };
            // водопады: чаша, пруд и ручьи — всё целебное
            foreach (Falls.Fall f in d.falls)
            {
                // Lava falls heal nothing and get no motes.
                if (f.lava) continue;
                // Heal zone is 1.5 units wider than the pool, which has a radius of at least 3, so
                // the bank around the pool heals too.
                float rr = Mathf.Max(f.poolR, 3f);
                runner.zones.Add(new Zone { kind = ZoneKind.Heal, center = f.pool, radius = rr + 1.5f });
                pool(f.pool, rr);
                if (f.hasPond)
                {
                    runner.zones.Add(new Zone { kind = ZoneKind.Heal, center = f.pond, radius = 6f });
                    pool(f.pond, 4f);
                }
                line(f.upper);
                // нижний ручей тоже вода
                if (f.lower.Count > 1) line(f.lower);
            }
            // огоньки над мелководьем основной воды: сетка с шагом 5
            if (d.HasLiquid)
                for (float gz = 4f; gz < 556f; gz += 5f)
                    for (float gx = 4f; gx < 556f; gx += 5f)
                    {
                        float wx = gx + (float)wr.NextDouble() * 4f - 2f;
                        float wz = gz + (float)wr.NextDouble() * 4f - 2f;
                        float ground = StageBuilder.GroundY(wx, wz, d);
                        // Only shallow water gets motes, where the ground lies 0.1 to 3.5 units
                        // below the surface, and the motes float just above it.
                        if (ground < d.liquidLevel - 0.1f && ground > d.liquidLevel - 3.5f)
                            water.Add(new UnityEngine.Vector3(wx, d.liquidLevel + 0.1f, wz));
                    }
            foreach (Vector3 c in points)
            {
                // Each spring gets a 6-unit heal zone and motes over a 5-unit pool.
                runner.zones.Add(new Zone { kind = ZoneKind.Heal, center = c, radius = 6f });
                pool(c, 5f);
            }
            WorldTraits.WaterMotes.Create(parent, water);
            Plugin.Log.LogInfo($"[DGL] особенность Лугов: целебных родников {points.Count}");
        }

        /// <summary>
        /// Adds the trait for the current world title by configuring the runner on the root; titles
        /// not listed get nothing.
        /// </summary>
        public static void Add(WorldData d, Transform root)
        {
            if (!Enabled) return;
            switch (d.title)
            {
                case "Каньоны":
                    Quicksand(d, root);
                    break;
                case "Болота":
                    // вязкая вода: любое тело в воде или ниже уровня замедляется
                    if (d.HasLiquid) Runner(root).mireLevel = d.liquidLevel;
                    Plugin.Log.LogInfo($"[DGL] особенность Болот: вязкая вода, уровень {d.liquidLevel:0.0}");
                    break;
                case "Снежные горы":
                    // Makes sure a runner exists, so its OnDestroy will reset ice state for this
                    // world, before the snow builder runs.
                    Runner(root);
                    Snow.Build(d, root);
                    break;
                case "Вулкан":
                    Runner(root).meteors = true;
                    Plugin.Log.LogInfo("[DGL] особенность Вулкана: метеоритные дожди");
                    break;
                case "Мёртвые земли":
                    // Setting soulRoot turns on soul spawning in the death hook from Init.
                    soulRoot = Runner(root).transform;
                    Plugin.Log.LogInfo("[DGL] особенность Мёртвых земель: души павших");
                    break;
            }
        }

        // Зыбучие пески: ровные места на дне низменностей каньона
        static void Quicksand(WorldData d, Transform root)
        {
            var rnd = new System.Random(d.runSeed * 29 + 11);
            var pts = new List<Vector3>();
            // Up to 9000 random tries for at most 10 pits, drawn within 25–535 on each axis.
            for (int i = 0; i < 9000 && pts.Count < 10; i++)
            {
                float x = 25 + (float)rnd.NextDouble() * 510f, z = 25 + (float)rnd.NextDouble() * 510f;
                float y = StageBuilder.GroundY(x, z, d);
                if (y > 7f) continue;                            // только в низинах и впадинах дна
                bool flat = true;
                // Samples 8 directions 9 units out; a rise or drop of more than 1.2 anywhere
                // rejects the spot.
                for (int k = 0; k < 8; k++)
                {
                    float a = k * Mathf.PI / 4f;
                    if (Mathf.Abs(StageBuilder.GroundY(x + Mathf.Cos(a) * 9f, z + Mathf.Sin(a) * 9f, d) - y) > 1.2f)
                    { flat = false; break; }
                }
                if (!flat) continue;                             // только на ровном месте
                var c = new Vector3(x, y, z);
                // Pits keep 45 units from the spawn, 30 from the altar, 25 from every site and 60
                // from each other.
                if (Vector2.Distance(new Vector2(x, z), d.spawn) < 45f) continue;
                if (Vector2.Distance(new Vector2(x, z), d.altar) < 30f) continue;
                bool near = false;
                foreach (var s in d.sites) if (Vector2.Distance(new Vector2(x, z), s.pos) < 25f) near = true;
                foreach (var p in pts) if (Vector3.Distance(p, c) < 60f) near = true;
                if (!near) pts.Add(c);
            }
            var runner = Runner(root);
            var sv = new List<Vector3>(); var sc = new List<Color>();
            // темнее сухого песка: цвет земли, приглушённый
            Color dark = d.groundColor * 0.62f; dark.a = 1f;
            Color mid = Color.Lerp(d.groundColor, dark, 0.5f); mid.a = 1f;
            foreach (var c in pts)
            {
                // Point at angle a and radius rr, placed 0.06 above the terrain so it does not
                // flicker against the ground.
                Vector3 P(float a, float rr)
                {
                    // границу чуть кривим: чёткий круг режет глаз ровной полоской
                    float rad = rr * (1f + 0.12f * Mathf.Sin(a * 3f + c.x));
                    var v = new Vector3(c.x + Mathf.Cos(a) * rad, 0, c.z + Mathf.Sin(a) * rad);
                    v.y = StageBuilder.GroundY(v.x, v.z, d) + 0.06f;
                    return v;
                }
                // Pit radius falls between 7 and 10. The slow zone and the mesh use the same
                // value.
                float r = 7f + (float)rnd.NextDouble() * 3f;
                runner.zones.Add(new Zone { kind = ZoneKind.Slow, center = c, radius = r });
                // живой водоворот: песок стекает к центру, и сразу видно, что место опасное
                SandSwirl(root, c, r, d.groundColor);
                // 4 rings of 24 segments each. Ring 0 starts at radius 0, where the two inner
                // points meet, so it needs one triangle per segment; the outer rings need two.
                const int rings = 4, seg = 24;
                for (int ring = 0; ring < rings; ring++)
                    for (int i = 0; i < seg; i++)
                    {
                        float a0 = i * Mathf.PI * 2f / seg, a1 = (i + 1) * Mathf.PI * 2f / seg;
                        float ri = r * ring / rings, ro = r * (ring + 1) / rings;
                        // внешнее кольцо светлее: видна граница
                        Color kc = ring == rings - 1 ? mid : dark;
                        var p0 = P(a0, ri); var p1 = P(a0, ro); var p2 = P(a1, ro); var p3 = P(a1, ri);
                        // Vertex and color lists grow in step, three entries each per triangle.
                        // Each pit adds 72 vertices for ring 0 and 432 for the other rings, 504 in
                        // all.
                        sv.Add(p0); sv.Add(p2); sv.Add(p1); sc.Add(kc); sc.Add(kc); sc.Add(kc);
                        if (ring > 0) { sv.Add(p0); sv.Add(p3); sv.Add(p2); sc.Add(kc); sc.Add(kc); sc.Add(kc); }
                    }
                // янтарное свечение: яма заметна издалека, не только кромкой песка
                Glow(root, c, r * 0.7f, new Color(0.9f, 0.75f, 0.5f), 6f, 0.25f);
            }
            // All pits share a single mesh; when no pit was placed, no object is created.
            if (sv.Count > 0)
            {
                var go = new GameObject("Trait Quicksand");
                go.transform.SetParent(root, false);
                go.AddComponent<MeshFilter>().sharedMesh = Palette.Build("dglQuicksand", sv, sc);
                var mr = go.AddComponent<MeshRenderer>(); mr.sharedMaterial = Palette.Material;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            Plugin.Log.LogInfo($"[DGL] особенность Каньонов: зыбучих песков {pts.Count}");
        }

        // водоворот песка над ямой: частицы кружат и стягиваются к центру
        static void SandSwirl(Transform parent, Vector3 at, float radius, Color ground)
        {
            Material mat = DeadGodLocations.Heaven.GlowParticles("matDGLSand");
            // Without the material there is no swirl effect; the pit still slows.
            if (!mat) return;                                  // нет материала: пусть яма будет просто ямой
            // аддитивная смесь выжигает песок добела: переводим на обычную альфа-смесь
            if (mat.HasProperty("_SrcBlend")) mat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (mat.HasProperty("_DstBlend")) mat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            var go = new GameObject("Sand Swirl");
            go.transform.SetParent(parent, false);
            go.transform.position = at + Vector3.up * 0.25f;
            // Tilted -90° about X so that the particle system's circle shape lies flat on the
            // ground.
            go.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true; main.startLifetime = new ParticleSystem.MinMaxCurve(3f, 5f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.3f);
            main.maxParticles = 400; main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.prewarm = true;
            Color sand = ground * 0.75f;
            main.startColor = new Color(sand.r, sand.g, sand.b, 0.9f);
            var em = ps.emission; em.rateOverTime = 70f;
            var sp = ps.shape; sp.shapeType = ParticleSystemShapeType.Circle; sp.radius = radius * 0.95f; sp.radiusThickness = 0.4f;
            var vol = ps.velocityOverLifetime; vol.enabled = true;
            VelFix.Same(vol);
            vol.space = ParticleSystemSimulationSpace.Local;
            // кружение вокруг центра и стягивание внутрь
            vol.orbitalZ = new ParticleSystem.MinMaxCurve(0.35f, 0.55f); vol.radial = new ParticleSystem.MinMaxCurve(-radius / 5f, -radius / 7f);
            // Straight-line velocities are set to zero, so the particles only orbit and move
            // inward.
            vol.x = vol.y = vol.z = 0;
            var col = ps.colorOverLifetime; col.enabled = true;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(1f, 0.8f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            var ren = go.GetComponent<ParticleSystemRenderer>();
            ren.sharedMaterial = mat;
            ren.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ps.Play();
        }

        // тихое свечение над местом: поднимающиеся искры, без вспышек
        public static void Glow(Transform parent, Vector3 at, float radius, Color color, float rate, float rise)
        {
            var go = new GameObject("Trait Glow");
            go.transform.SetParent(parent, false);
            go.transform.position = at + Vector3.up * 0.3f;
            go.transform.rotation = Quaternion.Euler(-90f, 0f, 0f); // кадры в плоскости XY, в мире смотрят в небо
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true; main.startLifetime = 3f;
            main.startSpeed = new ParticleSystem.MinMaxCurve(rise * 0.5f, rise * 1.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.15f, 0.35f);
            // Gravity is off so the sparks keep the upward start speed for their whole 3 s life.
            main.gravityModifier = 0f; main.maxParticles = 60;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.prewarm = true; main.startColor = color;
            var em = ps.emission; em.rateOverTime = rate;
            var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Circle; sh.radius = radius;
            var ren = go.GetComponent<ParticleSystemRenderer>();
            ren.renderMode = ParticleSystemRenderMode.Billboard;
            Material mat = DeadGodLocations.Heaven.GlowParticles("matDGLTraitGlow");
            if (mat) ren.sharedMaterial = mat;
            ren.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ps.Play();
        }

        /// <summary>
        /// Returns the root's TraitRunner, adding one the first time. Every trait on the same root
        /// therefore shares one zone list and one set of levels.
        /// </summary>
        internal static TraitRunner Runner(Transform root)
        {
            var r = root.GetComponent<TraitRunner>();
            if (!r) r = root.gameObject.AddComponent<TraitRunner>();
            return r;
        }
    }
}
