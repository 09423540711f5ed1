using System;
using System.Collections.Generic;
using UnityEngine;

namespace DeadGodLocations
{
    // The sky over a generated level: horizon clouds for every biome, and per
    // biome cumulus towers, fair-weather clouds, low puffs, volcano smoke,
    // auroras, a broken moon and shooting stars - all built as vertex-coloured
    // meshes around the middle of the level.
    public static class Heaven
    {
        private static Material additive;
        private static bool additiveTried;
        private static Dictionary<float, Material> bright = new Dictionary<float, Material>();
        private static Texture2D softDot;
        private static Material auroraMat;

        // switches the broken moon off
        public static bool NoMoon;

        /// <summary>
        /// The sky over the level, chosen by the biome's title.
        /// parent is the object the sky is attached to.
        /// </summary>
        public static void Add(WorldData d, Transform parent)
        {
            // While Cavern.Active is set, no sky is built at all.
            if (Cavern.Active)
                return;

            // the middle of the level, which everything is placed around
            Vector3 middle = new Vector3(280f, 0f, 280f);
            // The same run seed and biome list always give the same sky. The puffs, smoke, auroras
            // and moon all draw from this one generator in call order, so adding a draw earlier
            // shifts everything drawn after it.
            GRng rng = new GRng(d.runSeed * 331L + d.biomeList);

            // one parent, so the whole sky is shown and hidden together
            GameObject go = new GameObject("Heaven");
            go.transform.SetParent(parent, false);

            // clouds at the horizon
            Clouds(d, go.transform, middle);

            // The titles must match the biome titles exactly. Any other title gets only the
            // horizon clouds.
            switch (d.title)
            {
                case "Каньоны": // mauve towers with a warm top
                    // Cumulus, fair clouds and horizon clouds each seed their own generator, so
                    // changing how many numbers one of them draws leaves the others unchanged.
                    Cumulus(go.transform, new GRng(d.runSeed * 613L + 9L), middle,
                        new Color(0.62f, 0.52f, 0.72f), new Color(1f, 0.85f, 0.7f), 6, 1.45f,
                        "Sunset Towers");
                    break;
                case "Болота": // stormy towers, pearly above
                    Cumulus(go.transform, new GRng(d.runSeed * 613L + 9L), middle,
                        new Color(0.42f, 0.48f, 0.43f), new Color(0.78f, 0.84f, 0.78f), 6, 1.3f,
                        "Storm Towers");
                    break;
                case "Луга": // fair weather clouds and cumulus
                    FairClouds(go.transform, new GRng(d.runSeed * 787L + 3L), middle);
                    Cumulus(go.transform, new GRng(d.runSeed * 613L + 9L), middle);
                    break;
                case "Лес": // low puffs over the canopy
                    Puffs(go.transform, rng, 60, middle + new Vector3(0f, 260f, 0f),
                        1500f, 30f, new Vector2(40f, 80f),
                        new Color(0.72f, 0.8f, 0.74f), new Color(0.58f, 0.68f, 0.62f),
                        3, 0.32f);
                    break;
                case "Снежные горы": // night towers and auroras
                    Cumulus(go.transform, new GRng(d.runSeed * 613L + 9L), middle,
                        new Color(0.3f, 0.35f, 0.58f), new Color(0.72f, 0.78f, 0.95f), 5, 1.3f,
                        "Night Towers");
                    for (int i = 0; i < 3; i++)
                        Aurora(go.transform, rng, middle, 420f + i * 160f,
                            230f + i * 70f, 330f + i * 60f, rng.Next01() * (float)Math.PI * 2f);
                    break;
                case "Вулкан": // ash hangs over the towers, lava under them
                    Smoke(go.transform, rng, middle + Vector3.up * 88f);
                    Cumulus(go.transform, new GRng(d.runSeed * 613L + 9L), middle,
                        new Color(0.62f, 0.2f, 0.1f), new Color(0.3f, 0.22f, 0.21f), 6, 1.2f,
                        "Ash Towers");
                    break;
                case "Мёртвые земли": // violet towers, a broken moon and meteors
                    Cumulus(go.transform, new GRng(d.runSeed * 613L + 9L), middle,
                        new Color(0.4f, 0.3f, 0.6f), new Color(0.86f, 0.74f, 1f), 5, 1.35f,
                        "Violet Towers");
                    // The moon is skipped when DGL_NOMOON is set at all, whatever its value, or
                    // when NoMoon is true.
                    if (Environment.GetEnvironmentVariable("DGL_NOMOON") == null && !NoMoon)
                        Moon(go.transform, rng, middle);
                    ShootingStars(go.transform, middle);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// The horizon clouds: stacked puffs for some biomes, and wide flat
        /// masses in groups far out around the level, tinted toward the
        /// horizon air.
        /// </summary>
        private static void Clouds(WorldData d, Transform parent, Vector3 middle)
        {
            GRng rng = new GRng(d.runSeed * 977L + 5L);

            // the colour of the air at the horizon, which the masses are tinted toward
            Color atmosphere = Look.Html(Atmosphere.For(d.location).horizon);

            // per biome: the light and shade colours, how many stacked puffs,
            // their height, their sizes and how flat they are
            Color tone, shade;
            // spread only matters when puffs is above zero. The marsh and volcano keep the 0.3
            // default.
            int puffs; float reach; Vector2 puff; float spread = 0.3f;
            string wild = d.title;
            switch (wild)
            {
                case "Каньоны": // warm pale clouds
                    tone = new Color(1f, 0.95f, 0.88f);
                    shade = new Color(0.95f, 0.82f, 0.72f);
                    puffs = 45; reach = 320f; puff = new Vector2(30f, 70f); spread = 0.22f;
                    break;
                case "Болота": // the grey mist of the marshes
                    tone = new Color(0.8f, 0.85f, 0.8f);
                    shade = new Color(0.6f, 0.66f, 0.6f);
                    puffs = 110; reach = 170f; puff = new Vector2(40f, 90f);
                    break;
                case "Снежные горы": // cold blue-grey clouds
                    tone = new Color(0.62f, 0.68f, 0.86f);
                    shade = new Color(0.38f, 0.43f, 0.6f);
                    puffs = 55; reach = 330f; puff = new Vector2(40f, 90f); spread = 0.25f;
                    break;
                case "Вулкан": // dark smoke
                    tone = new Color(0.34f, 0.25f, 0.25f);
                    shade = new Color(0.18f, 0.13f, 0.14f);
                    puffs = 70; reach = 290f; puff = new Vector2(45f, 100f);
                    break;
                case "Мёртвые земли": // violet clouds
                    tone = new Color(0.8f, 0.68f, 0.94f);
                    shade = new Color(0.52f, 0.42f, 0.72f);
                    puffs = 50; reach = 340f; puff = new Vector2(35f, 80f); spread = 0.25f;
                    break;
                case "Лес": // greenish tint, no stacked puffs
                    tone = new Color(0.72f, 0.8f, 0.74f);
                    shade = new Color(0.58f, 0.68f, 0.62f);
                    puffs = 0; reach = 260f; puff = new Vector2(40f, 80f);
                    break;
                // Covers meadows and any title the switch does not know.
                default: // cold white over the grass
                    tone = Color.white;
                    shade = new Color(0.84f, 0.9f, 0.98f);
                    puffs = 0; reach = 210f; puff = new Vector2(26f, 60f);
                    break;
            }

            // the stacked puffs at the biome's height
            if (puffs > 0)
                Puffs(parent, rng, puffs, middle + new Vector3(0f, reach, 0f),
                    1300f, 35f, puff, tone, shade, 4, spread);

            // wide flat masses far out around the level
            List<Vector3> ball = Liquids.Ball(8, 4);
            List<Vector3> verts = new List<Vector3>();
            List<Color> cols = new List<Color>();
            // The masses are tinted 55% of the way from the horizon air toward the biome colours,
            // so they sink into the horizon.
            Color pale = Color.Lerp(atmosphere, tone, 0.55f);
            Color deep = Color.Lerp(atmosphere, shade, 0.55f);
            Vector3 last = Vector3.zero;
            // 140 puffs in groups of 4 make 35 masses. They lie 1700 to 2700 out, beyond the
            // cumulus towers at 950 to 1600.
            for (int i = 0; i < 140; i++)
            {
                // a new mass every fourth puff, so they group into bodies
                if (i % 4 == 0)
                {
                    float ang = (float)(rng.Next01() * Math.PI * 2.0);
                    float hor = rng.Range(1700f, 2700f);
                    last = middle + new Vector3((float)Math.Cos(ang) * hor,
                        rng.Range(50f, 200f), (float)Math.Sin(ang) * hor);
                }
                float r = rng.Range(110f, 240f);
                Vector3 p = last + new Vector3(rng.Range(-1f, 1f) * r * 1.2f,
                    rng.Range(-0.1f, 0.3f) * r * 0.35f, rng.Range(-1f, 1f) * r * 1.2f);
                AddBall(verts, cols, ball, Matrix4x4.TRS(p,
                    Quaternion.Euler(0f, rng.Next01() * 360f, 0f),
                    new Vector3(r, r * 0.32f, r * rng.Range(0.6f, 1f))),
                    Color.Lerp(pale, deep, (float)rng.Next01()), 0.25f);
            }
            Emit(parent, "Horizon Clouds", verts, cols, 1.55f);
        }

        /// <summary>
        /// Cumulus towers around the level: blobs piled into towers, shaded
        /// from the bottom colour up to the top colour.
        /// </summary>
        private static void Cumulus(Transform parent, GRng rng, Vector3 middle)
        {
            Cumulus(parent, rng, middle, new Color(0.66f, 0.71f, 0.88f), Color.white, 7, 1.5f, "Cumulus Towers");
        }

        private static void Cumulus(Transform parent, GRng rng, Vector3 middle, Color bottom, Color topC, int towers,
            float bright, string name)
        {
            List<Vector3> ball = Liquids.Ball(10, 6);
            List<Vector3> verts = new List<Vector3>();
            List<Color> cols = new List<Color>();
            for (int t = 0; t < towers; t++)
            {
                // evenly around the level, with some jitter
                float ang = (float)((t + rng.Range(-0.3f, 0.3f)) * Math.PI * 2.0 / towers);
                float hor = rng.Range(950f, 1600f);
                Vector3 baseP = middle + new Vector3((float)Math.Cos(ang) * hor,
                    rng.Range(90f, 150f), (float)Math.Sin(ang) * hor);
                float mainH = rng.Range(260f, 460f);
                float mainW = rng.Range(220f, 340f);

                for (int k = 0; k < 34; k++)
                {
                    // s runs from 0 to 33/34. The 0.8 power lifts the lower blobs faster, and the
                    // sideways reach narrows from half of mainW to about a quarter, so the tower
                    // tapers.
                    float s = k / 34f, h = Mathf.Pow(s, 0.8f);
                    float reach = mainW * (1f - 0.55f * s) * 0.5f;
                    float r = Mathf.Lerp(mainW * 0.42f, mainW * 0.3f, s) * rng.Range(0.75f, 1.15f);
                    Vector3 p = baseP + new Vector3(rng.Range(-1f, 1f) * reach,
                        h * mainH, rng.Range(-1f, 1f) * reach * 0.7f);
                    // only the very bottom blobs are flattened into squat mounds
                    float squash = s < 0.12f ? 0.38f : 0.8f;
                    // The blend is saturated once s reaches about 0.56, so from k 20 up every blob
                    // has the top colour.
                    Color tone = Color.Lerp(bottom, topC, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(s * 1.6f + 0.1f)));
                    AddBall(verts, cols, ball, Matrix4x4.TRS(p,
                        Quaternion.Euler(0f, rng.Next01() * 360f, 0f),
                        new Vector3(r, r * squash, r)), tone, 0.35f);
                }
            }
            Emit(parent, name, verts, cols, bright);
        }

        /// <summary>
        /// Fair weather clouds: rows of a few clumps each, with raised puffs on
        /// top, scattered around the level; each clump is shaded from a blue
        /// bottom to a white top.
        /// </summary>
        private static void FairClouds(Transform parent, GRng rng, Vector3 middle)
        {
            List<Vector3> ball = Liquids.Ball(10, 6);
            List<Vector3> verts = new List<Vector3>();
            List<Color> cols = new List<Color>();
            Color topC = new Color(1f, 1f, 1f);
            Color bottomC = new Color(0.74f, 0.82f, 0.96f);

            void Clump(Vector3 at, Vector3 scale)
            {
                // the lower half of the ball is flattened, and each triangle is
                // shaded by its height, so the bottoms come out darker
                Matrix4x4 tf = Matrix4x4.TRS(at,
                    Quaternion.Euler(0f, rng.Next01() * 360f, 0f), scale);
                for (int i = 0; i < ball.Count; i += 3)
                {
                    float avg = 0f;
                    for (int k = 0; k < 3; k++)
                    {
                        Vector3 v = ball[i + k];
                        // Only vertices below the ball's equator are squashed, to 0.22 of their
                        // depth, and this happens before tf. The shading uses this squashed height
                        // too.
                        if (v.y < 0f) v.y *= 0.22f;
                        avg += v.y;
                        verts.Add(tf.MultiplyPoint3x4(v));
                    }
                    // The shade uses the ball-space height, not the scaled one, so every clump
                    // shades the same way whatever its size.
                    Color c = Color.Lerp(bottomC, topC, Mathf.SmoothStep(0f, 1f, avg / 3f * 1.6f + 0.25f));
                    c.a = 1f;
                    cols.Add(c);
                    cols.Add(c);
                    cols.Add(c);
                }
            }

            float yaw = (float)(rng.Next01() * 360f);
            // One yaw for all rows, so every row of clumps lies along the same direction.
            Quaternion rot = Quaternion.Euler(0f, yaw, 0f);
            int lanes = 0;
            for (int attempt = 0; attempt < 200 && lanes < 26; attempt++)
            {
                float ang = (float)(rng.Next01() * Math.PI * 2.0);
                // The square root spreads the rows over area rather than crowding them toward the
                // inner 250.
                float rad = 250f + (float)Math.Sqrt(rng.Next01()) * 1500f;
                Vector3 at = middle + new Vector3((float)Math.Cos(ang) * rad,
                    rng.Range(330f, 440f), (float)Math.Sin(ang) * rad);

                // the far rows are larger
                float size = rng.Range(55f, 105f) * (rad > 900f ? 1.5f : 1f);
                int count = 3 + (int)(rng.Next01() * 3);
                for (int i = 0; i < count; i++)
                {
                    // the end clumps are smaller than the ones in the middle
                    float t = count == 1 ? 0f : (i / (float)(count - 1)) - 0.5f;
                    // The factor is 1 - 0.66|t|, so a middle clump keeps its full size and the end
                    // clumps, at |t| 0.5, keep 0.67 of it.
                    float r = size * (1f - 0.55f * Math.Abs(t) * 2f * 0.6f)
                        * rng.Range(0.85f, 1.1f);
                    // The rows run along local z. Example: 3 clumps of size 80 put the ends 74.4
                    // either side of the centre.
                    Vector3 center = at + rot * new Vector3(
                        rng.Range(-0.15f, 0.15f) * size, 0f, t * size * count * 0.62f);
                    Clump(center, new Vector3(r, r * 0.62f, r));

                    // a raised puff on the middle clumps, and now and then on the others
                    if (Math.Abs(t) < 0.4f || rng.Next01() < 0.4f)
                        Clump(center + rot * new Vector3(
                            rng.Range(-0.2f, 0.2f) * r, r * 0.3f, rng.Range(-0.2f, 0.2f) * r),
                            new Vector3(r * 0.66f, r * 0.55f, r * 0.66f));
                }
                lanes++;
            }
            Emit(parent, "Fair Clouds", verts, cols, 1.5f);
        }

        /// <summary>
        /// High cirrus strokes: long thin drawn-out clouds high up, scattered
        /// over the whole level.
        /// </summary>
        private static void Cirrus(Transform parent, GRng rng, Vector3 middle)
        {
            List<Vector3> ball = Liquids.Ball(8, 4);
            List<Vector3> verts = new List<Vector3>();
            List<Color> cols = new List<Color>();
            float yaw = (float)(rng.Next01() * 360f);
            for (int s = 0; s < 26; s++)
            {
                float ang = (float)(rng.Next01() * Math.PI * 2.0);
                float hor = (float)Math.Sqrt(rng.Next01()) * 1300f;
                Vector3 at = middle + new Vector3((float)Math.Cos(ang) * hor,
                    rng.Range(620f, 760f), (float)Math.Sin(ang) * hor);
                int n = 3;
                for (int k = 0; k < n; k++)
                {
                    float length = rng.Range(180f, 420f);
                    // broken into pieces a little along the run, in the line
                    Vector3 seg = Quaternion.Euler(0f, yaw, 0f) *
                        new Vector3(rng.Range(-40f, 40f), rng.Range(-6f, 6f), k * 55f);
                    AddBall(verts, cols, ball, Matrix4x4.TRS(at + seg,
                        Quaternion.Euler(0f, yaw + rng.Range(-6f, 6f), 0f),
                        new Vector3(length, 3.5f, rng.Range(18f, 34f))),
                        new Color(0.96f, 0.98f, 1f), 0.1f);
                }
            }
            Emit(parent, "Cirrus", verts, cols, 1.35f);
        }

        /// <summary>
        /// Low clumps of puffs: each clump is a few overlapping flattened
        /// puffs, coloured between the light and the dark tone.
        /// </summary>
        private static void Puffs(Transform parent, GRng rng, int count, Vector3 center,
            float reach, float spreadY, Vector2 sizes, Color light, Color dark,
            int clump, float flat = 0.32f, float bright = 1.55f)
        {
            List<Vector3> ball = Liquids.Ball(8, 4);
            List<Vector3> verts = new List<Vector3>();
            List<Color> cols = new List<Color>();
            Vector3 clump0 = Vector3.zero;
            for (int p = 0; p < count; p++)
            {
                // clump must be above zero, since the modulo by zero throws. Every clump-th puff
                // starts a new centre, and the following puffs gather around it.
                if (p % clump == 0)
                {
                    float ang = (float)(rng.Next01() * Math.PI * 2.0);
                    // The square root spreads the centres evenly over the disc of radius reach
                    // rather than bunching them at the middle.
                    Vector2 dir = new Vector2((float)Math.Cos(ang), (float)Math.Sin(ang)) *
                        (float)Math.Sqrt(rng.Next01()) * reach;
                    clump0 = center + new Vector3(dir.x, rng.Range(-spreadY, spreadY), dir.y);
                }
                float r = rng.Range(sizes.x, sizes.y);
                Vector3 at = clump0 + new Vector3(rng.Range(-1f, 1f) * r * 1.3f,
                    rng.Range(-0.2f, 0.3f) * r * flat, rng.Range(-1f, 1f) * r * 0.9f);
                Vector3 s = new Vector3(r, r * flat, r * rng.Range(0.7f, 1f));
                Color c = Color.Lerp(light, dark, (float)rng.Next01());
                AddBall(verts, cols, ball, Matrix4x4.TRS(at, Quaternion.identity, s), c, 0.25f);
            }
            Emit(parent, "Sky Puffs", verts, cols, bright);
        }

        /// <summary>
        /// The eruption: a plume of ash rising and drifting from the mouth, and
        /// a glowing light of the lava under it.
        /// </summary>
        private static void Smoke(Transform parent, GRng rng, Vector3 middle)
        {
            List<Vector3> ball = Liquids.Ball(8, 4);
            List<Vector3> verts = new List<Vector3>();
            List<Color> cols = new List<Color>();
            for (int p = 0; p < 110; p++)
            {
                // the plume widens with height and drifts across the wind
                float h = p / 110f;
                float rise = 8f + h * 330f;
                // The drift grows with the square of the height, so the plume rises nearly
                // straight and bends only higher up. At the top it is about 190 across x and 70
                // across z.
                Vector3 drift = new Vector3(h * h * 190f, 0f, h * h * 70f);
                float spread = 12f + h * 62f;
                Vector3 q = middle + new Vector3(rng.Range(-1f, 1f), 0f, rng.Range(-1f, 1f)) * spread * 0.7f
                    + drift + new Vector3(0f, rise, 0f);
                float r = spread * rng.Range(0.5f, 0.9f);

                // glowing near the mouth, dark smoke higher up
                Color tone = Color.Lerp(Color.Lerp(new Color(0.5f, 0.16f, 0.07f), new Color(0.13f, 0.1f, 0.11f),
                    Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(h / 0.1f))),
                    new Color(0.24f, 0.2f, 0.21f), h);
                AddBall(verts, cols, ball, Matrix4x4.TRS(q, Quaternion.identity,
                    new Vector3(r, r * 0.8f, r)), tone * 1.6f, 0.25f);
            }
            Emit(parent, "Volcano Smoke", verts, cols, 1f);

            // the glow of the lava under the cloud, so that the mouth lights up
            Light light = new GameObject("Lava Glow").AddComponent<Light>();
            light.transform.SetParent(parent, false);
            // The light sits 26 above the middle, under the plume, which starts 96 up.
            light.transform.position = middle + new Vector3(0f, 26f, 0f);
            light.type = LightType.Point;
            light.color = new Color(1f, 0.36f, 0.1f);
            light.intensity = 4f;
            light.range = 110f;
            light.shadows = LightShadows.None;
        }

