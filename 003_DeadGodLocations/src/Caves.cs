/*
 * Builds roofs over the world data's tunnels and returns how many it made. For each tunnel, Build
 * cuts the span into stretches of about 4m and samples the ground on both sides of each one. Runs
 * of stretches that pass the height test are merged into one roof. Each roof adds its triangles
 * and vertex colours to two lists shared across all tunnels, plus one box collider per stretch
 * under a common holder. Once every tunnel is done, the shared lists become a single mesh with one
 * renderer. A tunnel with a room gets an extra 24m square roof with closed ends.
 */
namespace DeadGodLocations
{
    using System.Collections.Generic;
    using UnityEngine;
    using RoR2;
    using SimpleJSON;

    // Roofs over the tunnels of the world data. A stretch of a tunnel is roofed only where the ground on
    // both sides rises high enough; each roofed stretch gets box colliders, and all roofs share one mesh
    // whose colours ride the vertices.
    public static class Caves
    {
        /// <summary>
        /// Subtracted from the tunnel's floor-to-top height to get the slab thickness, so the
        /// slab's underside stays this far above the floor.
        /// </summary>
        const float Clearance = 5f; // headroom kept free under the slab

        /// <summary>
        /// Returns the number of roofs built: one per merged run of roofed stretches, plus one per
        /// room. It creates nothing and returns 0 when there are no tunnels.
        /// </summary>
        public static int Build(WorldData d, Transform parent)
        {
            // Returning early here means no "Caves" object is parented when there are no tunnels.
            if (d.tunnels.Count == 0) { return 0; }

            var holder = new GameObject("Caves") { layer = LayerIndex.world.intVal };
            holder.transform.SetParent(parent, false);

            // Every roof and room appends to these two lists: three points and three matching
            // colours per triangle.
            var pts = new List<Vector3>();
            var cols = new List<Color>();
            int count = 0;

            foreach (var tn in d.tunnels)
            {
                var raw = tn.raw;
                Vector2 a = tn.line[0], b = tn.line[1];
                // An open end (and a stretch boundary next to an unroofed stretch) gets a mouth
                // with a lip hanging towards the floor; a closed end gets only a short lip.
                bool openStart = raw["open_start"].AsBool, openEnd = raw["open_end"].AsBool;
                Vector2 room = new Vector2(WorldData.F(raw["room"][0]), WorldData.F(raw["room"][1]));
                // A room's x that is infinite, NaN or at least 1e6 means the tunnel has no room.
                bool hasRoom = !float.IsInfinity(room.x) && !float.IsNaN(room.x) && room.x < 1e6f;
                Color rock = new Color(WorldData.F(raw["color"][0]), WorldData.F(raw["color"][1]), WorldData.F(raw["color"][2]));

                Vector2 along = (b - a).normalized;
                // At an open end, p moves 6m inward; at a closed end it moves 3m past the
                // endpoint. For example, a 40m tunnel open at both ends is roofed over 28m, and
                // one closed at both ends over 46m.
                Vector2 p = a + along * (openStart ? 6f : -3f); // step just inside an open end so the hole meets the world
                Vector2 q = b - along * (openEnd ? 6f : -3f);
                // For example, top 20 and floor 10 give 20 − 10 − 5 = 5m. Anything under 1.5m is
                // raised to 1.5m.
                float thick = Mathf.Max(tn.top - tn.floor - Clearance, 1.5f);
                // The roof overhangs the tunnel's half-width by 2.6m on each side. A half-width of
                // 3 gives a roof 11.2m wide.
                float wide = (tn.half + 2.6f) * 2f;
                // Stretches are about 4m long, with at least one per tunnel. A 28m span gives 7
                // stretches of 4m each.
                int parts = Mathf.Max((int)(Vector2.Distance(p, q) / 4f), 1);
                // Points 4m beyond the tunnel's half-width on either side, where the ground is
                // sampled.
                Vector2 across = new Vector2(-along.y, along.x) * (tn.half + 4f);
                // which stretches are roofed: a height test on both sides of each stretch's middle
                float segLen = Vector2.Distance(p, q) / parts;
                var worn = new bool[parts];
                for (int s = 0; s < parts; s++)
                {
                    var x = Vector2.Lerp(p, q, (s + 0.5f) / parts);
                    float rl = d.HeightAt(x.x + across.x, x.y + across.y), rr = d.HeightAt(x.x - across.x, x.y - across.y);
                    // A stretch is roofed only when the higher side reaches within 2.5m of the
                    // tunnel top and the lower side stands more than 4m above the floor. Otherwise
                    // the stretch stays an open cutting.
                    worn[s] = Mathf.Max(rl, rr) > tn.top - 2.5f && Mathf.Min(rl, rr) > tn.floor + 4f;
                }
                for (int s = 0; s < parts;)
                {
                    if (!worn[s]) { s++; continue; }
                    // Extends e while following stretches are roofed, so s..e is the longest
                    // roofed run starting at s.
                    int e = s; while (e + 1 < parts && worn[e + 1]) { e++; }
                    var pp = Vector2.Lerp(p, q, s / (float)parts);
                    var qq = Vector2.Lerp(p, q, (e + 1) / (float)parts);
                    // Consecutive roofed stretches share one roof, with 0.3m extra length so
                    // neighbouring pieces overlap. Because runs are maximal, s > 0 means the
                    // stretch before it is unroofed, and that end gets a mouth.
                    Roof(d, pts, cols, (pp + qq) * 0.5f, along, Vector2.Distance(pp, qq) + 0.3f, wide, tn.half, tn.top, thick, tn.floor, rock,
                        s > 0 | openStart, e < parts - 1 | openEnd); // an end opens into a mouth where the tunnel continues unroofed or is open
                    count++;
                    for (int j = s; j <= e; j++) // one collider per stretch
                    {
                        var x = Vector2.Lerp(p, q, (j + 0.5f) / parts);
                        // The box's top sits at tn.top + 0.1 and its bottom at tn.top − thick +
                        // 0.1, the same height as the roof's underside.
                        Slab(holder, x, along, new Vector3(wide, thick, segLen + 0.3f), tn.top - thick * 0.5f + 0.1f);
                    }
                    // Skips past the run just built; the next roofed stretch, if any, lies beyond
                    // an unroofed one.
                    s = e + 1;
                }
                if (hasRoom)
                {
                    Roof(d, pts, cols, room, along, 24f, 24f, 10f, tn.top, thick, tn.floor, rock, false, false);
                    Slab(holder, room, along, new Vector3(24f, thick, 24f), tn.top - thick * 0.5f + 0.1f);
                    count++;
                }
            }
            // Every roof and room appends to the shared lists, so the combined mesh and renderer
            // are made only when something was roofed.
            if (pts.Count > 0)
            {
                var mesh = Palette.Build("dglCaveRoofs", pts, cols);
                var roofs = new GameObject("Cave Roofs") { layer = LayerIndex.world.intVal };
                roofs.transform.SetParent(holder.transform, false);
                roofs.AddComponent<MeshFilter>().sharedMesh = mesh;
                roofs.AddComponent<MeshRenderer>().sharedMaterial = Palette.Material;
            }
            return count;
        }

