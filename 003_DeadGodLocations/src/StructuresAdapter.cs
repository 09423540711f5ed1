/*
 * Turns a generated Built description into scene objects under one Structures holder. Piece
 * triangles are merged into coloured meshes per kind, and each landmark set is stamped once per
 * transform. Solids, extra beams, cylinders, roof faces and small props become world-layer
 * colliders. All render meshes are emitted before any collider is made; afterwards world traits
 * are derived and each geyser becomes a jump pad. The roof mesh and world traits are guarded, so a
 * failure there is logged without aborting the rest.
 */
using System;
using System.Collections.Generic;
using DeadGodLocations.Gen;
using DeadGodLocations.Structures;
using RoR2;
using UnityEngine;
using Col = DeadGodLocations.Gen.Col;

namespace DeadGodLocations
{
    // Переводит сгенерированные постройки в меши и коллайдеры сцены.
    public static class StructuresAdapter
    {
        /// <summary>
        /// Vertex cap for one buffer; a buffer that would pass it is flushed and a fresh one
        /// started.
        /// </summary>
        private const int MaxVerts = 1200000;

        /// <summary>
        /// Static switch for the extra beam and post colliders.
        /// </summary>
        public static bool ExtraOn = true;

        /// <summary>
        /// Paired lists holding one colour per vertex, so both always have the same count.
        /// </summary>
        private sealed class Buffer
        {
            public readonly List<Vector3> V = new List<Vector3>();
            public readonly List<Color> C = new List<Color>();
        }

