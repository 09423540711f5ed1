using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace DeadGodLocations {

    // A lava channel: each river is one mesh over a centreline with an explicit width at every
    // node.
    // The surface carries a slight vertex bow (up to +0.18 at mid-width), so the flow is raised
    // along its middle and meets the ground at its edges.
    // One material, shared, so every river flows at the same rate.
    public static class LavaRiver {
        private static Material mat;
        public static Material Mat(GameObject scrollHost) {
            // Also true once the cached material has been destroyed, which makes a new one.
            if (!mat) {
                mat = new Material(Liquids.Lava()) { name = "matDGLLavaRiver" };
                // The main and emission maps share one tiling so the bright/dark structure
                // flows together.
                Vector2 t = new Vector2(2f / 12f, 2f / 18f);
                mat.SetTextureScale("_MainTex", t);
                mat.SetTextureScale("_EmTex", t);
                mat.SetFloat("_EmPower", 0.8f);
            }
            WaterScroll s = scrollHost.GetComponent<WaterScroll>();
            // A host gets at most one scroll entry for this material. With the 2/18 tiling, an
            // offset of -1.4/18 equals 0.7 world units along the stream.
            if (!s || !s.mats.Contains(mat)) WaterFx.Scroll(scrollHost, mat, new Vector2(0f, -1.4f / 18f));
            return mat;
        }

        // `up` is the surface normal per node.
        public static UnityEngine.GameObject Build(Transform parent, string name, List<Vector3> pts, List<float> width, List<Vector3> up, bool burn) {
            // pts, width and up are all indexed by node, so they must have the same count.
            if (pts.Count < 2) return null;
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);

            List<Vector3> verts = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> tris = new List<int>();
            float dist = 0f;
            // Cross-section: 7 columns, edge-to-edge normalised coordinate -1..1.
            for (int i = 0; i < pts.Count; i++) {
                if (i > 0) dist += Vector3.Distance(pts[i - 1], pts[i]);
                // The last node reuses the direction of the previous segment.
                Vector3 fwd = (i < pts.Count - 1 ? pts[i + 1] - pts[i] : pts[i] - pts[i - 1]).normalized;
                Vector3 n = up[i].normalized;
                // If fwd is zero (duplicate points) or parallel to the normal, side becomes zero
                // and that row collapses to a point.
                Vector3 side = Vector3.Cross(n, fwd).normalized;     // across-stream
                // This is a half-width: w runs from -1 to 1, so the channel is 2h wide.
                float h = width[i];
                for (int c = 0; c <= 6; c++) {
                    float w = (c / 6f) * 2f - 1f;
                    // Bow the lava up: zero at both rims, +0.18 mid-width.
                    float bow = 0.18f * (1f - w * w);
                    verts.Add(pts[i] + side * (w * h) + n * bow);
                    // u = across-stream width for flow animation, v = along-stream distance.
                    uvs.Add(new Vector2(w * h, dist));
                }
            }
            int cols = 7;
            for (int i = 0; i < pts.Count - 1; i++) {
                for (int c = 0; c < 6; c++) {
                    // Each node row holds 7 vertices, so vertex c of node i is at i*7 + c.
                    int a = i * cols + c, b = a + 1, d = a + cols, e = d + 1;
                    tris.Add(a); tris.Add(d); tris.Add(b);
                    tris.Add(b); tris.Add(d); tris.Add(e);
                }
            }
            // 32-bit indices allow rivers past 65535 vertices, which is about 9362 nodes.
            Mesh mesh = new Mesh { name = "dgl" + name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            // Windings are single-sided; flip them if the surface faces away from `up`.
            if (Vector3.Dot(mesh.normals[cols / 2], up[0]) < 0f) {
                // Swapping the last two indices reverses each triangle's winding.
                for (int i = 0; i < tris.Count; i += 3) { int t = tris[i + 1]; tris[i + 1] = tris[i + 2]; tris[i + 2] = t; }
                mesh.SetTriangles(tris, 0);
                mesh.RecalculateNormals();
                mesh.RecalculateTangents();
            }

            MeshFilter mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Mat(parent.gameObject);
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            // Burn triggers along the channel: touching the lava burns you.
            if (burn) {
                // Each box covers two segments. The last box is clamped to the final point, and
                // when it starts on that point it has zero length and is skipped.
                for (int i = 0; i + 2 < pts.Count + 1; i += 2) {
                    Vector3 a = pts[i], b = pts[Mathf.Min(i + 2, pts.Count - 1)];
                    if ((b - a).sqrMagnitude < 0.01f) continue;
                    GameObject col = new GameObject("lava burn");
                    col.transform.SetParent(go.transform, false);
                    // The box is 1.6 tall and centred 0.4 above the centreline, so it spans -0.4
                    // to +1.2 along up.
                    col.transform.position = (a + b) * 0.5f + up[i].normalized * 0.4f;
                    col.transform.rotation = Quaternion.LookRotation(b - a, up[i]);
                    BoxCollider bc = col.AddComponent<BoxCollider>();
                    bc.isTrigger = true;
                    // Only the first node's width sets the box size. The extra 0.5 of length
                    // overlaps neighbouring boxes.
                    bc.size = new Vector3(width[i] * 2f, 1.6f, (b - a).magnitude + 0.5f);
                    col.AddComponent<LavaZone>();
                }
            }
            return go;
        }
    }
}
