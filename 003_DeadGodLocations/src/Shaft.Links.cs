/*
 * Links each pair of neighbouring ledges of a spiral shaft with a walkable crossing and builds the
 * tunnels, lanterns, cap stairs and plank bridges along it. Links runs through 19 ledge pairs in
 * order. For each pair it retries the start point until the slope is gentle enough, then adds a
 * liana walk or a plank bridge, and sometimes cap stairs, lanterns and a tunnel. Links also raises
 * the shared SteepestLink. Tunnel fills TunnelPaths with path points. PlankBridge sends its
 * geometry to Palette sinks when Capture is set, and otherwise builds real objects with colliders
 * through PlankGame.
 */
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;
namespace DeadGodLocations {
public static partial class Shaft {
    // 19 цепочек уступа→уступ, поднимающихся по кругу; арена находится внутри винтовой лестницы.
    static Vector3 Rim0(Ledge l, Vector3 inside, Vector3 toward) {
        // Only the horizontal part of the inside→toward offset is used. m is its length, and d
        // becomes the unit direction once the early return below has ruled out a near-zero length.
        Vector3 d = new Vector3(toward.x - inside.x, 0, toward.z - inside.z); float m = d.magnitude;
        if (m < 1f) return inside; d /= m;
        Vector3 p = inside;
        // The point walks outward in 0.5 steps, up to 45% of the distance, and keeps the last
        // sample still on the ledge. With m = 10, t runs 0.5…4.0, so there are at most 8 steps.
        for (float t = 0.5f; t < m * 0.45f; t += 0.5f) { Vector3 q = inside + d*t; if (!OnLedge(l, q)) break; p = q; }
        // первая ступень срезала бы уступ, и внешняя дуга уходила в стену горы над полом
        if (l.shelf != null) {
            // c is the point P gives for the ledge angle, 93 and its height. Shelf coordinates are
            // offsets from c, projected on shelfRight and on rt (the horizontal perpendicular) and
            // divided by depth.
            Vector3 c = P(l.a, 93, l.y), rt = Vector3.Cross(l.shelfRight, Vector3.up);
            // This loop only counts steps. Each pass moves p 0.2 further along d while the next
            // point stays inside the shelf outline.
            for (float t = 0.2f; t < l.depth * 2.5f; t += 0.2f) {
                Vector3 q = p + d*0.2f, r = q - c;
                if (!Smooth.Inside(l.shelf, Vector3.Dot(r, l.shelfRight)/l.depth, Vector3.Dot(r, rt)/l.depth)) break;
                p = q;
            }
            // out0 is the horizontal outward direction from c to the found edge. When |dot| < 0.55
            // (more than about 57° off radial), the walk ran almost along the ledge, so the edge
            // is searched for again.
            Vector3 out0 = p - c; out0.y = 0; out0.Normalize();
            if (Mathf.Abs(Vector3.Dot(d, out0)) < 0.55f) {
            // первая ступень почти по лестнице — край уступа ищется перпендикулярно, центр дуги держится оси
            Vector3 o = Axis(l.y) - c; o.y = 0; o.Normalize(); Vector3 res = p; float best = float.MaxValue;
            for (int i = 0; i < 64; i++) {
                float a = i/64f*Mathf.PI*2; Vector3 r = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                // Only the directions within 60° of the axis side are tried (dot ≥ 0.5), out of 64
                // around the circle.
                if (Vector3.Dot(r, o) < 0.5f) continue;
                float hi = 0;
                // Sampling starts at half the depth. If that first sample is already outside the
                // shelf, hi stays 0 and the direction is skipped.
                for (float t = l.depth*0.5f; t < l.depth*1.25f; t += 0.2f) {
                    Vector3 q = r*t;
                    if (!Smooth.Inside(l.shelf, Vector3.Dot(q, l.shelfRight)/l.depth, Vector3.Dot(q, rt)/l.depth)) break;
                    hi = t;
                }
                if (hi <= 0) continue;
                // Among the edge points found, the one horizontally nearest to toward is kept.
                Vector3 p2 = c + r*hi; float d2 = new Vector2(p2.x - toward.x, p2.z - toward.z).magnitude;
                if (d2 < best) { best = d2; res = p2; }
            }
            p = res; }
        }
        // The height is set 0.3 above the ledge level in every branch, whatever the shelf height.
        p.y = l.y + 0.3f;
        return p;
    }
    static int Links(Transform parent, System.Random rng) {
        int n = 0;
        // Each pass reads Ledges[i] and Ledges[i + 1], so Ledges needs at least 20 entries.
        for (int i = 0; i < 19; i++) {
            float lat = 0; Vector3 c, d;
            do {
                float drop = HasTunnel(i) ? 0.66f : 0.30f;
                // The start ledge takes the lateral offset lat, while the end ledge always takes
                // 0. Rim then moves the end point with respect to the start e.
                Vector3 e = End(Ledges[i], 1, lat, drop), q = End(Ledges[i + 1], -1, 0, drop);
                c = e; d = Rim(Ledges[i + 1], q, e);
                float dh = d.y - c.y;
                Vector3 s = new Vector3(d.x - c.x, 0, d.z - c.z);
                // This is the climb angle in degrees. lat grows by 0.03 for each try. A big ledge
                // tries 0…0.18 (7 tries) and other ledges try 0…0.27 (10 tries). If no try reaches
                // 32° or less, the last c and d are used anyway.
                float angle = Mathf.Atan2(dh, s.magnitude) * Mathf.Rad2Deg;
                lat += 0.03f;
                if (angle <= 32f) break;
                // меньшие уступы пролегают уже, приходится отступать дальше
            } while (lat < (Ledges[i].big ? 0.20f : 0.30f));
            // SteepestLink keeps the largest slope over every transition, and it is never reset
            // here.
            SteepestLink = Mathf.Max(SteepestLink, Mathf.Atan2(d.y - c.y, new Vector2(d.x - c.x, d.z - c.z).magnitude) * Mathf.Rad2Deg);
            // lat has already been raised after the try that was used, so the logged offset
            // subtracts 0.03.
            Info($"[DGL] переход {i+1}-{i+2}: уклон {Mathf.Atan2(d.y-c.y, new Vector2(d.x-c.x, d.z-c.z).magnitude)*Mathf.Rad2Deg:0} градусов, длина {Vector3.Distance(c,d):0} м, отступ {lat-0.03f:0.00}");
            // на 6-м и 14-м переходах вместо лианы брошена доска
            if (i == 5 || i == 13) PlankBridge(parent, c, d);
            else { float sag = Sag(c, d); Cavern.LianaWalk(parent, c, d, LaunchR, sag, true, rng); }
            // Cap stairs appear only for i = 0, 4, 8, 12 and 16.
            if (i % 4 == 0) CapStairs(parent, c, d, i, rng);
            Lanterns(parent, c, d, i);
            if (HasTunnel(i)) Tunnel(parent, i, rng);
            // Every pass adds one, so the result is always 19.
            n++;
        }
        return n;
    }
    static void Tunnel(Transform parent, int index, System.Random rng) {
        // высота полки уступа в точке над его уровнем, или -1, если точка вне полки
        float ShelfLift(Ledge ledge, Vector3 pos) {
            // -1 means outside. The real result is clamped to at least 0, so the two never mix.
            // The 0.12 margin lets points slightly past the smooth edge still count.
            if (ledge.shelf == null || !Smooth.Has(ledge.shelf)) return -1;
            Vector3 r = pos - P(ledge.a, 93, ledge.y); r.y = 0;
            float u = Vector3.Dot(r, ledge.shelfRight)/ledge.depth, w = Vector3.Dot(r, Vector3.Cross(ledge.shelfRight, Vector3.up))/ledge.depth;
            if (Mathf.Sqrt(u*u + w*w) > Smooth.Edge(ledge.shelf, u, w) + 0.12f) return -1;
            return Mathf.Max(0, ledge.depth*Smooth.Height(ledge.shelf, u, w));
        }
        Ledge A = Ledges[index], B = Ledges[index + 1];
        // The tunnel starts a third of A's span past A.a and ends a third of B's span before B.a.
        float aS = A.a + A.span * 0.33f, aE = B.a - B.span * 0.33f;
        List<Vector3> v = new List<Vector3>(), rv = new List<Vector3>(), solid = new List<Vector3>();
        List<Color> c = new List<Color>(), rck = new List<Color>(), sc = new List<Color>();
        // The profile has 17 samples, k = 0…16, with t = k/16.
        float[] floorY = new float[17];
        Vector3 Flat(int k) {
            // The radius bulges from 7.5 at the ends to 9.5 at the middle (k = 8, sin(π/2) = 1).
            // Flat ignores floorY, so it can be used before the floor heights exist.
            float t = k/16f, r = 7.5f + 2*Mathf.Sin(t*Mathf.PI);
            return WallPoint(Mathf.Lerp(aS, aE, t), Mathf.Lerp(A.y, B.y, t), r);
        }
        Vector3 Centre(int k) {
            float t = k/16f, r = 7.5f + 2*Mathf.Sin(t*Mathf.PI);
            Vector3 p = WallPoint(Mathf.Lerp(aS, aE, t), Mathf.Lerp(A.y, B.y, t), r);
            // Centre reads floorY, so it is only valid after the floor passes below have run. The
            // end samples sit 0.3 higher.
            p.y = floorY[k] + (k == 0 || k == 16 ? 0.3f : 0);
            return p;
        }
        Vector3 Ring(int k, int j, float scale, float jit) {
            Vector3 ctr = Centre(k);
            Vector3 o = Axis(ctr.y) - ctr; o.y = 0; o.Normalize();
            // j steps 30°, so j = 0 and j = 6 are the two floor-level points and j = 3 is the
            // crown. The Lerp with 0 always gives 1, so rr stays between 1 - jit and 1 + jit.
            float a = Mathf.PI*j/6f,
                  rr = 1 + jit*(Mathf.Lerp(1f, 0.35f, 0f)*(0.5f*Mathf.Sin(j*2.1f + k*1.3f) + 0.5f*Mathf.Sin(k*0.7f + j)));
            // The cross-section is a half-ellipse, 3.6·scale wide toward the axis and 5.4·scale
            // high.
            return ctr + o*(Mathf.Cos(a)*3.6f*scale*rr) + Vector3.up*(Mathf.Sin(a)*5.4f*scale*rr);
        }
        // пол тоннеля не ниже полок обоих уступов
        for (int k = 0; k <= 16; k++) {
            float t = k/16f;
            Vector3 p = Flat(k);
            // The floor sits 0.25 above the straight height line and is raised to 0.3 above any
            // shelf surface of either ledge.
            float y = Mathf.Lerp(A.y, B.y, t) + 0.25f, ha = ShelfLift(A, p), hb = ShelfLift(B, p);
            if (ha >= 0) y = Mathf.Max(y, A.y + ha + 0.3f);
            if (hb >= 0) y = Mathf.Max(y, B.y + hb + 0.3f);
            floorY[k] = y;
        }
        // концы тоннеля поднимаются до полки уступа в сторону оси
        foreach (int q in new[] { 0, 16 }) {
            Vector3 p = Flat(q);
            Ledge l = q == 0 ? A : B;
            Vector3 o = Axis(l.y) - p; o.y = 0; o.Normalize();
            // Probes at 1.5, 2.7, 3.9 and 5.1 toward the axis lift each end floor 0.15 above the
            // highest shelf point found.
            for (float d = 1.5f; d <= 5.1f; d += 1.2f) {
                float h = ShelfLift(l, p + o*d);
                if (h >= 0) floorY[q] = Mathf.Max(floorY[q], l.y + h + 0.15f);
            }
        }
        // уклон пола ограничен в обе стороны
        for (int k = 15; k >= 0; k--) {
            Vector2 h = new Vector2(Flat(k+1).x - Flat(k).x, Flat(k+1).z - Flat(k).z);
            float m = h.magnitude;
            floorY[k] = Mathf.Max(floorY[k], floorY[k+1] - 0.58f*m);
        }
        // The forward pass applies the same limit from the other side, so a step down in either
        // direction is capped.
        for (int k = 1; k <= 16; k++) {
            Vector2 h = new Vector2(Flat(k).x - Flat(k-1).x, Flat(k).z - Flat(k-1).z);
            float m = h.magnitude;
            floorY[k] = Mathf.Max(floorY[k], floorY[k-1] - 0.58f*m);
        }
        Color dirt = Color.Lerp(RockDark, new Color(0.36f, 0.27f, 0.18f), 0.4f), roof = Color.Lerp(Under, Rock, 0.6f),
              lip = Color.Lerp(LedgeLow, Hex("3b4a45"), 0.4f);
        for (int k = 0; k < 16; k++) {
            Vector3 at = (Centre(k) + Centre(k + 1))*0.5f + Vector3.down;
            // The j = 0 and j = 6 ring points of sections k and k + 1 bound the floor strip. It
            // goes into v/c, which are emitted apart from the shell.
            Vector3 flatA = Ring(k, 0, 1, 0), flatB = Ring(k, 6, 1, 0), rimA = Ring(k+1, 0, 1, 0), rimB = Ring(k+1, 6, 1, 0);
            Tri(at, v, c, flatA, flatB, rimB, lip*(0.9f + 0.15f*(k % 2))); Tri(at, v, c, flatA, rimB, rimA, lip*(0.95f + 0.1f*((k % 3)/3f)));
            for (int j = 0; j < 6; j++) {
                float w = 0.85f + 0.25f*((k*5 + j*3) % 7)/7f;
                Vector3 a0 = Ring(k, j, 1, 0.05f), a1 = Ring(k, j + 1, 1, 0.05f), b0 = Ring(k+1, j, 1, 0.05f), b1 = Ring(k + 1, j + 1, 1, 0.05f);
                // The inner shell (scale 1, jitter 0.05) gets dirt and the outer shell (scale 1.5,
                // jitter 0.12) gets roof, so the wall has thickness.
                Vector3 i0 = Ring(k, j, 1.5f, 0.12f), i1 = Ring(k, j + 1, 1.5f, 0.12f), k0 = Ring(k+1, j, 1.5f, 0.12f), k1 = Ring(k + 1, j + 1, 1.5f, 0.12f);
                Vector3 ann = (a0 + b1 + i0 + k1)*0.25f;
                Tri(ann, rv, rck, a0, a1, b1, dirt*w); Tri(ann, rv, rck, a0, b1, b0, dirt*w*StepA);
                Tri(ann, rv, rck, i0, k0, k1, roof*w); Tri(ann, rv, rck, i0, k1, i1, roof*w*0.93f);
                // At k = 0 and k = 15 the end faces close the gap between the inner and outer
                // shells at rings 0 and 16.
                if (k == 0) { Tri(ann, rv, rck, a0, i0, i1, Color.Lerp(roof, LedgeHigh, 0.35f)*w); Tri(ann, rv, rck, a0, i1, a1, Color.Lerp(roof, LedgeHigh, 0.35f)*w); }
                if (k == 15) { Tri(ann, rv, rck, b0, k1, k0, Color.Lerp(roof, LedgeHigh, 0.35f)*w); Tri(ann, rv, rck, b0, b1, k1, Color.Lerp(roof, LedgeHigh, 0.35f)*w); }
            }
            Vector3 fd = Centre(k+1) - Centre(k); fd.y = 0; fd.Normalize();
            // A low board runs across the floor from 4% to 96% of its width.
            Cavern.Box(solid, sc, Vector3.Lerp(flatA,flatB,0.04f), Vector3.Lerp(flatA,flatB,0.96f), fd, 0.28f, 0.07f, lip*0.62f);
            // две стойки шахтной крепи с перекладиной через каждые четыре секции
            if (k % 4 == 1) {
                Vector3 m = Centre(k), o = Axis(m.y) - m; o.y = 0; o.Normalize();
                float degrees = 3.240f;
                Vector3 ofrot = m + o*degrees, indie = m-o*degrees;
                float bendin = 2.376f, peak = 3.78f;
                // The posts stand 3.24 out on each side and lean in to 2.376 at a height of 3.78.
                // The crossbeam runs 0.4 past each post top.
                Vector3 ofrotpeak = m + o*bendin + Vector3.up*peak, indiepeak = m - o*bendin + Vector3.up*peak;
                Cavern.Tube(solid, sc, ofrot, ofrotpeak, 0.22f, 0.19f, Wood, 5);
                Cavern.Tube(solid, sc, indie, indiepeak, 0.22f, 0.19f, Wood*0.9f, 5);
                Cavern.Tube(solid, sc, ofrotpeak + o*0.4f, indiepeak - o*0.4f, 0.2f, 0.2f, Wood*0.82f, 5);
            }
            if (k == 5 || k == 10) {
                Vector3 gp = Centre(k) + Vector3.up*4.1f;
                // If Models.Place returns false, a double pentagonal pyramid is drawn instead. The
                // light is added either way.
                if (!Models.Place(solid, sc, "lantern", gp, 1.1f, k*0.7f, 1, -1, null, false, Lantern)) {
                    for (int j = 0; j < 5; j++) {
                        float a0 = j/5f*6.283f, c0 = (j + 1)/5f*6.283f;
                        Vector3 p0 = gp + new Vector3(Mathf.Cos(a0), 0, Mathf.Sin(a0))*0.4f, p1 = gp + new Vector3(Mathf.Cos(c0), 0, Mathf.Sin(c0))*0.4f;
                        Tri(rv, rck, gp + Vector3.up*0.45f, p0, p1, Palette.Glowing(Lantern)); Tri(rv, rck, gp + Vector3.down*0.45f, p1, p0, Palette.Glowing(Lantern*0.85f));
                    }
                }
                Cavern.Light(parent, gp + Vector3.down*0.6f, Lantern, 17f, 1.7f);
            }
        }
        foreach (int k in new[] { 0, 16 }) {
            Vector3 g = Centre(k) + Vector3.up*7;
            if (!Models.Place(solid, sc, "lantern", g, 1.1f, k*0.4f, 1, -1, null, false, Lantern)) {
                for (int j = 0; j < 5; j++) {
                    float a0 = j/5f*6.283f, c0 = (j + 1)/5f*6.283f;
                    Vector3 p0 = g + new Vector3(Mathf.Cos(a0), 0, Mathf.Sin(a0))*0.45f, p1 = g + new Vector3(Mathf.Cos(c0), 0, Mathf.Sin(c0))*0.45f;
                    Tri(rv, rck, g + Vector3.up*0.5f, p0, p1, Palette.Glowing(Lantern)); Tri(rv, rck, g + Vector3.down*0.5f, p1, p0, Palette.Glowing(Lantern*0.85f));
                }
            }
            Cavern.Light(parent, g, Lantern, 15f, 1.8f);
        }
        Emit(parent, "Arena Tunnel Floor " + index, v, c);
        Emit(parent, "Tunnel " + index, rv, rck);
        List<Vector3> pad = new List<Vector3>();
        // The path has 21 points. Two extra points beyond each end are moved 2.5 and 5 toward the
        // axis, and every point is lifted 1.3.
        for (int k = -2; k <= 18; k++) {
            Vector3 p = Centre(Mathf.Clamp(k, 0, 16));
            if (k < 0 || k > 16) { // по две дополнительные точки за каждым концом, отведённые к оси
                Vector3 o = Axis(p.y) - p; o.y = 0; o.Normalize();
                p += o * (2.5f*Mathf.Abs(k < 0 ? k : k-16));
            }
            pad.Add(p + Vector3.up*1.3f);
        }
        TunnelPaths.Add(pad);
        Emit(parent, "Tunnel Props " + index, solid, sc, false);
    }
    static void Lanterns(Transform parent, Vector3 from, Vector3 to, int index) {
        List<Vector3> v = new List<Vector3>(); List<Color> c = new List<Color>();
        Vector3 d = new Vector3(to.x - from.x, 0, to.z - from.z).normalized, sd = new Vector3(-d.z, 0, d.x);
        for (int i = 1; i <= 3; i++) {
            // Three posts stand at the quarter points, alternating sides: i = 1 and 3 at -4.2, i =
            // 2 at +4.2.
            Vector3 p = Vector3.Lerp(from, to, i/4f) + sd*(i % 2 == 0 ? 4.2f : -4.2f) + Vector3.up*LaunchR;
            Cavern.Tube(v, c, p + Vector3.up*1.6f, p + Vector3.up*0.4f, 0.07f, 0.07f, Hex("4f8a5c"), 4);
            if (!Models.Place(v, c, "lantern", p, 0.95f, i*1.3f + index, 1, -1, null, false, Lantern)) {
                Color col = Palette.Glowing(Lantern); Vector3 top = p + Vector3.up*0.5f, bottom = p + Vector3.down*0.5f;
                for (int j = 0; j < 5; j++) {
                    float a0 = j/5f*Mathf.PI*2, a1 = (j + 1)/5f*Mathf.PI*2;
                    Vector3 p0 = p + new Vector3(Mathf.Cos(a0), 0, Mathf.Sin(a0))*0.45f, p1 = p + new Vector3(Mathf.Cos(a1), 0, Mathf.Sin(a1))*0.45f;
                    Tri(v, c, top, p0, p1, col); Tri(v, c, bottom, p1, p0, col*0.85f);
                }
            }
        }
        Emit(parent, "Lanterns " + index, v, c, false);
        // Only even indices get a point light at mid-span.
        if (index % 2 == 0) Cavern.Light(parent, Vector3.Lerp(from, to, 0.5f) + Vector3.up*3.5f, Lantern, 18f, 1.4f);
    }
    static void CapStairs(Transform parent, Vector3 from, Vector3 to, int index, System.Random rng) {
        Ledge A = Ledges[index], B = Ledges[index + 1];
        // Big ledges hold the stairs back by half their span, and other ledges by 0.3.
        float lo = A.a + (A.big ? A.span/2 : 0.3f), hi = B.a - (B.big ? B.span/2 : 0.3f);
        if (hi - lo < 0.08f) return; // сомкнись уступы, лестниц между ними нет
        // For example, a rise of 11 gives ceil(5) - 1 = 4 caps. There are never fewer than 3.
        int n = Mathf.Max(3, Mathf.CeilToInt((B.y - A.y)/2.2f) - 1);
        List<Vector3> v = new List<Vector3>(); List<Color> c = new List<Color>(); List<Vector3> solid = new List<Vector3>();
        for (int i = 1; i <= n; i++) {
            // t = i/(n + 1) keeps the caps off both ledges.
            float t = (float)i/(n + 1);
            Vector3 g = P(Mathf.Lerp(lo, hi, t), 93, Mathf.Lerp(A.y, B.y, t));
            Vector3 o = Axis(g.y) - g; float a = Mathf.Atan2(o.z, o.x);
            // Rise alternates 8.5 and 10. The cap arc spans ±1.75 rad around the direction to the
            // axis.
            float rise = 8.5f + 1.5f*(i % 2);
            Cap(v, c, solid, g, rise, Hex("8f8aa0"), Hex("7b7790"), a - 1.75f, a + 1.75f, 0.04f, rng, false);
        }
        Emit(parent, "Cap Stairs " + index, v, c, true, solid);
    }
    // Диск платформы: верх и бока идут и в solid, дно только в меш
    static void Disc(List<Vector3> v, List<Color> c, List<Vector3> solid, Vector3 at, float r, float thick, Color top, Color low) {
        // The hub sits below the centre at thick + r/4, so the bottom forms a shallow cone.
        Vector3 hub = at + Vector3.down*(thick + r*0.25f), b = at + Vector3.down*(thick/2);
        for (int j = 0; j < 8; j++) {
            float a0 = j/8f*Mathf.PI*2, a1 = (j + 1)/8f*Mathf.PI*2;
            Vector3 p0 = at + new Vector3(Mathf.Cos(a0), 0, Mathf.Sin(a0))*r, p1 = at + new Vector3(Mathf.Cos(a1), 0, Mathf.Sin(a1))*r;
            Vector3 q0 = p0 + Vector3.down*thick, q1 = p1 + Vector3.down*thick;
            // start marks where this segment's top and side triangles begin, so only those are
            // copied into solid.
            int start = v.Count;
            Tri(b, v, c, at, p0, p1, top); Tri(b, v, c, p0, q0, p1, top*0.88f); Tri(b, v, c, p1, q0, q1, top*0.88f);
            if (solid != null) for (int i = start; i < v.Count; i++) solid.Add(v[i]);
            Tri(b, v, c, hub, q1, q0, low);
        }
    }
    static void PlankBridge(Transform parent, Vector3 from, Vector3 to) {
        List<Vector3> v = new List<Vector3>(); List<Color> c = new List<Color>();
        Vector3 span = to - from; float len = new Vector2(span.x, span.z).magnitude;
        Vector3 d = new Vector3(span.x, 0, span.z).normalized, sd = new Vector3(-d.z, 0, d.x);
        // The middle drops by 3% of the length, capped at 1.2. At is a parabola, since 4t(1 - t)
        // peaks at 1 when t = 0.5. A length of 30 gives a sag of 0.9.
        float sag = Mathf.Min(1.2f, len*0.03f); // доска провисает
        Vector3 At(float t) => Vector3.Lerp(from, to, t) + Vector3.down*(sag*4*t*(1 - t));
        // Planks are about 1.1 long, with at least 4. Each one fills 8%–92% of its slot, which
        // leaves gaps.
        int n = Mathf.Max(4, Mathf.RoundToInt(len/1.1f));
        for (int i = 0; i < n; i++) {
            Vector3 a = At((i + 0.08f)/n), b = At((i + 0.92f)/n);
            Cavern.Box(v, c, a, b, sd, 2.5f, 0.22f, Wood*(0.85f + 0.3f*((i*37) % 7)/7f));
        }
        // A handrail and a post go on each side every three planks. The handrail end is clamped to
        // t = 1.
        for (int sgn = -1; sgn <= 1; sgn += 2) for (int i = 0; i < n; i += 3) {
            Vector3 a = At((float)i/n) + sd*(sgn*2.5f), b = At((float)Mathf.Min(1, (i + 3f)/n)) + sd*(sgn*2.5f);
            Cavern.Tube(v, c, a + Vector3.up*1.1f, b + Vector3.up*1.1f, 0.09f, 0.09f, Wood*0.8f, 4);
            Cavern.Tube(v, c, a, a + Vector3.up*1.15f, 0.12f, 0.1f, Wood*0.7f, 4);
        }
        if (Capture) {
            Palette.Sink("PlankBridge", v, c);
            if (Palette.SolidSink != null) {
                List<Vector3> tris = new List<Vector3>();
                // The collision strips are 5.2 wide over about 3-unit segments, the same count
                // PlankGame uses, so the captured and in-game shapes match.
                for (int seg = Mathf.Max(3, Mathf.RoundToInt(len/3)), i = 0; i < seg; i++) {
                    Vector3 a = At((float)i/seg), b = At((float)(i + 1)/seg);
                    tris.AddRange(new[] { a - sd*2.6f, b + sd*2.6f, b - sd*2.6f, a - sd*2.6f, a + sd*2.6f, b + sd*2.6f });
                }
                Palette.SolidSink("plank solid", tris);
            }
            return;
        }
        PlankGame(parent, v, c, from, to, sag, len);
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void PlankGame(Transform parent, List<Vector3> v, List<Color> c, Vector3 from, Vector3 to, float sag, float len) {
        // This curve must stay the same as At in PlankBridge, or the colliders drift from the
        // drawn planks.
        Vector3 At(float t) => Vector3.Lerp(from, to, t) + Vector3.down*(sag*4*t*(1 - t));
        GameObject bridge = new GameObject("plank bridge"); bridge.layer = LayerIndex.world.intVal; bridge.transform.SetParent(parent, false);
        Palette.Emit(bridge.transform, "PlankBridge", v, c);
        for (int seg = Mathf.Max(3, Mathf.RoundToInt(len/3)), i = 0; i < seg; i++) {
            Vector3 a = At((float)i/seg), b = At((float)(i + 1)/seg);
            GameObject seg2 = new GameObject("plank solid"); seg2.layer = LayerIndex.world.intVal; seg2.transform.SetParent(bridge.transform, false);
            seg2.transform.position = (a + b)*0.5f + Vector3.down*0.15f; seg2.transform.rotation = Quaternion.LookRotation(b - a, Vector3.up);
            // The deck box sits 0.15 below the curve and is 0.3 longer than its segment, so
            // neighbouring boxes overlap.
            seg2.AddComponent<BoxCollider>().size = new Vector3(5.2f, 0.4f, (b - a).magnitude + 0.3f);
            // Two thin boxes, 1 high at ±2.65 and 0.7 up, act as side rails along each segment.
            foreach (int sgn in new[] { -1, 1 }) { BoxCollider side = seg2.AddComponent<BoxCollider>(); side.center = new Vector3(sgn*2.65f, 0.7f, 0); side.size = new Vector3(0.12f, 1, (b - a).magnitude + 0.3f); }
        }
    }
}
}
