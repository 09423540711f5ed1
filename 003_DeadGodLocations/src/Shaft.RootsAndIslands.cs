/*
 * Builds the shaft's roots, floating arena islands, waterfalls and bone skeletons, either as
 * vertex and color lists or as game objects under a parent transform. Roots uses RootsSmooth when
 * not capturing and a root texture exists; otherwise it stacks faceted Cavern.Tube segments.
 * RootsSmooth grows each root recursively and turns thick parts of the ledge roots into capsule
 * colliders. Fall adds every waterfall source to FallSpots, and FallsGame later reads that list to
 * spawn particle streams and mist, so Fall must run first. Islands also links each island to the
 * nearest ledge at a similar height with a liana and records that island in IslandSpots.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace DeadGodLocations;

public static partial class Shaft
{
    // Корни гладкими трубами: ствол и ветви, мох на развилках, твёрдые комли с коллайдерами.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static int RootsSmooth(Transform parent, Random rng)
    {
        // Collects the tubes from every recursive Grow call; nothing is built until tubes.Build
        // runs after both root loops.
        var tubes = new Smooth.Tubes();
        var count = 0;
        var mossV = new List<Vector3>();
        var mossC = new List<Color>();
        // Capsule spans (start, end, radius) gathered during Grow; they become colliders only if
        // Build returns an object.
        var hard = new List<(Vector3 from, Vector3 to, float r)>();
        float Rnd(
        ) => (float)rng.NextDouble();
        // Grows one tube of 9 points spaced length/8 apart. For levels 0 and 1 it then forks two
        // children from the next-to-last point, so each Root call yields 1 + 2 + 4 = 7 tubes.
        void Grow(
            Vector3 p,
            Vector3 dir,
            float length,
            float x,
            int level,
            bool solid
        )
        {
            var pts = new List<Vector3>();
            var rads = new List<float>();
            var stepLen = length / 8f;
            var phase = Rnd() * 6.28f;
            // Sideways axis for the sine sway; it is taken from the starting direction and is not
            // recomputed as dir bends.
            var lat = Vector3.Cross(Vector3.up, dir).normalized;
            // Ствол почти не сужается, тонкие ветки к концу сходят на нет.
            for (var i = 0; i <= 8; i++)
            {
                var n = i / 8f;
                pts.Add(p);
                // Example with x = 4: a trunk or level-1 branch thins to about 3.5 at point 7, and
                // its last point is cut to 4*0.85*0.6 = 2.04. A level-2 branch keeps 4 up to n =
                // 0.3 and ends at 0.8.
                rads.Add(level < 2
                    ? x * (1f - 0.15f * n) * (i == 8 ? 0.6f : 1f)
                    : x * (1f - 0.8f * Mathf.Pow(Mathf.Clamp01((n - 0.3f) / 0.7f), 1.3f)));
                // Each step bends the direction downward, more for deeper levels (0.07, 0.10,
                // 0.13), and adds a sideways sine sway with a random phase per tube.
                dir = (dir + Vector3.down * (0.07f + 0.03f * level) +
                       lat * (0.07f * Mathf.Sin(i * 0.7f + phase))).normalized;
                // Steep directions are clipped at y = -0.6 and renormalized, which flattens them
                // somewhat, so roots sag without plunging straight down.
                if (dir.y < -0.6f)
                {
                    dir.y = -0.6f;
                    dir.Normalize();
                }

                // The point advances after it is stored, so the position after the last step is
                // never used.
                p += dir * stepLen;
            }
            // After the tube is queued, solid levels 0 and 1 add capsule spans 0→2, 2→4, 4→6 and
            // 6→8 wherever the radius at the first point exceeds 0.7, using 0.9 of that radius.
            tubes.Add(
                pts,
                rads,
                level == 0 ? 10 : level == 1 ? 8 : 6,
                14f
            );
            // Толстые участки твёрдых корней идут в коллайдеры.
            if (solid && level < 2)
                for (var i = 0; i + 1 < pts.Count; i += 2)
                    if (rads[i] > 0.7f)
                        hard.Add((pts[i], pts[Mathf.Min(i + 2, pts.Count - 1)], rads[i] * 0.9f));
            // Level-2 branches end the recursion here.
            if (level >= 2) return;
            // Выходные отводы: почти горизонтальные ответвления в обе стороны.
            var fork = pts[pts.Count - 2];
            // Forks start at point 7 and take the direction of the final step and the radius at
            // that point.
            var axis = (pts[pts.Count - 1] - fork).normalized;
            var from = rads[rads.Count - 2];
            if (level < 2)
                Tuft(mossV, mossC, fork + Vector3.up * (from * 0.8f),
                    1.2f + 0.8f * Rnd(), rng
                );
            // One yaw is +22..42 degrees and the other -22..42, so the pair splits to both sides
            // of the parent axis.
            var yaw = (22f + 20f * Rnd()) * Mathf.Deg2Rad;
            var yaw2 = -(22f + 20f * Rnd()) * Mathf.Deg2Rad;
            foreach (var yw in new[]
             {
                 yaw,
                 yaw2
             })
            {
                var cos = Mathf.Cos(yw);
                var sin = Mathf.Sin(yw);
                // Rotates the axis about the vertical by yw and lifts it by up to 0.12 before
                // normalizing.
                var nd = new Vector3(axis.x * cos - axis.z * sin,
                        axis.y + 0.12f * Rnd(), axis.x * sin + axis.z * cos
                    )
                    .normalized;
                // Children are 0.8 to 1.1 times as long. The positive-yaw child gets 0.64 of the
                // fork radius and the other 0.56; for example, a radius of 3 becomes 1.92 and
                // 1.68.
                Grow(fork, nd,
                    length * (0.8f + 0.3f * Rnd()),
                    from * (yw > 0 ? 0.64f : 0.56f), level + 1,
                    solid
                );
            }
        }
        void Root(float a0, float y0, float turn, float length, float r0, bool solid)
        {
            // The start direction is flattened toward Axis(y0), turned by turn degrees about the
            // vertical and given a slight upward tilt of 0.12.
            var start = WallPoint(a0, y0, -1.5f);
            var dir = Axis(y0) - start;
            dir.y = 0f;
            dir.Normalize();
            var cos = Mathf.Cos(turn * Mathf.Deg2Rad);
            var sin = Mathf.Sin(turn * Mathf.Deg2Rad);
            var nd = new Vector3(dir.x * cos - dir.z * sin, 0.12f, dir.x * sin + dir.z * cos).normalized;
            Grow(start, nd, length, r0, 0, solid);
        }
        // Five free-hanging, non-solid roots. y0 cycles through -9, -16, -23, -30 and -9, and
        // lights are added on roots 0 and 3.
        for (var i = 0; i < 5; i++)
        {
            float a0 = i * 1.3f + 0.25f + 0.2f * Rnd();
            float y0 = -9f - (i % 4 * 7f);
            Root(a0, y0, (Rnd() - 0.5f) * 70f,
                13f + 5f * Rnd(), 3.4f + 1.8f * Rnd(), false
            );
            if (i % 3 == 0) Cavern.Light(parent, P(a0, 54.000004f, y0 - 14f), GlowTeal, 26f, 1f);
            ++count;
        }
        // Комли у первой полки, по обе её стороны.
        var rail = Ledges[0];
        // Even i sits past one end of the first ledge and odd i past the other. Roots i = 2 and 3
        // are pushed 0.16 farther out and start 12 higher than i = 0 and 1.
        for (var i = 0; i < 4; i++)
        {
            var side = i % 2 == 0 ? 1f : -1f;
            float along = rail.a + side * (rail.span * 0.5f + 0.2f + 0.16f * (i / 2) + 0.05f * Rnd());
            Root(along, 26f + 12f * (i / 2) + 4f * Rnd(),
                side * (10f + 25f * Rnd()), 11f + 4f * Rnd(),
                3.8f + 1f * Rnd(), true
            );
            // Every ledge root gets its own light.
            Cavern.Light(parent, P(along, 72f, 8f), GlowTeal, 22f, 0.9f);
            ++count;
        }
        // Build runs once for all queued tubes; a null result skips both the moss and the
        // colliders.
        var go = tubes.Build(parent, "Roots", "root", LayerIndex.world.intVal, true, 0.38f);
        if (go) Palette.Emit(go.transform, "RootMoss", mossV, mossC, glow: false);
        // Твердые комли: невидимый коллайдер слоя окружения.
        if (go)
            foreach (var (f0, f1, r) in hard)
            {
                // Each capsule's local Y runs from f0 to f1 (direction 1 is the Y axis). Unity
                // includes the end caps in height, so adding 2r makes the straight part match the
                // segment length.
                var seg = new GameObject("root solid") { layer = LayerIndex.world.intVal };
                seg.transform.SetParent(go.transform, false);
                seg.transform.position = 0.5f * (f0 + f1);
                seg.transform.rotation = Quaternion.FromToRotation(Vector3.up, (f1 - f0).normalized);
                var cap = seg.AddComponent<CapsuleCollider>();
                cap.radius = r;
                cap.height = (f1 - f0).magnitude + r * 2f;
                cap.direction = 1;
            }
        // Counts only level-0 roots (5 + 4 = 9), not branches.
        return count;
    }

    private static int Roots(Transform parent, Random rng)
    {
        // Falls back to faceted tubes when capturing or when no root texture is available; the 12
        // roots built here have no colliders.
        if (!Capture && Smooth.HasTex("root"))
            return RootsSmooth(parent, rng);
        var v = new List<Vector3>();
        var c = new List<Color>();
        var count = 0;
        for (var i = 0; i < 12; i++)
        {
            // Комли напарывают на шахту по всей высоте.
            float a0 = i * 0.55f + 0.25f + 0.2f * (float)rng.NextDouble();
            // y0 cycles through -9, -16, -23 and -30 across the 12 roots.
            float y0 = -9f - (i % 4 * 7f);
            var turn = 0.35f + 0.5f * (float)rng.NextDouble();
            var r0 = 2.2f + 1.4f * (float)rng.NextDouble();
            var start = WallPoint(a0, y0, -1f);
            // len carries the previous segment's end radius into the next Tube call, so joints
            // keep the same thickness; it starts at r0.
            float len = r0;
            var col = Color.Lerp(RootCol, Hex("3b4a45"), 0.55f);
            for (var k = 1; k <= 10; k++)
            {
                var n = k / 10f;
                // Over ten segments, the first P argument drifts by turn. The second falls from 92
                // toward 16.2, mostly early because of the 0.8 power. The third eases from y0 to
                // -72 along n squared, with a sine wobble of ±2.5.
                var end = P(a0 + turn * n,
                    Mathf.Lerp(92f, 16.2f, Mathf.Pow(n, 0.8f)),
                    Mathf.Lerp(y0, -72f, n * n) + 2.5f * Mathf.Sin(n * 5f + i)
                );
                // Radius tapers linearly to 0.4 of r0 at the tip, e.g. from 3 down to 1.2.
                var rr = r0 * (1f - 0.6f * n);
                Cavern.Tube(v, c, start, end, len, rr, col * (0.8f + 0.2f * (k % 2)), 7);
                // Плёнка с верхней стороны, заметно тоньше комля.
                Cavern.Tube(v, c, start + Vector3.up * (len + 0.06f),
                    end + Vector3.up * (rr + 0.06f), 0.3f, 0.24f,
                    Palette.Glowing(Moss * 0.95f), 4
                );
                // Even roots get a twig on their first seven segments.
                if (i % 2 == 0 && k < 8)
                {
                    // Боковая веточка вниз-вбок.
                    var side = Vector3.Cross(end - start, Vector3.up).normalized;
                    Cavern.Tube(v, c, start + side * (len + 0.04f) + Vector3.up * (len * 0.3f),
                        end + side * (rr + 0.04f) + Vector3.up * (rr * 0.3f), 0.2f, 0.16f,
                        Palette.Glowing(Moss * 0.75f), 4
                    );
                }
                start = end;
                len = rr;
            }
            // Lights go on roots 0, 3, 6 and 9.
            if (i % 3 == 0)
                Cavern.Light(parent, P(a0 + turn * 0.4f, 54.000004f, y0 - 14f),
                    GlowTeal, 26f, 1f
                );
            ++count;
        }
        Emit(parent, "Roots", v, c);
        return count;
    }

    private static int Islands(Transform parent, Random rng)
    {
        var v = new List<Vector3>();
        var c = new List<Color>();
        // One glowing water color is shared by the main waterfall and both island streams.
        var water = Palette.Glowing(new Color(0.55f, 0.82f, 0.9f) * 0.8f);
        // Водопад с верхней полки.
        var origin = WallPoint(Mathf.PI - Turn, 244.8f, 2f);
        // side points horizontally from the source toward Axis at its height. The fall is nudged
        // 1.5 along it, and its width spans the perpendicular.
        var side = Axis(origin.y) - origin;
        side.y = 0f;
        side.Normalize();
        Fall(v, c, origin + side * 1.5f, -72f, 3.2f,
            new Vector3(-side.z, 0, side.x), water, rng
        );
        Cavern.Light(parent, origin + Vector3.down * 40f,
            new Color(0.6f, 0.85f, 0.9f), 40f, 0.9f
        );
        Emit(parent, "Waterfall", v, c);
        var done = 0;
        Vector3[] spots =
        {
            new(1.9f, 34f, 122.4f),
            new(5f, 30f, 204.00002f)
        };
        // Each spot is passed through P to get the island center. done both counts islands and
        // numbers their names, so every spot is counted whether or not a liana is made.
        foreach (var yx in spots)
        {
            var cc = P(yx.x, yx.y, yx.z);
            var iv = new List<Vector3>();
            var ic = new List<Color>();
            var outer = new List<Vector3>();
            // Nine rim points at radius 11 to 14, evenly spaced around the center in the
            // horizontal plane.
            for (var i = 0; i < 9; i++)
            {
                float an = i / 9f * 6.283f;
                outer.Add(cc + new Vector3(Mathf.Cos(an), 0f, Mathf.Sin(an)) *
                    (11f + 3f * (float)rng.NextDouble()));
            }

            var top = cc + Vector3.down * 3f;
            // The underside tip lies 20 to 26 below the center, while the rim skirt drops only 3.
            var bot = cc + Vector3.down * (20f + 6f * (float)rng.NextDouble());
            RockTop(top, iv, ic, cc, outer, Color.Lerp(LedgeLow, LedgeHigh, 0.6f), rng
            );
            // For each rim edge, two triangles form a vertical skirt 3 deep, and a third joins the
            // skirt's lower edge to bot, closing a cone underneath. Alternate wedges differ in
            // shade.
            for (var i = 0; i < 9; i++)
            {
                var a = outer[i];
                var b = outer[(i + 1) % 9];
                var ad = a + Vector3.down * 3f;
                var bd = b + Vector3.down * 3f;
                Tri(top, iv, ic, a, ad, b, Under);
                Tri(top, iv, ic, b, ad, bd, Under * 0.9f);
                Tri(top, iv, ic, bot, bd, ad, Under * (0.7f + 0.15f * (i % 2)));
            }
            // wheel copies the rock vertices before vegetation is added and is passed to Pool,
            // Mini and Emit as their last argument.
            var wheel = new List<Vector3>(iv);
            // Зелень острова.
            for (var i = 0; i < 6; i++)
                Tuft(iv, ic,
                    cc + new Vector3(Mathf.Cos(i * 1.05f), 0f,
                             Mathf.Sin(i * 1.05f)
                         ) *
                    (4f + 5f * (float)rng.NextDouble()) + Vector3.up * 0.05f,
                    1.2f, rng
                );
            Pool(iv, ic, cc + new Vector3(-2.5f, 0f, 1.5f), 3.4f, rng, wheel);
            Mini(iv, ic,
                cc + new Vector3(3.5f, 0f, -2.5f),
                4.2f, 2.6f, CapViolet, false, rng, wheel
            );
            Mini(iv, ic,
                cc + new Vector3(5.2f, 0f, -0.8f),
                2.4f, 1.5f, CapPale, false, rng, wheel
            );
            for (var i = 0; i < 2; i++)
                Fruit(iv, ic,
                    Vector3.Lerp(cc, bot, 0.45f + 0.2f * i) +
                    new Vector3(i == 0 ? 3f : -2.5f, 0f, i == 0 ? 1f : -2f),
                    3f + 3f * (float)rng.NextDouble(), 1.3f, rng
                );
            // Тонкий ручей от бортика к колодцу.
            var rimp = outer[0];
            // The stream leaves from rim point 0, pushed 0.4 outward and 0.3 down, and drops 60. A
            // width of 1.4 gives Fall two bands.
            var outward = rimp - cc;
            outward.y = 0f;
            outward.Normalize();
            Fall(iv, ic, rimp + outward * 0.4f + Vector3.down * 0.3f,
                rimp.y - 60f, 1.4f,
                new Vector3(-outward.z, 0, outward.x), water, rng
            );
            Emit(parent, $"Arena Island {done}", iv, ic, solid: true, nocoll: wheel);
            Cavern.Light(parent, cc + Vector3.up * 5f, GlowTeal, 24f, 1.1f);
            // Лиана-мостик к ближайшей полке.
            Ledge near = null;
            // Looks for the nearest ledge center within 14 in height. The strict less-than keeps
            // the first ledge on ties, and if nothing matches, near stays null.
            var best = float.MaxValue;
            foreach (var l in Ledges)
            {
                var d = Vector3.Distance(l.c, cc);
                if (d < best && Mathf.Abs(l.y - cc.y) < 14f)
                {
                    best = d;
                    near = l;
                }
            }
            // Without a nearby ledge the island gets no liana and is not recorded in IslandSpots.
            if (near != null)
            {
                var from = Front(near, 0.9f);
                var to = Edge(cc, from, from.y < cc.y ? 10.8f : 9f);
                // When the ledge point is above the island center, the liana's ledge end comes
                // from Rim instead of the ledge front.
                var la = from.y > cc.y ? Rim(near, Front(near, 0.7f), to) : from;
                Cavern.LianaWalk(parent, to, la, 2.6f, Sag(to, la), true, rng);
                IslandSpots.Add(cc + Vector3.up * 0.05f);
            }
            ++done;
        }
        // Always equals the number of spots, two.
        return done;
    }

    // Живые водопады: частицы-струи и туманное облако у истока.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.
            NoInlining
        )]
    private static void FallsGame(Transform parent)
    {
        // Without the glow particle material, no streams or mist are created.
        var mat = Heaven.GlowParticles("matDGLWaterFall");
        if (!mat) return;
        var done = 0;
        // Reads the entries recorded by Fall, so it produces nothing unless Fall has already run.
        foreach (var (where, depth, width, fan) in FallSpots)
        {
            // The second tuple value holds the bottom height, so top is the drop height from the
            // source down to it, floored at 6.
            var top = Mathf.Max(6f, where.y - depth);
            // Равноускоренное падение и скорость исхода.
            var g = Mathf.Abs(Physics.gravity.y) * 0.5f;
            var fall = Mathf.Sqrt(2f * top / g);
            // Боковое направление фана; если оно нулевое — вдоль X.
            var sideDir = fan;
            sideDir.y = 0f;
            if (sideDir.sqrMagnitude < 0.01f) sideDir = Vector3.right;
            sideDir.Normalize();
            var core = new GameObject("Waterfall Stream " + done);
            core.transform.SetParent(parent, false);
            core.transform.position = where + Vector3.down * 0.2f;
            // With forward set to side × up, the object's local X lies along sideDir, so the box's
            // width axis spans the fall's width.
            core.transform.rotation = Quaternion.LookRotation(
                Vector3.Cross(sideDir, Vector3.up), Vector3.up
            );
            var sp = core.AddComponent<ParticleSystem>();
            // AddComponent сразу запускает систему; глушим до настройки модулей.
            sp.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = sp.main;
            main.loop = true;
            main.prewarm = true;
            // Lifetimes bracket the free-fall time from the source height.
            main.startLifetime = new ParticleSystem.MinMaxCurve(fall * 0.92f, fall * 1.05f);
            main.startSpeed = 0f;
            main.gravityModifier = 0.5f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.28f, 0.75f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.5f, 0.78f, 0.92f, 0.3f),
                new Color(0.8f, 0.95f, 1f, 0.5f)
            );
            main.maxParticles = 1400;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            var emit = sp.emission;
            // Rate times lifetime stays near 1300 live particles at any height, under the 1400
            // cap. For example, a 6.4 s fall gives about 203 per second, while a width of 3.2
            // would allow up to 224.
            emit.rateOverTime = Mathf.Min(1300f / fall, 70f * width);
            var shape = sp.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // The box is 10% wider than the fall along local X and thin vertically.
            shape.scale = new Vector3(width * 1.1f, 0.2f, 0.5f);
            var vel = sp.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(-0.25f, 0.25f);
            // Adds 2 to 4 of extra downward world speed on top of gravity, plus a small horizontal
            // jitter.
            vel.y = new ParticleSystem.MinMaxCurve(-4f, -2f);
            vel.z = new ParticleSystem.MinMaxCurve(-0.25f, 0.25f);
            // Бурление: течёт вниз с дрожанием и завихрениями по пути.
            var noise = sp.noise;
            noise.enabled = true;
            noise.strength = 0.25f;
            noise.frequency = 0.4f;
            var col = sp.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            // Alpha fades in over the first 6% of life, eases to 0.8 by 75%, and fades out at
            // death, so particles appear and vanish gradually.
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(1f, .06f),
                    new GradientAlphaKey(0.8f, 0.75f),
                    new GradientAlphaKey(0f, 1f)
                }
            );
            col.color = grad;
            var renderer = core.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = mat;
            // Stretch mode draws particles as streaks along their velocity; camera motion is
            // excluded from the stretch.
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.lengthScale = 2.2f;
            renderer.velocityScale = 0.16f;
            renderer.cameraVelocityScale = 0f;
            sp.Play();
            // Туманное облако у истока.
            var mist = new GameObject("Waterfall Mist " + done);
            mist.transform.SetParent(parent, false);
            mist.transform.position = where + Vector3.down * 2f;
            var mp = mist.AddComponent<ParticleSystem>();
            mp.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var mm = mp.main;
            mm.loop = true;
            mm.prewarm = true;
            mm.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 4.5f);
            mm.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.9f);
            mm.gravityModifier = 0.03f;
            mm.startSize = new ParticleSystem.MinMaxCurve(1.2f, 2.4f);
            mm.startColor = new Color(0.75f, StepA, 0.98f, 0.035f);
            mm.maxParticles = 80;
            mm.simulationSpace = ParticleSystemSimulationSpace.World;
            mm.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            var me = mp.emission;
            me.rateOverTime = 6f;
            var ms = mp.shape;
            ms.shapeType = ParticleSystemShapeType.Sphere;
            // The mist sphere scales with the fall width but never shrinks below a radius of 1.
            ms.radius = Mathf.Max(1f, width * 0.7f);
            var mc = mp.colorOverLifetime;
            mc.enabled = true;
            var mg = new Gradient();
            mg.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(1f, 0.25f),
                    new GradientAlphaKey(0f, 1f)
                }
            );
            mc.color = mg;
            mist.GetComponent<ParticleSystemRenderer>().sharedMaterial = mat;
            mp.Play();
            ++done;
        }
        Plugin.Log.LogInfo($"[DGL] шахта: водопадов с живой водой {done}");
    }

    // Статичная геометрия водопада полосами; исток запоминается для живой воды.
    private static void Fall(
        List<Vector3> v,
        List<Color> c,
        Vector3 top,
        float bottomY,
        float width,
        Vector3 side,
        Color water,
        Random rng
    )
    {
        float Rnd(
        ) => (float)rng.NextDouble();
        // Исток, нижняя отметка и ширина для живой воды.
        FallSpots.Add((top, bottomY, width, side));
        // Несколько пересекающихся полос, куски наклонены вниз по ходу струи.
        var bands = width > 2f ? 4 : 2;
        // fall is the total drop and scales progress n from 0 at the source toward 1 at the
        // bottom. If top is not above bottomY, no pieces are made, but the spot is still recorded.
        var fall = top.y - bottomY;
        for (var b = 0; b < bands; b++)
        {
            // Bands are centered on the source: width 3.2 with 4 bands gives offsets of -1.2,
            // -0.4, 0.4 and 1.2.
            var along = (b - (bands - 1) * 0.5f) * width / bands;
            // The half-width per band is 0.35..0.65 of the band's share of the width, times 0.45;
            // for example, a share of 0.8 gives 0.13 to 0.23.
            var bw = width / bands * (0.35f + 0.3f * Rnd()) * 0.45f;
            var s0 = top + side * along;
            var y = top.y;
            // Pieces 5 to 12 long step down until y reaches bottomY, and the last piece is clamped
            // to end exactly at bottomY.
            while (y > bottomY)
            {
                var len = 5f + 7f * Rnd();
                var n = (top.y - y) / fall;
                // Each piece end is rebuilt from the source x and z plus a band offset that
                // spreads to 1.5 times its value toward the bottom, with a small jitter, so the
                // bands fan out.
                var s1 = new Vector3(top.x,
                        Mathf.Max(bottomY, y - len),
                        top.z
                    ) +
                    side * (along * (1f + 0.5f * n) + (Rnd() - 0.5f) * 0.35f);
                // Piece width grows up to 1.9 times toward the bottom.
                var bwn = bw * (1f + 0.9f * n);
                var wc = water * (0.62f + 0.4f * Rnd());
                // Brightness varies per piece, but alpha is restored from water.
                wc.a = water.a;
                // About 12% of pieces are skipped to leave gaps; s0 still advances, so later
                // pieces keep their place in the band.
                if (Rnd() > 0.12f)
                {
                    // Each piece is a quad made of two triangles, slightly wider at its lower end.
                    Tri(v, c, s0 - side * bwn, s0 + side * bwn, s1 + side * bwn * 1.1f, wc);
                    Tri(v, c, s0 - side * bwn, s1 + side * bwn * 1.1f, s1 - side * bwn * 1.1f,
                        wc
                    );
                }
                s0 = s1;
                y -= len;
            }
        }
    }

    // Скелет из костей: модели, а при их отсутствии трубки.
    private static void Skeleton(
        List<Vector3> v,
        List<Color> c,
        Vector3 at,
        Vector3 fwd,
        int pose
    )
    {
        // Seg draws one limb bone as a bone model placed on a basis built from the segment, or as
        // a tube when PlaceBasis returns false. Segments shorter than 0.01 are dropped.
        void Seg(Vector3 from, Vector3 to, float thick, float shade
        )
        {
            var d = to - from;
            var len = d.magnitude;
            if (len < 0.01f)
                return;
            d /= len;
            // Uses world up as the reference unless the bone is nearly vertical; then it uses
            // right, which avoids a degenerate cross product.
            var r = Vector3.Cross(d,
                Mathf.Abs(d.y) < 0.9f ? Vector3.up : Vector3.right
            ).normalized;
            var u = Vector3.Cross(d, r);
            // The side axes are scaled by thick/len. The fallback tube radii are 0.1 and 0.085 of
            // thick, e.g. 0.04 and 0.034 for thick 0.4.
            if (!Models.PlaceBasis(v, c, "bone",
                    from, r * (thick / len), d, u * (thick / len), len, shade
                ))
                Cavern.Tube(v, c, from, to, thick * 0.1f, thick * 0.085f, Bone * shade, 4);
        }
        // The facing is flattened to the horizontal, and right is fwd turned 90 degrees about the
        // vertical.
        fwd.y = 0f;
        fwd.Normalize();
        var right = new Vector3(-fwd.z, 0f, fwd.x);
        var up = Vector3.up;
        // pose 0 — лежит вдоль fwd, pose 1 — сидит, иначе — в полёте.
        Vector3 pelvis, chest, skull;
        switch (pose)
        {
            case 0:
                pelvis = at + up * 0.18f;
                chest = pelvis + fwd * 0.55f;
                skull = chest + fwd * 0.38f + up * 0.05f;
                break;
            case 1:
                pelvis = at + up * 0.2f;
                chest = pelvis + up * 0.55f - fwd * 0.12f;
                skull = chest + up * 0.36f;
                break;
            default:
                // Полёт: тело вертикально над точкой.
                pelvis = at + up * 0.9f;
                chest = pelvis + up * 0.55f;
                skull = chest + up * 0.36f;
                break;
        }
        // The spine tube from pelvis to chest is drawn in every pose.
        Cavern.Tube(v, c, pelvis, chest, 0.05f, 0.05f, Bone * 0.9f, 4);
        // Грудная клетка моделью, иначе рёбра трубками.
        var segY = pose == 0 ? fwd : up;
        var segX = pose == 0 ? up : fwd;
        // When the ribcage model is placed, nothing more is needed; otherwise four rib pairs run
        // between 35% and 95% of the way up the spine.
        if (Models.PlaceBasis(v, c, "ribcage",
                Vector3.Lerp(pelvis, chest, 0.3f), right,
                (chest - pelvis).normalized, segX, 1.05f, 1f
            ))
        { }
        else for (var i = 0; i < 4; i++)
            {
                var mid = Vector3.Lerp(pelvis, chest, 0.35f + 0.2f * i);
                var ar = pose == 0 ? up * 0.16f : fwd * 0.16f;
                foreach (var sd in new[]
                 {
                     -1,
                     1
                 })
                {
                    // Each rib is two tubes: one goes out sideways by 0.17 and toward ar, the
                    // other curls back toward the midline at 1.3 times ar.
                    Cavern.Tube(v, c, mid, mid + right * sd * 0.17f + ar, 0.022f, 0.02f, Bone,
                        4
                    );
                    Cavern.Tube(v, c, mid + right * sd * 0.17f + ar,
                        mid + ar * 1.3f + right * (sd * 0.04f), 0.02f, 0.018f,
                        Bone * 0.92f, 4
                    );
                }
            }
        // Череп моделью; шея трубкой всегда.
        var skullPlaced = Models.PlaceBasis(v, c, "skull", skull, right, segY, segX, 1.15f, 1f
        );
        // The neck always stops 0.09 short of the skull along segY, so it suits both the model and
        // the fallback skull.
        Cavern.Tube(v, c, chest, skull - segY * 0.09f, 0.04f, 0.033f, Bone * 0.88f,
            4
        );
        // Фоллбэк черепа: веер треугольников.
        if (!skullPlaced)
            for (var i = 0; i < 6; i++)
            {
                // The fallback skull is a six-sided double cone of radius 0.11 around segY, with
                // tips 0.13 ahead and 0.1 behind.
                float a = i / 6f * 6.283f;
                float b = (i + 1) / 6f * 6.283f;
                Vector3 R(
                    float th
                ) => skull + (right * Mathf.Cos(th) + segX * Mathf.Sin(th)) * 0.11f;
                Tri(skull, v, c, skull + segY * 0.13f, R(a), R(b), Bone);
                Tri(skull, v, c, skull - segY * 0.1f, R(b), R(a), Bone * 0.85f);
            }
        // Руки и ноги по позе.
        foreach (var sd in new[]
         {
             -1,
             1
         })
        {
            // Shoulders sit 0.19 out from the chest, and hips 0.1 out from the pelvis, on each
            // side.
            var shoulder = chest + right * sd * 0.19f;
            Vector3 e1, e2, h1, h2;
            if (pose == 0)
            {
                // Lying: the arms splay sideways and the forearms point opposite ways along fwd,
                // while the legs extend backward from the pelvis.
                e1 = shoulder + right * sd * 0.28f - fwd * 0.1f;
                e2 = e1 + fwd * (sd > 0 ? 0.3f : -0.28f) - up * 0.1f;
                h1 = pelvis - fwd * 0.42f + right * (sd * 0.13f);
                h2 = h1 - fwd * 0.4f + right * (sd * 0.06f) - up * 0.1f;
            }
            else if (pose == 1)
            {
                // Sitting: the arms hang and then reach forward; the thighs go forward and up, and
                // the shins drop.
                e1 = shoulder - up * 0.28f + fwd * 0.08f;
                e2 = e1 + fwd * 0.26f - up * 0.05f;
                h1 = pelvis + fwd * 0.4f + up * 0.16f + right * (sd * 0.14f);
                h2 = h1 + fwd * 0.3f - up * 0.34f;
            }
            else // полёт: одна рука вверх, другая вниз, ноги вниз.
            {
                // Flight: the arm on the +right side goes up and the other goes down, while both
                // legs hang straight below.
                e1 = sd > 0 ? shoulder + up * 0.3f : shoulder - up * 0.28f;
                e2 = sd > 0 ? e1 + up * 0.28f : e1 - up * 0.26f;
                h1 = pelvis - up * 0.42f + right * (sd * 0.1f);
                h2 = h1 - up * 0.4f;
            }
            // Upper segments are thicker than lower ones, and lower segments are shaded 0.93.
            Seg(shoulder, e1, 0.34f, 1f);
            Seg(e1, e2, 0.3f, 0.93f);
            Seg(pelvis + right * (sd * 0.1f), h1, 0.4f, 1f);
            Seg(h1, h2, 0.36f, 0.93f);
        }
    }
}
