/*
 * Builds the start area of a shaft relative to the spawn point S and a horizontal direction u that
 * points from S toward the shaft axis. StartSet adds each piece to fresh triangle and color lists
 * and passes them to Emit with a separate collision list. Every piece draws from one shared
 * System.Random, so reordering or adding random calls shifts all later layout. The Capture flag
 * swaps spawned smooth meshes for preview triangles and skips the roots, garlands and halos.
 * DecorStacks places shelf stacks opposite the ledges, and both it and StartSet build shelves
 * through Shelf, which picks one of three smoothed shelf meshes by variant index.
 */
using RoR2;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
namespace DeadGodLocations;

// The shaft's start area: the start grove with its stair shelves, a giant mushroom with a small isle
// under it, a root ledge with a launch pad, a mushroom isle with a glowing fall face, hanging roots,
// fruit garlands strung between the caps, and the decor shelf stacks.
public static partial class Shaft
{
    /// <summary>
    /// Builds the grove, giant mushroom, cave mouths, root ledge and isle in a fixed order, because
    /// each one consumes the shared rng in turn, and then hands off to the roots and garlands.
    /// </summary>
    static void StartSet(Transform parent, System.Random rng)
    {
        Vector3 S = Spawn;
        // u is the flattened, normalized direction from spawn toward the axis at spawn height, and
        // right is perpendicular to it in the horizontal plane.
        Vector3 u = (Axis(S.y) - S); u.y = 0; u.Normalize();
        Vector3 right = Vector3.Cross(Vector3.up, u);
        // The grove centre sits 15 units toward the axis, 15 units to the left and 20 units above
        // spawn.
        Vector3 C1 = S + u * 15f - right * 15f; C1.y = S.y + 20f;
        var tris = new List<Vector3>(); var cols = new List<Color>(); var cliff = new List<Vector3>();
        // ARENA START GROVE:
        const float R1 = 5.5f;
        List<Vector3> rim1 = new List<Vector3>();
        for (int i = 0; i < 9; i++)
        {
            float a = i / 9f * 6.283f;
            // Nine rim points with radius jittered between 0.85 and 1.15 of R1 (4.675 to 6.325),
            // and the ring is closed by the modulo in the next loop.
            rim1.Add(C1 + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * (R1 * (0.85f + 0.3f * (float)rng.NextDouble())));
        }
        Vector3 ctr1 = C1 + Vector3.down * 10f;
        RockTop(ctr1, tris, cols, C1, rim1, Color.Lerp(LedgeLow, LedgeHigh, 0.5f), rng);
        for (int i = 0; i < 9; i++)
        {
            Vector3 p0 = rim1[i], p1 = rim1[(i + 1) % 9];
            // The inner skirt ring is pulled 12% toward ctr1 and dropped 22 units, and the outer
            // ring flares to 1.5 times the rim radius around C1 at the fixed world height -62,
            // whatever S.y is.
            Vector3 i0 = Vector3.Lerp(p0, ctr1, 0.12f) + Vector3.down * 22f, i1 = Vector3.Lerp(p1, ctr1, 0.12f) + Vector3.down * 22f;
            Vector3 o0 = new Vector3(C1.x + (p0.x - C1.x) * 1.5f, -62f, C1.z + (p0.z - C1.z) * 1.5f);
            Vector3 o1 = new Vector3(C1.x + (p1.x - C1.x) * 1.5f, -62f, C1.z + (p1.z - C1.z) * 1.5f);
            float rb = 0.75f + 0.3f * (float)rng.NextDouble();
            Tri(ctr1, tris, cols, p0, i0, p1, Rock * rb); Tri(ctr1, tris, cols, p1, i0, i1, Rock * rb * StepA);
            Tri(ctr1 + Vector3.down * 30f, tris, cols, i0, o0, i1, RockDark * (0.9f + 0.3f * (float)rng.NextDouble()));
            Tri(ctr1 + Vector3.down * 30f, tris, cols, i1, o0, o1, RockDark * (0.85f + 0.3f * (float)rng.NextDouble()));
        }
        // The copy is taken before the tufts are added, so cliff holds the rock triangles and,
        // after the loop below, the shelf solids, but never grass.
        foreach (var v in tris) cliff.Add(v);
        for (int i = 0; i < 4; i++) Tuft(tris, cols, C1 + new Vector3(Mathf.Cos(i * 1.57f), 0, Mathf.Sin(i * 1.57f)) * (R1 * (0.3f + 0.3f * (float)rng.NextDouble())) + Vector3.up * 0.05f, 1.2f, rng);
        // kin is the flattened direction from the grove centre back toward spawn, and the stair
        // shelves step out along it.
        Vector3 kin = S - C1; kin.y = 0; kin.Normalize();
        Vector3 kright = new Vector3(-kin.z, 0, kin.x);
        // Each entry gives the height above S.y, the shelf size, a lateral offset that alternates
        // sides, and a push along kin (not an angle). For example, entry 0 lands at kin*5.5 -
        // kright*2.5 and S.y+1, and entry 5 lands at kin*3 and S.y+13.2, still below the grove top
        // at S.y+20.
        var steps = new (float up, float len, float lat, float tilt)[]{
            (1f, 8.0f, -2.5f, 2.5f), (3.5f, 7.0f, 3f, 1.5f), (6.0f, 7.5f, -2.5f, 1f),
            (8.5f, 6.5f, 2.5f, 0.5f), (10.9f, 6f, -1.5f, 0f), (13.2f, 5f, 1.5f, 0f)};
        for (int i = 0; i < steps.Length; i++)
        {
            var (up, len, lat, tilt) = steps[i];
            Vector3 At = C1 + kin * (R1 - 2.5f + tilt) + kright * lat; At.y = S.y + up;
            // Passing i as the variant cycles the three shelf meshes, and every shelf after the
            // first gets a 4 degree tilt and its own teal light.
            Shelf(parent, tris, cols, cliff, i, At, len, kin, rng, null, i == 0 ? 0f : 4f);
            if (i > 0) Cavern.Light(parent, At + kin * (len / 2f) + Vector3.down * 2f, GlowTeal, 13f, 1.6f);
        }
        // a spur out from the top of the stair, along the shaft walkway
        Emit(parent, "Arena Start Spur", tris, cols, true, cliff);
        Cavern.Light(parent, C1 + kin * 3f + Vector3.up * 5f, Lantern, 18, 1.5f);
        // ARENA START GIANT: a giant mushroom over the start, built from the smoothed cap and stem
        // where they are available.
        Vector3 C2 = S + u * 27f + right * 19f; C2.y = S.y + 14f;
        const float r2 = 12f;
        tris = new List<Vector3>(); cols = new List<Color>(); var capLocalTris = new List<Vector3>();
        Vector3 capFwd = new Vector3(Mathf.Cos(1.1f), 0, Mathf.Sin(1.1f)); Vector3 capScl = new Vector3(r2, r2, r2);
        // The smoothed path runs only when both the cap and stem meshes exist, and otherwise Cap
        // builds the cap procedurally into tris and capLocalTris.
        bool giantSmooth = Smooth.Has("giant_cap") && Smooth.Has("giant_stem");
        Vector3 stemCap = new Vector3(C2.x, C2.y - 22f, C2.z);
        if (giantSmooth) {
            Smooth.AddSolid(capLocalTris, "giant_cap", C2, capFwd, capScl);
            // The stem scale is 1.56 wide (0.13*12) and 21.64 tall, from stemCap up to 0.36 under
            // the cap centre.
            Vector3 stemPos = stemCap, stemScl = new Vector3(0.13f * r2, (C2.y - 0.03f * r2) - stemCap.y, 0.13f * r2);
            if (Capture) { Smooth.AddPreview(tris, cols, "giant_cap", C2, capFwd, capScl); Smooth.AddPreview(tris, cols, "giant_stem", stemPos, capFwd, stemScl); }
            else { Smooth.Spawn(parent, "giant_cap", C2, capFwd, capScl, LayerIndex.world.intVal, true); Smooth.Spawn(parent, "giant_stem", stemPos, capFwd, stemScl, LayerIndex.world.intVal, true); }
        }
        else Cap(tris, cols, capLocalTris, C2, r2, CapViolet, CapPale, 0f, 6.2831855f, 0.1f, rng, false);
        // a small rock isle at the foot of the stem
        var rimC = new List<Vector3>();
        const int nC = 8; const float RC = 7.5f;
        for (int i = 0; i < nC; i++) { float a = i / (float)nC * 6.283f; rimC.Add(stemCap + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * (RC * (0.85f + 0.3f * (float)rng.NextDouble()))); }
        Vector3 ctrC = stemCap + Vector3.down * 3f, soff = stemCap + Vector3.down * (RC * 1.1f);
        // pre marks where the isle triangles start, so only the isle (not any cap preview
        // triangles already in tris) is copied into the collision list.
        int pre = tris.Count;
        RockTop(ctrC, tris, cols, stemCap, rimC, Color.Lerp(LedgeLow, LedgeHigh, 0.5f), rng);
        for (int i = 0; i < nC; i++) { Vector3 p = rimC[i], q = rimC[(i + 1) % 8], p2 = p + Vector3.down * 2.2f, q2 = q + Vector3.down * 2.2f;
            // Each rim segment gets a 2.2 unit band and then a fan down to soff, 8.25 units under
            // stemCap, with the fan shade alternating between 0.65 and 0.8.
            Tri(ctrC, tris, cols, p, p2, q, Under); Tri(ctrC, tris, cols, q, p2, q2, Under * 0.9f); Tri(ctrC, tris, cols, p2, soff, q2, Under * (0.65f + 0.15f * (i % 2))); }
        for (int i = pre; i < tris.Count; i++) capLocalTris.Add(tris[i]);
        // The tufts are added after the collision copy, so they have no collision.
        for (int i = 0; i < 4; i++) Tuft(tris, cols, stemCap + new Vector3(Mathf.Cos(i * 1.57f), 0, Mathf.Sin(i * 1.57f)) * (RC * 0.6f) + Vector3.up * 0.05f, 1.2f, rng);
        Emit(parent, "Arena Start Giant", tris, cols, true, capLocalTris);
        // The stem tube runs the full 22 units with radius 1.482 (0.95 of the 1.56 stem width).
        Shrooms.Stem(parent, stemCap, C2.y - stemCap.y, 0.13f * r2 * 0.95f);
        Cavern.Light(parent, C2 + Vector3.down * 5f, GlowTeal, 28, 1.2f);
        // cave mouths in the far wall
        var holes = new (float a, float z, float y)[]{(30f, -33f, 21f), (48f, -21f, 27f)};
        for (int i = 0; i < holes.Length; i++)
        {
            Vector3 p = S + u * holes[i].a + right * holes[i].z; p.y = S.y + holes[i].y;
            bool free = CaveFree(p, 9f);
            // A blocked mouth is moved 8 units further out on its own side and 6 units forward,
            // and then checked once more; if it is still blocked, no cave is built.
            if (!free) { p += right * (holes[i].z < 0 ? -8f : 8f) + u * 6f; free = CaveFree(p, 9f); }
            if (free) Cavern.Cave(parent, p, 6.5f, "Arena Start Cave " + i, -1, false, false, rng, true);
        }
        // START ROOT LEDGE: a noisy rock plug beside the start, with a launch pad on top.
        Vector3 ctr = S + u * 13f + right * 22f; ctr.y = S.y + 2.5f;
        float R = 6.5f;
        tris = new List<Vector3>(); cols = new List<Color>(); var solid = new List<Vector3>();
        List<Vector3> rim = new List<Vector3>();
        // The rim radius spans 0.62 to 1.22 of R (4.03 to 7.93), with up to 0.4 units of vertical
        // jitter, which gives a noisier outline than the grove.
        for (int c = 0; c < 9; c++) { float a = c / 9f * 6.283f; rim.Add(ctr + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * (R * (0.62f + 0.6f * (float)rng.NextDouble())) + Vector3.up * (0.8f * ((float)rng.NextDouble() - 0.5f))); }
        var plat = new List<Vector3>();
        // The lower ring sits 25 to 55% of the way in toward the centre and 3.5 to 7.5 units down,
        // and its triangles fan to the single bottom point off, 15 to 19 units below.
        for (int i = 0; i < 9; i++) plat.Add(Vector3.Lerp(rim[i], ctr, 0.25f + 0.3f * (float)rng.NextDouble()) + Vector3.down * (3.5f + 4f * (float)rng.NextDouble()));
        Vector3 ctrB = ctr + Vector3.down * 4f, off = ctr + Vector3.down * (15f + 4f * (float)rng.NextDouble()) + right * 2f - u * 1.5f;
        RockTop(ctrB, tris, cols, ctr, rim, Color.Lerp(LedgeLow, LedgeHigh, 0.55f), rng);
        for (int i = 0; i < 9; i++)
        {
            int j = (i + 1) % 9; float rb = 0.8f + 0.3f * (float)rng.NextDouble();
            Tri(ctrB, tris, cols, rim[i], plat[i], rim[j], Rock * rb); Tri(ctrB, tris, cols, rim[j], plat[i], plat[j], Rock * rb * 0.88f);
            Tri(ctrB, tris, cols, plat[i], off, plat[j], RockDark * (0.85f + 0.3f * (float)rng.NextDouble()));
        }
        // the launch pad on top of the ledge
        Vector3 padC = ctr + u * 1.5f + right * 1.2f + Vector3.up * 1.9f;
        const int padN = 6;
        var padRim = new List<Vector3>();
        // Six pad rim points at 0.3 to 0.5 of R (1.95 to 3.25), rotated 0.4 radians, with the pad
        // top 1.9 units above the ledge centre.
        for (int i = 0; i < padN; i++) { float a = i / (float)padN * 6.283f + 0.4f; padRim.Add(padC + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * (R * (0.3f + 0.2f * (float)rng.NextDouble()))); }
        RockTop(padC + Vector3.down * 3f, tris, cols, padC, padRim, Color.Lerp(LedgeLow, LedgeHigh, 0.7f), rng);
        for (int i = 0; i < padN; i++)
        {
            Vector3 pa = padRim[i], pb = padRim[(i + 1) % padN];
            // The pad sides flare 25% outward as they drop LaunchH.
            Vector3 pa2 = pa + (pa - padC) * 0.25f + Vector3.down * LaunchH, pb2 = pb + (pb - padC) * 0.25f + Vector3.down * LaunchH;
            Tri(padC + Vector3.down * 3f, tris, cols, pa, pa2, pb, Rock * 1.05f);
            Tri(padC + Vector3.down * 3f, tris, cols, pb, pa2, pb2, Rock * 0.95f);
        }
        // Collision is snapshotted before the tufts, while Mini gets solid directly, so the mini
        // mushrooms can still add to it.
        foreach (var v in tris) solid.Add(v);
        for (int i = 0; i < 9; i++) Tuft(tris, cols, Vector3.Lerp(rim[i], ctr, 0.12f + 0.1f * (float)rng.NextDouble()) + Vector3.up * 0.1f, 1.3f + 0.4f * (float)rng.NextDouble(), rng);
        for (int i = 0; i < 2; i++) Mini(tris, cols, ctr + new Vector3(Mathf.Cos(i * 3f + 1f), 0, Mathf.Sin(i * 3f + 1f)) * 2f, 1.2f + 0.8f * (float)rng.NextDouble(), 0.6f + 0.3f * (float)rng.NextDouble(), CapPale, true, rng, solid);
        Emit(parent, "Arena Start Root Ledge", tris, cols, true, solid);
        Cavern.Light(parent, ctr + Vector3.down * 8f - right * 3f, GlowTeal, 18, 1.5f);
        // The roots use their own seed, so skipping them in Capture does not change the shared rng
        // sequence.
        if(!Capture) StartRoots(parent, ctr, R, S);
        // a small mushroom isle out in the shaft, at the first free spot, with a glowing fall face
        // down from its edge
        foreach (var (oo, oy) in new (float a, float y)[] { (42f, 3f), (36f, -4f), (50f, 8f), (44f, -10f) })
        {
            Vector3 p = S + u * oo + right * oy; p.y = S.y + 17f;
            if (!CaveFree(p, 6f)) continue;
            var itris = new List<Vector3>(); var icols = new List<Color>(); var icliff = new List<Vector3>();
            const int nI = 8; const float RI = 4.6f;
            List<Vector3> irim = new List<Vector3>();
            for (int i = 0; i < nI; i++)
            {
                float a = i / (float)nI * 6.283f;
                irim.Add(p + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * (RI * (0.8f + 0.4f * (float)rng.NextDouble())));
            }
            // i0 is the fan centre 3 units down, and i3 is the lowest point, 11 units down and
            // shifted 1.2 units right.
            Vector3 i0 = p + Vector3.down * 3f, i3 = p + Vector3.down * 11f + right * 1.2f;
            RockTop(i0, itris, icols, p, irim, Color.Lerp(LedgeLow, LedgeHigh, 0.6f), rng);
            for (int i = 0; i < nI; i++)
            {
                Vector3 q0 = irim[i], q1 = irim[(i + 1) % nI];
                Vector3 q0b = Vector3.Lerp(q0, p, 0.25f) + Vector3.down * 4f;
                Vector3 q1b = Vector3.Lerp(q1, p, 0.25f) + Vector3.down * 4f;
                Tri(i0, itris, icols, q0, q0b, q1, Rock * 0.95f);
                Tri(i0, itris, icols, q1, q0b, q1b, Rock * 0.85f);
                Tri(i0, itris, icols, q0b, i3, q1b, RockDark * (0.9f + 0.2f * (i % 2)));
            }
            foreach (var v in itris) icliff.Add(v);
            for (int i = 0; i < 4; i++) Tuft(itris, icols, p + new Vector3(Mathf.Cos(i * 1.57f + 0.5f), 0, Mathf.Sin(i * 1.57f + 0.5f)) * (RI * 0.55f) + Vector3.up * 0.05f, 1.2f, rng);
            for (int i = 0; i < 3; i++) Mini(itris, icols, p + new Vector3(Mathf.Cos(i * 2.1f), 0, Mathf.Sin(i * 2.1f)) * 1.2f, 1.6f + 0.9f * (float)rng.NextDouble(), 0.7f + 0.3f * (float)rng.NextDouble(), CapPale, true, rng, icliff);
            Vector3 outH = S - p; outH.y = 0; outH.Normalize();
            Vector3 outV = new Vector3(-outH.z, 0, outH.x);
            // The launch point sits 0.7 RI toward spawn, 0.4 RI to the side and 0.3 units down,
            // and the fall face hangs from it down to S.y-55.
            Vector3 launch = p + outH * (RI * 0.7f) - outV * (RI * 0.4f) + Vector3.down * 0.3f;  // the edge where you step off
            // the glowing fall face down from the isle edge
            Fall(itris, icols, launch, S.y - 55f, 2.2f, outV, Palette.Glowing(new Color(0.6f, 0.86f, 0.95f) * 0.85f), rng);
            Emit(parent, "Arena Start Isle", itris, icols, true, icliff);
            Cavern.Light(parent, p + Vector3.up * 4f, new Color(0.55f, 0.8f, 1f), 16, 1.8f);
            // soft glow halos rising from the isle
            if (Capture) break;
            // Four halos rise 1.4 units apart and widen by 0.7 each, with alpha fading from 0.22
            // to 0.13.
            for (int i = 0; i < 4; i++) SoftGlow.Halo(p + Vector3.up * (3f + 1.4f * i) + outV * (0.8f * Mathf.Sin(i * 2f)), LaunchR + 0.7f * i, new Color(0.6f, 0.85f, 1f, 0.22f - 0.03f * i));
            break;
        }
        if(!Capture) StartGarlands(parent, S, u, right, C1, C2, rng);
    }

