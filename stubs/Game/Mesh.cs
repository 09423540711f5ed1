// Stand-in for UnityEngine.Mesh (not Unity): keeps its arrays; RecalculateNormals and RecalculateBounds compute for real.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        internal Vector3[] verts = new Vector3[0];
        internal int[] tris = new int[0];
        internal int version; // bumped on each change of vertices or triangles, so colliders rebuild
        Vector3[] norms = new Vector3[0];
        Vector2[] uvs = new Vector2[0];
        Color[] cols = new Color[0];

        public Rendering.IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount => verts.Length;

        // The getters hand out copies, as Unity's do.
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set { verts = value?.ToArray() ?? new Vector3[0]; version++; } }
        // As in Unity, setting the triangles recalculates the bounds.
        public int[] triangles { get => (int[])tris.Clone(); set { tris = value?.ToArray() ?? new int[0]; version++; RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = value?.ToArray() ?? new Vector3[0]; }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = value?.ToArray() ?? new Vector2[0]; }
        public Color[] colors { get => (Color[])cols.Clone(); set => cols = value?.ToArray() ?? new Color[0]; }

        public void SetVertices(List<Vector3> v) => vertices = v?.ToArray();
        public void SetTriangles(IEnumerable<int> t, int submesh) => triangles = t?.ToArray();
        public void SetNormals(List<Vector3> n) => normals = n?.ToArray();
        public void SetUVs(int channel, List<Vector2> u) { if (channel == 0) uv = u?.ToArray(); }
        public void SetColors(List<Color> c) => colors = c?.ToArray();

        public void Clear()
        {
            verts = new Vector3[0]; tris = new int[0]; norms = new Vector3[0]; uvs = new Vector2[0]; cols = new Color[0];
            version++;
        }

        // Each triangle adds its face normal, whose length is twice its area, to its three corners.
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                Vector3 f = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
                n[a] += f; n[b] += f; n[c] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            Vector3 lo = verts[0], hi = verts[0];
            foreach (Vector3 v in verts) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            var b = new Bounds();
            b.SetMinMax(lo, hi);
            bounds = b;
        }

        public void RecalculateTangents() { }
        public void MarkDynamic() { }
    }
}
