/*
 * After the server populates a scene whose name starts with "dgl_", this places secret rewards on
 * the generated stage. Spawn scans the ground node graph and sorts usable nodes into three lists:
 * sheltered spots, raised spots and spots near the map rim. It then places a legendary chest,
 * possibly a large chest or lunar pod, large chests on the high spots recorded by Shrooms, and
 * Newt altars. Every random choice draws from one generator seeded from the run seed, so changing
 * the order of draws changes every later placement.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using RoR2;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace DeadGodLocations
{
    /// <summary>Секретные награды на уровне: легендарный сундук (на 4-й стадии или на каждой, если включено),
    /// случайная — большой сундук или лунная капсула, большие сундуки на высоких площадках
    /// и 1–2 алтаря Ньюта.</summary>
    public static class Secrets
    {
        /// <summary>
        /// Compared against stageClearCount, so a value of 3 means the fourth stage, after three
        /// stages have been cleared.
        /// </summary>
        public const int LegendaryStage = 3;

        /// <summary>
        /// When true, the legendary chest is placed on every generated stage and LegendaryStage no
        /// longer matters.
        /// </summary>
        public static bool LegendaryEveryStage = true;

        public static void Init()
        {
            // The handler runs on the server after scene population. Any exception is caught and
            // logged so the rest of the scene still loads.
            SceneDirector.onPostPopulateSceneServer += sd =>
            {
                try
                {
                    var d = StageBuilder.Current;
                    // Only scenes named with the "dgl_" prefix and that have current StageBuilder
                    // data get secrets.
                    if (d != null && SceneInfo.instance != null && SceneCatalog.mostRecentSceneDef != null &&
                        SceneCatalog.mostRecentSceneDef.cachedName.StartsWith("dgl_"))
                        Spawn(d);
                }
                catch (Exception e) { Plugin.Log.LogError("[DGL] секреты: " + e); }
            };
        }

        private static void Spawn(WorldData d)
        {
            // Spawning needs server authority and the director, so clients and scenes without a
            // director do nothing.
            if (!NetworkServer.active || DirectorCore.instance == null) return;
            var graph = SceneInfo.instance.groundNodes;
            if (graph == null) return;
            var nodes = graph.nodes;
            // The seed is runSeed * 31 + 17. For example, runSeed 2 gives 79.
            var rng = new Xoroshiro128Plus((ulong)d.runSeed * 31UL + 17UL);
            bool haveAltar = TeleporterInteraction.instance != null;
            // Without a teleporter, the 2D altar point from the world data is used, with its y
            // mapped to world z. Only x and z are read later.
            Vector3 altarPos = haveAltar ? TeleporterInteraction.instance.transform.position
                                         : new Vector3(d.altar.x, 0, d.altar.y);
            Vector2 spawnXZ = new Vector2(d.spawn.x, d.spawn.y);

            // --- кандидаты: возвышения, укрытия под потолком и места у края карты
            var high2 = new List<(Vector3 pos, float rise, bool sheltered)>();
            var low = new List<(Vector3 pos, float rise, bool sheltered)>();
            var edge = new List<(Vector3 pos, float rise, bool sheltered)>();
            for (int i = 0; i < nodes.Length; i++)
            {
                // узлы, где сундуки запрещены, пропускаем
                if ((nodes[i].flags & NodeFlags.NoChestSpawn) != 0) continue;
                // без потолка, но големам тесно — тоже пропускаем
                if ((nodes[i].forbiddenHulls & HullMask.Golem) != 0 &&
                    (nodes[i].flags & NodeFlags.NoCeiling) != 0) continue;
                Vector3 p = nodes[i].position;
                var xz = new Vector2(p.x, p.z);
                // A node is rejected if it lies within 110 units of the spawn or 60 of the altar,
                // measured horizontally, or within a site's radius plus 12.
                if (Vector2.Distance(xz, spawnXZ) < 110f) continue;
                if (Vector2.Distance(xz, new Vector2(altarPos.x, altarPos.z)) < 60f) continue;
                bool inSite = false;
                foreach (var s in d.sites)
                    if (Vector2.Distance(xz, s.pos) < s.radius + 12) { inSite = true; break; }
                if (inSite) continue;
                // в теле валуна/холма кэш не поставишь — только на свободный грунт
                if (!Physics.Raycast(p + Vector3.up * 1.5f, Vector3.down, out var hit, 4f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    || hit.normal.y < 0.96f) continue;
                // точка под потолком — укрытие
                bool partOfTerrain = IsTerrain(hit.collider);
                // Any world geometry within 9 units above the point counts as a ceiling. Such a
                // spot is sheltered whether or not it is terrain, and gets a score of 20 to 26
                // that only orders the sheltered spots among themselves.
                if (Physics.Raycast(p + Vector3.up * 1.5f, Vector3.up, 9f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    high2.Add((p, 20f + rng.RangeFloat(0, 6), true));
                    continue;
                }
                // возвышения ищем только на ландшафте; места у края карты — отдельный запас
                if (!partOfTerrain) continue;
                // The map is taken to span 0 to 560 on x and z. For example, a node at x=20, z=300
                // is 20 units from the rim, so it joins edge with a score of 15 plus a random 0 to
                // 10.
                float toRim = Mathf.Min(Mathf.Min(p.x, 560f - p.x), Mathf.Min(p.z, 560f - p.z));
                if (toRim < 35f) edge.Add((p, 35f - toRim + rng.RangeFloat(0, 10), false));
                float nmax = float.MinValue, navg = 0;
                int n = 0;
                // This samples every second node within 30 units horizontally (900 is 30 squared),
                // not counting the node itself.
                for (int j = 0; j < nodes.Length; j += 2)
                {
                    Vector3 q = nodes[j].position;
                    float dx = q.x - p.x, dz = q.z - p.z;
                    if (dx * dx + dz * dz > 900f || j == i) continue;
                    navg += q.y; n++; nmax = Mathf.Max(nmax, q.y);
                }
                // The node must have at least 4 neighbours, and none of them may be more than 0.5
                // units higher, so it is a local peak.
                if (n < 4 || nmax > p.y + 0.5f) continue;
                float rise = p.y - navg / n;
                // For example, a node at y=20 whose neighbours average y=12 has a rise of 8. That
                // passes the 6-unit minimum, and the node is stored with a score of 8 to 11.
                if (rise < 6f) continue;
                low.Add((p, rise + rng.RangeFloat(0, 3), false));
            }

            // Sorting is descending, so Place tries the highest-scoring spots first.
            low.Sort((a, b) => b.rise.CompareTo(a.rise));
            high2.Sort((a, b) => b.rise.CompareTo(a.rise));

            // нет ни возвышений, ни укрытий — берём места у края карты
            if (low.Count == 0 && high2.Count == 0) low.AddRange(edge);
            if (low.Count == 0 && high2.Count == 0)
            { Plugin.Log.LogInfo("[DGL] секреты: не нашлось места"); return; }

            // When both lists have spots, raised spots are the main pool 60% of the time. The
            // other list falls back to the same list if its own list is empty.
            bool preferLow = low.Count > 0 && (high2.Count == 0 || rng.nextNormalizedFloat < 0.6f);
            var pool = preferLow ? low : high2;
            var other = preferLow ? (high2.Count > 0 ? high2 : low) : (low.Count > 0 ? low : high2);

            // --- легендарный: на 4-й стадии или на каждой, если включено
            int stage = Run.instance != null ? Run.instance.stageClearCount : 0;
            var log = new List<string>();
            Vector3? legendaryAt = null;
            if (LegendaryEveryStage || stage == LegendaryStage)
                legendaryAt = Place(pool, null, "RoR2/Base/GoldChest/iscGoldChest.asset", rng,
                    new Color(1f, 0.75f, 0.3f), log, "легендарный сундук");

            // --- случайная награда: большой сундук или лунная капсула — подальше от легендарного
            if (rng.nextNormalizedFloat < 0.5f)
            {
                string path = rng.nextNormalizedFloat < 0.6f
                    ? "RoR2/Base/Chest2/iscChest2.asset"
                    : "RoR2/Base/LunarChest/iscLunarChest.asset";
                Place(other, legendaryAt, path, rng, new Color(0.7f, 0.85f, 1f), log, path.Contains("Lunar") ? "лунная капсула" : "большой сундук");
            }
            Plugin.Log.LogInfo("[DGL] секреты: " + (log.Count > 0 ? string.Join("; ", log) : "нет"));

            // --- большие сундуки на высоких площадках (не больше четырёх)
            if (Shrooms.HighSpotsSeed == d.runSeed)
            {
                var spots = new List<Vector3>(Shrooms.HighSpots);
                // A Fisher–Yates shuffle is applied, then only the first four spots are kept.
                // Direct does no placement check, and its result is only logged.
                for (int i = spots.Count - 1; i > 0; i--)
                {
                    int j = rng.RangeInt(0, i + 1);
                    var tmp = spots[i]; spots[i] = spots[j]; spots[j] = tmp;
                }
                if (spots.Count > 4) spots.RemoveRange(4, spots.Count - 4);
                foreach (var h in spots)
                {
                    var big = Direct(h, "RoR2/Base/Chest2/iscChest2.asset", rng);
                    Plugin.Log.LogInfo($"[DGL] секреты: большой сундук на высокой площадке у ({h.x:0}, {h.y:0}, {h.z:0}) {(big != null ? "поставлен" : "НЕ поставлен")}");
                }
            }

            // --- 1–2 алтаря Ньюта: укрытия, края карты, возвышения — в случайном порядке
            edge.Sort((a, b) => b.rise.CompareTo(a.rise));
            // Sheltered, rim and raised spots are merged and then shuffled together, so any kind
            // can come first.
            var altarSpots = new List<(Vector3 pos, float lift, bool sheltered)>();
            altarSpots.AddRange(high2);
            altarSpots.AddRange(edge);
            altarSpots.AddRange(low);
            for (int i = altarSpots.Count - 1; i > 0; i--)
            {
                int j = rng.RangeInt(0, i + 1);
                var tmp = altarSpots[i]; altarSpots[i] = altarSpots[j]; altarSpots[j] = tmp;
            }
            // One or two altars are wanted, with equal odds.
            int want = rng.nextNormalizedFloat < 0.5f ? 2 : 1;
            int made = 0;
            var altarPlaced = new List<Vector3>();
            // Seeding the list with the legendary chest keeps altars 70 units from it as well as
            // from each other.
            if (legendaryAt != null) altarPlaced.Add(legendaryAt.Value);
            foreach (var spot in altarSpots)
            {
                if (made >= want) break;
                bool near = false;
                foreach (var q in altarPlaced) if (Vector3.Distance(q, spot.pos) < 70f) near = true;
                if (near) continue;
                // не удалось поставить — дальше не пробуем
                if (!NewtAltars.Place(spot.pos, rng.RangeFloat(0, 360f))) break;
                altarPlaced.Add(spot.pos);
                made++;
                Plugin.Log.LogInfo($"[DGL] алтарь Ньюта {(spot.sheltered ? "в укрытии" : "на открытом месте")} у ({spot.pos.x:0}, {spot.pos.y:0}, {spot.pos.z:0})");
            }
            Plugin.Log.LogInfo($"[DGL] алтарей Ньюта: {made} (укрытий {high2.Count}, у края {edge.Count}, вершин {low.Count})");
        }

        /// <summary>Ставит interactable из префаба карточки напрямую, без директора;
        /// цена в деньгах — с поправкой на сложность.</summary>
        private static GameObject Direct(Vector3 at, string path, Xoroshiro128Plus rng)
        {
            var card = Addressables.LoadAssetAsync<InteractableSpawnCard>(path).WaitForCompletion();
            if (card == null || card.prefab == null) return null;
            // The object is instantiated exactly at the given point with a random yaw, without
            // director placement.
            var go = UnityEngine.Object.Instantiate(card.prefab, at, Quaternion.Euler(0, rng.RangeFloat(0, 360), 0));
            var p = go.GetComponent<PurchaseInteraction>();
            // Only money costs are scaled by difficulty. Other cost types keep the prefab's value.
            if (p != null && p.costType == CostTypeIndex.Money)
                p.Networkcost = Run.instance.GetDifficultyScaledCost(p.cost);
            // Spawning on the network makes the object exist for clients as well. It returns null
            // only if the card or its prefab failed to load.
            NetworkServer.Spawn(go);
            return go;
        }

        /// <summary>
        /// This walks up from the collider through its parents and is true if any of them is named
        /// "Terrain". A null collider gives false.
        /// </summary>
        private static bool IsTerrain(Collider c)
        {
            for (var t = c ? c.transform : null; t != null; t = t.parent)
                if (t.name == "Terrain") return true;
            return false;
        }

        /// <summary>Ставит кэш на лучший из первых кандидатов (по возвышению).</summary>
        private static Vector3? Place(List<(Vector3 pos, float lift, bool sheltered)> cand, Vector3? avoid,
            string path, Xoroshiro128Plus rng, Color hint, List<string> log, string what)
        {
            // The card is loaded synchronously. If it is missing, nothing is tried and null is
            // returned.
            var card = Addressables.LoadAssetAsync<InteractableSpawnCard>(path).WaitForCompletion();
            if (card == null) return null;
            int tried = 0;
            foreach (var t in cand)
            {
                // Candidates skipped for being too close to avoid do not count toward the limit of
                // 12 attempts.
                if (avoid != null && Vector3.Distance(t.pos, avoid.Value) < 90f) continue;
                if (++tried > 12) break;
                // Approximate placement lets the director find a valid spot within 5 units of the
                // candidate, and the director rejects spots it cannot use.
                GameObject spawned = DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(card,
                    new DirectorPlacementRule {
                        placementMode = DirectorPlacementRule.PlacementMode.Approximate,
                        position = t.pos, minDistance = 0f, maxDistance = 5f
                    }, rng));
                if (spawned != null)
                {
                    spawned.transform.rotation = Quaternion.Euler(0, rng.RangeFloat(0, 360), 0);
                    var pi = spawned.GetComponent<PurchaseInteraction>();
                    if (pi != null && pi.costType == CostTypeIndex.Money)
                        pi.Networkcost = Run.instance.GetDifficultyScaledCost(pi.cost);
                    WorldTraits.Glow(spawned.transform, spawned.transform.position, 1.2f, hint, 2.5f, 0.6f);
                    log.Add($"{what} {(t.sheltered ? "в укрытии" : "на вершине")} у ({t.pos.x:0}, {t.pos.y:0}, {t.pos.z:0})");
                    // This returns where the object actually ended up, which may differ from the
                    // candidate. It returns null when every attempt fails.
                    return spawned.transform.position;
                }
            }
            return null;
        }
    }
}