    // the Arena Start's hanging roots: four tubes draping down off the root ledge, each with a sag
    // and a helical bob.
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void StartRoots(Transform parent, Vector3 L, float rr, Vector3 S)
    {
        // Without the root texture no roots are built at all.
        if (!Smooth.HasTex("root")) return;
        var T = new Smooth.Tubes(); var rng = new System.Random(977);
        // triA is the angle from the ledge toward spawn, and the four roots fan around it at
        // offsets of -1.05, -0.35, 0.35 and 1.05 radians, each with a jitter of up to ±0.125.
        Vector3 o2 = S - L; o2.y = 0; o2.Normalize(); float triA = Mathf.Atan2(o2.z, o2.x);
        for (int side = 0; side < 4; side++)
        {
            float tri = triA + (side - 1.5f) * 0.7f + ((float)rng.NextDouble() - 0.5f) * 0.25f; Vector3 o = new Vector3(Mathf.Cos(tri), 0, Mathf.Sin(tri)), latr = new Vector3(-o.z, 0, o.x);
            // down is the total drop (24 to 34 units) and sg is the starting tube radius (0.6 to
            // 0.7).
            float down = 24f + 10f * (float)rng.NextDouble(), sg = 0.6f + 0.1f * (float)rng.NextDouble();
            float ph = (float)rng.NextDouble() * 6.28f; float hb = 1f + 0.8f * (float)rng.NextDouble();
            float rn = rr * (0.8f + 0.25f * (float)rng.NextDouble());
            var v = new List<Vector3>(); var rr1 = new List<float>();
            for (int i = 0; i <= 22; i++)
            {
                // The 23 samples split into two phases: fr ramps from 0 to 1 over the first 16% of
                // the root, and fe ramps from 0 to 1 over the rest.
                float t = i / 22.0f; float fr = Mathf.Clamp01(t / 0.16f), fe = Mathf.Clamp01((t - 0.16f) / 0.84f);
                // The radial distance starts 3.6 units inside rn, reaches rn at t=0.16, bulges by
                // up to 0.7, and ends at rn-0.9 once the inward pull of 1.6*fe² wins.
                float ra = rn - 3.6f * (1f - fr) + 0.7f * Mathf.Sin(fe * 1.57f) - 1.6f * fe * fe;
                // At t=0 the root starts slightly above L (-0.55*sg), at t=0.16 it is 0.9 units
                // down, and at the tip it is down+0.9 units down.
                float dp = -sg * 0.55f * (1f - fe) + 0.9f * fr * fr * fr + down * fe * (0.35f + 0.65f * fe);
                // bc is a sway that grows with fe to amplitude hb, applied both sideways and half
                // as much radially, which gives the helical bob.
                float bc = hb * fe * Mathf.Sin(fe * 8.5f + ph);
                // The tube radius tapers by smoothstep from sg to 0.15.
                v.Add(L + o * (ra + 0.5f * bc) + latr * bc + Vector3.down * dp); rr1.Add(Mathf.Lerp(sg, 0.15f, t * t*(3-2*t)));
            }
            T.Add(v, rr1, 10, 9f);
        }
        T.Build(parent, "StartRoots", "root", LayerIndex.world.intVal, true, 0.5f);
    }

