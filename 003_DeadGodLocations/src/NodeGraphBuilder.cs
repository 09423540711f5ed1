using System;
using System.Collections.Generic;
using RoR2;
using RoR2.Navigation;
using UnityEngine;

namespace DeadGodLocations
{
    /// <summary>
    /// The ground and air node graphs of a built world, for the game's monsters, interactables
    /// and teleporter. Ground nodes stand where rays down from above meet the colliders built so
    /// far (terrain, decks, bridges, buildings), on a grid of Step metres, one node for each
    /// floor over a cell.
    /// </summary>
    public static class NodeGraphBuilder
    {
        /// <summary>Keep small pockets of nodes too: launchers and lianas join the layout.</summary>
        public static bool TrustLayout;
        /// <summary>A ceiling higher than OpenAbove counts as open sky.</summary>
        public static bool HighCeilingIsOpen;
        /// <summary>No air lid above the world.</summary>
        public static bool SkipShell;
        /// <summary>Height of the spawn, when the ground under it is not the floor it stands on.</summary>
        public static float? SpawnY;
        /// <summary>Air nodes to use instead of the lattice.</summary>
        public static List<Vector3> AirOverride;
        /// <summary>Where on the map (x, z) the teleporter may stand; null for anywhere.</summary>
        public static Func<Vector2, bool> TeleporterFilter;

        public class Result
        {
            public NodeGraph ground, air;
            public int groundCount, groundLinks, teleporterOk, airCount, airLinks;
        }

        const float Step = 8f, AirStep = 32f, AirLink = 33f, OpenAbove = 40f;
        const float MaxJump = 10f, MaxDrop = 24f;
        const int MinPart = 12;
        const float GolemR = 1.8f, GolemH = 5f;

        struct Edge { public int to; public float jump; public int hulls; }