        /// <summary>
        /// Shooting stars: bright stretched particles high over the level,
        /// falling fast with a long glowing tail.
        /// </summary>
        private static void ShootingStars(Transform parent, Vector3 middle)
        {
            Material mat = GlowParticles("matDGLShootingStar");
            if (!mat) return;
            GameObject go = new GameObject("Shooting Stars");
            go.transform.SetParent(parent, false);
            go.transform.position = middle + new Vector3(0f, 900f, 0f);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // AddComponent starts the system playing, and Unity refuses a new duration on a
            // playing system, so it is stopped and cleared before the main module is set.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.duration = 10f;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 1.1f);
            // quick, so that the stretched line is long
            main.startSpeed = new ParticleSystem.MinMaxCurve(900f, 1500f);
            main.startSize = new ParticleSystem.MinMaxCurve(5f, 9f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1f, 0.95f, 1f) * 2.2f, new Color(0.7f, 0.85f, 1f) * 2.2f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // At 0.55 a second and at most 1.1 seconds of life, there is seldom more than one star
            // at a time. Eight is a ceiling for bursts.
            main.maxParticles = 8;
            // Keeps simulating off screen, so the stars do not pause and restart when the camera
            // turns.
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 0.55f;
            // spawned in a wide box high over the level, drifting down
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Box;
            sh.scale = new Vector3(2600f, 500f, 2600f);
            sh.randomDirectionAmount = 0f;
            sh.alignToDirection = false;
            ParticleSystem.VelocityOverLifetimeModule vel = ps.velocityOverLifetime;
            vel.enabled = true;
            VelFix.Same(vel);
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(-1f, 1f);
            vel.y = new ParticleSystem.MinMaxCurve(-0.6f, -0.25f);
            vel.z = new ParticleSystem.MinMaxCurve(-1f, 1f);
            sh.shapeType = ParticleSystemShapeType.Box;
            // fading in quickly, fading out at the end
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            ParticleSystemRenderer render = go.GetComponent<ParticleSystemRenderer>();
            render.sharedMaterial = mat;
            render.renderMode = ParticleSystemRenderMode.Stretch;
            render.lengthScale = 14f;
            render.velocityScale = 0.06f;
            render.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ps.Play();
        }