    // the three garlands strung around the start caps: each is one rope tube with glowing fruits
    // hanging off it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void StartGarlands(Transform parent, Vector3 S, Vector3 u, Vector3 right, Vector3 C1, Vector3 C2, System.Random rng)
    {
        // Without the rope texture or the fruit mesh no garlands are built.
        if (!Smooth.HasTex("rope") || !Smooth.Has("fruit_s")) return;
        var T = new Smooth.Tubes();
        float rnd() => (float)rng.NextDouble();
        // line adds a parabolic sag that peaks at the midpoint (4t(1-t)=1 at t=0.5) plus a drift
        // scaled to 2.5% of the span. For a 20 unit span with sag 5, the midpoint hangs about 5.3
        // units below the chord, and the end lands about 1 unit above b because cos(3) is near -1.
        Vector3 line(Vector3 a, Vector3 b, float t, float sag) => Vector3.Lerp(a,b,t) + Vector3.down*(sag*4f*t*(1-t)) + Vector3.down*(Vector3.Distance(a,b)*0.025f*t*(1+3f*(float)System.Math.Cos(t*3.0)));
        void Garland(Vector3 a, Vector3 b, int n, float sag)
        {
            var v = new List<Vector3>(); var rl = new List<float>();
            int segs = 14;
            // The rope has 15 points, each with a random radius from 0.13 to 0.17.
            for (int i = 0; i <= segs; i++) { v.Add(line(a, b, i / (float)segs, sag)); rl.Add(0.13f + 0.04f * rnd()); }
            T.Add(v, rl, 6, 1.6f);
            for (int i = 0; i < n; i++)
            {
                // The fruits are evenly spaced with up to ±0.2/n of jitter; with n=5 the first
                // fruit falls between t=0.06 and t=0.14.
                float t = (i + 0.5f + (rnd() - 0.5f) * 0.4f) / n;
                float len = 1f + 1.8f * rnd(), r = 0.5f + 0.25f * rnd();
                // The fruit centre e hangs len+r below the rope point, and the string ends at
                // e+up*r, the top of the fruit.
                Vector3 k = line(a, b, t, sag), e = k + Vector3.down * (len + r);
                T.Add(new[] { k, k + Vector3.down * (len * 0.5f) + new Vector3(0.1f, 0, 0.08f), e + Vector3.up * r }, new[] { 0.06f, 0.05f, 0.045f }, 5, 1.6f);
                float ang = rnd() * 6.28f;
                Smooth.Spawn(parent, "fruit_s", e, new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)), new Vector3(r, r, r), LayerIndex.world.intVal, false);
                SoftGlow.Halo(e, r * LaunchR, new Color(1f, 0.62f, 0.3f, 0.24f));
                // Only even-indexed fruits get a light, which is 3 of 5 or 2 of 4.
                if (i % 2 == 0) Cavern.Light(parent, e, Lantern, 11, 1.5f);
            }
        }
        Vector3 mid = S + u * 5f;
        // The first garland joins the two caps, and the other two hang from high points left and
        // right of the shaft down to C1 and to a point under and behind C2.
        Garland(C1 + Vector3.up * 1f, C2 + Vector3.up * 5f, 5, 5f);
        Garland(mid - right * 9f + Vector3.up * 12f - u * 6f, C1 + Vector3.up * 1f, 4, 3f);
        Garland(mid + right * 10f + Vector3.up * 12f - u * 6f, C2 + Vector3.down * 1f - u * 9f, 4, 3.5f);
        T.Build(parent, "Garlands", "rope", LayerIndex.world.intVal, false, -1f);
    }

    // the far-wall mixed shelf stacks
    static int DecorStacks(Transform parent, System.Random rng)
    {
        // n counts the stacks built, and it also sets the shelf variants and light parity.
        int n = 0;
        var spots = new List<(float a, float y, float r)>();
        // The first spot sits just off Ledges[0] with scale 21. The rest sit opposite ledges 1 to
        // 18 (angle+π with ±0.25 jitter), 3 to 9 units above the ledge, with scale 12 to 19, so
        // Ledges needs at least 19 entries.
        spots.Add((Ledges[0].a - 0.66f, 3f, 21f));
        for (int i = 1; i < 19; i++) spots.Add((Ledges[i].a + Mathf.PI + ((float)rng.NextDouble() - 0.5f) * 0.5f, Ledges[i].y + 3f + 6f * (float)rng.NextDouble(), 12f + 7f * (float)rng.NextDouble()));
        foreach (var (a0, y, scl) in spots)
        {
            bool near = false;
            // The angle difference is wrapped into ±π through atan2. A spot is skipped within 0.95
            // radians and 24 height of any ledge, and Ledges[0] is ignored for as long as n is
            // still 0.
            foreach (var o in Ledges) if (Mathf.Abs(Mathf.Atan2(Mathf.Sin(a0 - o.a), Mathf.Cos(a0 - o.a))) < 0.95f && Mathf.Abs(o.y - y) < 24f) { if (n == 0 && o == Ledges[0]) continue; near = true; }
            if (near) continue;
            var tris = new List<Vector3>(); var cols = new List<Color>(); var cliff = new List<Vector3>();
            Vector3 at = P(a0, 92f, y);
            Vector3 inward = Axis(y) - at; inward.y = 0; inward.Normalize();
            Vector3 rightv = new Vector3(-inward.z, 0, inward.x);
            // The base shelf uses variant n, and the stacked pieces use n+1+i, so neighbouring
            // pieces differ.
            Shelf(parent, tris, cols, cliff, n, at, scl, inward, rng, null);
            // the stack: extra shelves at fixed offsets in the base shelf's own frame, each with its
            // own scale and tilt
            for (int i = 0; i < ShelfStack.Length; i++)
            {
                var (u0, l0, up, rs, so) = ShelfStack[i];
                // All offsets are in units of scl, and raised pieces gain an extra rs*sin(tilt).
                // For example, up=0.5, rs=0.6 and a 10 degree tilt give 0.604*scl.
                Vector3 sat = at + inward * (u0 * scl) + rightv * (l0 * scl) + Vector3.up * ((up + (up > 0 ? rs * Mathf.Sin(so * Mathf.Deg2Rad) : 0f)) * scl);
                Shelf(parent, tris, cols, cliff, n + 1 + i, sat, scl * rs, inward, rng, null, so);
            }
            Tuft(tris, cols, at + inward * (scl * 0.5f) + Vector3.up * 0.4f, 1.4f, rng);
            Emit(parent, "Decor Stack " + n, tris, cols, true, cliff);
            // Every second stack gets a teal light with a range of 2.2 times its scale.
            if (n % 2 == 0) Cavern.Light(parent, at + inward * (scl * 0.6f) + Vector3.down * (scl * 0.3f), GlowTeal, scl * 2.2f, 1.0f);
            n++;
        }
        return n;
    }

    // one smoothed mushroom shelf piece facing inward, with a slight random yaw and an optional
    // outward tilt (in degrees).
    static bool Shelf(Transform parent, List<Vector3> v, List<Color> c, List<Vector3> solid, int variant, Vector3 at, float r, Vector3 inward, System.Random rng, Ledge owner, float tilt = 0f)
    {
        // The double modulo keeps the index between 0 and 2 even when variant is negative.
        string vn = ShelfNames[(variant % 3 + 3) % 3];
        if (!Smooth.Has(vn)) return false;
        inward.y = 0; inward.Normalize();
        // The random yaw is at most ±0.25 radians, applied by rotating inward about the vertical.
        float wob = 0.5f * ((float)rng.NextDouble() - 0.5f), wobCos = Mathf.Cos(wob), wobSin = Mathf.Sin(wob);
        Vector3 a = new Vector3(inward.x * wobCos - inward.z * wobSin, 0, inward.x * wobSin + inward.z * wobCos);
        // When an owner is given, it records which mesh was used and the yawed direction.
        if (owner != null) { owner.shelf = vn; owner.shelfRight = a; }
        Vector3 scale = new Vector3(r, r, r);
        Vector3 drawnUp = Vector3.up;
        Vector3 scaleRight = a;
        if (tilt != 0f)
        {
            float cs = Mathf.Cos(tilt * Mathf.Deg2Rad), si = Mathf.Sin(tilt * Mathf.Deg2Rad);
            Vector3 o = Vector3.Cross(Vector3.up, inward); float dOut = Vector3.Dot(a, inward), dO = Vector3.Dot(a, o);
            // The yawed direction is split into its inward part and its sideways part. Only the
            // inward part is tipped down by the tilt, and the up vector leans toward inward by the
            // same angle.
            scaleRight = (inward * cs - Vector3.up * si) * dOut + o * dO; drawnUp = Vector3.up * cs + inward * si;
        }
        // Collision is always recorded, while the visual is either preview triangles or a spawned
        // mesh.
        Smooth.AddSolid(solid, vn, at, scaleRight, scale, drawnUp);
        if (Capture) Smooth.AddPreview(v, c, vn, at, scaleRight, scale, drawnUp);
        else Smooth.Spawn(parent, vn, at, scaleRight, scale, LayerIndex.world.intVal, true, drawnUp);
        return true;
    }
}
