using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace DeadGodLocations
{
    /// <summary>
    /// The shared vertex-colour look. Each vertex colour, cut to 5 bits a channel, has its own
    /// texel in one palette texture and the mesh UVs point at it; glowing colours use the upper
    /// half, which the emission map lights.
    /// </summary>
    public static class Palette
    {
        const int Size = 256, Half = Size * Size / 2;
        static Material material, plain;
        static Texture2D texture, glowTex;
        // palette slots that glow in this world without the vertex glow mark
        static readonly HashSet<int> marked = new HashSet<int>();

        /// <summary>Capture hooks: when set, meshes go to them instead of into the scene. Null in play.</summary>
        public static Action<string, List<Vector3>, List<Color>> Sink;
        public static Action<string, List<Vector3>> SolidSink;

        public static Texture Texture { get { if (!texture) MakeTextures(); return texture; } }

        public static Material Material
        {
            get
            {
                if (material) return material;
                material = new Material(Shader.Find("Hopoo Games/Deferred/Standard")) { name = "matDGLPalette" };
                material.SetTexture("_MainTex", Texture);
                material.SetColor("_Color", Color.white);
                material.SetFloat("_Smoothness", 0f); material.SetFloat("_SpecularStrength", 0f);
                plain = new Material(material) { name = "matDGLPalettePlain" };
                material.SetTexture("_EmTex", glowTex); material.SetColor("_EmColor", Color.white); material.SetFloat("_EmPower", 1f);
                material.EnableKeyword("EMISSION");
                return material;
            }
        }

        static void MakeTextures()
        {
            // Point filtering and no mipmaps keep each texel its own colour.
            texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false, false) { name = "texDGLPalette", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            glowTex = new Texture2D(Size, Size, TextureFormat.RGBA32, false, false) { name = "texDGLPaletteGlow", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            var px = new Color[Size * Size]; var em = new Color[Size * Size];
            for (int s = 0; s < px.Length; s++)
            {
                px[s] = new Color((s >> 10 & 31) / 31f, (s >> 5 & 31) / 31f, (s & 31) / 31f);
                em[s] = s >= Half ? px[s] : Color.black;
            }
            texture.SetPixels(px); texture.Apply(false, true);
            glowTex.SetPixels(em); glowTex.Apply(false, true);
        }

        // 15 bits of colour, plus Half when the colour glows.
        static int Slot(Color c)
        {
            int s = Mathf.Clamp(Mathf.RoundToInt(c.r * 31f), 0, 31) << 10 | Mathf.Clamp(Mathf.RoundToInt(c.g * 31f), 0, 31) << 5 | Mathf.Clamp(Mathf.RoundToInt(c.b * 31f), 0, 31);
            return c.a < 0.5f || marked.Contains(s) ? s + Half : s;
        }

        /// <summary>The colour marked as glowing: the glow travels in a vertex alpha below 0.5.</summary>
        public static Color Glowing(Color c) { c.a = 0.25f; return c; }

        /// <summary>Marks a colour to glow wherever it is used in this world.</summary>
        internal static void Mark(Color c) => marked.Add(Slot(new Color(c.r, c.g, c.b)));

        /// <summary>Only colours marked by <see cref="Glowing"/> glow.</summary>
        public static void ClearGlow() => marked.Clear();

        /// <summary>An unindexed triangle list as a mesh with 32-bit indices.</summary>
        public static Mesh Build(string name, List<Vector3> v, List<Color> c)
        {
            var uv = new List<Vector2>(v.Count);
            var idx = new int[v.Count];
            for (int i = 0; i < v.Count; i++)
            {
                int s = Slot(c[i]);
                uv.Add(new Vector2((s % Size + 0.5f) / Size, (s / Size + 0.5f) / Size));
                idx[i] = i;
            }
            var m = new Mesh { name = name, indexFormat = IndexFormat.UInt32 };
            m.SetVertices(v); m.SetColors(c); m.SetUVs(0, uv); m.SetTriangles(idx, 0);
            m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// A child object showing the triangles; with playerColliders it also gets a mesh collider
        /// on the world layer. glow false drops the emission.
        /// </summary>
        public static void Emit(Transform parent, string name, List<Vector3> v, List<Color> c, bool shadows = true, int layer = -1,
            bool playerColliders = false, bool glow = true)
        {
            if (v.Count == 0) return;
            if (Sink != null) { Sink(name, v, c); return; }
            var mesh = Build("dgl" + name, v, c);
            var go = new GameObject(name) { layer = layer >= 0 ? layer : LayerIndex.world.intVal };
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            var mat = Material;
            mr.sharedMaterial = glow ? mat : plain;
            mr.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            if (playerColliders) go.AddComponent<MeshCollider>().sharedMesh = mesh;
        }
    }
}
