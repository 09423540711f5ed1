/*
 * Places the dead god's body part at the altar as a single mesh object. The shape comes from
 * Props.God. It is lifted by a seed-chosen offset, turned toward the first site or the spawn, and
 * baked into world-space triangles with flat colours. It then gets a renderer, a collider and a
 * stone surface.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace DeadGodLocations;

/// <summary>Ставит у алтаря часть тела мёртвого бога, повёрнутую к первому месту или спавну.</summary>
public static class GodPart
{
    /// <summary>
    /// Vertical offsets per part, one chosen by seed. Parts not listed stay at ground height.
    /// </summary>
    private static readonly Dictionary<string, float[]> Lifts = new Dictionary<string, float[]>
    {
        { "hand", new[] { 0f, -1.5f, 1f } },
        { "arm", new[] { 0f, -6f, 3f } },
        { "ribs", new[] { 0f, -2.5f, 1f } },
        { "leg", new[] { 0f, -0.8f, 0.6f } },
        { "spine", new[] { 0f, -1.2f, 0.8f } },
        { "jaw", new[] { 0f, -1f, 0.8f } },
    };

    public static GameObject Place(WorldData d, Transform parent)
    {
        if (string.IsNullOrEmpty(d.god)) return null;
        if (!Props.God.TryGetValue(d.god, out Props.Shape shape))
        {
            Plugin.Log.LogWarning("[DGL] нет модели части " + d.god);
            return null;
        }

        Vector2 dir = ((d.sites.Count > 0 ? d.sites[0].pos : d.spawn) - d.altar).normalized;
        float lift = 0f;
        if (Lifts.TryGetValue(d.god, out float[] lifts))
            lift = lifts[(d.seed / 2 % lifts.Length + lifts.Length) % lifts.Length];
        var at = new Vector3(d.altar.x, d.HeightAt(d.altar.x, d.altar.y) + lift, d.altar.y);
        // Atan2(x, y) measures from world +Z, so direction (1,0) gives a yaw of 90°, and a zero
        // direction gives 0.
        float yaw = Mathf.Atan2(dir.x, dir.y) * Mathf.Rad2Deg;
        Matrix4x4 m = Matrix4x4.TRS(at, Quaternion.Euler(0f, yaw, 0f), Vector3.one);

        var verts = new List<Vector3>(shape.index.Length);
        var colors = new List<Color>(shape.index.Length);
        for (int n = 0; n + 2 < shape.index.Length; n += 3)
        {
            int i0 = shape.index[n];
            int i1 = shape.index[n + 1];
            int i2 = shape.index[n + 2];
            verts.Add(m.MultiplyPoint3x4(shape.verts[i0]));
            // i1 and i2 are swapped, which reverses each triangle's winding. Every triangle gets
            // its own three vertices, coloured by its first corner, and trailing indices that do
            // not form a whole triangle are ignored.
            verts.Add(m.MultiplyPoint3x4(shape.verts[i2]));
            verts.Add(m.MultiplyPoint3x4(shape.verts[i1]));
            Color c = shape.colors[i0];
            colors.Add(c);
            colors.Add(c);
            colors.Add(c);
        }

        Mesh mesh = Palette.Build("dglGod_" + d.god, verts, colors);
        var go = new GameObject("God_" + d.god);
        go.layer = LayerIndex.world.intVal;
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = Palette.Material;
        go.AddComponent<MeshCollider>().sharedMesh = mesh;
        SurfaceDef surface = AssetUtil.LoadSurface("RoR2/Base/Common/sdStone.asset");
        if (surface) go.AddComponent<SurfaceDefProvider>().surfaceDef = surface;
        return go;
    }
}
