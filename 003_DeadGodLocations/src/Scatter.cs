using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace DeadGodLocations
{
    /// <summary>Placement of vegetation across the map and baking it into block meshes.</summary>
    public static class Scatter
    {
        /// <summary>How plentiful the detail vegetation is (grass and flowers): 1 = the design plan,
        /// 0 = none. Read from the grass setting on every collect.</summary>
        public static float DetailFactor = 0.35f;
        // Plants on a loose grid with a little jitter; groves from a noise.
        // The second value of a biome's array is its weight in the pick.
        static readonly (string kind, float w)[][] Plants = {
            // meadow: mostly round trees, sparse groves
            new[] { ("round_tree",0.27f),("oak",0.20f),("birch",0.20f),("pine",0.13f),("bush",0.20f) },
            new[] { ("glow_shroom",0.42f),("mushroom",0.30f),("stump",0.10f),("log",0.10f),("boulder",0.08f) },
            new[] { ("snow_pine",0.6f),("ice_rock",0.2f),("snow_drift",0.2f) },
            new[] { ("dead_tree",0.5f),("spike_rock",0.25f),("ash_mound",0.25f) },
            new[] { ("rock_pillar",0.35f),("cactus",0.35f),("dry_bush",0.2f),("bones",0.1f) },
            new[] { ("swamp_tree",0.6f),("reeds",0.15f),("glow_shroom",0.1f),("stump",0.15f) },
            new[] { ("grey_tree",0.5f),("gravestone",0.15f),("ruin_wall",0.15f),("thorn_bush",0.2f) },
        };
        /// <summary>
        /// These tables are indexed by biome and must keep the seven entries of Plants.
        /// </summary>
        static readonly float[] Density = { 0.46f, 0.9f, 0.22f, 0.14f, 0.16f, 0.42f, 0.22f };
        static readonly float[] Rocks = { 0.02f, 0.03f, 0.1f, 0.12f, 0.1f, 0.015f, 0.07f };
        static readonly float[] Grass = { 0.7f, 0.42f, 0.06f, 0.014f, 0.09f, 0.44f, 0.22f };
        static readonly string[] Detail = { "grass", "grass", "snow_drift", "pebble", "grass", "grass", "grass" };
        static readonly string[] GrassColor = { "76873f", "2f4f58", "ffffff", "6b5a4a", "b3a468", "5f7a52", "8a8591" };
        static readonly string[] Flowers = { "f3efe2", "f0cf5a", "d98aa0", "9bb4e0" }; // chamomile, daisy, field rose, cornflower
        const float StepM = 5.5f; // the world grid step
        /// <summary>
        /// This also serves as the squared radius of the tree-free circle at the spawn, which is 10
        /// m.
        /// </summary>
        const float BlockM = 100f;

        class Item { public string kind; public Matrix4x4 m; public Color tint; public bool solid; public bool glow; public bool pink; }
        static List<Item> collected; // placement caught from the layout, baked later (after the terrain mesh)
        static int trapsAvoided;
        static Vector2 spawnAt = new Vector2(-999f, -999f);

        /// <summary>Collects the placement and bakes it.</summary>
        public static int Build(WorldData d, Transform parent, float plantDensity = 1f)
        {
            Collect(d, plantDensity);
            return Bake(parent, d);
        }

        /// <summary>Bakes the collected placement into meshes and colliders; a no-op when there
        /// is nothing to bake.</summary>
        public static int Bake(Transform parent, WorldData d)
        {
            // This is cleared before baking, so a second Bake without a new Collect returns 0.
            if (collected == null) return 0;
            var items = collected;
            collected = null;
            return Bake(items, parent, Props.All, d);
        }

        /// <summary>Computes the placement into <see cref="collected"/>; there is no mesh in it.</summary>
        public static void Collect(WorldData d, float plantDensity = 1f)
        {
            // This is cleared first, so an early return on an empty library leaves nothing from an
            // earlier collect.
            collected = null;
            // spawnAt must be set before any Add, because Add reads it.
            var lib = Props.All; spawnAt = d.spawn;
            if (lib.Count == 0) return;
            int biome = d.biomeList;
            var rng = new GRng(unchecked(d.runSeed * 104729L + biome * 17 + 7L));
            var grove = new Gen.GodotNoise(unchecked((int)(d.runSeed + 707)), 0.014f, 5);
            var meadow = new Gen.GodotNoise(unchecked((int)(d.runSeed + 808)), 0.04f, 5);
            // Without liquid the level sits far below any ground, so every water test passes.
            float waterY = d.HasLiquid ? d.liquidLevel : -1e9f;
            // The shore band is 0.35 m for water and 2.5 m for any other liquid.
            float beachBand = d.liquid == "water" ? 0.35f : 2.5f;
            var items = new List<Item>();

            // 101 nodes × 5.5 m = 555.5 m, plus up to one more step from the jitter.
            int N = 101; // nodes of the world grid
            for (int j = 0; j < N; j++)
                for (int i = 0; i < N; i++)
                {
                    // The jitter covers the whole cell, up to one full step.
                    var p = new Vector2((i + rng.Next01()) * StepM, (j + rng.Next01()) * StepM);
                    if (d.blocked[d.Index(p.x, p.y)] == 1) continue; // blocked cells stay clear
                    if (d.PathDistanceAt(p.x, p.y) < StepM) continue; // keep clear of the road
                    float h = d.HeightAt(p.x, p.y);
                    // Swamp plants (biome 5) may stand in water down to 0.5 m below its surface.
                    // Elsewhere they keep above waterY + beachBand.
                    if (h < waterY + beachBand && !(biome == 5 && h > waterY - 0.5f)) continue; // no grass in the water
                    // This sums the rise over 3 m along x and along z. Rises of 2 and 1.5 give
                    // 3.5, which counts as a cliff.
                    float sl = Mathf.Abs(d.HeightAt(p.x + 3f, p.y) - h) + Mathf.Abs(d.HeightAt(p.x, p.y + 3f) - h);
                    // Outcrops appear on 40% of cliff nodes below 22 m and on 7% above.
                    if (sl > 3.4f)
                    {
                        // on a sheer slope only an occasional outcrop sticks out of it
                        if (rng.Next01() < (h < 22f ? 0.4f : 0.07f))
                            Add(items, Variant("outcrop", rng), p, h - 0.4f, rng.Range(0.8f, 2.4f), rng, Color.white * rng.Range(0.85f, 1.05f), true);
                        continue; // nothing else on a cliff
                    }
                    if (sl > 1.5f)
                    {
                        // NEAR a slope: only rocks scatter, not trees
                        if (rng.Next01() < 0.35f) Add(items, Variant("boulder", rng), p, h - 0.2f, rng.Range(0.35f, 0.9f), rng, Color.white * rng.Range(0.85f, 1.05f), true);
                        if (rng.Next01() < 0.5f)
                        {
                            float ra = rng.Next01() * Mathf.PI * 2f;
                            Vector2 p2 = p + new Vector2(Mathf.Cos(ra), Mathf.Sin(ra)) * rng.Range(1f, 2.5f);
                            Add(items, Variant("pebble", rng), p2, d.HeightAt(p2.x, p2.y) - 0.05f, rng.Range(1.2f, 2.6f), rng, Color.white * rng.Range(0.85f, 1.05f), false);
                        }
                        continue;
                    }
                    float grove0 = GSmooth(0f, 0.22f, (float)grove.Get(p.x, p.y));
                    float r = rng.Next01();
                    // With meadow density 0.46 and no grove, the chance per node is 0.46 × 0.07 ≈
                    // 0.032; inside a full grove it is 0.46. Nothing grows above 46 m.
                    if (r < Density[biome] * plantDensity * (0.07f + 0.93f * grove0) && h < 46f)
                    {
                        string kind = Variant(Pick(Plants[biome], rng), rng);
                        Color tint = new Color(rng.Range(0.86f, 1.08f), rng.Range(0.88f, 1.06f), rng.Range(0.82f, 1f));
                        if (biome == 1)
                        {
                            float m = rng.Next01();
                            Color c = m < 0.4f ? new Color(0.78f, 0.5f, 1f) : m < 0.75f ? new Color(0.45f, 0.7f, 1f) : new Color(0.4f, 1f, 0.9f);
                            if (kind.StartsWith("glow_shroom")) tint = Palette.Glowing(c);
                            else if (kind.StartsWith("mushroom")) tint = Palette.Glowing(c * 0.75f);
                            else tint = new Color(0.55f, 0.55f, 0.75f);
                        }
                        Add(items, kind, p, h - 0.15f, rng.Range(0.65f, 1.45f), rng, tint, IsTree(kind) || IsRock(kind));
                        // Add may have just dropped this tree near the spawn, so the last item
                        // must be this kind before it is flagged; otherwise the flag would land on
                        // an earlier item.
                        if (biome == 0 && (kind.StartsWith("round_tree") || kind.StartsWith("birch")) && grove0 > 0.55f && items.Count > 0 && items[items.Count - 1].kind == kind)
                            items[items.Count - 1].pink = true; // cherry-blossom pockets are tinted at the bake
                    }
                    else if (r > 1f - Rocks[biome] * 0.6f)
                    {
                        // This uses the same draw r as the plant test, so rocks take the top band.
                        // In the meadow that means r above 1 − 0.02 × 0.6 = 0.988.
                        Add(items, Variant("boulder", rng), p, h - 0.15f, rng.Range(0.6f, 2.2f), rng, Color.white * rng.Range(0.85f, 1.05f), true);
                        int k = rng.RangeInt(1, 3);
                        for (int q = 0; q < k; q++)
                        {
                            float a2 = rng.Next01() * Mathf.PI * 2f;
                            Vector2 p2 = p + new Vector2(Mathf.Cos(a2), Mathf.Sin(a2)) * rng.Range(1.5f, 4f);
                            float h2 = d.HeightAt(p2.x, p2.y);
                            if (h2 > waterY + 0.2f && d.PathDistanceAt(p2.x, p2.y) > 3f)
                                Add(items, Variant("boulder", rng), p2, h2 - 0.15f, rng.Range(0.4f, 1f), rng, Color.white * rng.Range(0.85f, 1.05f), false);
                        }
                    }
                }

            // DETAIL LAYER: grass, pebbles and flowers on a much denser grid, colour and scale from a hash and a noise.
            const float DetailStep = 1.7f;
            // This is overwritten on every collect, so a value set from elsewhere holds only until
            // the next one.
            DetailFactor = Mathf.Clamp(Plugin.GrassConfig != null ? Plugin.GrassConfig.Value : 0.35f, 0f, 1f);
            float densityOf = Grass[biome] * DetailFactor;

            // 329 × 1.7 m = 559.3 m.
            int D = 329; // over the whole world + a margin
            for (int j = 0; j < D; j++)
                for (int i = 0; i < D; i++)
                {
                    // The hash is held in a long and is never negative, so pr lies in [0, 1), and
                    // a node always gets the same value whatever rng has drawn.
                    float pr = (GodotHashV2(i, j) % 10007) / 10007f;
                    float wx = (i + 0.5f) * DetailStep, wy = (j + 0.5f) * DetailStep;
                    float meadow0 = (float)meadow.Get(wx, wy);
                    // With meadow noise 0 the threshold is densityOf itself. A meadow at the 0.35
                    // setting keeps about 0.7 × 0.35 = 0.245 of the nodes.
                    if (pr > densityOf * (0.55f + 0.9f * (meadow0 + 0.5f))) continue;
                    // The jitter stays within ±half a step and comes from two fractions of the
                    // same hash.
                    Vector2 p = new Vector2(wx + (Look.Fract(pr * 7f) - .5f) * DetailStep, wy + (Look.Fract(pr * 13f) - .5f) * DetailStep);
                    if (d.PathDistanceAt(p.x, p.y) < 2.6f) continue;
                    float h = d.HeightAt(p.x, p.y);
                    if (h > 46f) continue;
                    if (d.liquid == "water")
                    {
                        // the water: aquatic plants instead of land grass - reeds in the reed belt, lilies in the swamp pool
                        if (biome == 5 && h < waterY - 0.12f && h > waterY - 0.6f) { if (pr >= 0.10f) continue; Add(items, "lily", p, waterY + 0.03f, 0.8f + pr * 6f, rng, Color.white, false); continue; }
                        if (h < waterY - 0.45f) continue; // deeper water: no grass under it
                        // In water the beach band does not apply, so land grass reaches down to
                        // 0.30 m above the waterline.
                        if (h < waterY + 0.30f) { if (pr >= 0.30f) continue; Add(items, "reeds", p, h - 0.10f, 0.8f + pr * 2.0f, rng, new Color(0.95f, 1f, 0.9f), false); continue; } // the reed belt at the waterline
                    }
                    else if (h < waterY + beachBand) continue; // no grass on the beach
                    float s = 0.85f + 0.3f * Look.Fract(pr * 3f);
                    // This is 1 at the altar and falls linearly to 0 at 60 m. Flowers need 0, so
                    // none grow within 60 m.
                    float god = d.god != "" ? Mathf.Clamp01(1f - Vector2.Distance(p, d.altar) / 60f) : 0f; // closeness to the altar
                    // densityOf divided by DetailFactor is just Grass[biome], so the flower cut
                    // does not follow the setting. Meadow flowers take pr below 0.7 × 0.16 =
                    // 0.112, so at a low setting a bigger share of the surviving detail becomes
                    // flowers. The Max keeps the division defined at 0.
                    if ((biome == 0 || biome == 4) && meadow0 > 0.22f && pr < densityOf * (biome == 4 ? .3f : .16f) / Mathf.Max(DetailFactor, 0.01f) && god <= 0f)
                    {
                        // flowers: chamomile, daisy, field rose, cornflower
                        Color fc = Look.Html(Flowers[(int)(pr * 9973f) % Flowers.Length]);
                        Add(items, "flower", p, h, 0.8f + s * 0.4f, rng, fc, false);
                        continue;
                    }
                    if (Detail[biome] == "grass")
                    {
                        Color gc = Look.Html(GrassColor[biome]);
                        if (biome == 0 && meadow0 < -0.05f) gc = Look.Html("a39a62"); // dry grass in the clearings
                        gc = Look.LerpTo(gc, Look.Html("a9a37a"), god * 0.8f); // a straw halo around the altar
                        Add(items, "grass", p, h - 0.04f, 0.5f + s * 0.4f, rng, gc * s, false);
                    }
                    else if (Detail[biome] == "pebble") Add(items, Variant("pebble", rng), p, h - 0.05f, 0.6f + s * 0.6f, rng, new Color(0.62f, 0.56f, 0.52f) * s, false);
                    else Add(items, Detail[biome], p, h - 0.02f, 0.7f + s * 0.5f, rng, Color.white, false);
                }
            // rubbish along the roads
            foreach (var path in d.paths)
                for (int i = 0; i < path.Length - 1; i++)
                {
                    // perp is the left normal. Sides −1 and +1 put rubbish on both sides, 2.6–4.2
                    // m out, past the 2.6 m detail clearance.
                    Vector2 dir = (path[i + 1] - path[i]).normalized, perp = new Vector2(-dir.y, dir.x);
                    for (int side = -1; side <= 1; side += 2)
                        if (rng.Next01() < 0.45f)
                        {
                            Vector2 q = path[i] + perp * side * rng.Range(2.6f, 4.2f);
                            float hq = d.HeightAt(q.x, q.y);
                            if (hq > waterY + 0.3f && d.deck[d.Index(q.x, q.y)] == 0) // never on the deck
                                Add(items, Variant("pebble", rng), q, hq, rng.Range(0.6f, 1.5f), rng, Color.white * rng.Range(0.8f, 1.05f), false);
                        }
                }
            collected = items;
        }

        /// <summary>Hash of the detail grid node (x, y).</summary>
        static long GodotHashV2(int x, int y)
        {
            return GodotHash2(x, y);
        }

        /// <summary>hash(value.x); hash(value.y, hash(value.x)); h ^= h >> 16; then a final mix.</summary>
        static long GodotHash2(int a, int b)
        {
            uint Mm(uint v, uint seed)
            {
                v *= 0xcc9e2d51; v = (v << 15) | (v >> 17); v *= 0x1b873593;
                seed ^= v; seed = (seed << 13) | (seed >> 19); return seed * 5 + 0xe6546b64;
            }
            uint h = Mm((uint)a, 0x07F07C65);
            h = Mm((uint)b, h);
            h ^= h >> 16;
            h *= 2246822507; h ^= h >> 13; h *= 3266489909; h ^= h >> 16;
            return h;
        }

        static bool IsTree(string kind) => kind.Contains("tree") || kind.Contains("pine") || kind.Contains("oak") || kind.Contains("birch") || kind.Contains("cactus");
        static bool IsRock(string kind) => kind.Contains("pillar") || kind.Contains("spike_rock") || kind.Contains("ice_rock") || kind.Contains("gravestone") || kind.Contains("ruin_wall") || kind.Contains("stump");

        // smoothstep(edge0,edge1,x) of Godot; equal edges give a step.
        static float GSmooth(float a, float b, float x)
        {
            if (a == b) return x < a ? 0f : 1f;
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        static string Pick((string kind, float w)[] options, GRng rng)
        {
            float r = rng.Next01();
            // Weights are consumed in order. Should they sum below the draw, the first kind is the
            // fallback.
            foreach (var o in options) { r -= o.w; if (r <= 0f) return o.kind; }
            return options[0].kind;
        }
        /// <summary>Variant #0 is the original, the rest are its alternatives, picked evenly; the plain kind when a variant is missing.</summary>
        static string Variant(string kind, GRng rng)
        {
            // Draw 0 is the plain kind; 1 and 2 are the ":1" and ":2" keys. A missing key falls
            // back, so with only ":1" present the plain kind gets two thirds.
            uint v = rng.Next() % 3u;
            var key = v == 0 ? kind : kind + ":" + v;
            return Props.All.ContainsKey(key) ? key : kind;
        }
        static void Add(List<Item> items, string kind, Vector2 p, float y, float scale, GRng rng, Color tint, bool solid)
        {
            // This is a yaw of 0–360°, turned from radians to degrees.
            var rot = Quaternion.Euler(0f, rng.Next01() * Mathf.PI * 2f * Mathf.Rad2Deg, 0f);
            var mat = Matrix4x4.TRS(new Vector3(p.x, y, p.y), rot, new Vector3(scale, scale * rng.Range(0.88f, 1.18f), scale));
            // A tint alpha below 0.5 marks a glowing prop. Alpha is then reset to 1, so only the
            // flag carries it.
            bool glow = tint.a < 0.5f; tint.a = 1f;
            // The squared distance is compared with BlockM, so a tree within 10 m of the spawn
            // (10² = 100) is dropped. The rotation and height draws above run first, so dropping
            // it never shifts the random sequence for later items.
            if (IsTree(kind) && (p - spawnAt).sqrMagnitude < BlockM) return; // no trees right at the spawn
            items.Add(new Item { kind = kind, m = mat, tint = tint, solid = solid, glow = glow });
        }

        /// <summary>True if the ground rises above the object just outside radius r (probes on a ring around it).</summary>
        static bool NearWall(WorldData d, Vector3 pos, float r)
        {
            for (int a = 0; a < 12; a++)
            {
                // Twelve directions, 30° apart.
                float ang = a * Mathf.PI / 6f;
                // Rings start at r + 0.4 and step 0.6 m outward. The test is true when the ground
                // there is more than 2.5 m above the base.
                for (float rr = 0.4f; rr <= 2.2f; rr += 0.6f)
                {
                    float x = pos.x + Mathf.Cos(ang) * (r + rr), z = pos.z + Mathf.Sin(ang) * (r + rr);
                    if (StageBuilder.GroundY(x, z, d) > pos.y + 2.5f) return true;
                }
            }
            return false;
        }

        static int Bake(List<Item> items, Transform parent, Dictionary<string, Props.Shape> lib, WorldData d)
        {
            var holder = new GameObject("Plants"); holder.transform.SetParent(parent, false);
            // vegetation is baked in blocks of BlockM metres, one mesh per block
            var groups = new Dictionary<int, (List<Vector3> verts, List<Color> cols)>();
            int count = 0;
            trapsAvoided = 0;
            // trees and rocks get capsule colliders, all on one world-layer object
            var colliders = new GameObject("Plant Colliders");
            // The capsules sit on the game's world layer, so they collide as terrain does.
            colliders.layer = LayerIndex.world.intVal;
            colliders.transform.SetParent(holder.transform, false);
            int missing = 0;
            foreach (var it in items)
            {
                if (!lib.TryGetValue(it.kind, out var shape)) { missing++; continue; }
                Vector4 c3 = it.m.GetColumn(3);
                // solid props other than trees are skipped next to a cliff
                if (it.solid && !IsTree(it.kind))
                {
                    float sc = it.m.GetColumn(0).magnitude;
                    // This is the same radius as the capsule further down. Change both together so
                    // the cliff test matches the collider.
                    float r = Mathf.Max(0.4f, Mathf.Min(shape.bounds.extents.x, shape.bounds.extents.z) * sc * 0.8f);
                    if (NearWall(d, c3, r)) { trapsAvoided++; continue; }
                }
                {
                    // Blocks form an 8 × 8 grid of 100 m cells, indexed as x-block × 8 + z-block.
                    // For x = 250 and z = 730 that gives 2 × 8 + 7 = 23. Positions outside 0–800 m
                    // fold into the edge blocks.
                    int block = Mathf.Clamp((int)(c3.x / BlockM), 0, 7) * 8 + Mathf.Clamp((int)(c3.z / BlockM), 0, 7);
                    // Each index below yields one vertex, so the cap check counts index.Length as
                    // what this item adds. An item that would pass the cap is dropped whole: no
                    // mesh, no collider, not counted.
                    if (!groups.TryGetValue(block, out var g0)) { g0 = (new List<Vector3>(), new List<Color>()); groups[block] = g0; }

                    // a block stops growing past 1,500,000 vertices
                    if (g0.verts.Count + shape.index.Length > 1500000) continue;
                    // Triangles are unindexed and emitted as a, c, b, reversing the shape's
                    // winding. Each gets three fresh vertices and one colour, taken from its first
                    // corner.
                    for (int i = 0; i + 2 < shape.index.Length; i += 3)
                    {
                        int a = shape.index[i], b = shape.index[i + 1], cI = shape.index[i + 2];
                        g0.verts.Add(it.m.MultiplyPoint3x4(shape.verts[a]));
                        g0.verts.Add(it.m.MultiplyPoint3x4(shape.verts[cI]));
                        g0.verts.Add(it.m.MultiplyPoint3x4(shape.verts[b]));
                        // a blossom pocket recolours the green slots pink by their lightness
                        Color scol = shape.colors[a] * it.tint;
                        if (it.pink)
                        {
                            Color ok = shape.colors[a];
                            if (ok.g > ok.r * 1.05f && ok.g > ok.b)
                            {
                                // A lightness of 0.5 lands 0.6 along the pink ramp. At 0.125 or
                                // below it is the deep pink; at 0.75 or above, the pale one.
                                float lightness = 0.3f * ok.r + 0.55f * ok.g + 0.15f * ok.b;
                                scol = Color.Lerp(new Color(0.96f, 0.46f, 0.6f), new Color(1f, 0.74f, 0.8f),
                                    Mathf.Clamp01(lightness * 1.6f - 0.2f));
                            }
                        }
                        // This runs after the blossom tint, so a glowing item ignores its pink
                        // flag.
                        if (it.glow)
                        {
                            // glowing props keep their tint, shaded by the slot's lightness
                            Color gk = shape.colors[a];
                            float lightness = 0.3f * gk.r + 0.55f * gk.g + 0.15f * gk.b;
                            // A lightness of 0 gives 0.55 of the tint, and 1 gives 1.25.
                            scol = it.tint * (0.55f + 0.7f * lightness);
                        }
                        scol.a = it.glow ? 0.25f : 1f; // the alpha channel of the vertex colours carries the glow
                        g0.cols.Add(scol); g0.cols.Add(scol); g0.cols.Add(scol);
                    }
                    // The crown test below depends only on position, so the same cactus always
                    // gets the same crown. A negative sum gives a negative remainder, which always
                    // passes.
                    count++;
                    // two of three cacti get a crown of pink or yellow petals
                    if (it.kind.StartsWith("cactus") && (it.m.GetColumn(3).x * 7.3f + it.m.GetColumn(3).z * 3.1f) % 3f < 2f)
                    {
                        // Column 1 includes the height jitter, so the crown sits on the stretched
                        // top.
                        float sc = it.m.GetColumn(1).magnitude;
                        var top = (Vector3)it.m.GetColumn(3) + Vector3.up * (shape.bounds.max.y * sc + 0.05f);
                        Color rose = ((int)(top.x * 13f + top.z * 7f) & 1) == 0 ? new Color(0.98f, 0.45f, 0.62f) : new Color(1f, 0.85f, 0.3f);
                        Color leaf = new Color(1f, 0.95f, 0.6f);
                        for (int k = 0; k < 5; k++)
                        {
                            // 1.2566 ≈ 2π/5, giving five petals.
                            float a = k * 1.2566f;
                            var p1 = top + new Vector3(Mathf.Cos(a) * 0.45f, 0.18f, Mathf.Sin(a) * 0.45f);
                            var p2 = top + new Vector3(Mathf.Cos(a - 0.5f) * 0.18f, 0.08f, Mathf.Sin(a - 0.5f) * 0.18f);
                            var p3 = top + new Vector3(Mathf.Cos(a + 0.5f) * 0.18f, 0.08f, Mathf.Sin(a + 0.5f) * 0.18f);
                            g0.verts.Add(p2); g0.verts.Add(p1); g0.verts.Add(p3); g0.cols.Add(rose); g0.cols.Add(rose); g0.cols.Add(rose);
                            // This is the same triangle in reverse winding, so the petal shows
                            // from both sides, with the back darker.
                            g0.verts.Add(p3); g0.verts.Add(p1); g0.verts.Add(p2); g0.cols.Add(rose * 0.8f); g0.cols.Add(rose * 0.8f); g0.cols.Add(rose * 0.8f); // two sides
                        }
                        var core = top + Vector3.up * 0.2f; // a pale core
                        // The core is one triangle of three points at 120° steps.
                        for (int k = 0; k < 3; k++)
                        {
                            float a = k * 2.094f;
                            g0.verts.Add(core + new Vector3(Mathf.Cos(a) * 0.12f, 0f, Mathf.Sin(a) * 0.12f));
                        }
                        g0.cols.Add(leaf); g0.cols.Add(leaf); g0.cols.Add(leaf);
                    }
                }
                if (it.solid)
                {
                    // Column 0 is the horizontal scale; column 1 also carries the 0.88–1.18 height
                    // jitter.
                    float sc = it.m.GetColumn(0).magnitude, hsc = it.m.GetColumn(1).magnitude;
                    bool tree = IsTree(it.kind);
                    // a tree's radius is its trunk; a rock keeps a body sized by its scale
                    float r = tree ? Mathf.Max(0.35f, 0.45f * sc)
                                   : Mathf.Max(0.4f, Mathf.Min(shape.bounds.extents.x, shape.bounds.extents.z) * sc * 0.8f);
                    // a tree's capsule starts on the ground and stops below the canopy; a rock's reaches close to its top
                    float height = tree ? Mathf.Max(2f, shape.bounds.size.y * hsc * 0.55f)
                                        : Mathf.Max(r * 2f, shape.bounds.size.y * hsc * 0.9f);
                    var cap = colliders.AddComponent<CapsuleCollider>();
                    // Direction 1 is the Y axis. The centre sits half the height up, so the
                    // capsule starts at the item's base. The centre is local to the colliders
                    // object.
                    cap.center = new Vector3(c3.x, c3.y + height / 2f, c3.z); cap.radius = r; cap.height = height; cap.direction = 1;
                }
            }
            if (trapsAvoided > 0) Plugin.Log.LogInfo($"[DGL] глыб у обрыва не поставлено (щель-ловушка): {trapsAvoided}");
            foreach (var kv in groups)
                Palette.Emit(holder.transform, "Plants" + kv.Key, kv.Value.verts, kv.Value.cols, true);
            if (missing > 0) Plugin.Log.LogWarning($"[DGL] фигур не нашлось: {missing}");
            return count;
        }
    }
}