        /// <summary>
        /// The broken moon: a pale disc far out toward the sun, with pieces of
        /// rock trailing beside it.
        /// </summary>
        private static void Moon(Transform parent, GRng rng, Vector3 middle)
        {
            Light sun = RenderSettings.sun;
            // toward the sun, or a fixed direction if there is none
            Vector3 dir = sun ? -sun.transform.forward : new Vector3(0.3f, 0.5f, 0.8f).normalized;
            List<Vector3> ball = Liquids.Ball(24, 12);
            List<Vector3> chunk = Liquids.Ball(6, 3);
            List<Vector3> verts = new List<Vector3>();
            List<Color> cols = new List<Color>();
            Color c = new Color(0.93f, 0.88f, 1f);

            Vector3 pos = middle + dir * 1900f;
            AddBall(verts, cols, ball, Matrix4x4.TRS(pos, Quaternion.identity,
                Vector3.one * 330f), c, 0f);

            // the rubble: chunks rising off to one side of the moon
            Vector3 side = Vector3.Cross(dir, Vector3.up).normalized;
            for (int i = 0; i < 9; i++)
            {
                var u = rng.Range(12f, 46f);
                float tall = u * rng.Range(1.2f, 2f);
                // Each chunk is 70 further out and 30 higher than the last. The ninth sits about
                // 920 aside and 320 up.
                Vector3 at = pos
                    + side * (360f + i * 70f + rng.Range(-20f, 20f))
                    + Vector3.up * (80f + i * 30f + rng.Range(-40f, 40f));
                AddBall(verts, cols, chunk, Matrix4x4.TRS(at, Quaternion.Euler(
                    (float)rng.Next01() * 360f, (float)rng.Next01() * 360f, 0f),
                    new Vector3(u, tall * 0.5f, u)), c, 0f);
            }
            Emit(parent, "Broken Moon", verts, cols, 2.2f);
        }