        public static void Build(Built b, WorldData d, Transform parent)
        {
            if (b == null)
            {
                return;
            }
            GameObject holder = new GameObject("Structures");
            holder.transform.SetParent(parent, false);
            // Куски собираются по виду.
            Dictionary<string, Buffer> buffers = new Dictionary<string, Buffer>();
            foreach (Piece p in b.Pieces)
            {
                if (p.Vertices == null || p.Indices == null)
                {
                    continue;
                }
                string kind = p.Kind ?? "misc";
                if (!buffers.TryGetValue(kind, out Buffer acc))
                {
                    acc = new Buffer();
                    buffers[kind] = acc;
                }
                // Each index becomes one vertex, so the check uses the piece's index count. For
                // example, 1,199,000 buffered vertices plus 3,000 indices pass the cap and trigger
                // a flush first. A single piece larger than the cap still lands in one buffer. The
                // flushed part is named by its kind plus the current number of kinds.
                if (acc.V.Count + p.Indices.Length > MaxVerts)
                {
                    Flush(holder, kind + buffers.Count, acc.V, acc.C);
                    acc = new Buffer();
                    buffers[kind] = acc;
                }
                // Triangles are unrolled into unshared vertices so each face can carry its own
                // flat colour; a trailing group of fewer than three indices is ignored.
                for (int t = 0; t + 2 < p.Indices.Length; t += 3)
                {
                    int i0 = p.Indices[t], i1 = p.Indices[t + 1], i2 = p.Indices[t + 2];
                    // Writing the second and third indices in swapped order reverses each
                    // triangle's winding relative to the source data.
                    acc.V.Add(V(p.Vertices[i0])); acc.V.Add(V(p.Vertices[i2])); acc.V.Add(V(p.Vertices[i1]));
                    // The face takes the colour of its first vertex, or white when colours are
                    // missing or too short.
                    Color col = C(p.Colors != null && i0 < p.Colors.Length ? p.Colors[i0] : new Col(1f, 1f, 1f, 1f));
                    acc.C.Add(col); acc.C.Add(col); acc.C.Add(col);
                }
            }
            // Приметы — один меш, повторённый по всем позам.
            foreach (GiantSet gs in b.Giants)
            {
                if (gs.Vertices == null)
                {
                    continue;
                }
                string key = "giant_" + gs.Name;
                Buffer acc = new Buffer();
                foreach (Xf x in gs.Instances)
                {
                    // Each instance appends a transformed copy of the whole set, with the same
                    // winding swap and per-face colour as pieces.
                    for (int t = 0; t + 2 < gs.Indices.Length; t += 3)
                    {
                        int i0 = gs.Indices[t], i1 = gs.Indices[t + 1], i2 = gs.Indices[t + 2];
                        acc.V.Add(V(x.Xform(gs.Vertices[i0]))); acc.V.Add(V(x.Xform(gs.Vertices[i2]))); acc.V.Add(V(x.Xform(gs.Vertices[i1])));
                        Color col = C(gs.Colors != null && i0 < gs.Colors.Length ? gs.Colors[i0] : new Col(1f, 1f, 1f, 1f));
                        acc.C.Add(col); acc.C.Add(col); acc.C.Add(col);
                    }
                    // Checked after an instance is added, so a flushed buffer can pass the cap by
                    // up to one instance; every part of a set shares the same name.
                    if (acc.V.Count > MaxVerts)
                    {
                        Flush(holder, key, acc.V, acc.C);
                        acc = new Buffer();
                    }
                }
                // Flushes the set's remainder; the per-kind buffers wait until all sets are done.
                Flush(holder, key, acc.V, acc.C);
            }
            foreach (KeyValuePair<string, Buffer> kv in buffers)
            {
                Flush(holder, kv.Key, kv.Value.V, kv.Value.C);
            }
            // Своя группа коллайдеров
            GameObject colliders = new GameObject("Structure Colliders");
            // The world layer makes the game treat these colliders as terrain.
            colliders.layer = LayerIndex.world.intVal;
            colliders.transform.SetParent(holder.transform, false);
            foreach (SolidBox s in b.Solids)
            {
                SolidBox k = s;
                // Kinds place and mill are named as roofs, everything else as a plain box.
                GameObject g = new GameObject((k.Kind == "place" || k.Kind == "mill" ? "roof " : "box ") + k.Kind);
                g.layer = LayerIndex.world.intVal;
                g.transform.SetParent(colliders.transform, false);
                Vector3 vx = V(k.X), vy = V(k.Y), vz = V(k.Z);
                g.transform.position = V(k.Origin);
                // Rotation uses Z as forward and Y as up; X plays no part in orientation, and a
                // near-zero Y or Z leaves the identity rotation.
                if (vy.sqrMagnitude > 1e-8f && vz.sqrMagnitude > 1e-8f)
                {
                    g.transform.rotation = Quaternion.LookRotation(vz.normalized, vy.normalized);
                }
                BoxCollider bc = g.AddComponent<BoxCollider>();
                // Axis lengths act as scale: Size (2, 1, 1) with an X vector of length 3 gives a
                // collider 6 wide.
                bc.size = new Vector3(k.Size.x * vx.magnitude, k.Size.y * vy.magnitude, k.Size.z * vz.magnitude);
            }
            // Твёрдые крыши: достаточно крупные и пологие грани построек place/mill,
            // поднятые над землёй, собираются в один меш-коллайдер с 32-битными индексами.
            try
            {
                List<Vector3> roofTri = new List<Vector3>();
                foreach (Piece rp in b.Pieces)
                {
                    if (rp.Vertices == null || rp.Indices == null
                        || rp.Kind != "place" && rp.Kind != "mill")
                    {
                        continue;
                    }
                    for (int t = 0; t + 2 < rp.Indices.Length; t += 3)
                    {
                        Vector3 a = V(rp.Vertices[rp.Indices[t]]);
                        Vector3 c = V(rp.Vertices[rp.Indices[t + 2]]);
                        Vector3 e = V(rp.Vertices[rp.Indices[t + 1]]);
                        // The cross product's length is twice the triangle area, so n.y divided by
                        // that length is the up component of the unit normal.
                        Vector3 n = Vector3.Cross(c - a, e - a);
                        float area = n.magnitude * 0.5f;
                        // Skips faces under 0.2 in area, faces pointing down, and faces tilted
                        // more than about 75.5 degrees from horizontal (up component under 0.25).
                        if (area < 0.2f || n.y / (area * 2f) < 0.25f)
                        {
                            continue;
                        }
                        Vector3 ctr = (a + c + e) / 3f;
                        if (ctr.y - StageBuilder.GroundY(ctr.x, ctr.z, d) < 2.2f)
                        {
                            continue;   // грани у самой земли пропускаем
                        }
                        roofTri.Add(a); roofTri.Add(c); roofTri.Add(e);
                    }
                }
                if (roofTri.Count >= 3)
                {
                    GameObject mc = new GameObject("roof mesh");
                    mc.layer = LayerIndex.world.intVal;
                    mc.transform.SetParent(colliders.transform, false);
                    // 32-bit indices allow more than 65,535 vertices in one mesh, which the
                    // default 16-bit format does not.
                    Mesh m = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                    m.SetVertices(roofTri);
                    // Every triangle keeps its own three vertices, so the indices simply count up.
                    int[] ix = new int[roofTri.Count];
                    for (int k = 0; k < ix.Length; k++)
                    {
                        ix[k] = k;
                    }
                    m.SetTriangles(ix, 0);
                    mc.AddComponent<MeshCollider>().sharedMesh = m;
                }
                Plugin.Log.LogInfo($"[DGL] постройки: граней твёрдых крыш {roofTri.Count / 3}");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("[DGL] твёрдые крыши: " + ex);
            }
            int beams = 0;
            if (ExtraOn)
            {
                foreach (SolidBox sx in b.ExtraSolids)
                {
                    SolidBox k = sx;
                    // Roofs of these kinds come from the roof mesh above, not from beam boxes.
                    if (k.Kind == "place" || k.Kind == "mill")
                    {
                        continue;   // крыши пропускаем
                    }
                    GameObject g = new GameObject("beam " + k.Kind);
                    g.layer = LayerIndex.world.intVal;
                    g.transform.SetParent(colliders.transform, false);
                    Vector3 vx = V(k.X), vy = V(k.Y), vz = V(k.Z);
                    g.transform.position = V(k.Origin);
                    if (vy.sqrMagnitude > 1e-8f && vz.sqrMagnitude > 1e-8f)
                    {
                        g.transform.rotation = Quaternion.LookRotation(vz.normalized, vy.normalized);
                    }
                    BoxCollider bc = g.AddComponent<BoxCollider>();
                    bc.size = new Vector3(k.Size.x * vx.magnitude, k.Size.y * vy.magnitude, k.Size.z * vz.magnitude);
                    beams++;
                }
            }
            Plugin.Log.LogInfo($"[DGL] постройки: твёрдых балок и стоек {beams}");
            foreach (SolidCylinder cyl in b.Cylinders)
            {
                GameObject g = new GameObject("cylinder");
                g.layer = LayerIndex.world.intVal;
                g.transform.SetParent(colliders.transform, false);
                g.transform.position = V(cyl.Origin);
                CapsuleCollider cap = g.AddComponent<CapsuleCollider>();
                // Direction 1 is the Y axis, and the position is the capsule's centre.
                cap.direction = 1;   // по Y
                cap.radius = cyl.Radius;
                // Keeps the height at least the diameter: radius 1 with height 0.5 gives height 2.
                cap.height = Mathf.Max(cyl.Height, cyl.Radius * 2f);
            }
            // Коробки-коллайдеры для предметов у построек
            int propped = PropBoxes(b, d, colliders.transform);
            // Особенности мира из структурных данных
            try
            {
                // Runs after all colliders exist; if it throws, the error is logged and the
                // geysers are still placed.
                WorldTraits.FromStructures(b, d, holder.transform);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[DGL] особенности мира (постройки): " + e);
            }
            foreach (Geyser gz in b.Geysers)
            {
                JumpPads.Add(holder.transform, V(gz.Position), gz.Power, gz.Rise, gz.ColumnHeight, C(gz.Color));
            }
            Plugin.Log.LogInfo($"[DGL] постройки: кусков {b.Pieces.Count}, примет {b.GiantCount}, площадок {b.FloorCount}, коробок {b.Solids.Count}, цилиндров {b.Cylinders.Count}, гейзеров {b.Geysers.Count}, твёрдых предметов {propped}");
        }

