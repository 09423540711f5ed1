/*
 * Collects soft glow geometry in static lists and bakes it into at most two Unity meshes. Halo and
 * Shaft append positions, colors, UVs and indices to separate halo and shaft buffers, and any
 * number of calls can be made before Flush. Flush premultiplies the colors, builds one child
 * object per non-empty buffer under the given parent, then empties all buffers. If the halo
 * material is not found, Flush drops the pending geometry without building anything.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace DeadGodLocations;

// =============================================================================
// Мягкий свет — меш-модель вместо спрайтовых партиклей.
//
// Ореолы и лучи копятся в общих списках и собираются в два меша в Flush.
//  1) ОРЕОЛЫ — три взаимно перпендикулярных квада с текстурой материала.
//  2) ЛУЧИ — пять вложенных конусов: альфа плавно нарастает у вершины луча
//     и гаснет к его низу.
// Перед сборкой цвет вершин умножается на его альфу, альфа ставится в 1.
// =============================================================================
public static class SoftGlow
{
    /// <summary>
    /// The four halo lists stay in step, with four vertices per quad; indices are absolute into hv,
    /// so the lists must only grow between clears.
    /// </summary>
    private static readonly List<Vector3> hv = new();
    private static readonly List<Color> hc = new();
    private static readonly List<Vector2> hu = new();
    private static readonly List<int> hi = new();
    /// <summary>
    /// Shaft buffers use the same layout, with 29 vertices per ring.
    /// </summary>
    private static readonly List<Vector3> sv = new();
    private static readonly List<Color> scol = new();
    private static readonly List<Vector2> su = new();
    private static readonly List<int> si = new();

    public static void Clear()
    {
        hv.Clear();
        hc.Clear();
        hu.Clear();
        hi.Clear();
        sv.Clear();
        scol.Clear();
        su.Clear();
        si.Clear();
    }

    // halo — три перпендикулярных квада (XY, ZY и XZ) размером radius×2
    // с цветом col во всех вершинах.
    public static void Halo(Vector3 at, float radius, Color col)
    {
        var planes = new[]
        {
            (Vector3.right, Vector3.up),
            (Vector3.forward, Vector3.up),
            (Vector3.right, Vector3.forward),
        };
        foreach (var (da, db) in planes)
        {
            // b is this quad's base index, so quads from earlier calls keep valid indices.
            var b = hv.Count;
            hv.Add(at - da * radius - db * radius);
            hv.Add(at + da * radius - db * radius);
            hv.Add(at + da * radius + db * radius);
            hv.Add(at - da * radius + db * radius);
            hu.Add(new Vector2(0f, 0f));
            hu.Add(new Vector2(1f, 0f));
            hu.Add(new Vector2(1f, 1f));
            hu.Add(new Vector2(0f, 1f));
            for (var i = 0; i < 4; i++)
                hc.Add(col);
            // Triangles 0-1-2 and 0-2-3 cover the quad.
            hi.Add(b);
            hi.Add(b + 1);
            hi.Add(b + 2);
            hi.Add(b);
            hi.Add(b + 2);
            hi.Add(b + 3);
        }
    }

    // shaft — пять вложенных конусов от top вниз на length, радиус от topR
    // до bottomR. Каждый внутренний конус уже и ярче внешнего.
    public static void Shaft(
        Vector3 top,
        float topR,
        float length,
        float bottomR,
        Color col
    )
    {
        for (var shell = 0; shell < 5; shell++)
        {
            // Shell scales run 1, 0.8, 0.6, 0.4, 0.2, so later shells are narrower.
            float scale = 1f - shell / 5f;
            int start = sv.Count;
            // Nine rings from t = 0 to t = 1; each ring has 29 vertices because seg 28 repeats seg
            // 0 to close the seam.
            for (var step = 0; step <= 8; step++)
            {
                float t = step / 8f,
                    ringRadius = Mathf.Lerp(topR, bottomR, t) * scale;
                // Smoothstep over the first 20% of the length: rise is 0 at the top ring and
                // reaches 1 at t = 0.2.
                float rise = Mathf.Clamp01(t / 0.2f);
                rise = rise * rise * (3f - 2f * rise);
                var ringColor = col;
                // Example: shell 4 at t = 0.5 gives 0.32 × 1 × 1 × 0.5^1.3 ≈ 0.13 times col.a,
                // while shell 0 gets only 0.45 of that. Alpha is zero at both the top and bottom
                // rings.
                ringColor.a = col.a * 0.32f * (0.45f + 0.55f * (shell / 4f)) * rise * Mathf.Pow(1f - t, 1.3f);
                for (var seg = 0; seg <= 28; seg++)
                {
                    // 6.2832 approximates 2π.
                    float angle = seg / 28f * 6.2832f;
                    sv.Add(
                        top
                            + Vector3.down * (length * t)
                            + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * ringRadius
                    );
                    scol.Add(ringColor);
                    // UVs are pinned to the texture centre, since the shaft material samples a
                    // white texture.
                    su.Add(new Vector2(0.5f, 0.5f));
                }
            }
            for (var row = 0; row < 8; row++)
                for (var column = 0; column < 28; column++)
                {
                    // next is the same column one ring lower, 29 vertices further on.
                    int cur = start + row * 29 + column,
                        next = cur + 28 + 1;
                    si.Add(cur);
                    si.Add(cur + 1);
                    si.Add(next + 1);
                    si.Add(cur);
                    si.Add(next + 1);
                    si.Add(next);
                }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Flush(Transform parent, int layer)
    {
        void Make(
            string name,
            List<Vector3> v,
            List<Color> i,
            List<Vector2> u,
            List<int> idx,
            Material mat
        )
        {
            if (v.Count == 0)
                return;
            // Meshes above 65000 vertices switch to 32-bit indices, because 16-bit indices stop at
            // 65535.
            var m = new Mesh
            {
                name = "dgl" + name,
                indexFormat =
                    v.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16,
            };
            m.SetVertices(v);
            m.SetColors(i);
            m.SetUVs(0, u);
            m.SetTriangles(idx, 0);
            m.RecalculateBounds();
            var go = new GameObject(name);
            // A negative layer keeps the new object on its default layer.
            if (layer >= 0)
                go.layer = layer;
            // Passing false keeps the local transform at identity, so the vertices are read in the
            // parent's space.
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = m;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
        }
        // Ореолы используют материал matDGLSoftHalo, лучи — его копию
        // с белой текстурой.
        var haloMat = Heaven.GlowParticles("matDGLSoftHalo");
        // Each halo adds 12 vertices, and si.Count / 3 counts shaft triangles.
        Plugin.Log.LogInfo(
            $"[DGL] мягкий свет: материал {(haloMat ? "есть" : "НЕ НАЙДЕН")}, ореолов {hv.Count / 12}, граней луча {si.Count / 3}"
        );
        if (!haloMat)
        {
            Clear();
            return;
        }
        var shaftMat =
            new Material(haloMat) { name = "matDGLLightShaft" };
        shaftMat.SetTexture("_MainTex", Texture2D.whiteTexture);
        // Premultiply: (1, 0.5, 0, 0.4) becomes (0.4, 0.2, 0, 1).
        for (var j = 0; j < hc.Count; j++)
        {
            var k = hc[j];
            hc[j] = new Color(k.r * k.a, k.g * k.a, k.b * k.a, 1f);
        }
        for (var j = 0; j < scol.Count; j++)
        {
            var k = scol[j];
            scol[j] = new Color(k.r * k.a, k.g * k.a, k.b * k.a, 1f);
        }
        Make("SoftHalos", hv, hc, hu, hi, haloMat);
        Make("LightShaft", sv, scol, su, si, shaftMat);
        // Emptying the buffers lets the next batch start fresh.
        Clear();
    }
}
