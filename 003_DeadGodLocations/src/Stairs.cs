/*
 * Builds stone steps, side rails and, for the world titled Луга, lanterns along steep ramps. All
 * of this geometry goes into one shared vertex and colour list pair. That pair is emitted as a
 * single object only when at least one ramp received steps.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DeadGodLocations
{
    // Каменные ступени с поручнями на крутых пандусах. Цвета зависят от мира;
    // на Лугах у подножия лестницы ставятся фонари.
    public static class Stairs
    {
        /// <summary>
        /// The world title picks the palette; any title not in the switch returns before anything
        /// is built.
        /// </summary>
        public static void Build(WorldData d, Transform parent)
        {
            bool meadows = d.title == "Луга";
            Color rock, line;
            switch (d.title)
            {
                case "Снежные горы":
                    rock = new Color(0.72f, 0.76f, 0.84f);
                    line = new Color(0.94f, 0.96f, 0.99f);
                    break;
                case "Луга":
                    rock = new Color(0.62f, 0.6f, 0.56f);
                    line = new Color(0.5f, 0.48f, 0.45f);
                    break;
                case "Каньоны":
                    rock = new Color(0.72f, 0.45f, 0.3f);
                    line = new Color(0.55f, 0.32f, 0.22f);
                    break;
                case "Болота":
                    rock = new Color(0.45f, 0.36f, 0.25f);
                    line = new Color(0.3f, 0.24f, 0.18f);
                    break;
                case "Вулкан":
                    rock = new Color(0.2f, 0.18f, 0.19f);
                    line = new Color(0.14f, 0.12f, 0.13f);
                    break;
                case "Лес":
                    rock = new Color(0.24f, 0.36f, 0.4f);
                    line = Palette.Glowing(new Color(0.3f, 0.75f, 0.72f) * 0.6f);
                    break;
                default:
                    return;
            }
            List<Vector3> v = new List<Vector3>();
            List<Color> c = new List<Color>();
            Color under = rock * 0.72f;   // бок ступени — в тени
            int done = 0;
            foreach ((Vector2 a, Vector2 b, float width) ramp in d.ramps)
            {
                // Reach is the horizontal length of the ramp; dividing by it below is safe because
                // lengths under 6 are skipped first.
                float reach = Vector2.Distance(ramp.a, ramp.b);
                if (reach < 6f)
                {
                    continue;   // пандусы короче 6 пропускаем
                }
                Vector2 u = (ramp.b - ramp.a) / reach;
                // n is the horizontal unit vector perpendicular to the ramp direction, used to
                // spread each step and rail sideways.
                Vector3 n = new Vector3(u.y, 0f, -u.x);
                // Leaves 0.6 of the ramp width free and caps at 3.6: a ramp 3 wide gives 2.4, one
                // 10 wide gives 3.6.
                float halfW = Mathf.Min(ramp.width - 0.6f, 3.6f);
                float low = StageBuilder.GroundY(ramp.a.x, ramp.a.y, d);
                float high = StageBuilder.GroundY(ramp.b.x, ramp.b.y, d);
                if (Mathf.Abs(high - low) < 3f)
                {
                    continue;   // пологий пандус ступени не получает
                }
                float totalRise = Mathf.Abs(high - low);
                float riseTarget = 0.4f;
                // Aims for 0.4 of rise per step, with at least 4 steps; a 6-unit rise gives 15
                // steps, each about 1.33 long on a ramp 20 long.
                int steps = Mathf.Max(4, Mathf.RoundToInt(totalRise / riseTarget));
                for (int k = 0; k < steps; k++)
                {
                    float t0 = (float)k / steps, t1 = (float)(k + 1) / steps;
                    Vector2 ha = ramp.a + u * (reach * t0);
                    Vector2 hb = ramp.a + u * (reach * t1);
                    Vector2 mid = (ha + hb) * 0.5f;
                    // Averages the terrain at the step centre and at 0.6 of the half-width to each
                    // side, so a single high or low sample across the step is softened.
                    float h = 0f; float cnt = 0f;
                    for (int s = -1; s <= 1; s++)
                    {
                        Vector2 p = mid + new Vector2(n.x, n.z) * (halfW * 0.6f * s);
                        h += d.HeightAt(p.x, p.y);
                        cnt++;
                    }
                    h = h / cnt + 0.12f;   // плита — на 12 см над рельефом
                    Vector3 a3 = new Vector3(ha.x, h, ha.y);
                    Vector3 b3 = new Vector3(hb.x, h, hb.y);
                    // Shade alternates between 0.92 and 1.0 so neighbouring steps stay
                    // distinguishable.
                    float shade = 0.92f + 0.08f * (k % 2);
                    Cavern.Quad(v, c,
                        a3 - n * halfW, a3 + n * halfW,
                        b3 + n * halfW, b3 - n * halfW,
                        rock * shade);
                    // тень подпертого бока
                    Vector3 sideL = high > low ? a3 : b3;
                    // The riser hangs 0.45 below the step edge nearer the low end: ha when the
                    // ramp climbs from a to b, hb otherwise.
                    Cavern.Quad(v, c,
                        sideL - n * halfW + Vector3.down * 0.45f,
                        sideL + n * halfW + Vector3.down * 0.45f,
                        sideL + n * halfW, sideL - n * halfW, under);
                    // поручни — тонкие брусья с обеих сторон
                    foreach (int side in new[] { -1, 1 })
                    {
                        // Rails sit 0.3 beyond the step edge and 0.3 below the step top.
                        Vector3 off = n * side * (halfW + 0.3f);
                        Cavern.Box(v, c,
                            a3 + off + Vector3.down * 0.3f,
                            b3 + off + Vector3.down * 0.3f,
                            n, 0.3f, 0.7f, line);
                    }
                }
                if (meadows)
                {
                    foreach (int sgn in new[] { -1, 1 })
                    {
                        // Lanterns stand at the lower end of the ramp, 1.2 beyond each side of the
                        // steps.
                        Vector3 foot = (low < high
                            ? new Vector3(ramp.a.x, low, ramp.a.y)
                            : new Vector3(ramp.b.x, high, ramp.b.y))
                            + n * sgn * (halfW + 1.2f);
                        Lantern(v, c, foot);
                    }
                }
                // Counts only ramps that actually received steps; the holder is created only if
                // this is above zero.
                done++;
            }
            if (done == 0)
            {
                return;
            }
            GameObject holder = new GameObject("Ramp Stairs");
            holder.transform.SetParent(parent, false);
            Palette.Emit(holder.transform, "RampStairs", v, c, true, -1);
            Plugin.Log.LogInfo($"[DGL] лестниц на пандусах: {done}");
        }

        // Фонарь: чугунный столб, светящаяся лампа и колпак.
        private static void Lantern(List<Vector3> v, List<Color> c, Vector3 foot)
        {
            // The post runs from 0 to 1.2 above the foot, the glowing lamp from 1.2 to 1.75, and a
            // wider, darker cap from 1.75 to 2.0.
            Color iron = new Color(0.6f, 0.58f, 0.54f);
            Color lamp = Palette.Glowing(new Color(1f, 0.72f, 0.36f));
            Cavern.Box(v, c, foot, foot + Vector3.up * 1.2f, Vector3.right, 0.22f, 0.22f, iron);
            Cavern.Box(v, c, foot + Vector3.up * 1.2f, foot + Vector3.up * 1.75f,
                Vector3.right, 0.4f, 0.4f, lamp);
            Cavern.Box(v, c, foot + Vector3.up * 1.75f, foot + Vector3.up * 2f,
                Vector3.right, 0.55f, 0.55f, iron * 0.85f);
        }
    }
}