        /// <summary>
        /// An aurora band around the level: a dynamic mesh animated by
        /// AuroraMotion, drawn with the aurora texture.
        /// </summary>
        private static void Aurora(Transform parent, GRng rng, Vector3 middle,
            float radius, float bottom, float height, float start)
        {
            Material mat = AuroraMaterial();
            if (!mat) return;
            GameObject go = new GameObject("Aurora");
            go.transform.SetParent(parent, false);
            Mesh mesh = new Mesh { name = "dglAurora" };
            // Marked dynamic because the mesh is rewritten after creation. All fields are set
            // before Build.
            mesh.MarkDynamic();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer render = go.AddComponent<MeshRenderer>();
            render.sharedMaterial = mat;
            render.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            AuroraMotion motion = go.AddComponent<AuroraMotion>();
            motion.mesh = mesh;
            motion.middle = middle;
            motion.radius = radius;
            motion.bottom = bottom;
            motion.height = height;
            motion.start = start;
            motion.phase = rng.Next01() * 100f;
            motion.uShift = rng.Next01();
            motion.Build();
        }

        /// <summary>
        /// The aurora material: the glowing particle material with the aurora
        /// texture and a raised tint, shared by every band.
        /// </summary>
        private static Material AuroraMaterial()
        {
            // The material and its texture are built once and shared. While the shader is missing,
            // each band retries and is then skipped.
            if (auroraMat) return auroraMat;
            auroraMat = GlowParticles("matDGLAurora2");
            if (!auroraMat) return null;
            auroraMat.SetTexture("_MainTex", AuroraTexture());
            if (auroraMat.HasProperty("_Boost")) auroraMat.SetFloat("_Boost", 1f);
            // A tint above 1 brightens the additive bands.
            auroraMat.SetColor("_TintColor", new Color(2.1f, 2.1f, 2.1f, 1f));
            return auroraMat;
        }

