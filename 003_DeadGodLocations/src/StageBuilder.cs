/*
 * Builds a generated stage for a biome from world data and returns the scene's director object
 * through Result. The 281×281 height grid becomes chunked terrain meshes with colliders, then
 * decks, structures or caves, liquid, out-of-bounds zones, node graphs, spawn points and directors
 * are added. BuildSteps is an enumerator that yields between groups of steps so a caller can
 * spread the work over frames, while Build drains it in one call. Data that Cavern.Is accepts goes
 * through BuildShaft instead. Most steps run through Safe, so a failing step is logged and the
 * build goes on. Current, CurrentSeed, HiddenSpots, the hiddenWall buffer and NodeGraphBuilder's
 * static switches are shared state set during the build.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace DeadGodLocations {
    public static class StageBuilder {
        /// <summary>
        /// Set right after the world data is chosen and before any geometry is made, so code called
        /// during the rest of the build can read the current world and its seed.
        /// </summary>
        public static WorldData Current;
        public static int CurrentSeed;
        /// <summary>
        /// Cells per side of one terrain chunk. The 280 cells per axis split into chunks starting
        /// at 0, 50, … 250, so the last chunk is 30 cells wide and the terrain has 36 meshes.
        /// </summary>
        const int Chunk = 50;
        /// <summary>
        /// Cleared when a build starts and set only at its last step, so a non-null value means the
        /// whole build finished. It stays null if an exception escapes a step that has no Safe
        /// wrapper.
        /// </summary>
        public static GameObject Result;

        /// <summary>
        /// Blocks until the addressable asset is loaded. On an exception it logs a warning and
        /// returns null, which is why callers such as BuildTerrain and BuildLiquid test the result
        /// before they use it.
        /// </summary>
        static T Load<T>(string key) where T : UnityEngine.Object {
            try { return Addressables.LoadAssetAsync<T>(key).WaitForCompletion(); }
            catch (Exception e) { Plugin.Log.LogWarning($"[DGL] не загрузилось {key}: {e.Message}"); return null; }
        }

        /// <summary>
        /// Runs every step of BuildSteps in one call, with no frame breaks, and returns what the
        /// last step stored in Result.
        /// </summary>
        public static GameObject Build(Biome biome) {
            var steps = BuildSteps(biome);
            while (steps.MoveNext()) { }
            return Result;
        }

        // ───────────────────── результат ─────────────────────

        public static IEnumerator BuildSteps(Biome biome) {
            // Result stays null until the final step, so a caller that polls it never sees a stage
            // that is only half built.
            Result = null;
            WorldData data = null;
            int seed = 0;
            // Shaft biomes derive their seed from the number of cleared stages (0 with no run), so
            // one stage of a run always gets the same shaft. Other biomes get data and seed from
            // Worlds.Make.
            if (Shaft.Handles(biome)) {
                var st = Run.instance ? Run.instance.stageClearCount : 0;
                seed = Worlds.SeedFor(biome, st);
                data = Shaft.NewData(seed);
            } else {
                Timed("Worlds.Make", () => data = Worlds.Make(biome, out seed));
            }
            Current = data;
            CurrentSeed = seed;
            // The cavern check uses the data itself, not the biome. It decides both the colour
            // setup and whether BuildShaft takes over below.
            Cavern.Active = Cavern.Is(data);
            if (Cavern.Active) Cavern.MarkColors();
            else Palette.ClearGlow();
            Plugin.Log.LogInfo($"[DGL] мир {biome.scene} номер {seed}: {data.title}, жидкость {data.liquid} {data.liquidLevel}, старт {data.spawn}, цель {data.altar}");

            // NodeGraphBuilder keeps these switches in statics, and BuildShaft turns several of
            // them on. They are reset here so a normal world never inherits shaft settings from an
            // earlier build.
            NodeGraphBuilder.TrustLayout = NodeGraphBuilder.HighCeilingIsOpen = NodeGraphBuilder.SkipShell = false;
            NodeGraphBuilder.SpawnY = null;
            NodeGraphBuilder.AirOverride = null;
            // The shaft path forwards each of its own yields and then ends this enumerator, so
            // none of the surface steps below run for it.
            if (Cavern.Active) {
                var shaftSteps = BuildShaft(biome, data);
                while (shaftSteps.MoveNext()) yield return null;
                yield break;
            }
            var root = new GameObject("DGL World");

            // ShallowWater raises the terrain heights. It must come before the min/max scan and
            // before BuildTerrain, so that the mesh, bounds and node graph all use the raised
            // floor. VolcanoTone recolours the grid before the terrain copies those colours.
            Safe("ShallowWater", () => ShallowWater(data));
            if (data.title == "Вулкан") Safe("VolcanoTone", () => VolcanoTone(data));

            // The height range taken here sets the out-of-bounds box and the node-graph search
            // range further down.
            float minY = float.MaxValue, maxY = float.MinValue;
            foreach (var h in data.heights) { if (h < minY) minY = h; if (h > maxY) maxY = h; }

            // Terrain is timed but not wrapped in Safe, so an exception here ends the build with
            // Result left null.
            Timed("BuildTerrain", () => BuildTerrain(data, root.transform));
            yield return null;   // первый кадр, дальше доделываем по шагу за кадр

            int cliffM = 0;
            Safe("Cliffs.Add", () => cliffM = Cliffs.Add(data, root.transform, Palette.Material));
            Plugin.Log.LogInfo($"[DGL] скалы: {cliffM} м кромки");
            Safe("BuildDecks", () => BuildDecks(data, root.transform));
            Safe("GodPart", () => GodPart.Place(data, root.transform));
            // A world carrying a Structures.Built layout is built by the adapter; any other world
            // gets caves instead.
            if (data.built is Structures.Built stb)
                Safe("Structures", () => StructuresAdapter.Build(stb, data, root.transform));
            else
                Safe("Caves", () => Caves.Build(data, root.transform));
            yield return null;
            Safe("Falls", () => Falls.Build(data, root.transform));
            Safe("CliffRocks", () => Surroundings.CliffRocks(data, root.transform));
            Safe("UnderGuard", () => root.AddComponent<UnderGuard>().data = data);
            yield return null;
            if (!Cavern.Active) Safe("Birds", () => Birds.Add(data, root.transform));
            // Moves the start point off any structure or cramped spot that the steps above placed.
            // The same check runs again in BuildSpawnPoints, after the liquid and surroundings
            // exist.
            Safe("FreeSpawn", () => {
                var sp = FreeSpawn(data);
                if ((sp - data.spawn).sqrMagnitude > 0.01f)
                    Plugin.Log.LogInfo($"[DGL] старт сдвинут с {data.spawn} на {sp}: там постройка или тесно");
                data.spawn = sp;
            });
            int plants = 0;
            // Collecting and baking the scatter are split across a frame. The baked count is
            // logged even if Bake failed, in which case it stays 0.
            Safe("Scatter.Collect", () => Scatter.Collect(data, 1f));
            yield return null;
            Safe("Scatter.Bake", () => plants = Scatter.Bake(root.transform, data));
            Plugin.Log.LogInfo($"[DGL] растений и камней: {plants}");
            yield return null;

            // minY lets BuildLiquid size things against the lowest terrain point, after
            // ShallowWater has raised it.
            Safe("BuildLiquid", () => BuildLiquid(data, biome, root.transform, minY));
            Safe("Surroundings.Build", () => Surroundings.Build(data, root.transform));
            yield return null;
            Safe("WorldTraits", () => WorldTraits.Add(data, root.transform));
            yield return null;
            // Helper components go on the world root, so they share its lifetime.
            Safe("Unstuck", () => root.AddComponent<Unstuck>());
            Safe("MonsterWatch", () => root.AddComponent<MonsterWatch>());
            Safe("StageSkip", () => root.AddComponent<StageSkip>());

            // Bounds are timed but not wrapped, so a failure stops the build. PP[biome.index]
            // picks this biome's post-processing profile path.
            Timed("BuildBounds", () => BuildBounds(data, root.transform, minY, maxY));
            Safe("Atmosphere.Apply", () => Atmosphere.Apply(biome, data, PP[biome.index]));
            Safe("Ambience", () => Ambience.Play(biome, root.transform));
            Safe("Heaven", () => Heaven.Add(data, root.transform));
            Safe("Weather", () => Weather.Add(data, root.transform));
            Safe("AirParticles", () => AirParticles.Add(data, root.transform));
            yield return null;

            // With no liquid, the level is float.MinValue, so it drops out of the Mathf.Min in the
            // node-graph call.
            float liquid = data.HasLiquid ? data.liquidLevel : float.MinValue;
            bool deadly = data.liquid == "lava" || data.liquid == "clouds";
            // Marks where nodes may stand. Under void or clouds, anything below −8 is excluded.
            // With lava or clouds a point must be 0.3 above the surface; with other liquids it may
            // sit up to 0.9 below. Example, level 10: water allows y = 9.2, lava needs y > 10.3.
            Func<Vector3, bool> safe = p => {
                if ((data.voidBelow || data.liquid == "clouds") && p.y < -8f) return false;
                if (!data.HasLiquid) return true;
                return deadly ? p.y > liquid + 0.3f : p.y > liquid - 0.9f;
            };
            // The teleporter filter is static too, so it is cleared first and then set only for
            // the three titles listed here. The volcano filter rejects points within 6 m (36 = 6²)
            // of any lava stream point in XZ.
            NodeGraphBuilder.TeleporterFilter = null;
            if (data.title == "Снежные горы") NodeGraphBuilder.TeleporterFilter =
                p => Vector2.Distance(p, data.altar) < 42f;
            else if (data.title == "Лес") NodeGraphBuilder.TeleporterFilter =
                p => Vector2.Distance(p, data.altar) < 60f;
            else if (data.title == "Вулкан") NodeGraphBuilder.TeleporterFilter =
                p => { foreach (var s in Volcano.StreamPoints)
                        if ((new Vector2(s.x, s.z) - p).sqrMagnitude < 36f) return false;
                    return true; };
            var sw = Stopwatch.StartNew();
            // The lower bound is 10 below the lower of the terrain minimum and the liquid level,
            // and 70 is passed as the last argument, the same slot that BuildShaft names
            // minSpacing.
            var graphs = NodeGraphBuilder.Build(data, Mathf.Min(minY, liquid) - 10f, maxY, safe, 70f);
            Plugin.Log.LogInfo($"[DGL] шаг NodeGraph: {sw.ElapsedMilliseconds} мс");
            Plugin.Log.LogInfo($"[DGL] графы: земля {graphs.groundCount} точек / {graphs.groundLinks} связей, телепорт можно в {graphs.teleporterOk}, воздух {graphs.airCount} / {graphs.airLinks}");
            yield return null;

            // Directors take the freshly built graphs. Spawn points are placed after all geometry
            // exists, so their raycasts see the final world.
            var directors = BuildDirectors(biome, data, graphs);
            BuildSpawnPoints(data);

            Result = directors;
        }

        // ───────────────────── шахта ─────────────────────

        static IEnumerator BuildShaft(Biome biome, WorldData data) {
            // Routes Shaft's log output into the plugin log before Shaft.Prepare runs.
            Shaft.LogInfo = m => Plugin.Log.LogInfo(m);
            Shaft.LogError = m => Plugin.Log.LogError(m);
            Shaft.Prepare(data);
            Shrooms.HighSpots.Clear();
            var root = new GameObject("DGL World");
            // Each step of the shaft's own build becomes one frame break here, so the caller's
            // frame pacing is kept.
            var parts = Shaft.BuildSteps(data, root.transform);
            while (parts.MoveNext()) yield return null;

            Safe("Unstuck", () => root.AddComponent<Unstuck>());
            Safe("MonsterWatch", () => root.AddComponent<MonsterWatch>());
            Safe("StageSkip", () => root.AddComponent<StageSkip>());
            Safe("Shaft.Bounds", () => Shaft.Bounds(root.transform));
            Safe("Atmosphere.Apply", () => Atmosphere.Apply(biome, data, PP[biome.index]));
            Safe("Ambience", () => Ambience.Play(biome, root.transform));
            yield return null;

            // The shaft has fixed safety rules instead of liquid-based ones: nodes only above y =
            // −6, and the teleporter only within 13 m of the altar.
            Func<Vector3, bool> safe = p => p.y > -6f;
            NodeGraphBuilder.TeleporterFilter = p => Vector2.Distance(p, data.altar) < 13f;
            NodeGraphBuilder.SkipShell = true;
            NodeGraphBuilder.HighCeilingIsOpen = true;     // колодец с колоннами: сверху дыра, летающим можно
            NodeGraphBuilder.SpawnY = Shaft.Spawn.y;
            NodeGraphBuilder.TrustLayout = true;
            Physics.SyncTransforms();                      // свежие коллайдеры колонн для проверки
            // The air-node list comes from Shaft when this step succeeds. If it throws,
            // AirOverride keeps the null set at the start of BuildSteps.
            Safe("Shaft.AirPoints", () => NodeGraphBuilder.AirOverride = Shaft.AirPoints());
            var sw = Stopwatch.StartNew();
            // The vertical search range is fixed at −20 to 470 instead of being taken from the
            // height grid.
            var graphs = NodeGraphBuilder.Build(data, -20f, 470f, safe, minSpacing: 60f);
            Plugin.Log.LogInfo($"[DGL] шаг NodeGraph: {sw.ElapsedMilliseconds} мс");
            Plugin.Log.LogInfo($"[DGL] графы шахты: земля {graphs.groundCount} точек / {graphs.groundLinks} связей, телепорт можно в {graphs.teleporterOk}, воздух {graphs.airCount} / {graphs.airLinks}");
            Safe("Shaft.Report", () => Shaft.Report(graphs));
            yield return null;
            // Shaft places its own spawn points, so BuildSpawnPoints and FreeSpawn are not used on
            // this path.
            var directors = BuildDirectors(biome, data, graphs);
            Shaft.SpawnPoints();
            Result = directors;
        }

        /// <summary>
        /// Runs the action and logs its duration only when it took 80 ms or more, so fast steps
        /// leave nothing in the log. Exceptions pass through.
        /// </summary>
        static void Timed(string what, Action a) {
            var sw = Stopwatch.StartNew(); a(); var ms = sw.ElapsedMilliseconds;
            if (ms >= 80) Plugin.Log.LogInfo($"[DGL] шаг {what}: {ms} мс");
        }
        /// <summary>
        /// Logs any exception with the step name and swallows it, so the steps after it still run.
        /// </summary>
        static void Safe(string what, Action a) {
            try { Timed(what, a); }
            catch (Exception e) { Plugin.Log.LogError($"[DGL] {what}: {e}"); }
        }

        // ───────────────────── ландшафт ─────────────────────

        static void BuildTerrain(WorldData d, Transform parent) {
            // n is the grid size: 281 points per side at 2 m spacing, which covers 0–560 on X and
            // Z. HiddenSpots is cleared here and refilled by Face.
            const int n = 281;
            HiddenSpots.Clear();
            var go = new GameObject("Terrain");
            go.transform.SetParent(parent, false);
            go.layer = LayerIndex.world.intVal;
            var sd = Load<SurfaceDef>("RoR2/Base/Common/sdDirt.asset");
            var mat = Palette.Material;
            // Chunk origins step by 50 cells over the 280 cells between the grid points.
            for (int oj = 0; oj < n - 1; oj += Chunk) for (int oi = 0; oi < n - 1; oi += Chunk) {
                // Clamps the last chunk. At oi = 250 this gives min(50, 280 − 250) = 30 cells.
                int ci = Mathf.Min(Chunk, n - 1 - oi), cj = Mathf.Min(Chunk, n - 1 - oj);
                // Each cell gives two triangles of three unshared vertices, so 6 per cell.
                var verts = new List<Vector3>(ci * cj * 6);
                var cols = new List<Color>(ci * cj * 6);
                var tris = new List<int>(ci * cj * 6);
                // Only the "Каньоны" title gets full strata banding (1). Other worlds get a weak
                // 0.15, which Face also reads as "no striping" because it tests for values above
                // 0.5.
                float swirl = d.title == "Каньоны" ? 1f : 0.15f;
                var deep = Look.Darkened(d.rockColor, 0.55f);
                for (int j = oj; j < oj + cj; j++) for (int i = oi; i < oi + ci; i++) {
                    // Splits cell (i, j) into two triangles along the diagonal from (i+1, j) to
                    // (i, j+1).
                    Face(d, verts, cols, tris, i, j, i + 1, j, i, j + 1, swirl, deep);
                    Face(d, verts, cols, tris, i + 1, j, i + 1, j + 1, i, j + 1, swirl, deep);
                }

                // Palette.Build makes the chunk mesh. The same mesh serves as both the visible
                // surface and the collider.
                var msh = Palette.Build($"dglTerrain_{oi}_{oj}", verts, cols);
                var t = new GameObject(msh.name);
                t.layer = LayerIndex.world.intVal;
                t.transform.SetParent(go.transform, false);
                t.AddComponent<MeshFilter>().sharedMesh = msh;
                var mr = t.AddComponent<MeshRenderer>(); mr.sharedMaterial = mat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                t.AddComponent<MeshCollider>().sharedMesh = msh;
                // Face fills hiddenWall while a chunk is built. With HiddenWallOn off, that buffer
                // is dropped here and no wall object is made.
                if (hiddenWall.Count > 0 && !HiddenWallOn) hiddenWall.Clear();
                if (hiddenWall.Count > 0) {
                    var wv = new List<Vector3>(hiddenWall);
                    var wi = new List<int>();
                    // Each stored triangle is indexed in both windings, so the collider blocks
                    // from either side of the wall.
                    for (int q = 0; q + 2 < wv.Count; q += 3) {
                        wi.Add(q); wi.Add(q + 1); wi.Add(q + 2);
                        wi.Add(q); wi.Add(q + 2); wi.Add(q + 1);      // и с обратной — камера ниже уровня, через край смотрят изнутри
                    }
                    // Meshes over 65000 vertices need 32-bit indices; 16-bit indices cannot
                    // address more than 65535.
                    var wm = new Mesh { name = msh.name + "_wall",
                        indexFormat = wv.Count > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32
                            : UnityEngine.Rendering.IndexFormat.UInt16 };
                    wm.SetVertices(wv); wm.SetTriangles(wi, 0); wm.RecalculateBounds();
                    var wg = new GameObject(msh.name + " Wall");
                    wg.layer = LayerIndex.world.intVal;
                    wg.transform.SetParent(go.transform, false);
                    wg.AddComponent<MeshCollider>().sharedMesh = wm;
                    var wfc = new List<Vector3>(); var wcol = new List<Color>();
                    var rock = Look.Darkened(d.rockColor, 0.35f);
                    // The visible wall copies each triangle in both windings as well, in a single
                    // dark rock colour. Shadows are off for it.
                    for (int q = 0; q + 2 < wv.Count; q += 3) {
                        wfc.Add(wv[q]); wfc.Add(wv[q + 1]); wfc.Add(wv[q + 2]);
                        wfc.Add(wv[q]); wfc.Add(wv[q + 2]); wfc.Add(wv[q + 1]);
                        for (int q2 = 0; q2 < 6; q2++) wcol.Add(rock);
                    }
                    var wvis = Palette.Build(msh.name + "_wallvis", wfc, wcol);
                    wg.AddComponent<MeshFilter>().sharedMesh = wvis;
                    var wr = wg.AddComponent<MeshRenderer>(); wr.sharedMaterial = mat;
                    wr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    if (sd) wg.AddComponent<SurfaceDefProvider>().surfaceDef = sd;
                    // The buffer is emptied after each chunk, so every chunk's wall holds only its
                    // own triangles.
                    hiddenWall.Clear();
                }
                if (sd) t.AddComponent<SurfaceDefProvider>().surfaceDef = sd;
            }
        }

        /// <summary>
        /// Adds one terrain triangle with a single flat colour. A steep face that HiddenByCliff
        /// says lies under a cliff is either recoloured as a striped cliff face (RealCliffFaces) or
        /// moved into hiddenWall. Other faces get noise shading and slope banding.
        /// </summary>
        static void Face(WorldData d, List<Vector3> verts, List<Color> cols, List<int> tris,
                int ia, int ja, int ib, int jb, int ic, int jc, float strata, Color deep) {
            const int n = 281;
            var a = P(d, ia, ja); var b = P(d, ib, jb); var c = P(d, ic, jc);
            // For flat ground this normal points up, so |fn.y| runs from 1 on level ground to 0 on
            // a vertical face.
            var fn = Vector3.Cross(c - a, b - a).normalized;
            // A face counts as hidden only when it is steeper than 60° (|fn.y| < 0.5), cliff cell
            // data exists, and every steep grid edge of the face is marked as a cliff.
            bool hidden = Mathf.Abs(fn.y) < 0.5f && d.cliffCells != null &&
                HiddenByCliff(d, ia, ja, ib, jb, ic, jc);
            Color ca;
            int k;
            if (hidden && RealCliffFaces) {
                HiddenSpots.Add((a + b + c) / 3f);
                // id is a hash of the face's mean height in 3.2 m bands. Faces in the same band
                // get the same light or dark stripe.
                float id = Look.Fract(Mathf.Sin(Mathf.Floor(((a.y + b.y + c.y) / 3f) / 3.2f) * 7.13f) * 43758.5453f);
                // Finds the highest of the three vertices; its grid colour is the base for the
                // cliff face.
                int bi = ia, bj = ja; float by = a.y;
                if (b.y > by) { by = b.y; bi = ib; bj = jb; }
                if (c.y > by) { by = c.y; bi = ic; bj = jc; }
                var col = Look.Darkened(Look.LerpTo(d.colors[bj * n + bi], d.rockColor,
                    strata > 0.5f ? 0.75f : 0.35f), 0.1f);
                // Striping applies only when strata is above 0.5, which means the canyon worlds.
                if (strata > 0.5f) col = Look.LerpTo(col, id > 0.5f
                    ? Look.Lightened(col, 0.16f) : Look.Darkened(col, 0.12f), 0.8f);
                col.a = 1f; ca = col;
            } else if (hidden) {
                hiddenWall.Add(a); hiddenWall.Add(b); hiddenWall.Add(c);
                int bi = ia, bj = ja; float by = a.y;
                if (b.y > by) { by = b.y; bi = ib; bj = jb; }
                if (c.y > by) { by = c.y; bi = ic; bj = jc; }
                // If the top vertex is a rim (no neighbour more than 2 m higher), the triangle is
                // flattened to that height and tinted like ground. This makes a flat lip along the
                // cliff edge.
                if (RimVertex(d, bi, bj)) {
                    HiddenSpots.Add((a + b + c) / 3f);
                    a.y = b.y = c.y = by;
                    var bc = d.colors[bj * n + bi];
                    float nn = 0.35f * Look.Fract(Mathf.Sin(Vector2.Dot(
                        new Vector2(a.x, a.z), new Vector2(12.9898f, 78.233f))) * 43758.5453f)
                        + 0.65f * Mathf.PerlinNoise(a.x * 0.045f + 11.3f, a.z * 0.045f + 5.7f);
                    bc *= 1f - nn * 0.05f; bc.a = 1f; ca = bc;
                } else {
                    a.y -= 1f; b.y -= 1f; c.y -= 1f;     // отвесная стена под кромкой
                    ca = deep;
                }
            } else {
                // Ordinary faces take the colour of their first vertex, darkened by at most 5%
                // times nn, a mix of a sine hash and Perlin noise at 0.045 frequency.
                var col = d.colors[ja * n + ia];
                float nn = 0.35f * Look.Fract(Mathf.Sin(Vector2.Dot(
                    new Vector2(a.x, a.z), new Vector2(12.9898f, 78.233f))) * 43758.5453f)
                    + 0.65f * Mathf.PerlinNoise(a.x * 0.045f + 11.3f, a.z * 0.045f + 5.7f);
                col *= 1f - nn * 0.05f;
                // slope is 0 when |fn.y| ≥ 0.62 and 1 when it is ≤ 0.35. Example: |fn.y| = 0.485
                // gives InverseLerp 0.5, SmoothStep 0.5, so slope 0.5.
                float slope = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.35f, 0.62f, Mathf.Abs(fn.y)));
                if (slope > 0f) {
                    float ev = (a.y + b.y + c.y) / 3f;
                    float ex = (a.x + b.x + c.x) / 3f, ez = (a.z + b.z + c.z) / 3f;
                    float skew = Mathf.Sin(ex * 0.07f) * 0.8f + Mathf.Sin(ez * 0.09f) * 0.8f;
                    // Bands 2.3 m apart, tilted by up to ±1.6 through the sine skew. Each band
                    // gets a fixed brightness of 0.84 + 0.3·Hash1, and strata sets how much of
                    // this banding is used against the noise shading.
                    float fy = (ev + skew) / 2.3f;
                    float step = 0.84f + 0.3f * Look.Hash1(Mathf.Floor(fy));
                    col *= Mathf.Lerp(1f, step * 0.86f, slope * strata);
                    col *= Mathf.Lerp(1f, 0.82f + 0.32f * nn, slope * (1f - strata));
                }
                col.a = 1f; ca = col;
            }
            // The vertices are stored as a, c, b with one colour each, so the mesh has no shared
            // vertices and every face is flat-coloured.
            k = verts.Count;
            verts.Add(a); verts.Add(c); verts.Add(b);
            cols.Add(ca); cols.Add(ca); cols.Add(ca);
            tris.Add(k); tris.Add(k + 1); tris.Add(k + 2);
        }

        /// <summary>
        /// Checks each edge of the triangle that is axis-aligned and spans at least 2 m of height.
        /// It needs the matching cliff bit (1 for an edge along i, 2 for an edge along j) at the
        /// edge's lower-index grid point. One unmarked steep edge gives false, and a face with no
        /// steep edge also gives false.
        /// </summary>
        static bool HiddenByCliff(WorldData d, int ia, int ja, int ib, int jb, int ic, int jc) {
            int n = 281;
            int[] ii = {ia, ib, ic}, jj = {ja, jb, jc};
            int seen = 0;
            for (int q = 0; q < 3; q++) {
                int k = (q + 1) % 3;
                int di = Mathf.Abs(ii[q] - ii[k]);
                int dj = Mathf.Abs(jj[q] - jj[k]);
                if (di + dj != 1) continue;                    // диагональ ячейки
                // Example: heights 3 and 8 at (10, 5) and (11, 5) differ by 5, so bit 1 must be
                // set at index 5·281 + 10.
                if (Mathf.Abs(d.heights[jj[q] * n + ii[q]] - d.heights[jj[k] * n + ii[k]]) < 2f) continue;
                int ei = Mathf.Min(ii[q], ii[k]), ej = Mathf.Min(jj[q], jj[k]);
                if ((d.cliffCells[ej * n + ei] & (di == 1 ? 1 : 2)) == 0) return false;
                seen++;
            }
            return seen > 0;
        }
        /// <summary>
        /// True when none of the up to 9 grid points around (i, j), itself included, is more than 2
        /// m higher. Points outside the grid are skipped.
        /// </summary>
        static bool RimVertex(WorldData d, int i, int j) {
            int n = 281;
            float h = d.heights[j * n + i];
            for (int dj = -1; dj <= 1; dj++) for (int di = -1; di <= 1; di++) {
                int u = i + di, v = j + dj;
                if (u < 0 || v < 0 || u >= n || v >= n) continue;
                if (d.heights[v * n + u] > h + 2f) return false;
            }
            return true;
        }

        /// <summary>
        /// Grid point (i, j) sits at world (2i, height, 2j). For example, (140, 140) maps to (280,
        /// h, 280), the map centre used by the liquid and bound objects.
        /// </summary>
        static Vector3 P(WorldData d, int i, int j) => new Vector3(i * 2f, d.heights[j * 281 + i], j * 2f);

        /// <summary>
        /// Gives the triangle the average of its three colours. Every caller here passes one colour
        /// three times.
        /// </summary>
        static void Tri(List<Vector3> v, List<Color> c, List<int> t, Vector3 a, Vector3 b, Vector3 e,
                Color ca, Color cb, Color ce) {
            int k = v.Count;
            var col = (ca + cb + ce) / 3f;
            v.Add(a); v.Add(b); v.Add(e);
            c.Add(col); c.Add(col); c.Add(col);
            t.Add(k); t.Add(k + 1); t.Add(k + 2);
        }

        /// <summary>
        /// Builds raised plank decks over grid points marked deck = 1 with a height. Each plate is
        /// 2×2 m and centred on its grid point, and it has an underside 0.35 m below.
        /// </summary>
        static void BuildDecks(WorldData d, Transform parent) {
            int n = 281;
            // Высота каждого угла общая для соседних плит.
            bool Has(int i, int j) => i >= 0 && j >= 0 && i < n && j < n
                && d.deck[j * n + i] == 1 && !float.IsNaN(d.deckH[j * n + i]);
            // A shared plate corner touches up to four grid points. Its height is the mean of the
            // deck points among them, so neighbouring plates meet without steps. With none
            // present, the plate's own height is used.
            float Corner(int ci, int cj, float own) {
                float sm = 0; int cnt = 0;
                for (int dj = -1; dj <= 0; dj++) for (int di = -1; di <= 0; di++)
                    if (Has(ci + di, cj + dj)) { sm += d.deckH[(cj + dj) * n + ci + di]; cnt++; }
                return cnt > 0 ? sm / cnt : own;
            }
            var verts = new List<Vector3>(); var cols = new List<Color>(); var tris = new List<int>();
            var ck = new Color(0.45f, 0.32f, 0.2f);
            for (int j = 0; j < n - 1; j++) for (int i = 0; i < n - 1; i++) {
                int p = j * n + i;
                if (d.deck[p] != 1) continue;
                float lz = d.deckH[p];
                // Decks with no height, or no more than 0.25 above the ground, are skipped so they
                // do not sink into the terrain.
                if (float.IsNaN(lz) || lz <= d.heights[p] + 0.25f) continue;
                float x0 = i * 2f - 1f, z0 = j * 2f - 1f; float x1 = x0 + 2f, z1 = z0 + 2f;
                // Plank colour alternates in a checker pattern, with every other plate 10% darker.
                var col = (i + j) % 2 == 0 ? ck : ck * 0.9f;   // доски
                float c00 = Corner(i, j, lz), c10 = Corner(i + 1, j, lz),
                      c01 = Corner(i, j + 1, lz), c11 = Corner(i + 1, j + 1, lz);
                // Top surface: two triangles over the four corner heights.
                Tri(verts, cols, tris, new Vector3(x0, c00, z0), new Vector3(x0, c01, z1), new Vector3(x1, c11, z1), col, col, col);
                Tri(verts, cols, tris, new Vector3(x0, c00, z0), new Vector3(x1, c11, z1), new Vector3(x1, c10, z0), col, col, col);
                // борт уходит под пол
                Tri(verts, cols, tris, new Vector3(x0, c00 - 0.35f, z0), new Vector3(x1, c11 - 0.35f, z1),
                    new Vector3(x0, c01 - 0.35f, z1), col * 0.6f, col * 0.6f, col * 0.6f);
                Tri(verts, cols, tris, new Vector3(x0, c00 - 0.35f, z0), new Vector3(x1, c10 - 0.35f, z0),
                    new Vector3(x1, c11 - 0.35f, z1), col * 0.6f, col * 0.6f, col * 0.6f);
            }
            if (verts.Count == 0) return;
            var msh = Palette.Build("dglDecks", verts, cols);
            var go = new GameObject("Decks");
            go.layer = LayerIndex.world.intVal;
            go.transform.SetParent(parent, false);
            // Worlds with a structure layout get only the deck collider and no visible mesh. Other
            // worlds get both.
            if (d.built == null) {
            go.AddComponent<MeshFilter>().sharedMesh = msh;
            go.AddComponent<MeshRenderer>().sharedMaterial = Palette.Material;
            }
            go.AddComponent<MeshCollider>().sharedMesh = msh;
        }

        // ───────────────────── жидкость и границы ─────────────────────

        static void BuildLiquid(WorldData d, Biome biome, Transform parent, float minY) {
            // Clouds are handed off whole: to Cavern.Abyss when a cavern is active, otherwise to
            // Liquids.Clouds. No plane, trigger or bounds are added for them here.
            if (!d.HasLiquid) return;
            float level = d.liquidLevel;
            if (d.liquid == "clouds") {
                if (Cavern.Active) Cavern.Abyss(d, parent);
                else Liquids.Clouds(d, parent);
                return;
            }
            // A Unity plane primitive is 10 units wide, so a scale of ext/10 makes it ext wide,
            // centred on the map middle at (280, 280). ext is capped at 1600. Its collider is
            // removed so the surface does not block movement.
            var mat = d.liquid == "lava" ? null : Water(biome);
            var go = GameObject.CreatePrimitive(PrimitiveType.Plane);
            UnityEngine.Object.Destroy(go.GetComponent<Collider>());
            go.name = "Liquid " + d.liquid;
            go.transform.SetParent(parent, false);
            go.transform.position = new Vector3(280f, level, 280f);
            float ext = Mathf.Min(d.liquidExtent, 1600f);
            go.transform.localScale = new Vector3(ext / 10f, 1f, ext / 10f);

            if (d.liquid == "lava") {
                // Lava uses its own copy of the lava material, tiled once per 160 units. LavaFlow
                // gets that same copy.
                var lm = new Material(Liquids.Lava());
                lm.SetTextureScale("_MainTex", new Vector2(ext / 160f, ext / 160f));
                go.GetComponent<MeshRenderer>().sharedMaterial = lm;
                go.AddComponent<LavaFlow>().mat = lm;
                var glow = new GameObject("Lava Light");
                glow.transform.SetParent(parent, false);
                // Pitching −90° on X turns the directional light's forward axis straight up, so
                // the orange light shines upward from below.
                glow.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
                var pl = glow.AddComponent<Light>();
                pl.type = LightType.Directional;
                pl.color = new Color(1f, 0.45f, 0.15f);
                pl.intensity = 0.35f;
                pl.shadows = LightShadows.None;
            } else if (mat) {
                go.GetComponent<MeshRenderer>().sharedMaterial = mat;
                // The flat water plane sits 0.03 below the level so the depth mesh built at the
                // exact level draws over it.
                go.transform.position += Vector3.down * 0.03f;
                Safe("WaterDepth", () => WaterDepth(d, biome, parent, level));
            }

            // The water trigger is 50 tall and centred 25 below the level, so its top sits exactly
            // at the surface.
            if (d.liquid == "water") {
                var wz = new GameObject("WaterController"); wz.layer = LayerIndex.water.intVal;
                wz.transform.SetParent(parent, false);
                wz.transform.position = new Vector3(280f, level - 25f, 280f);
                var box = wz.AddComponent<BoxCollider>(); box.isTrigger = true;
                box.size = new Vector3(ext, 50f, ext);
                var wsd = Load<SurfaceDef>("RoR2/Base/Common/sdWater.asset");
                if (wsd) wz.AddComponent<SurfaceDefProvider>().surfaceDef = wsd;
            } else if (d.liquid == "lava") {
                var lava = new GameObject("LavaDamage");
                lava.transform.SetParent(parent, false);
                // The lava trigger is 10 tall and centred 4.5 below the level, so it reaches from
                // 9.5 below to 0.5 above the surface.
                lava.transform.position = new Vector3(280f, level - 4.5f, 280f);
                var box = lava.AddComponent<BoxCollider>(); box.isTrigger = true;
                box.size = new Vector3(ext, 10f, ext);
                lava.AddComponent<LavaZone>();
            }
        }

        public static Material WaterFor(Biome b) => Water(b);
        /// <summary>
        /// Default shallow and deep water tones; biome index 3 gets its own darker green pair
        /// instead.
        /// </summary>
        static void WaterColors(Biome b, out Color shallow, out Color deep) {
            shallow = new Color(0.38f, 0.68f, 0.66f);
            deep = new Color(0.1f, 0.27f, 0.4f);
            if (b != null && b.index == 3) { shallow = new Color(0.32f, 0.42f, 0.24f); deep = new Color(0.1f, 0.17f, 0.11f); }
        }

        /// <summary>
        /// Lays a 1 m grid of quads over 560×560 at the water level and colours each triangle by
        /// the water depth under it. Cells whose four corners are all at or above the level are
        /// left out.
        /// </summary>
        static void WaterDepth(WorldData d, Biome b, Transform parent, float level) {
            WaterColors(b, out var shallow, out var deep);
            var far = Color.Lerp(shallow, deep, 0.8f) * 0.9f;
            var foam = new Color(0.94f, 0.96f, 0.93f);
            var verts = new System.Collections.Generic.List<Vector3>();
            var cols = new System.Collections.Generic.List<Color>();
            int step = Mathf.RoundToInt(560f / 1f);
            const float edgeFade = 24f;
            // Depth colour moves from shallow to far as the square root of depth/5, so at a depth
            // of 1.25 it is half way. Foam fades out by a depth between 0.14 and 0.455, depending
            // on Perlin noise.
            Color ColorAt(float depth, float cx, float cz) {
                var a = Mathf.Sqrt(Mathf.Clamp01(depth / 5f));
                var c = Color.Lerp(shallow, far, a);
                float perlin = Mathf.PerlinNoise(cx * 0.13f + 7f, cz * 0.13f + 3f);
                float f = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(depth / (0.35f * (0.4f + 0.9f * perlin))));
                return Color.Lerp(c, foam, f * 0.7f);
            }
            // Within 24 m of the map edge, the colour blends back to far. At 12 m from the edge it
            // is half way.
            Color Final(float depth, float cx, float cz) {
                var col = ColorAt(depth, cx, cz);
                var edge = Mathf.Min(Mathf.Min(cx, step - cx), Mathf.Min(cz, step - cz));
                return Color.Lerp(far, col, Mathf.Clamp01(edge / edgeFade));
            }
            for (int j = 0; j < step; j++) for (int i = 0; i < step; i++) {
                float x = i, z = j, x1 = i + 1f, z1 = j + 1f;
                float h00 = d.HeightAt(x, z), h10 = d.HeightAt(x1, z), h01 = d.HeightAt(x, z1), h11 = d.HeightAt(x1, z1);
                if (Mathf.Min(Mathf.Min(h00, h10), Mathf.Min(h01, h11)) >= level) continue;
                var p00 = new Vector3(x, level, z); var p10 = new Vector3(x1, level, z);
                var p01 = new Vector3(x, level, z1); var p11 = new Vector3(x1, level, z1);
                // Depth is the level minus the mean of the triangle's three corner heights. The
                // sample point is offset toward the triangle's centre for the noise and edge
                // lookup.
                var e = Final(level - (h00 + h01 + h11) / 3f, i + 0.3f, j + 0.7f);
                verts.Add(p00); verts.Add(p01); verts.Add(p11);
                cols.Add(e); cols.Add(e); cols.Add(e);
                e = Final(level - (h00 + h11 + h10) / 3f, i + 0.7f, j + 0.3f);
                verts.Add(p00); verts.Add(p11); verts.Add(p10);
                cols.Add(e); cols.Add(e); cols.Add(e);
            }
            if (verts.Count == 0) return;
            var mesh = Palette.Build("dglWaterDepth", verts, cols);
            var waterGo = new GameObject("Water Depth");
            waterGo.transform.SetParent(parent, false);
            waterGo.AddComponent<MeshFilter>().sharedMesh = mesh;
            // The material is a copy of the water material with the palette texture set and the
            // tint set to white.
            var mat = new Material(Water(b)) { name = "matDGLWaterDepth" };
            mat.SetTexture("_MainTex", Palette.Texture);
            mat.SetColor("_Color", Color.white);
            var wmr = waterGo.AddComponent<MeshRenderer>(); wmr.sharedMaterial = mat;
            wmr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Glints are added to every water world except the "Болота" title.
            if (d.title != "Болота") WaterFx.Glints(waterGo.transform, mesh, level);
        }

        /// <summary>
        /// The tint here uses the same formula as far in WaterDepth, so the plane matches the depth
        /// mesh where it fades out at the edges.
        /// </summary>
        static Material Water(Biome b) {
            WaterColors(b, out var shallow, out var deep);
            var m = new Material(Palette.Material) { name = "matDGLWater" };
            m.SetTexture("_MainTex", null);
            m.SetColor("_Color", Color.Lerp(shallow, deep, 0.8f) * 0.9f);
            m.SetFloat("_Smoothness", 0.45f);
            m.SetFloat("_SpecularStrength", 0.35f);
            m.SetFloat("_SpecularExponent", 40f);
            m.SetFloat("_RampInfo", 0f);
            return m;
        }

        /// <summary>
        /// Builds the out-of-bounds zones: a box that counts leaving it, trigger boxes below deep
        /// liquid or void, and four solid edge walls that only collide with character hulls.
        /// </summary>
        static void BuildBounds(WorldData d, Transform parent, float minY, float maxY) {
            var oob = new GameObject("OOB Zone") { layer = LayerIndex.collideWithCharacterHullOnly.intVal };
            oob.transform.SetParent(parent, false);
            // Under void or clouds, the floor of the box is taken from the liquid level but kept
            // at −15 or above.
            float surface = d.HasLiquid ? Mathf.Min(minY, d.liquidLevel) : minY;
            if (d.voidBelow || d.liquid == "clouds") surface = Mathf.Max(d.liquidLevel + 2f, -15f);
            if (Cavern.Active) surface = -48f;
            // Example: surface −5 and maxY 60 give a box from −20 to 360, centred at 170 and 380
            // tall.
            float top = maxY + 300f;
            oob.transform.position = new Vector3(280f, (surface - 15f + top) / 2f, 280f);
            var bc = oob.AddComponent<BoxCollider>(); bc.isTrigger = true;
            bc.size = new Vector3(680f, top - (surface - 15f), 680f);
            var z = oob.AddComponent<MapZone>();
            z.zoneType = MapZone.ZoneType.OutOfBounds;
            // TriggerExit means leaving this box counts as out of bounds.
            z.triggerType = MapZone.TriggerType.TriggerExit;

            if (d.liquid == "water" || d.liquid == "lava") {
                var deep = new GameObject("OOB Deep") { layer = LayerIndex.collideWithCharacterHullOnly.intVal };
                deep.transform.SetParent(parent, false);
                // Entering anything deeper than 2.5 below the surface of water or lava counts as
                // out of bounds. The zone reaches 40 below the lower of the terrain minimum and
                // the liquid level.
                float dTop = d.liquidLevel - 2.5f;
                float dBot = Mathf.Min(minY, d.liquidLevel) - 40f;
                deep.transform.position = new Vector3(280f, (dTop + dBot) / 2f, 280f);
                var dbc = deep.AddComponent<BoxCollider>(); dbc.isTrigger = true;
                dbc.size = new Vector3(760f, dTop - dBot, 760f);
                var dz = deep.AddComponent<MapZone>();
                dz.zoneType = MapZone.ZoneType.OutOfBounds;
                dz.triggerType = MapZone.TriggerType.TriggerEnter;
            }
            if (d.voidBelow || d.liquid == "clouds") {
                var fall = new GameObject("OOB Fall") { layer = LayerIndex.collideWithCharacterHullOnly.intVal };
                fall.transform.SetParent(parent, false);
                // The fall zone starts at −8, matching the safe-point cut-off used for the node
                // graph, and reaches 60 below the box floor.
                float fTop = Cavern.Active ? -50f : -8f, fBot = surface - 60f;
                fall.transform.position = new Vector3(280f, (fTop + fBot) / 2f, 280f);
                var fb = fall.AddComponent<BoxCollider>(); fb.isTrigger = true;
                fb.size = new Vector3(760f, fTop - fBot, 760f);
                var fz = fall.AddComponent<MapZone>();
                fz.zoneType = MapZone.ZoneType.OutOfBounds;
                fz.triggerType = MapZone.TriggerType.TriggerEnter;
            }

            // The walls rise from surface up to maxY + 200.
            float oh = maxY - surface + 200f;
            for (int i = 0; i < 4; i++) {
                var wall = new GameObject("Edge Wall " + i) { layer = LayerIndex.collideWithCharacterHullOnly.intVal };
                wall.transform.SetParent(parent, false);
                var bcw = wall.AddComponent<BoxCollider>();
                // Walls 0 and 1 lie along X at z = −6 and 566, and walls 2 and 3 lie along Z at x
                // = −6 and 566. Each is 580 long and 2 thick, just outside the 0–560 map.
                float near = 280f, far = (i % 2 == 0 ? -1 : 1) * 286f;
                bool alongX = i < 2;
                wall.transform.position = new Vector3(alongX ? near : near + far, surface + oh / 2f, alongX ? near + far : near);
                bcw.size = alongX ? new Vector3(580f, oh, 2f) : new Vector3(2f, oh, 580f);
            }
        }

        /// <summary>
        /// Wall triangles that Face collects for the current terrain chunk. BuildTerrain consumes
        /// and clears them once per chunk.
        /// </summary>
        static readonly List<Vector3> hiddenWall = new List<Vector3>();
        /// <summary>
        /// RealCliffFaces picks how Face treats hidden cliff faces; HiddenWallOn lets BuildTerrain
        /// drop the collected wall triangles.
        /// </summary>
        public static bool RealCliffFaces = true;
        public static bool HiddenWallOn = true;
        /// <summary>
        /// Centres of cliff faces and rim ledges found while the terrain is built. It is cleared at
        /// the start of each BuildTerrain.
        /// </summary>
        public static readonly List<Vector3> HiddenSpots = new List<Vector3>();

        /// <summary>
        /// Post-processing asset paths indexed by biome.index, with seven entries.
        /// </summary>
        static readonly string[] PP = {
            "RoR2/Base/title/PostProcessing/ppSceneGolemplains.asset",
            "RoR2/Base/title/PostProcessing/ppSceneGolemplains.asset",
            "RoR2/Base/title/PostProcessing/ppSceneGoolake.asset",
            "RoR2/Base/title/PostProcessing/ppSceneFoggyswamp.asset",
            "RoR2/DLC1/snowyforest/ppSceneSnowyForest.asset",
            "RoR2/Base/title/PostProcessing/ppSceneDampcaveHot.asset",
            "RoR2/Base/title/PostProcessing/ppSceneSkyMeadow.asset",
        };

        /// <summary>
        /// Monster and interactable pool paths keyed by the biome's vanilla scene name. A name
        /// missing from the table makes the dictionary indexer throw in BuildDirectors.
        /// </summary>
        static readonly Dictionary<string, (string, string)> Pools = new Dictionary<string, (string, string)> {
            { "golemplains", ("RoR2/Base/golemplains/dpGolemplainsMonsters.asset", "RoR2/Base/golemplains/dpGolemplainsInteractables.asset") },
            { "rootjungle", ("RoR2/Base/rootjungle/dpRootJungleMonsters.asset", "RoR2/Base/rootjungle/dpRootJungleInteractables.asset") },
            { "goolake", ("RoR2/Base/goolake/dpGooLakeMonsters.asset", "RoR2/Base/goolake/dpGooLakeInteractables.asset") },
            { "foggyswamp", ("RoR2/Base/foggyswamp/dpFoggySwampMonsters.asset", "RoR2/Base/foggyswamp/dpFoggySwampInteractables.asset") },
            { "frozenwall", ("RoR2/Base/frozenwall/dpFrozenWallMonsters.asset", "RoR2/Base/frozenwall/dpFrozenWallInteractables.asset") },
            { "dampcavesimple", ("RoR2/Base/dampcave/dpDampCaveMonsters.asset", "RoR2/Base/dampcave/dpDampCaveInteractables.asset") },
            { "skymeadow", ("RoR2/Base/skymeadow/dpSkyMeadowMonsters.asset", "RoR2/Base/skymeadow/dpSkyMeadowInteractables.asset") },
        };

        /// <summary>
        /// Interactable credits per cleared-stage count. LootBudget clamps the count into this
        /// table.
        /// </summary>
        static readonly int[] Budget = { 220, 220, 280, 280, 400, 400, 520 };

        // ───────────────────── директоры ─────────────────────

        static GameObject BuildDirectors(Biome b, WorldData d, NodeGraphBuilder.Result graphs) {
            // Builds the scene objects the game's directors need. SceneInfo gets the new node
            // graphs, and the director object stays inactive when it is returned.
            var gm = new GameObject("GameManager");
            gm.AddComponent<GlobalEventManager>();

            // The object is kept inactive while its components are filled in, then switched on
            // once they are set.
            var si = new GameObject("SceneInfo"); si.SetActive(false);
            var sinfo = si.AddComponent<SceneInfo>();
            sinfo.groundNodesAsset = graphs.ground;
            sinfo.airNodesAsset = graphs.air;

            var csi = si.AddComponent<ClassicStageInfo>();
            var pools = Pools[b.vanilla];
            csi.monsterDccsPool = Load<DccsPool>(pools.Item1);
            csi.interactableDccsPool = Load<DccsPool>(pools.Item2);
            int st = Run.instance ? Run.instance.stageClearCount : 0;
            // Example, stage 3: 280 credits, or 420 in a normal run after ×1.5. Monster credits
            // are 100 + 20·min(3, 6) = 160, or 400 in a shaft after ×2.5.
            csi.sceneDirectorInteractibleCredits = LootBudget(st);
            if (VanillaRuns.InNormalRun) csi.sceneDirectorInteractibleCredits = Mathf.RoundToInt(csi.sceneDirectorInteractibleCredits * 1.5f);
            csi.sceneDirectorMonsterCredits = 100 + 20 * Mathf.Min(st, 6);
            if (Shaft.Handles(b)) csi.sceneDirectorMonsterCredits = Mathf.RoundToInt(csi.sceneDirectorMonsterCredits * 2.5f);
            csi.bonusInteractibleCreditObjects = Array.Empty<ClassicStageInfo.BonusInteractibleCreditObject>();
            csi.possibleMonsterFamilies = Array.Empty<ClassicStageInfo.MonsterFamily>();
            if (ExpansionWaiver.permittedStages == null) ExpansionWaiver.Init();
            si.SetActive(true);   // запечёт SceneInfo.instance с нашими графами

            // The director object is also built inactive, and it is returned without being
            // switched on.
            var di = new GameObject("Director"); di.SetActive(false);
            di.AddComponent<DirectorCore>();
            var sceneDirector = di.AddComponent<SceneDirector>();
            sceneDirector.teleporterSpawnCard = Load<InteractableSpawnCard>("RoR2/Base/Teleporters/iscTeleporter.asset");
            sceneDirector.usePlacedSpawnPoints = true;
            sceneDirector.expRewardCoefficient = 0.0667f;
            sceneDirector.eliteBias = 2f;
            sceneDirector.spawnDistanceMultiplier = 6f;
            sceneDirector.lumerianEgg = new DirectorCard {
                spawnCard = Load<InteractableSpawnCard>("RoR2/DLC4/LemurianEgg/iscLemurianEgg.asset"),
                selectionWeight = 0,
            };

            // Two combat directors: one rerolls every 4.5–9 s and one every 22.5–30 s.
            AddCombat(di, 4.5f, 9f); AddCombat(di, 22.5f, 30f);
            return di;
        }

        /// <summary>
        /// Example: stage −1 and stage 0 both give 220, and stage 10 clamps to the last entry, 520.
        /// </summary>
        public static int LootBudget(int stage) {
            return Budget[Mathf.Clamp(stage, 0, Budget.Length - 1)];
        }

        /// <summary>
        /// Adds a monster-team combat director with the given reroll interval and fixed rewards,
        /// credits and spawn limits. The event objects are created empty.
        /// </summary>
        static void AddCombat(GameObject dir, float rerollMin, float rerollMax) {
            var c = dir.AddComponent<CombatDirector>();
            c.expRewardCoefficient = 0.2f;
            c.goldRewardCoefficient = 1f;
            c.minSeriesSpawnInterval = 0.1f; c.maxSeriesSpawnInterval = 1f;
            c.minRerollSpawnInterval = rerollMin; c.maxRerollSpawnInterval = rerollMax;
            c.moneyWaveIntervals = new[] { new RangeFloat { min = 1f, max = 1f } };
            c.teamIndex = TeamIndex.Monster; c.creditMultiplier = 0.75f;
            c.spawnDistanceMultiplier = 1f; c.maxSpawnDistance = float.PositiveInfinity; c.minSpawnRange = 0f;
            c.targetPlayers = true; c.skipSpawnIfTooCheap = true;
            c.maxConsecutiveCheapSkips = int.MaxValue; c.resetMonsterCardIfFailed = true;
            c.maximumNumberToSpawnBeforeSkipping = 6; c.maximumNumberOfSpawnsPerWaveOverride = -1;
            c.eliteBias = 1f; c.fallBackToStageMonsterCards = true;
            c.onSpawnedServer = new CombatDirector.OnSpawnedServer();
            c.onSpawnedWithDirectorServer = new CombatDirector.OnSpawnedWithDirectorServer();
        }

        // ───────────────────── вспомогательное ─────────────────────

        static void ShallowWater(WorldData d) {
            // Only water worlds change. The floor limit is 1.6 below the level, dropping 0.3 per
            // metre past 222 from the centre and 1.2 per metre inside the last 35 m of the edge.
            if (d.liquid != "water") return;
            int moved = 0;
            for (int j = 0; j < 281; j++) for (int i = 0; i < 281; i++) {
                float cx = i * 2f, cz = j * 2f;
                float e = Mathf.Min(Mathf.Min(cx, cz), Mathf.Min(560f - cx, 560f - cz));
                float g = Vector2.Distance(new Vector2(cx, cz), new Vector2(280f, 280f));
                // Example: at (10, 280), e = 10 and g = 270, so the floor is level − 1.6 − 14.4 −
                // 30 = level − 46. Only heights below that limit are raised.
                float floor = d.liquidLevel - 1.6f - Mathf.Max(0f, g - 210f - 12f) * 0.3f - Mathf.Max(0f, 35f - e) * 1.2f;
                int k = j * 281 + i;
                if (d.heights[k] < floor) { d.heights[k] = floor; moved++; }
            }
            if (moved > 0) Plugin.Log.LogInfo($"[DGL] вода: дно поднято в {moved} точках (не глубже 1,6 м)");
        }

        /// <summary>
        /// Blends every grid colour 75% toward a warm-tinted grey at 0.78 brightness, using
        /// 0.30/0.59/0.11 luminance weights, and pulls the ground colour toward a dark brown-grey.
        /// </summary>
        static void VolcanoTone(WorldData d) {
            for (int i = 0; i < d.colors.Length; i++) {
                var c = d.colors[i];
                float g = c.r * 0.30f + c.g * 0.59f + c.b * 0.11f;
                var mono = new Color(g * 0.95f, g * 0.82f, g * 0.74f, c.a) * 0.78f;
                d.colors[i] = Color.Lerp(c, mono, 0.75f);
            }
            d.groundColor = Color.Lerp(d.groundColor, new Color(0.3f, 0.26f, 0.24f), 0.6f);
        }

        /// <summary>
        /// Places four spawn points 3 m from the start at 0°, 90°, 180° and 270°. Each sits 0.5
        /// above the physics ground and faces the most open direction.
        /// </summary>
        static void BuildSpawnPoints(WorldData d) {
            var go = new GameObject("Spawn Points");
            // рельеф и постройки, стоявшие у метки, могли встать внутрь стены
            var sp = FreeSpawn(d);
            if ((sp - d.spawn).sqrMagnitude > 0.01f)
                Plugin.Log.LogInfo($"[DGL] старт сдвинут с {d.spawn} на {sp}: там постройка или тесно");
            d.spawn = sp;
            for (int i = 0; i < 4; i++) {
                float ang = i * Mathf.PI / 2f;
                var xz = d.spawn + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * 3f;
                float y = GroundY(xz.x, xz.y, d);
                var spawnGo = new GameObject("SpawnPoint " + i);
                spawnGo.transform.SetParent(go.transform, false);
                spawnGo.transform.position = new Vector3(xz.x, y + 0.5f, xz.y);
                spawnGo.transform.rotation = Quaternion.LookRotation(OpenView(spawnGo.transform.position, d));
                spawnGo.AddComponent<SpawnPoint>();
            }
        }

        /// <summary>
        /// Tests 24 horizontal directions 15° apart from 2.5 m above the point. The score is open
        /// distance capped at 25 plus 8 times the alignment with the altar direction. Example:
        /// facing the altar but blocked at 20 scores 28, while fully open and facing away scores
        /// 17.
        /// </summary>
        static Vector3 OpenView(Vector3 at, WorldData d) {
            var pref = (d.altar - d.spawn).normalized;
            var eye = at + Vector3.up * 2.5f;
            Vector3 sight = new Vector3(pref.x, 0f, pref.y);
            float best2 = float.MinValue;
            for (int k = 0; k < 24; k++) {
                float ang = k * Mathf.PI * 2f / 24f;
                var dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                float hit = Physics.Raycast(eye, dir, out var h, 40f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                            ? h.distance : 40f;
                float sEye = Mathf.Min(hit, 25f) + 8f * Vector2.Dot(new Vector2(dir.x, dir.z), pref);
                if (sEye > best2) { best2 = sEye; sight = dir; }
            }
            return sight;
        }

        /// <summary>
        /// Casts from y = 500 down 1200 m, so to y = −700, against world geometry. With no hit it
        /// falls back to the grid height.
        /// </summary>
        public static float GroundY(float x, float z, WorldData d) {
            if (Physics.Raycast(new Vector3(x, 500f, z), Vector3.down, out var hit, 1200f,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                return hit.point.y;
            return d.HeightAt(x, z);
        }

        /// <summary>
        /// Searches rings every 3 m out to 45 m. The centre is one sample and each ring has max(8,
        /// ⌊1.2r⌋) samples: 8 at 3 m, 36 at 30 m, 54 at 45 m. The first point that passes SpawnOk
        /// wins, and the old spawn is kept if none does.
        /// </summary>
        static Vector2 FreeSpawn(WorldData d) {
            for (float r = 0; r <= 45f; r += 3f) {
                int n = r < 1f ? 1 : Mathf.Max(8, (int)(r * 1.2f));
                for (int k = 0; k < n; k++) {
                    float ang = k * Mathf.PI * 2f / n;
                    var p = d.spawn + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * r;
                    if (SpawnOk(p, d)) return p;
                }
            }
            Plugin.Log.LogWarning("[DGL] старт: открытого места в 45 м не нашлось, оставлен прежний");
            return d.spawn;
        }

        /// <summary>
        /// Rejects a point that is within 0.3 of the liquid level, or whose four points 3 m away
        /// differ from the grid height by over 1.2. It also rejects a point with world geometry
        /// overhead or in a 4.5 m sphere around head height.
        /// </summary>
        static bool SpawnOk(Vector2 p, WorldData d) {
            float y = d.HeightAt(p.x, p.y);
            if (d.liquid != "none" && y < d.liquidLevel + 0.3f) return false;          // с водой, лавой или облаками
            for (int k = 0; k < 4; k++) {
                float ang = k * Mathf.PI / 2f;
                // The neighbours are measured by raycast, so structures and decks count, while the
                // centre uses the grid height.
                float yk = GroundY(p.x + Mathf.Cos(ang) * 3f, p.y + Mathf.Sin(ang) * 3f, d);
                if (Mathf.Abs(yk - y) > 1.2f) return false;
            }
            var origin = new Vector3(p.x, y + 80f, p.y);
            // The 2.2 m sphere sweeps from 80 above down to 3.5 above the ground, so any roof or
            // overhang above that height rejects the point.
            if (Physics.SphereCast(origin, 2.2f, Vector3.down, out _, 76.5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return false;
            var box = new Vector3(p.x, y + 6f, p.y);
            if (Physics.CheckSphere(box, 4.5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return false;
            return true;
        }
    }
}