        /// <summary>
        /// Builds both graphs between minY and maxY. safe rejects ground in lava, void or deep
        /// water; a teleporter node keeps at least minSpacing from the spawn.
        /// </summary>
        public static Result Build(WorldData d, float minY, float maxY, Func<Vector3, bool> safe, float minSpacing)
        {
            int mask = LayerIndex.world.mask;
            var q = QueryTriggerInteraction.Ignore;
            int n = Mathf.FloorToInt(WorldData.Size / Step);
            var pos = new List<Vector3>(); var flags = new List<NodeFlags>(); var golemOff = new List<bool>();
            var cells = new List<int>[n * n];
            var spawn = new Vector3(d.spawn.x, SpawnY ?? StageBuilder.GroundY(d.spawn.x, d.spawn.y, d), d.spawn.y);
            float top = maxY + 60f;
            for (int j = 0; j < n; j++) for (int i = 0; i < n; i++)
            {
                float x = (i + 0.5f) * Step, z = (j + 0.5f) * Step, from = top, above = float.PositiveInfinity;
                bool highest = true;
                // Every floor over the cell, from the top down; one under another needs 2.5 m. The
                // floor above is the ceiling: none over the first, and a high one is open when allowed.
                while (from > minY && Physics.Raycast(new Vector3(x, from, z), Vector3.down, out var hit, from - minY, mask, q))
                {
                    var p = hit.point;
                    float ceiling = above - p.y;
                    above = p.y;
                    from = p.y - 2.5f;
                    if (hit.normal.y < 0.64f || !safe(p)) continue;
                    // A golem's capsule holds a human's, so the human one is tried only where a golem is stuck.
                    bool golem = Physics.CheckCapsule(p + Vector3.up * (GolemR + 0.6f), p + Vector3.up * (GolemH - GolemR), GolemR, mask, q);
                    if (golem && Physics.CheckCapsule(p + Vector3.up * 0.95f, p + Vector3.up * 1.8f, 0.45f, mask, q)) continue;
                    var f = NodeFlags.None;
                    if (float.IsInfinity(ceiling) || HighCeilingIsOpen && ceiling > OpenAbove) f |= NodeFlags.NoCeiling;
                    if (hit.normal.y < 0.9f) f |= NodeFlags.NoChestSpawn;
                    // The teleporter stands on the highest floor of its cell, never under another one.
                    if (highest && hit.normal.y >= 0.94f && !golem && (TeleporterFilter == null || TeleporterFilter(new Vector2(p.x, p.z)))
                        && Vector3.Distance(p, spawn) >= minSpacing) f |= NodeFlags.TeleporterOK;
                    (cells[j * n + i] ??= new List<int>()).Add(pos.Count);
                    pos.Add(p); flags.Add(f); golemOff.Add(golem);
                    highest = false;
                }
            }

            // Links to the neighbouring cells east, north and north-east (a grid of triangles), each
            // pair both ways: a walk where the rise is at most the run, else a jump up or a drop down.
            var edges = new List<Edge>[pos.Count];
            for (int k = 0; k < edges.Length; k++) edges[k] = new List<Edge>();
            for (int j = 0; j < n; j++) for (int i = 0; i < n; i++)
            {
                var here = cells[j * n + i];
                if (here == null) continue;
                foreach (var (di, dj) in new[] { (1, 0), (0, 1), (1, 1) })
                {
                    int i2 = i + di, j2 = j + dj;
                    if (i2 >= n || j2 >= n || cells[j2 * n + i2] == null) continue;
                    foreach (int a in here) foreach (int b in cells[j2 * n + i2]) Join(edges, pos, golemOff, a, b, mask, q);
                }
            }
            // A chain of mushroom steps throws each step up onto the cap before it.
            foreach (var s in UnityEngine.Object.FindObjectsOfType<ShroomInfo>())
            {
                if (!s.step) continue;
                int a = Nearest(pos, s.cap, s.r + 4f), b = Nearest(pos, s.target, s.targetR + 4f);
                if (a >= 0 && b >= 0 && a != b) edges[a].Add(new Edge { to = b, hulls = (int)HullMask.Human });
            }

            // Unless the layout is trusted, pockets of fewer than MinPart linked nodes (a rock top,
            // a roof) are dropped: nothing walks there.
            var group = new int[pos.Count];
            for (int k = 0; k < group.Length; k++) group[k] = k;
            int Find(int k) { while (group[k] != k) k = group[k] = group[group[k]]; return k; }
            for (int k = 0; k < edges.Length; k++) foreach (var e in edges[k]) group[Find(k)] = Find(e.to);
            var size = new int[pos.Count];
            for (int k = 0; k < size.Length; k++) size[Find(k)]++;
            var keep = new bool[pos.Count];
            for (int k = 0; k < keep.Length; k++) keep[k] = TrustLayout || size[Find(k)] >= MinPart;

            var r = new Result();
            r.ground = Graph("dglGroundNodes", pos, keep, edges, k => flags[k], k => golemOff[k] ? HullMask.Golem : HullMask.None, out r.groundCount, out r.groundLinks);
            for (int k = 0; k < pos.Count; k++) if (keep[k] && (flags[k] & NodeFlags.TeleporterOK) != 0) r.teleporterOk++;

            // Air: the given points, or a lattice over the ground up to above the top, with a lid
            // over the whole map unless the shell is skipped. A node needs 3 m of free air.
            var air = new List<Vector3>();
            if (AirOverride != null) air.AddRange(AirOverride);
            else
            {
                int m = Mathf.FloorToInt(WorldData.Size / AirStep);
                for (int j = 0; j < m; j++) for (int i = 0; i < m; i++)
                {
                    float x = (i + 0.5f) * AirStep, z = (j + 0.5f) * AirStep;
                    for (float y = Mathf.Max(StageBuilder.GroundY(x, z, d), minY) + 6f; y <= maxY + 20f; y += AirStep * 0.5f) Free(air, new Vector3(x, y, z), mask, q);
                    if (!SkipShell) Free(air, new Vector3(x, maxY + 36f, z), mask, q);
                }
            }
            var airEdges = new List<Edge>[air.Count];
            for (int k = 0; k < airEdges.Length; k++) airEdges[k] = new List<Edge>();
            var grid = new Dictionary<(int, int, int), List<int>>();
            (int, int, int) Cell(Vector3 p) => (Mathf.FloorToInt(p.x / AirLink), Mathf.FloorToInt(p.y / AirLink), Mathf.FloorToInt(p.z / AirLink));
            for (int k = 0; k < air.Count; k++) { var c = Cell(air[k]); if (!grid.TryGetValue(c, out var l)) grid[c] = l = new List<int>(); l.Add(k); }
            for (int a = 0; a < air.Count; a++)
            {
                var c = Cell(air[a]);
                for (int dx = -1; dx <= 1; dx++) for (int dy = -1; dy <= 1; dy++) for (int dz = -1; dz <= 1; dz++)
                {
                    if (!grid.TryGetValue((c.Item1 + dx, c.Item2 + dy, c.Item3 + dz), out var l)) continue;
                    foreach (int b in l)
                        if (b > a && Vector3.Distance(air[a], air[b]) <= AirLink && !Physics.Linecast(air[a], air[b], mask, q))
                        {
                            airEdges[a].Add(new Edge { to = b, hulls = (int)(HullMask.Human | HullMask.Golem) });
                            airEdges[b].Add(new Edge { to = a, hulls = (int)(HullMask.Human | HullMask.Golem) });
                        }
                }
            }
            var all = new bool[air.Count];
            for (int k = 0; k < all.Length; k++) all[k] = true;
            r.air = Graph("dglAirNodes", air, all, airEdges, k => NodeFlags.None, k => HullMask.None, out r.airCount, out r.airLinks);
            return r;
        }

