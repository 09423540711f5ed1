/*
 * Builds the shaft's interactive dressing and fills the spot lists that loot spawning reads.
 * Niches first clears ChestSpots and then adds one chest position and facing per alcove; Cocoons
 * appends more. SpawnLoot later runs on the server and spends a share of the scene's interactable
 * credits on those spots, on IslandSpots and on ShrineSpot. Puffs, Launchers and Catchers branch
 * on Capture: in capture mode they send preview meshes to Palette.Sink or record LaunchPlans, and
 * in game they spawn live objects. Every builder returns how many pieces it made.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HG;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace DeadGodLocations
{
    public static partial class Shaft
    {
        /// <summary>
        /// Carves one alcove per listed ledge and returns the count, which is four when no call
        /// throws. Each alcove adds one ChestSpots entry, in ledge order.
        /// </summary>
        static int Niches(Transform parent, System.Random rng)
        {
            // ChestSpots is emptied only here, so this must run before Cocoons appends to the
            // list, or the cocoon spots are lost.
            ChestSpots.Clear();
            int made = 0;
            // Four niches sunk into the rock at every fourth ledge: arched
            // alcoves, each with a chest spot and a wall lantern.
            foreach (int idx in new[] { 4, 8, 12, 16 })
            {
                var l = Ledges[idx];
                // The back wall point is taken at the ledge height, just off the ledge's start
                // angle.
                var alcoveBack = WallPoint(l.a - 0.11f, l.y, 0.5f);
                alcoveBack.y = l.y;
                var axis = Axis(l.y);
                var off = alcoveBack - axis;
                off.y = 0f;
                // Clamps the alcove to at most 94.5 units from the axis horizontally: a wall point
                // 100 units out is pulled back along the same direction to 94.5, and its height is
                // restored to l.y.
                if (off.magnitude > 94.5f)
                {
                    alcoveBack = axis + off.normalized * 94.5f;
                    alcoveBack.y = l.y;
                }
                // inn is the flat unit direction from the alcove back toward the axis; side is inn
                // turned a quarter turn about vertical, (x,z) to (-z,x).
                var inn = Axis(l.y) - alcoveBack;
                inn.y = 0f;
                inn.Normalize();
                var side = new Vector3(-inn.z, 0f, inn.x);
                // Pt(d, s, y) places a point d units toward the axis, s units sideways and y units
                // up, all from the alcove back.
                Vector3 Pt(float d, float s, float y) => alcoveBack + inn * d + side * s + Vector3.up * y;
                // Maps k from 0 to 8 onto a half circle: k=0 sits at side -6 and height 0, k=4 at
                // the apex (0, 6.2) and k=8 at (+6, 0), all times scale. The jitter uses sines of
                // k, d and idx, so an arch's wobble repeats on every build and needs no rng.
                Vector3 Arc(int k, float d, float scale, float jitter)
                {
                    float th = Mathf.PI * k / 8f;
                    float amp = 1f + jitter * (0.5f * Mathf.Sin(k * 2.7f + d) + 0.5f * Mathf.Sin(k * 1.3f + idx));
                    return Pt(d, -Mathf.Cos(th) * 6.0f * scale * amp, Mathf.Sin(th) * 6.2f * scale * amp);
                }
                // One mesh per niche gathers the vertices and colours of all the arch rings.
                var v = new List<Vector3>();
                var c = new List<Color>();
                var lowC = Color.Lerp(Under, Rock, 0.6f);
                var lampPos = Pt(4.8f, 0f, 7.44f);
                for (int k = 0; k < 8; k++)
                {
                    // Shade runs from 0.85 to about 1.064 in sevenths; for k=1 and idx=4, (37+4)%7
                    // is 6, which gives 0.85+0.25*6/7 ≈ 1.064.
                    float shade = 0.85f + 0.25f * ((k * 37 + idx) % 7) / 7f;
                    // Four rings per arch segment: f at depth 9.6 is the opening's inner edge,
                    // f3/f4 at -1.5 lie behind the back point, b at 10.4 with scale 1.3 is the
                    // outer lip, and g at -1.5 with scale 1.45 runs back into the rock.
                    var f1 = Arc(k, 9.6f, 1f, 0.06f); var f2 = Arc(k + 1, 9.6f, 1f, 0.06f);
                    var f3 = Arc(k, -1.5f, 0.85f, 0f); var f4 = Arc(k + 1, -1.5f, 0.85f, 0f);
                    var b1 = Arc(k, 10.4f, 1.3f, 0.12f); var b2 = Arc(k + 1, 10.4f, 1.3f, 0.12f);
                    var g3 = Arc(k, -1.5f, 1.45f, 0.1f); var g4 = Arc(k + 1, -1.5f, 1.45f, 0.1f);
                    var glow = (f1 + f4 + b1 + g4) * 0.25f;
                    // Each pair of triangles is one quad. The pairs are the vault (f to the back
                    // ring), then the face around the opening (f to b), then the outer skirt (b to
                    // g). The second triangle of each pair is slightly darker.
                    Tri(glow, v, c, f1, f2, f4, Color.Lerp(RockDark, new Color(0.35f, 0.26f, 0.18f), 0.35f) * shade);
                    Tri(glow, v, c, f1, f4, f3, Color.Lerp(RockDark, new Color(0.35f, 0.26f, 0.18f), 0.35f) * shade * 0.9f);
                    Tri(glow, v, c, f1, b1, b2, Color.Lerp(lowC, LedgeHigh, 0.35f) * shade);
                    Tri(glow, v, c, f1, b2, f2, Color.Lerp(lowC, LedgeHigh, 0.35f) * shade * 0.94f);
                    Tri(glow, v, c, b1, g3, g4, lowC * shade);
                    Tri(glow, v, c, b1, g4, b2, lowC * shade * 0.92f);
                }
                // One triangle at depth -1.4 through both arch feet and the apex closes the back
                // of the alcove.
                Tri(lampPos, v, c, Arc(0, -1.4f, 0.85f, 0f), Arc(8, -1.4f, 0.85f, 0f), Arc(4, -1.4f, 0.85f, 0f), RockDark * 0.9f);
                Emit(parent, "Niche " + idx, v, c, detail: true);
                var vl = new List<Vector3>(); var lc = new List<Color>();
                // The lantern hangs just inside the opening above the chest. A short wooden rod
                // from 1.2 to 0.4 above it is drawn first.
                var pole = Pt(10.2f, 0f, 5.3f);
                Cavern.Tube(vl, lc, pole + Vector3.up * 1.2f, pole + Vector3.up * 0.4f, 0.06f, 0.06f, Wood);
                // If Models.Place returns false, a glowing five-sided double pyramid is drawn in
                // its place: radius 0.4, with tips 0.45 above and below the pole point.
                if (!Models.Place(vl, lc, "lantern", pole, 1f, idx * 0.9f, 1f, -1f, null, false, Lantern))
                {
                    const int S = 5;
                    for (int k = 0; k < S; k++)
                    {
                        float a0 = (float)k / S * Mathf.PI * 2f, a1 = (float)(k + 1) / S * Mathf.PI * 2f;
                        var r0 = pole + new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0)) * 0.4f;
                        var r1 = pole + new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1)) * 0.4f;
                        Tri(vl, lc, pole + Vector3.up * 0.45f, r0, r1, Palette.Glowing(Lantern));
                        Tri(vl, lc, pole + Vector3.down * 0.45f, r1, r0, Palette.Glowing(Lantern * 0.85f));
                    }
                }
                Emit(parent, "Niche Lamp " + idx, vl, lc, detail: false);
                // One light sits at the lantern and a smaller one sits low in the alcove near the
                // chest spot.
                Cavern.Light(parent, pole, Lantern, 16f, 1.8f);
                Cavern.Light(parent, Pt(3f, 0f, 2.5f), Lantern, 13f, 1.6f);
                // The chest sits 3.4 units in from the back at floor height and faces toward the
                // axis. Capture stores the default rotation instead.
                ChestSpots.Add((Pt(3.4f, 0f, 0.05f), Capture ? default : Facing(inn)));
                made++;
            }
            return made;
        }
        /// <summary>
        /// Grows one cocoon each on ledges 9 and 14, skipping an index at or past N and any big
        /// ledge. Each cocoon adds a ChestSpots entry after the niche ones.
        /// </summary>
        static int Cocoons(Transform parent, System.Random rng)
        {
            int made = 0;
            foreach (int idx in new[] { 9, 14 })
            {
                if (idx >= N || Ledges[idx].big)
                {
                    continue;
                }

                var l = Ledges[idx];
                float back = l.depth * 0.62f;
                // The start point sits a fifth of the way along the ledge and well back toward the
                // wall; axis is the reference point it is walked toward.
                var anchor = P(l.a + l.span * 0.2f, R - back, l.y);
                var axis = P(l.a, 93f, l.y);
                // Moves the anchor toward the axis in 0.5-unit steps, 30 at most (15 units), and
                // stops once a point 5 units further out from the axis is on the ledge. This
                // leaves ledge behind the cocoon. If no step qualifies, the anchor ends 15 units
                // in.
                for (int k = 0; k < 30; k++)
                {
                    var t = anchor - axis;
                    t.y = 0f;
                    if (OnLedge(l, anchor + t.normalized * 5f))
                    {
                        break;
                    }

                    anchor = Vector3.MoveTowards(anchor, new Vector3(axis.x, anchor.y, axis.z), 0.5f);
                }
                // step is the anchor's flat distance from the axis point as a fraction of the
                // ledge depth, clamped to 0..1.
                float step = Mathf.Clamp01(new Vector2(anchor.x - axis.x, anchor.z - axis.z).magnitude / l.depth);
                // mature falls from 1 to 0.85 over step 0..0.45, then to 0.45 by 0.8, then to 0 at
                // 1. At step 0.6 it is 0.85 − 0.4·(0.15/0.35) ≈ 0.68; with depth 10 the anchor
                // rises by 0.05·10·0.68 ≈ 0.34.
                float mature = step < 0.45f ? Mathf.Lerp(1f, 0.85f, step / 0.45f)
                    : step < 0.8f ? Mathf.Lerp(0.85f, 0.45f, (step - 0.45f) / 0.35f)
                    : Mathf.Lerp(0.45f, 0f, (step - 0.8f) / 0.2f);
                anchor.y = l.y + 0.05f * l.depth * mature;
                var toward = Axis(l.y) - anchor;
                toward.y = 0f;
                toward.Normalize();
                // face is the heading toward the axis. Rib 0 points along it, so the cocoon's
                // opening faces the shaft centre.
                float face = Mathf.Atan2(toward.z, toward.x);
                // Gives a point on rib i (ten ribs around) at level k (0..6, rising 1.1 per
                // level). The radius bulges: about 2.28 at k=0, about 5.1 at k=3, 3.25 at k=5, and
                // a fixed 0.15 at k=6, which pinches the top shut. The angle wobbles by up to 0.25
                // rad.
                Vector3 Rib(int i, int k)
                {
                    float th = face + Mathf.PI * 2f * i / 10f + 0.25f * Mathf.Sin(k * 0.9f + i);
                    float t = k / 6f;
                    float radius = 0.25f * 4f + (1.05f * 4f) * Mathf.Sin(Mathf.Min(1f, t * 1.15f + 0.12f) * Mathf.PI * 0.82f);
                    if (k == 6)
                    {
                        radius = 0.15f;
                    }

                    return anchor + new Vector3(Mathf.Cos(th), 0f, Mathf.Sin(th)) * radius + Vector3.up * (6.6f * t);
                }
                var v = new List<Vector3>(); var c = new List<Color>();
                var sage = Hex("3f7a52"); var lime = Hex("4f9a62"); var husk = Hex("5a5a3c");
                var top = anchor + Vector3.up * 6.6f;
                const int Ribs = 10;
                for (int i = 0; i < Ribs; i++)
                {
                    // Ribs 0, 1 and 9 are the ones around the facing direction. They start at
                    // level 3, so the cocoon is open below mid height on the side facing the axis.
                    bool curtain = i == 0 || i == Ribs - 1 || i == 1;
                    for (int k = curtain ? 3 : 0; k < 6; k++)
                    {
                        // The last segment under the pinch is drawn thicker, 0.36 at its end.
                        // Segments alternate the two greens by the parity of i+k.
                        Cavern.Tube(v, c, Rib(i, k), Rib(i, k + 1), 0.26f, k == 5 ? 0.36f : 0.24f, (i + k) % 2 == 0 ? sage : lime);
                    }

                    // Husk hoops join each rib to the next at levels 2 and 4. The level-2 hoops
                    // from ribs 8, 9, 0 and 1 are left out because they would cross the opening.
                    foreach (int k in new[] { 2, 4 })
                    {
                        int j = (i + 1) % Ribs;
                        bool win = (k == 2) && (i == Ribs - 1 || i == 0 || i == 1 || i == Ribs - 2);
                        if (!win)
                        {
                            Cavern.Tube(v, c, Rib(i, k), Rib(j, k), 0.13f, 0.13f, husk);
                        }
                    }

                    // Ribs 2, 4, 6 and 8 each carry an outward fin at level 3. The fins on 4 and 8
                    // glow with moss, and the fins on 2 and 6 are lime.
                    if (i % 2 == 0 && !curtain)
                    {
                        var fp = Rib(i, 3);
                        var radial = fp - anchor;
                        radial.y = 0f;
                        radial.Normalize();
                        var eye = i % 4 == 0 ? Palette.Glowing(Moss * 0.7f) : lime;
                        Tri(v, c, fp, fp + radial * 0.9f + Vector3.up * 0.4f, fp + radial * 0.3f + Vector3.down * 0.7f, eye);
                    }
                }
                // A husk strand runs from the cocoon's top to a wall point 11 units higher. It
                // sags 1.6 below the midpoint and is drawn as two tubes.
                var nook = WallPoint(l.a + l.span * 0.2f, l.y + 6.6f + 11f, 1f);
                var hang = Vector3.Lerp(top, nook, 0.5f) + Vector3.down * 1.6f;
                Cavern.Tube(v, c, top, hang, 0.34f, 0.3f, husk, 5);
                Cavern.Tube(v, c, hang, nook, 0.30f, 0.42f, husk * 0.9f, 5);
                Fruit(v, c, top + Vector3.down * 0.2f, 0.5f, 0.55f, rng);
                Emit(parent, "Cocoon " + idx, v, c, detail: true);
                Cavern.Light(parent, anchor + Vector3.up * 3f, Lantern, 15f, 1.5f);
                // The chest sits on the anchor inside the cocoon, facing the axis.
                ChestSpots.Add((anchor + Vector3.up * 0.05f, Capture ? default : Facing(toward)));
                made++;
            }
            return made;
        }
        /// <summary>
        /// Server-side loot placement on the spots collected during the build. It returns 0 and
        /// places nothing off the server, without a DirectorCore, with no chest spots, when the
        /// sacrifice artifact is enabled, or when the small chest card fails to load.
        /// </summary>
        public static int SpawnLoot(int seed)
        {
            if (!NetworkServer.active || !DirectorCore.instance || ChestSpots.Count == 0)
            {
                return 0;
            }

            if (RunArtifactManager.instance && RunArtifactManager.instance.IsArtifactEnabled(RoR2Content.Artifacts.sacrificeArtifactDef))
            {
                return 0;
            }

            // The card is loaded synchronously; WaitForCompletion blocks until the asset is ready.
            var iron = Addressables.LoadAssetAsync<InteractableSpawnCard>("RoR2/Base/Chest1/iscChest1.asset").WaitForCompletion();
            if (!iron)
            {
                return 0;
            }

            // Seeding from the stage seed keeps placement repeatable for the same seed.
            var rng = new Xoroshiro128Plus((ulong)seed * 7UL + 3UL);
            var info = ClassicStageInfo.instance;
            // Falls back to 220 credits when the stage has no ClassicStageInfo.
            int credits = info ? info.sceneDirectorInteractibleCredits : 220;
            int used = 0, made = 0;
            // One chest spot is left empty, chosen by the seed: with 6 spots and seed 13 the
            // skipped index is 1.
            int skip = Mathf.Abs(seed) % ChestSpots.Count;
            // The shaft takes 45% of the credits; the island chest and the
            // shrine are reserved up front so the iron chests leave them room.
            int cocooned = (IslandSpots.Count > 0 ? 30 : 0) + (HasShrine ? 20 : 0);
            // Integer math: 220 credits give a budget of 99. With an island and a shrine, 50 is
            // reserved, so small chests may only use up to 49; at 15 credits each, three fit.
            int budget = credits * 45 / 100;
            for (int i = 0; i < ChestSpots.Count; i++)
            {
                // Spots past the budget are skipped rather than ending the loop. Only successful
                // spawns spend credits, so a failed spawn leaves room for a later spot.
                if (i == skip || used + iron.directorCreditCost > budget - cocooned)
                {
                    continue;
                }

                var rule = new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Direct, position = ChestSpots[i].Item1 };
                var ob = DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(iron, rule, rng));
                if (ob)
                {
                    ob.transform.rotation = ChestSpots[i].Item2;
                    var pi = ob.GetComponent<PurchaseInteraction>();
                    // Money-priced spawns get their cost replaced by the run's difficulty-scaled
                    // value of the base cost.
                    if (pi && pi.costType == CostTypeIndex.Money)
                    {
                        pi.Networkcost = Run.instance.GetDifficultyScaledCost(pi.cost);
                    }
                    used += iron.directorCreditCost;
                    made++;
                }
            }

            // The island chest is checked against the full budget, so it can use the reserve held
            // back above. Its spot comes from |seed/3| modulo the spot count.
            if (IslandSpots.Count > 0)
            {
                var card = Addressables.LoadAssetAsync<InteractableSpawnCard>("RoR2/Base/Chest2/iscChest2.asset").WaitForCompletion();
                if (card && used + card.directorCreditCost <= budget)
                {
                    var p = IslandSpots[Mathf.Abs(seed / 3) % IslandSpots.Count];
                    var rule = new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Direct, position = p };
                    var ob = DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(card, rule, rng));
                    if (ob)
                    {
                        var pi = ob.GetComponent<PurchaseInteraction>();
                        if (pi && pi.costType == CostTypeIndex.Money)
                        {
                            pi.Networkcost = Run.instance.GetDifficultyScaledCost(pi.cost);
                        }
                        used += card.directorCreditCost;
                        made++;
                    }
                }
            }

            // The chance shrine at ShrineSpot is checked against the full budget in the same way,
            // after the island chest has spent its share.
            if (HasShrine)
            {
                var shrine2 = Addressables.LoadAssetAsync<InteractableSpawnCard>("RoR2/Base/ShrineChance/iscShrineChance.asset").WaitForCompletion();
                if (shrine2 && used + shrine2.directorCreditCost <= budget)
                {
                    var rule = new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Direct, position = ShrineSpot };
                    var ob = DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(shrine2, rule, rng));
                    if (ob)
                    {
                        var pi = ob.GetComponent<PurchaseInteraction>();
                        if (pi && pi.costType == CostTypeIndex.Money)
                        {
                            pi.Networkcost = Run.instance.GetDifficultyScaledCost(pi.cost);
                        }
                        used += shrine2.directorCreditCost;
                        made++;
                    }
                }
            }
            // Writes back only the unspent credits, so whatever reads this field afterwards has
            // that much less to spend.
            if (info)
            {
                info.sceneDirectorInteractibleCredits = credits - used;
            }

            Info($"[DGL] шахта: сундуков в нишах и на островах {made} на {used} из {credits} кредитов");
            return made;
        }
        /// <summary>
        /// Visits ledges 2, 6, 10, 14 and so on below N.
        /// </summary>
        static int Puffs(Transform parent, System.Random rng)
        {
            // One Puffball on every fourth ledge from the third, set back
            // from the ledge's centre.
            int made = 0;
            for (int i = 2; i < N; i += 4)
            {
                var l = Ledges[i];
                var pos = P(l.a - l.span * 0.22f, R - l.depth * 0.4f, l.y + 0.9f);
                // Capture only collects the puffball mesh for preview. The game path builds a live
                // puffball with a random phase in 0..1.
                if (Capture)
                {
                    var v = new List<Vector3>(); var c = new List<Color>();
                    Cavern.Puffball(v, c, pos, 1.9f);
                    Palette.Sink("Puffball", v, c);
                    made++;
                }
                else
                {
                    PuffGame(parent, pos, (float)rng.NextDouble());
                    made++;
                }
            }
            return made;
        }

        // Game-only: the puffball mesh under a root driven by a SporePuff,
        // with a sphere collider on the world layer and a puff mark.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void PuffGame(Transform parent, Vector3 at, float phase01)
        {
            // The mesh is built around the origin and parented under a root placed at the target,
            // so the SporePuff can move the body relative to that root.
            var root = new GameObject("Spore Puffball");
            root.transform.SetParent(parent, false);
            root.transform.position = at;
            var v = new List<Vector3>(); var c = new List<Color>();
            Cavern.Puffball(v, c, Vector3.zero, 1.9f);
            var body = new GameObject("puffball body");
            body.transform.SetParent(root.transform, false);
            Palette.Emit(body.transform, "Puffball", v, c, true);
            // The solid sphere, radius 1.7 centred 1.2 up, is on the world layer.
            var col = new GameObject("puffball solid") { layer = LayerIndex.world.intVal };
            col.transform.SetParent(root.transform, false);
            var mc = col.AddComponent<SphereCollider>();
            mc.radius = 1.7f; mc.center = new Vector3(0, 1.2f, 0f);
            var puff = root.AddComponent<SporePuff>();
            puff.body = body.transform;
            // Scales the 0..1 phase to an offset of 0..22 for this puffball's SporePuff.
            puff.phase = phase01 * 22f;
            Cavern.PuffMark(parent, at);
        }

        // Bounce Launchers on the big ledges, each aimed at a ledge one to
        // three above; in game every flight is checked against world
        // collision and blocked shots are dropped.
        static int Launchers(Transform parent, System.Random rng)
        {
            if (!Capture)
            {
                Sync();
            }
            LaunchPlans.Clear();
            int made = 0;
            // Scans ledges 0 to 18 and skips all but the big ones.
            for (int i = 0; i < 19; i++)
            {
                var l = Ledges[i];
                if (!l.big)
                {
                    continue; // only big ledges
                }

                // Candidate foot positions, tried in order, as pairs of (fraction along the ledge
                // span, fraction of depth back from the edge).
                var feet = new[]
                {
                    (0.30f, 0.55f), (0.30f, 0.35f), (0.12f, 0.80f), (0.12f, 0.50f),
                    (-0.12f, 0.80f), (-0.30f, 0.55f), (0.40f, 0.30f),
                };
                bool placed = false;
                bool gq = false;
                foreach (var f in feet)
                {
                    var foot = P(l.a + l.span * f.Item1, R - l.depth * f.Item2, l.y);
                    // For each foot, targets three, then two, then one ledge above, capped at the
                    // top ledge. A target equal to this ledge, which happens at the cap, is
                    // skipped.
                    for (int step = 3; step >= 1 && !placed; step--)
                    {
                        var tgt = Ledges[Mathf.Min(N - 1, i + step)];
                        if (tgt == l)
                        {
                            continue;
                        }
                        var land = tgt.c + Vector3.up * 0.8f;
                        // placed is never set in capture, so every foot and target pair is
                        // recorded: up to 21 plans per ledge, tagged 100 + ledge index. Only the
                        // first gets a preview mesh.
                        if (Capture)
                        {
                            LaunchPlans.Add((foot + Vector3.up * LaunchH, land, false, 100 + i));
                            if (!gq)
                            {
                                // One preview per ledge is enough.
                                var lv = new List<Vector3>(); var lc = new List<Color>();
                                LauncherPreview(lv, lc, foot, rng);
                                Palette.Sink("Launcher", lv, lc);
                                made++;
                                gq = true;
                            }
                        }
                        else if (FlightClear(foot + Vector3.up * LaunchH, land))
                        {
                            Cavern.Launcher(parent, foot, land, rng, LaunchH, LaunchR);
                            made++;
                            placed = true;
                        }
                    }
                    if (placed)
                    {
                        break;
                    }
                }
            }

            // Chain Launchers: from each giant's cap onto the next one's,
            // trying the near edge first, then the far edge and both sides.
            for (int g = 0; g + 1 < giantTops.Count; g++)
            {
                // rg is the source cap's radius and ag the next cap's. top is the flat direction
                // from this cap to the next, or +x when the centres are less than 0.5 apart.
                float rg = giantRad[g];
                float ag = giantRad[g + 1];
                var top = giantTops[g + 1] - giantTops[g];
                top.y = 0f;
                float dist = top.magnitude;
                top = dist > 0.5f ? top / dist : new Vector3(1, 0, 0);
                // d1 sets the near-edge foot at 45% of the radius. d2 keeps the other feet at
                // least 3.6 in from the rim: with rg 10, d1 is 4.5 and d2 is min(8.5, 6.4) = 6.4.
                float d1 = rg * 0.45f;
                float d2 = Mathf.Min(rg * 0.85f, rg - 3.6f);
                var side = new Vector3(-top.z, 0, top.x);
                bool gq = false;
                foreach (var (d, d3) in new[] { (top, d1), (-top, d2), (side, d2), (-side, d2) })
                {
                    var foot = giantTops[g] + d * d3;
                    // Drops a foot within 2.5 of the next cap's rim horizontally.
                    if ((new Vector2(foot.x - giantTops[g + 1].x, foot.z - giantTops[g + 1].z)).magnitude < ag + 2.5f)
                    {
                        continue;
                    }
                    // The foot and the landing point are lifted onto their cap surfaces by GiantY.
                    // The landing is at 82% of the next cap's radius, on the side facing the foot,
                    // plus 0.8.
                    var fp = foot + Vector3.up * GiantY(g, foot);
                    var target = foot - giantTops[g + 1];
                    target.y = 0f;
                    target.Normalize();
                    var land = giantTops[g + 1] + target * (ag * 0.82f);
                    land += Vector3.up * (GiantY(g + 1, land) + 0.8f);
                    // Capture records every candidate as a chain plan flagged true and tagged with
                    // the giant index, with one preview per giant pair.
                    if (Capture)
                    {
                        LaunchPlans.Add((fp + Vector3.up * LaunchH, land, true, g));
                        if (!gq)
                        {
                            var lv = new List<Vector3>(); var lc = new List<Color>();
                            LauncherPreview(lv, lc, fp, rng);
                            Palette.Sink("Chain Launcher", lv, lc);
                            made++;
                            gq = true;
                        }
                        continue;
                    }
                    if (FlightClear(fp + Vector3.up * LaunchH, land))
                    {
                        Cavern.Launcher(parent, fp, land, rng, LaunchH, LaunchR);
                        made++;
                        // One launcher per giant.
                        break;
                    }
                }
            }
            return made;
        }

        // Capture-only stand-in for a launcher: the stem model with the
        // bouncer deck on top, or a plain cap and stalk when the models are
        // missing.
        static void LauncherPreview(List<Vector3> v, List<Color> c, Vector3 foot, System.Random rng)
        {
            // The fixed deck height puts the bouncer on top of the stem model.
            const float deckLift = 1.2439998f;
            if (Models.Has("bouncer") && Models.Has("mush_stem"))
            {
                Models.Place(v, c, "mush_stem", foot, 5.44f, 0.5f, 1f, deckLift);
                Models.Place(v, c, "bouncer", foot + Vector3.up * deckLift,
                    LaunchR, 0.5f, 1f, -1f, Cavern.BounceCol, true, new Color(0.45f, 0.95f, 0.92f));
                return;
            }
            // The fallback cap uses a fixed Random(7), so every fallback preview looks the same: a
            // cap at 0.7 over a tapered stalk.
            Cap(v, c, null, foot + Vector3.up * (0.80f - 0.1f), LaunchR,
                Cavern.BounceCol, Cavern.BounceCol * 0.8f, 0f, Mathf.PI * 2f, 0.5f, new System.Random(7), true);
            Cavern.Tube(v, c, foot, foot + Vector3.up * (0.80f - 0.1f),
                0.8f * 1.36f, 0.8f * 1.12f, Stem, 6);
        }

        /// <summary>
        /// Tests only the vertical column above the launch point, a capsule of radius 1.3 from 2.5
        /// up to the arc height, against world geometry, ignoring triggers. The arc height is the
        /// rise plus 7, at least 9: a landing 20 above gives 27, and one 5 below gives 9.
        /// </summary>
        static bool FlightClear(Vector3 from, Vector3 land)
        {
            float arc = Mathf.Max(land.y - from.y + 7f, 9f);
            var bottom = from + Vector3.up * 2.5f;
            var top = from + Vector3.up * arc;
            const float r = 1.3f;
            return !Physics.CheckCapsule(bottom, top, r, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }

        // Catchers: nine bounce pads on tall stems around the lower shaft;
        // in game each is tied to the nearest of the first four ledges.
        static int Catchers(Transform parent, System.Random rng)
        {
            int made = 0;
            // Positions cycle through the index: the angle steps 0.7 from 0.3, the second
            // coordinate cycles 20/42/64, the third alternates -30/-20, and the size rr cycles
            // 9/10/11.
            for (int i = 0; i < 9; i++)
            {
                float a = i * 0.7f + 0.3f;
                float y = 20f + i % 3 * 22f;
                float depth = -30f + i % 2 * 10f;
                float rr = 9f + i % 3;
                var at = P(a, y, depth);
                var near = Ledges[0];
                float inward = float.MaxValue;
                // The catcher's target is the first four ledges' centre nearest to it
                // horizontally, with ties keeping the lower index.
                for (int k = 0; k < 4; k++)
                {
                    float dist = new Vector2(Ledges[k].c.x - at.x, Ledges[k].c.z - at.z).magnitude;
                    if (dist < inward)
                    {
                        inward = dist;
                        near = Ledges[k];
                    }
                }
                var v = new List<Vector3>();
                var c = new List<Color>();
                var tris = new List<Vector3>();
                // With both smooth models present, the cap is scaled by rr and tilted per index.
                // The stem runs from y = -74 to just under the cap, 0.03·rr below it. Cap
                // triangles go into tris in both modes.
                if (Smooth.Has("bounce_cap") && Smooth.Has("bounce_stem"))
                {
                    var tilt = new Vector3(Mathf.Cos(i * 1.9f), 0f, Mathf.Sin(i * 1.9f));
                    var sCap = new Vector3(rr, rr, rr);
                    var stemBase = new Vector3(at.x, -74f, at.z);
                    var sStem = new Vector3(rr * 0.2f, at.y - 0.03f * rr + 74f, rr * 0.2f);
                    Smooth.AddSolid(tris, "bounce_cap", at, tilt, sCap);
                    if (Capture)
                    {
                        Smooth.AddPreview(v, c, "bounce_cap", at, tilt, sCap);
                        Smooth.AddPreview(v, c, "bounce_stem", stemBase, tilt, sStem);
                    }
                    else
                    {
                        Smooth.Spawn(parent, "bounce_cap", at, tilt, sCap, LayerIndex.world.intVal, true);
                        Smooth.Spawn(parent, "bounce_stem", stemBase, tilt, sStem, LayerIndex.world.intVal, true);
                    }
                }
                else
                {
                    // The fallback draws a cap of radius rr and two tapering tubes down to y =
                    // -74, also filling tris for Emit.
                    Cap(v, c, tris, at, rr, Cavern.BounceCol, Cavern.BounceCol * 0.75f, 0f, Mathf.PI * 2f, 0.42f, rng, true);
                    Cavern.Tube(v, c, at + Vector3.down * 2f, at + Vector3.down * 9f, rr * 0.42f, rr * 0.3f, Stem * 0.9f, 7);
                    Cavern.Tube(v, c, at + Vector3.down * 9f, new Vector3(at.x, -74f, at.z), rr * 0.30f, rr * 0.36f, Stem * 0.75f, 7);
                }
                var parentOb = Emit(parent, "Catcher " + i, v, c, detail: true, tris);
                // push is the top of the cap, 0.42·rr + 0.2 above its centre.
                var push = at + Vector3.up * (0.42f * rr + 0.2f);
                if (Capture)
                {
                    // Capture adds a light with reach rr·3 + 8 (38 for rr 10) and makes no game
                    // object for the pad.
                    Cavern.Light(null, push + Vector3.up * 4f, Cavern.BounceCol, rr * 3f + 8f, 2.6f);
                    made++;
                    continue;
                }
                // In game the pad is wired to a point 1 unit above the chosen ledge's centre.
                CatcherGame(parentOb, push, rr, near.c + Vector3.up * 1f);
                made++;
            }

            return made;
        }
    }
}