        /// <summary>
        /// The aurora texture: around (u) noise sampled on a ring, so it wraps
        /// without a seam, makes folds and strips of varying thickness; up (v)
        /// the colour runs from green through turquoise and violet to rose,
        /// fading in at the bottom and out toward the top.
        /// </summary>
        private static Texture2D AuroraTexture()
        {
            // The texture repeats around u so the band closes, and clamps in v so the foot and the
            // top do not bleed into each other.
            Texture2D tex = new Texture2D(1024, 256, TextureFormat.RGBA32, true, false)
            {
                name = "texDGLAurora",
                wrapMode = TextureWrapMode.Repeat,
                wrapModeV = TextureWrapMode.Clamp,
            };
            Color[] px = new Color[1024 * 256];
            Color green = new Color(0.25f, 1f, 0.55f);
            Color mint = new Color(0.2f, 0.85f, 0.75f);
            Color plum = new Color(0.55f, 0.3f, 1f);
            Color rose = new Color(0.95f, 0.3f, 0.6f);
            for (int u = 0; u < 1024; u++)
            {
                float t = u / 1024f * (float)(Math.PI * 2.0);
                // the noise is sampled on the ring itself, so the seam is no seam
                float N(float f, float o)
                {
                    // f is the radius of the sampling circle, so a larger f gives more features
                    // around the ring. The offsets keep the three samples apart.
                    return Mathf.PerlinNoise(Mathf.Cos(t) * f + o, Mathf.Sin(t) * f + o * 0.7f);
                }
                // the folds and the broken strips across them
                float strips = N(60f, 3.1f);
                float strips2 = N(14f, 9.7f);
                // how strongly each stretch of the band is lit
                float start = N(3f, 21.3f);
                // The power of 2.2 narrows the strips into sharp folds, and strips2 varies their
                // strength along the band.
                float fold = Mathf.Clamp01(Mathf.Pow(strips, 2.2f) * 1.6f * (0.45f + 0.75f * strips2));
                float on = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.15f, 0.8f, start)) * 0.8f + 0.2f;
                // one thickness for both falloffs, so the stripe stays one band
                float thick = 0.35f + 0.65f * Mathf.Pow(strips2, 1.5f);
                for (int v = 0; v < 256; v++)
                {
                    float r = v / 255f;
                    // The band fades in over the lowest 3.5% of the height, about 9 rows.
                    float lift = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(r / 0.035f));
                    float fA = Mathf.Exp(-r * (5.5f / thick));
                    float fB = Mathf.Exp(-r * (2.2f / thick));
                    float a = lift * fA;
                    float b = lift * fB * fold;
                    // a short falloff at the foot and a longer one on the folds
                    float intensity = (a * 0.55f + b * 1.1f) * on;
                    intensity *= 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.75f, 1f, r));
                    // the colours run up the stripe in bands: green at the foot,
                    // then turquoise, violet, and rose last
                    Color color = (r < 0.25f ? Color.Lerp(green, mint, r / 0.25f)
                        : r < 0.6f ? Color.Lerp(mint, plum, (r - 0.25f) / 0.35f)
                        : Color.Lerp(plum, rose, (r - 0.6f) / 0.4f))
                        * Mathf.Clamp01(intensity * 1.8f);
                    // The blend is additive, so the colour carries the brightness and alpha stays
                    // 1.
                    color.a = 1f;
                    px[v * 1024 + u] = color;
                }
            }
            tex.SetPixels(px);
            // Builds the mipmaps, then frees the CPU copy. The texture can no longer be read or
            // written from script.
            tex.Apply(true, true);
            return tex;
        }

        // an additive material on the game's particle shader, textured with the
        // palette and without vertex colours; null when the shader is not found
        private static Material AdditiveMaterial()
        {
            // A missing shader clears additiveTried below, so a later call tries again. An
            // exception leaves it set, and from then on this returns the null cached in additive.
            if (additiveTried) return additive;
            additiveTried = true;
            try
            {
                Shader shader = null;
                try { shader = Shader.Find("Hopoo Games/FX/Cloud Remap"); } catch { }
                // When Shader.Find returns null, a loaded material that already uses the shader is
                // searched for, and its shader is taken.
                if (!shader)
                    foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
                        if (m && m.shader && m.shader.name == "Hopoo Games/FX/Cloud Remap")
                        {
                            shader = m.shader;
                            break;
                        }
                if (!shader)
                {
                    additiveTried = false;
                    Plugin.Log.LogInfo("[DGL] небо: нет шейдера частиц, сияние будет непрозрачным");
                    return null;
                }
                additive = new Material(shader) { name = "matDGLAurora" };
                additive.SetTexture("_MainTex", Palette.Texture);
                if (additive.HasProperty("_DisableRemapOn")) additive.SetFloat("_DisableRemapOn", 1f);
                // The keyword is set along with the float, so shader variants switched by either
                // one follow.
                additive.EnableKeyword("DISABLEREMAP");
                if (additive.HasProperty("_VertexColorOn")) additive.SetFloat("_VertexColorOn", 0f);
                additive.DisableKeyword("VERTEXCOLOR");
                additive.SetTexture("_RemapTex", Texture2D.whiteTexture);
                additive.SetColor("_TintColor", Color.white);
                // A source and destination blend of One and One is additive blending.
                if (additive.HasProperty("_SrcBlend")) additive.SetFloat("_SrcBlend", 1f);
                if (additive.HasProperty("_DstBlend")) additive.SetFloat("_DstBlend", 1f);
                if (additive.HasProperty("_Boost")) additive.SetFloat("_Boost", 0.6f);
                // A cull value of 0 draws both faces.
                if (additive.HasProperty("_Cull")) additive.SetFloat("_Cull", 0f);
                if (additive.HasProperty("_InvFade")) additive.SetFloat("_InvFade", 0f);
                // 3000 is Unity's transparent queue, drawn after opaque geometry.
                additive.renderQueue = 3000;
                Plugin.Log.LogInfo("[DGL] небо: сияние на шейдере частиц игры");
                return additive;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[DGL] небо: " + e.Message);
                return null;
            }
        }

        // a generated round texture with a smooth falloff
        public static Texture2D SoftDot()
        {
            if (softDot) return softDot;
            const int N = 64;
            Texture2D tex = new Texture2D(N, N, TextureFormat.RGBA32, true, true)
            {
                name = "texDGLSoftDot",
                wrapMode = TextureWrapMode.Clamp,
            };
            // Cached before the pixels are filled. Nothing reads it in between, since the method
            // returns only after Apply.
            softDot = tex;
            Color[] px = new Color[N * N];
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    // The pixel centres map onto -1 to 1. The value falls from 1 at the middle to
                    // 0 at radius 1, so the corners are 0.
                    float u = (x + 0.5f) / N * 2f - 1f, v = (y + 0.5f) / N * 2f - 1f;
                    float r = Mathf.Clamp01(1f - Mathf.Sqrt(u * u + v * v));
                    // The smoothstep curve softens the edge. A distance of 0.5 still gives 0.5.
                    r = r * r * (3f - 2f * r);
                    px[y * N + x] = new Color(r, r, r, r);
                }
            tex.SetPixels(px);
            tex.Apply(true, true);
            return tex;
        }

        // an additive, double-sided particle material on the game's particle
        // shader: soft dot texture times vertex colour times tint; null when
        // the shader is not found
        public static Material GlowParticles(string name)
        {
            Shader shader = null;
            try { shader = Shader.Find("Hopoo Games/FX/Cloud Remap"); } catch { }
            if (!shader) return null;
            // Every call builds a new material, and callers keep their own.
            Material m = new Material(shader) { name = name };
            m.SetTexture("_MainTex", SoftDot());
            m.SetTexture("_RemapTex", Texture2D.whiteTexture);
            m.SetColor("_TintColor", Color.white);
            if (m.HasProperty("_DisableRemapOn")) m.SetFloat("_DisableRemapOn", 1f);
            m.EnableKeyword("DISABLEREMAP");
            if (m.HasProperty("_VertexColorOn")) m.SetFloat("_VertexColorOn", 1f);
            m.EnableKeyword("VERTEXCOLOR");
            if (m.HasProperty("_SrcBlend")) m.SetFloat("_SrcBlend", 1f);
            if (m.HasProperty("_DstBlend")) m.SetFloat("_DstBlend", 1f);
            if (m.HasProperty("_Boost")) m.SetFloat("_Boost", 1f);
            if (m.HasProperty("_InvFade")) m.SetFloat("_InvFade", 0f);
            if (m.HasProperty("_Cull")) m.SetFloat("_Cull", 0f);
            m.renderQueue = 3000;
            return m;
        }

        // adds a transformed ball; every triangle comes out in one colour,
        // shaded by the height of its middle
        private static void AddBall(List<Vector3> verts, List<Color> cols,
            List<Vector3> ball, Matrix4x4 tf, Color tone, float shadeAmount = 0.25f)
        {
            // ball is read as a plain triangle list, so its count must be a multiple of three.
            // Every triangle adds three vertices and three equal colours, which keeps cols the
            // same length as verts.
            for (int i = 0; i < ball.Count; i += 3)
            {
                verts.Add(tf.MultiplyPoint3x4(ball[i]));
                verts.Add(tf.MultiplyPoint3x4(ball[i + 1]));
                verts.Add(tf.MultiplyPoint3x4(ball[i + 2]));
                float avg = (ball[i].y + ball[i + 1].y + ball[i + 2].y) / 3f;
                // avg is the height in the ball's own space, before tf. With shadeAmount 0.25, avg
                // 1 gives the full tone and avg 0 gives 0.75 of it. A shadeAmount of 0, as on the
                // moon, gives one flat colour.
                Color c = tone * (1f - shadeAmount + shadeAmount * avg);
                // Multiplying a Color also scales its alpha, so alpha is set back to 1.
                c.a = 1f;
                cols.Add(c);
                cols.Add(c);
                cols.Add(c);
            }
        }

        // builds the mesh into a child object with the glow material for the
        // given brightness, without shadows
        private static void Emit(Transform parent, string name, List<Vector3> verts,
            List<Color> cols, float bright = 1f)
        {
            // The vertex positions are in the parent's local space, while the shooting stars and
            // the lava glow are placed by world position. The two only agree when parent sits at
            // the origin, unrotated and unscaled.
            Mesh mesh = Palette.Build("dgl" + name.Replace(" ", ""), verts, cols);
            // The bounds grow by 10 on each axis, 5 on every side, as a margin for culling.
            mesh.bounds = new Bounds(mesh.bounds.center, mesh.bounds.size + Vector3.one * 10f);
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Bright(bright);
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }

        // one unlit palette material per brightness, cached
        private static Material Bright(float k)
        {
            // The cache key is the exact float. Every distinct brightness makes its own material,
            // and a destroyed one is rebuilt because the Unity null check fails.
            if (bright.TryGetValue(k, out Material m) && m) return m;
            m = new Material(Liquids.UnlitPalette()) { name = "matDGLSkyGlow" + k };
            // Example: k 1.55 gives an emission of 0.93 on each channel.
            m.SetColor("_EmColor", new Color(0.6f, 0.6f, 0.6f) * k);
            bright[k] = m;
            return m;
        }
    }
}