        /// <summary>
        /// Places a box collider centred at (at.x, y, at.y). The box's size.z runs along the tunnel
        /// and size.x across it.
        /// </summary>
        static void Slab(GameObject holder, Vector2 at, Vector2 along, Vector3 size, float y)
        {
            var go = new GameObject("Cave Slab") { layer = LayerIndex.world.intVal };
            go.transform.SetParent(holder.transform, false);
            go.transform.position = new Vector3(at.x, y, at.y);
            // The yaw from Atan2(x, y) turns local +z onto the tunnel direction, reading the 2D
            // vector's y as world z.
            go.transform.rotation = Quaternion.Euler(0f, Mathf.Atan2(along.x, along.y) * Mathf.Rad2Deg, 0f);
            go.AddComponent<BoxCollider>().size = size;
        }

        // a gentle undulation, so the roof is not a flat plane
        static float Bump(float x, float z) => 0.22f * Mathf.Sin(x * 0.61f + z * 0.27f) * Mathf.Sin(z * 0.53f - x * 0.33f) + 0.1f * Mathf.Sin(x * 1.7f + z * 1.3f);

        /// <summary>
        /// Adds the triangles of one roof to pts and cols: a bumpy top, an underside, two hanging
        /// side skirts, and a lip at each end. Coordinates are u across the roof, v along it and y
        /// up, centred on center. faceStart and faceEnd choose a mouth or a short lip for each end.
        /// </summary>
        static void Roof(WorldData d, List<Vector3> pts, List<Color> cols, Vector2 center, Vector2 along, float length, float wide, float half, float top, float thick, float floorY, Color rock, bool faceStart, bool faceEnd)
        {
            // the top takes the ground colours around the tunnel; the underside, flanks and ends are rock
            Vector2 across = new Vector2(-along.y, along.x);
            // Height of the underside, equal to the bottom face of the matching slab collider.
            float roofY = top - thick + 0.1f;
            System.Func<float, float, float, Vector3> P = (u, v, y) => { var q = center + across * u + along * v; return new Vector3(q.x, y, q.y); };
            System.Func<Vector3, Color> skin = p => // sampled outside the tunnel's width, so the roof takes the surrounding ground's colours
            {
                float du = Vector2.Dot(new Vector2(p.x - center.x, p.z - center.y), across);
                // Pushes the sample point outward until it lies at least half + 5 from the centre
                // line, and leaves it alone if it is already beyond that. With half 3 and du 2,
                // the push is 6m, moving the sample to du 8. On the centre line the push goes to
                // the positive side.
                var ins = across * (du != 0f ? Mathf.Sign(du) : 1f) * Mathf.Max(half + 5f - Mathf.Abs(du), 0f);
                // Clamps the sample coordinates to 0..559.9 before looking up the ground colour.
                return d.colors[d.Index(Mathf.Clamp(p.x + ins.x, 0f, 559.9f), Mathf.Clamp(p.z + ins.y, 0f, 559.9f))];
            };
            // adds one triangle wound to face along the given normal, shaded by how far up it faces
            System.Action<Vector3, Vector3, Vector3, Color, Vector3> T = (a, b, c, color, normal) =>
            {
                var n = Vector3.Cross(b - a, c - a);
                // Orders the vertices so the triangle's winding faces the side the normal points
                // to; only the order stored in pts changes.
                if (Vector3.Dot(n, normal) >= 0f) { pts.Add(a); pts.Add(b); pts.Add(c); }
                else { pts.Add(a); pts.Add(c); pts.Add(b); }
                // each tile gets a small random lightening or darkening so neighbours differ
                float up = Mathf.Clamp((Vector3.Cross(b - a, c - a).normalized * Mathf.Sign(Vector3.Dot(n, normal))).y * 0.25f + 0.85f, 0.6f, 1.1f);
                // A hash of the first vertex gives a value between −0.04 and 0.04: positive values
                // lighten the face, negative values darken it.
                float tile = Look.Fract(Mathf.Sin(a.x * 12.9898f + a.z * 78.233f) * 43758.5453f) * 0.08f - 0.04f;
                // The brightness factor from the face's upward tilt is 1.1 for a face pointing
                // straight up, 0.85 for a vertical one and 0.6 for one pointing straight down.
                Color faceted = Look.Darkened(Look.Lightened(new Color(color.r * up, color.g * up, color.b * up), Mathf.Max(tile, 0f)), Mathf.Max(-tile, 0f));
                cols.Add(faceted); cols.Add(faceted); cols.Add(faceted);
            };

            // The grid is 8 cells across and one cell per 2.5m along, with at least 2. A 28.3m
            // roof has 11 rows.
            int nw = 8, ns = Mathf.Max((int)(length / 2.5f), 2);
            var roof = new Vector3[ns + 1, nw + 1];
            for (int i = 0; i <= ns; i++)
                for (int j = 0; j <= nw; j++)
                {
                    float u = (j / (float)nw - 0.5f) * wide, v = (i / (float)ns - 0.5f) * length;
                    var xz = P(u, v, 0f);
                    // The top sits 0.25m above the tunnel top plus Bump, whose magnitude stays
                    // within 0.32.
                    roof[i, j] = new Vector3(xz.x, top + 0.1f + Bump(xz.x, xz.z) + 0.15f, xz.z);
                }
            for (int i = 0; i < ns; i++)
                for (int j = 0; j < nw; j++)
                {
                    var a = roof[i, j]; var b = roof[i, j + 1];
                    var c = roof[i + 1, j + 1]; var dd = roof[i + 1, j];
                    // Each cell is coloured from the ground just outside the tunnel, near the
                    // cell's centre. Its second triangle is 3% darker, so the facets show.
                    var col = skin((a + c) * 0.5f);
                    T(a, b, c, col, Vector3.up);
                    T(a, c, dd, Look.Darkened(col, 0.03f), Vector3.up);
                }
            // the underside
            for (int i = 0; i < ns; i++)
                for (int j = 0; j < nw; j++)
                {
                    var quad = new[] { roof[i, j], roof[i, j + 1], roof[i + 1, j + 1], roof[i + 1, j] };
                    // The underside hangs between 0 and 0.96m below roofY. Bump is sampled with x
                    // and z swapped, so the undulation does not mirror the top.
                    for (int k = 0; k < 4; k++) { quad[k] = new Vector3(quad[k].x, roofY - 0.3f * Mathf.Abs(Bump(quad[k].z, quad[k].x)) * 3f, quad[k].z); }
                    T(quad[0], quad[1], quad[2], Look.Darkened(rock, 0.45f), Vector3.down);
                    T(quad[0], quad[2], quad[3], Look.Darkened(rock, 0.45f), Vector3.down);
                }
            // the sides: rock hanging 2m below the underside, fanned around a point that bulges outward
            for (int side = -1; side <= 1; side += 2)
            {
                // j = 0 is the edge at u = −wide/2, and side −1 flips outdir to −across, so the
                // skirt always bulges away from the roof.
                int j = side < 0 ? 0 : nw;
                var outdir = new Vector3(across.x, 0f, across.y) * side;
                for (int i = 0; i < ns; i++)
                {
                    var t = roof[i, j]; var v = roof[i + 1, j];
                    var bt = new Vector3(t.x, roofY - 2f, t.z) + outdir * 0.4f;
                    var bv = new Vector3(v.x, roofY - 2f, v.z) + outdir * 0.4f;
                    // The fan's centre is the middle of the quad between the top and bottom edges,
                    // pushed 0.4–0.7m outward. This gives four triangles per row.
                    var eye = (t + bv) * 0.5f + outdir * (0.4f + 0.3f * Mathf.Sin(t.x + t.z));
                    var shade = rock; // stone stays its own flat colour
                    T(t, v, eye, shade, outdir);
                    T(v, bv, eye, Look.Darkened(shade, 0.08f), outdir);
                    T(bv, bt, eye, Look.Darkened(shade, 0.12f), outdir);
                    T(bt, t, eye, Look.Lightened(shade, 0.04f), outdir);
                }
            }
            // the two ends: a hanging lip, which at a mouth reaches down past the tunnel's floor towards its sides
            for (int end = 0; end < 2; end++)
            {
                // End 0 is the v = −length/2 edge, whose outward direction is −along.
                int i = end == 0 ? 0 : ns;
                bool mouth = end == 0 ? faceStart : faceEnd;
                float outside = end == 0 ? -1f : 1f;
                var outdir = new Vector3(along.x, 0f, along.y) * outside;
                var hang = new Vector3[nw + 1];
                var mid = new Vector3[nw + 1];
                for (int j = 0; j <= nw; j++)
                {
                    float u = (j / (float)nw - 0.5f) * wide;
                    var g = roof[i, j];
                    // At a mouth, the lip stays at roofY within 0.55 × half of the centre and
                    // drops to 0.5m below the floor beyond half + 1.2, easing between the two.
                    // This leaves an opening the tunnel's width. A plain end drops a flat 2m.
                    float drop = mouth ? Mathf.Lerp(roofY, floorY - 0.5f, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(half * 0.55f, half + 1.2f, Mathf.Abs(u)))) : roofY - 2f;
                    float wave = 0.35f * Mathf.Sin(g.x * 1.3f + g.z * 0.7f + j);
                    hang[j] = new Vector3(g.x, drop, g.z) + outdir * (0.3f + wave);
                    // A middle row 45% of the way down, pushed farther out than the bottom, makes
                    // the lip bulge.
                    mid[j] = new Vector3(g.x, Mathf.Lerp(g.y, drop, 0.45f), g.z) + outdir * (0.7f + wave * 1.4f);
                }
                for (int j = 0; j < nw; j++)
                {
                    var m0 = roof[i, j]; var m1 = roof[i, j + 1];
                    T(m0, m1, mid[j + 1], Look.Lightened(rock, 0.05f), outdir);
                    T(m0, mid[j + 1], mid[j], rock, outdir);
                    T(mid[j], mid[j + 1], hang[j + 1], Look.Darkened(rock, 0.06f), outdir);
                    T(mid[j], hang[j + 1], hang[j], Look.Darkened(rock, 0.1f), outdir);
                }
                if (mouth)
                {
                    // the lip's lower edge turns inward like a cave mouth
                    for (int j = 0; j < nw; j++)
                    {
                        var p = hang[j]; var qq = hang[j + 1];
                        // The strip reaches 2.2m back from the lip's lower edge and faces down, so
                        // the mouth's underside is closed.
                        var r = p - outdir * 2.2f; var s = qq - outdir * 2.2f;
                        T(p, qq, s, Look.Darkened(rock, 0.4f), Vector3.down);
                        T(p, s, r, Look.Darkened(rock, 0.4f), Vector3.down);
                    }
                }
            }
        }
    }
}
