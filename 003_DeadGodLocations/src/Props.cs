/*
 * Makes placeholder meshes from a fixed table of kinds, each a cone or a box with its own width,
 * height and colour. Make turns one entry into vertex, index, colour and bounds arrays and turns
 * every triangle to one winding. All and God fill their dictionaries on first access and then
 * return the same instances, so every caller shares the same Shape objects and arrays.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DeadGodLocations
{
    /// <summary>
    /// The prop meshes scatter, surroundings and the god's part ask for by name. Their art is not
    /// in the repository, so each name gets a blank placeholder: one plain box or cone in one
    /// colour, standing on y = 0, sized in metres.
    /// </summary>
    public static class Props
    {
        /// <summary>
        /// index holds vertex triples into verts, colors runs parallel to verts, and bounds is the
        /// shape's axis-aligned box.
        /// </summary>
        public class Shape
        {
            public int[] index;
            public Vector3[] verts;
            public Color[] colors;
            public Bounds bounds;
        }

        /// <summary>
        /// w is the full width across x and z, and h is the height. For example, "bush" is a box
        /// spanning -0.8..0.8 in x and z and 0..1.2 in y.
        /// </summary>
        static readonly (string name, bool cone, float w, float h, Color col)[] Kinds =
        {
            ("round_tree", true, 5f, 7f, new Color(.30f, .55f, .25f)), ("oak", true, 6f, 8f, new Color(.28f, .50f, .22f)),
            ("birch", true, 4f, 9f, new Color(.45f, .62f, .30f)), ("pine", true, 4f, 10f, new Color(.18f, .38f, .22f)),
            ("bush", false, 1.6f, 1.2f, new Color(.30f, .50f, .22f)), ("glow_shroom", true, .5f, .6f, new Color(.60f, .90f, .85f)),
            ("mushroom", true, .6f, .7f, new Color(.75f, .50f, .35f)), ("stump", false, .8f, .7f, new Color(.45f, .35f, .25f)),
            ("log", false, 1f, .8f, new Color(.45f, .35f, .25f)), ("boulder", false, 2f, 1.6f, new Color(.50f, .50f, .48f)),
            ("snow_pine", true, 4f, 9f, new Color(.70f, .80f, .78f)), ("ice_rock", false, 2f, 1.8f, new Color(.70f, .85f, .95f)),
            ("snow_drift", false, 2.5f, .6f, new Color(.92f, .95f, 1f)), ("dead_tree", true, 2f, 6f, new Color(.35f, .30f, .26f)),
            ("spike_rock", true, 1.5f, 3f, new Color(.35f, .30f, .30f)), ("ash_mound", true, 2.5f, 1f, new Color(.30f, .27f, .26f)),
            ("rock_pillar", false, 2f, 6f, new Color(.55f, .45f, .38f)), ("cactus", false, .8f, 3f, new Color(.35f, .55f, .30f)),
            ("dry_bush", false, 1.2f, .8f, new Color(.60f, .52f, .35f)), ("bones", false, 1f, .4f, new Color(.90f, .87f, .78f)),
            ("swamp_tree", true, 6f, 9f, new Color(.28f, .40f, .25f)), ("reeds", true, .4f, 1.5f, new Color(.45f, .60f, .30f)),
            ("grey_tree", true, 4f, 7f, new Color(.50f, .52f, .50f)), ("gravestone", false, .6f, 1.2f, new Color(.55f, .55f, .55f)),
            ("ruin_wall", false, 3f, 2.5f, new Color(.60f, .57f, .50f)), ("thorn_bush", false, 1.4f, 1.2f, new Color(.35f, .30f, .25f)),
            ("grass", true, .3f, .5f, new Color(.40f, .65f, .30f)), ("pebble", false, .3f, .2f, new Color(.55f, .55f, .52f)),
            ("flower", true, .2f, .4f, new Color(.90f, .80f, .50f)), ("lily", false, .8f, .05f, new Color(.35f, .60f, .30f)),
            ("outcrop", false, 5f, 3f, new Color(.50f, .48f, .45f)),
        };
        static readonly string[] Gods = { "hand", "arm", "ribs", "leg", "spine", "jaw", "skull" };
        static Dictionary<string, Shape> all, god;

        public static Dictionary<string, Shape> All
        {
            get
            {
                if (all != null) return all;
                all = new Dictionary<string, Shape>();
                // A name listed twice would keep only its last entry.
                foreach (var k in Kinds) all[k.name] = Make(k.cone, k.w, k.h, k.col);
                return all;
            }
        }

        /// <summary>The dead god's parts, by the generator's names.</summary>
        public static Dictionary<string, Shape> God
        {
            get
            {
                if (god != null) return god;
                god = new Dictionary<string, Shape>();
                // Every god part gets the same 20 m wide, 14 m tall box in one bone colour.
                foreach (var g in Gods) god[g] = Make(false, 20f, 14f, new Color(.89f, .86f, .78f));
                return god;
            }
        }

        static Shape Make(bool cone, float w, float h, Color col)
        {
            // r is half the width, so the base spans w from side to side.
            float r = w * 0.5f;
            var v = new List<Vector3>(); var t = new List<int>();
            if (cone)
            {
                // eight base corners, the apex (8) and the base centre (9)
                for (int i = 0; i < 8; i++) v.Add(new Vector3(Mathf.Cos(i * Mathf.PI / 4f) * r, 0f, Mathf.Sin(i * Mathf.PI / 4f) * r));
                v.Add(new Vector3(0f, h, 0f)); v.Add(Vector3.zero);
                // Each of the eight segments adds a side triangle to the apex and a base triangle
                // to the centre, which makes 16 triangles and 48 indices. (i + 1) % 8 closes the
                // ring, so segment 7 joins corner 7 back to corner 0.
                for (int i = 0; i < 8; i++) t.AddRange(new[] { i, (i + 1) % 8, 8, i, 9, (i + 1) % 8 });
            }
            else
            {
                // corner k has x, y and z from its bits 0, 1 and 2
                for (int k = 0; k < 8; k++) v.Add(new Vector3((k & 1) != 0 ? r : -r, (k & 2) != 0 ? h : 0f, (k & 4) != 0 ? r : -r));
                // The quads are the faces z = -r, z = +r, y = 0, y = h, x = -r and x = +r. Each is
                // split along its q0 to q2 diagonal into two triangles, which makes 12 triangles
                // and 36 indices.
                foreach (var q in new[] { new[] { 0, 1, 3, 2 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 3, 7, 6 }, new[] { 0, 2, 6, 4 }, new[] { 1, 3, 7, 5 } })
                    t.AddRange(new[] { q[0], q[1], q[2], q[0], q[2], q[3] });
            }
            // Readers emit a, c, b, so each stored triangle winds with its normal inward.
            var mid = new Vector3(0f, h * 0.5f, 0f);
            for (int i = 0; i < t.Count; i += 3)
            {
                Vector3 a = v[t[i]], b = v[t[i + 1]], c = v[t[i + 2]];
                // An outward normal is flipped by swapping the last two corners. The cone's first
                // base triangle (r,0,0), (0,0,0), (0.71r,0,0.71r) has normal +Y while its centroid
                // lies below mid, so it already faces inward and is kept.
                if (Vector3.Dot(Vector3.Cross(b - a, c - a), (a + b + c) / 3f - mid) > 0f) (t[i + 1], t[i + 2]) = (t[i + 2], t[i + 1]);
            }
            var bounds = new Bounds();
            // The octagon's corners lie on radius r, so this box holds cones as well as boxes.
            bounds.SetMinMax(new Vector3(-r, 0f, -r), new Vector3(r, h, r));
            var cols = new Color[v.Count];
            for (int i = 0; i < cols.Length; i++) cols[i] = col;
            return new Shape { index = t.ToArray(), verts = v.ToArray(), colors = cols, bounds = bounds };
        }
    }
}