        static void Free(List<Vector3> air, Vector3 p, int mask, QueryTriggerInteraction q)
        {
            if (!Physics.CheckSphere(p, 3f, mask, q)) air.Add(p);
        }

        // Links a and b both ways when the way between them is clear.
        static void Join(List<Edge>[] edges, List<Vector3> pos, List<bool> golemOff, int a, int b, int mask, QueryTriggerInteraction q)
        {
            Vector3 pa = pos[a], pb = pos[b];
            float rise = pb.y - pa.y, run = new Vector2(pb.x - pa.x, pb.z - pa.z).magnitude;
            if (Mathf.Abs(rise) > MaxDrop) return;
            // Across at the higher node's chest height, and up from the lower one when it is not a walk.
            float hy = Mathf.Max(pa.y, pb.y) + 1.2f;
            if (Physics.Linecast(new Vector3(pa.x, hy, pa.z), new Vector3(pb.x, hy, pb.z), mask, q)) return;
            var low = rise > 0f ? pa : pb;
            bool walk = Mathf.Abs(rise) <= run;
            if (!walk && Physics.Linecast(low + Vector3.up * 1.2f, new Vector3(low.x, hy, low.z), mask, q)) return;
            int hulls = (int)HullMask.Human | (golemOff[a] || golemOff[b] ? 0 : (int)HullMask.Golem);
            // The way up is a jump of the rise, if one is short enough; the way down a drop.
            float up = walk ? 0f : Mathf.Abs(rise);
            if (rise >= 0f || walk) { if (up <= MaxJump) edges[a].Add(new Edge { to = b, jump = rise > 0f ? up : 0f, hulls = hulls }); }
            else edges[a].Add(new Edge { to = b, hulls = hulls });
            if (rise <= 0f || walk) { if (up <= MaxJump) edges[b].Add(new Edge { to = a, jump = rise < 0f ? up : 0f, hulls = hulls }); }
            else edges[b].Add(new Edge { to = a, hulls = hulls });
        }

        static int Nearest(List<Vector3> pos, Vector3 p, float within)
        {
            int best = -1; float bd = within;
            for (int k = 0; k < pos.Count; k++) { float dd = Vector3.Distance(pos[k], p); if (dd <= bd) { best = k; bd = dd; } }
            return best;
        }

        // The kept nodes, each with its links in one run of the link array.
        static NodeGraph Graph(string name, List<Vector3> pos, bool[] keep, List<Edge>[] edges, Func<int, NodeFlags> flags,
            Func<int, HullMask> forbidden, out int count, out int linkCount)
        {
            var index = new int[pos.Count];
            count = 0;
            for (int k = 0; k < pos.Count; k++) index[k] = keep[k] ? count++ : -1;
            var nodes = new NodeGraph.Node[count];
            var links = new List<NodeGraph.Link>();
            for (int k = 0; k < pos.Count; k++)
            {
                if (!keep[k]) continue;
                int at = links.Count;
                foreach (var e in edges[k])
                    if (keep[e.to])
                        links.Add(new NodeGraph.Link
                        {
                            nodeIndexA = new NodeGraph.NodeIndex(index[k]), nodeIndexB = new NodeGraph.NodeIndex(index[e.to]),
                            distanceScore = Vector3.Distance(pos[k], pos[e.to]), minJumpHeight = e.jump, hullMask = e.hulls,
                        });
                nodes[index[k]] = new NodeGraph.Node
                {
                    position = pos[k], flags = flags(k), forbiddenHulls = forbidden(k),
                    linkListIndex = new NodeGraph.LinkListIndex { index = at, size = links.Count - at },
                };
            }
            linkCount = links.Count;
            var g = ScriptableObject.CreateInstance<NodeGraph>();
            g.name = name;
            g.nodes = nodes;
            g.links = links.ToArray();
            return g;
        }
    }
}