        // Связные части мешей построек подходящего размера у земли получают
        // коробку-коллайдер, если их центр не лежит внутри твёрдых коробок.
        private static int PropBoxes(Built b, WorldData d, Transform parent)
        {
            List<Bounds> solids = new List<Bounds>();
            foreach (SolidBox sx in b.Solids)
            {
                SolidBox k = sx;
                // These are the half-axis vectors of the oriented box. Summing their absolute
                // components on each axis gives the half-extents of its axis-aligned bounds.
                Vector3 ex = V(k.X) * k.Size.x * 0.5f;
                Vector3 ey = V(k.Y) * k.Size.y * 0.5f;
                Vector3 ez = V(k.Z) * k.Size.z * 0.5f;
                Vector3 ext = new Vector3(
                    Mathf.Abs(ex.x) + Mathf.Abs(ey.x) + Mathf.Abs(ez.x),
                    Mathf.Abs(ex.y) + Mathf.Abs(ey.y) + Mathf.Abs(ez.y),
                    Mathf.Abs(ex.z) + Mathf.Abs(ey.z) + Mathf.Abs(ez.z));
                // Adds 0.3 of padding on each side: an unrotated box of size (2, 4, 2) yields
                // bounds of (2.6, 4.6, 2.6).
                solids.Add(new Bounds(V(k.Origin), ext * 2f + Vector3.one * 0.6f));
            }
            int n = 0;
            foreach (Piece p in b.Pieces)
            {
                if (p.Vertices == null || p.Indices == null)
                {
                    continue;
                }
                // Only these four kinds are checked for props.
                if (p.Kind != "place" && p.Kind != "mill" && p.Kind != "spring" && p.Kind != "god_ring")
                {
                    continue;
                }
                int vn = p.Vertices.Length;
                int[] parentOf = new int[vn];
                for (int i = 0; i < vn; i++)
                {
                    parentOf[i] = i;
                }
                // связные части по общим вершинам треугольников
                int Find(int i)
                {
                    // Union-find root lookup with path halving: each step points a vertex at its
                    // grandparent, which shortens later lookups.
                    while (parentOf[i] != i)
                    {
                        parentOf[i] = parentOf[parentOf[i]];
                        i = parentOf[i];
                    }
                    return i;
                }
                for (int t = 0; t + 2 < p.Indices.Length; t += 3)
                {
                    // Joins all three vertices of a triangle under the first one's root. Parts are
                    // linked by shared vertex indices, so copies at the same position with
                    // different indices stay separate.
                    int ra = Find(p.Indices[t]), rb = Find(p.Indices[t + 1]), rc = Find(p.Indices[t + 2]);
                    parentOf[rb] = ra;
                    // Find runs again for the third vertex because the previous line may have
                    // changed its root.
                    parentOf[Find(rc)] = ra;
                }
                Dictionary<int, Bounds> box = new Dictionary<int, Bounds>();
                for (int i = 0; i < vn; i++)
                {
                    int r = Find(i);
                    Vector3 pp = V(p.Vertices[i]);
                    if (box.TryGetValue(r, out Bounds bb))
                    {
                        bb.Encapsulate(pp);
                        box[r] = bb;
                    }
                    else
                    {
                        // A vertex used by no triangle forms its own zero-size part, which the
                        // size filter below rejects.
                        box[r] = new Bounds(pp, Vector3.zero);
                    }
                }
                foreach (Bounds bb in box.Values)
                {
                    Vector3 s = bb.size;
                    float big = Mathf.Max(s.x, s.z);
                    float small = Mathf.Min(s.x, s.z);
                    // A part is kept only if it is at least 0.4 tall, its longer horizontal side
                    // is from 0.5 to 7, its shorter side is at least 0.3 and its volume is at
                    // least 0.15. A 1×1×1 part passes; one 8 long does not.
                    if (s.y < 0.4f || big < 0.5f || big > 7f || small < 0.3f || s.x * s.y * s.z < 0.15f)
                    {
                        continue;
                    }
                    Vector3 c = bb.center;
                    // Skips parts whose bottom is more than 2.5 above the terrain at their centre.
                    if (bb.min.y > d.HeightAt(c.x, c.z) + 2.5f)
                    {
                        continue;   // приподнятые части коробкой не получают
                    }
                    bool inside = false;
                    foreach (Bounds sb in solids)
                    {
                        if (sb.Contains(c))
                        {
                            inside = true;
                            break;
                        }
                    }
                    if (inside)
                    {
                        // Skips parts whose centre lies in a padded solid box, which already has
                        // its own collider.
                        continue;
                    }
                    GameObject g = new GameObject("box prop " + p.Kind);
                    g.layer = LayerIndex.world.intVal;
                    g.transform.SetParent(parent, false);
                    // The box is axis-aligned and matches the part's bounds exactly.
                    g.transform.position = c;
                    BoxCollider bc = g.AddComponent<BoxCollider>();
                    bc.size = s;
                    n++;
                }
            }
            return n;
        }

        /// <summary>
        /// Empty lists are skipped so no empty object is emitted; otherwise the lists are emitted
        /// under the name prefixed with an underscore and then emptied.
        /// </summary>
        private static void Flush(GameObject holder, string name, List<Vector3> v, List<Color> c)
        {
            if (v.Count == 0)
            {
                return;
            }
            Palette.Emit(holder.transform, "_" + name, v, c, true, -1);
            v.Clear(); c.Clear();
        }

        private static Vector3 V(Vec3 v) => new Vector3(v.x, v.y, v.z);
        private static Vector3 V(V3 v) => new Vector3(v.x, v.y, v.z);
        /// <summary>
        /// RGB is clamped to the 0 to 1 range and alpha is fixed at 1.
        /// </summary>
        private static Color C(Col c) => new Color(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b), 1f);
    }
}
