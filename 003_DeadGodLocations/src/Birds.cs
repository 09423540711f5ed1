/*
 * Draws 26 flapping chevron birds as one mesh and moves them every frame. Add builds the object,
 * places three flocks around (280, 280) from a seeded generator, writes six template vertices and
 * two triangle sets per bird, and fixes the mesh bounds. Update then rewrites every vertex from
 * the time and each bird's orbit, and does nothing until Add has filled birds.
 */
using UnityEngine;

namespace DeadGodLocations
{
    /// <summary>Силуэты птиц: три стаи машущих крыльями галок, кружащих над центром мира.</summary>
    public class Birds : MonoBehaviour
    {
        private struct Bird { public Vector3 home; public float radius, phase, height; public float speed; }
        private Bird[] birds;
        private Mesh mesh;
        /// <summary>
        /// baseVerts holds 6 scaled template vertices per bird; verts is twice as long, its second
        /// half repeating the first for the back faces.
        /// </summary>
        private Vector3[] baseVerts, verts;

        public static void Add(WorldData d, Transform parent)
        {
            // в Вулкане птиц нет
            if (d.title == "Вулкан") return;
            var o = new GameObject("Birds");
            o.transform.SetParent(parent, false);
            var b = o.AddComponent<Birds>();
            var rng = new GRng(d.runSeed * 613L + d.biomeList);
            var c = new Vector2(560f, 560f) * 0.5f;
            // стаи — по кругу вокруг центра мира
            b.birds = new Bird[26];
            for (int i = 0; i < b.birds.Length; i++)
            {
                // i % 3 picks a flock at 0°, 120° or 240°, plus up to 0.3 rad of jitter; with 26
                // birds the flocks get 9, 9 and 8.
                float a = (i % 3) * Mathf.PI * 2f / 3f + rng.Next01() * 0.3f; // 3 стаи по ~8
                var p = c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 80f;
                b.birds[i] = new Bird
                {
                    home = new Vector3(p.x, 0, p.y),
                    radius = rng.Range(18f, 55f),
                    phase = rng.Next01() * Mathf.PI * 2f,
                    height = rng.Range(48f, 85f),
                    speed = rng.Range(7f, 12f),
                };
            }
            // галка: два треугольника крыла, нос в +z
            Vector3[] tpl = {
                new Vector3(0, 0, 0.35f), new Vector3(-1.1f, 0, -0.25f), new Vector3(0, 0, -0.15f),
                new Vector3(0, 0, 0.35f), new Vector3(0, 0, -0.15f), new Vector3(1.1f, 0, -0.25f) };
            int n = b.birds.Length;
            b.baseVerts = new Vector3[n * 6];
            b.verts = new Vector3[n * 6 * 2];
            var tris = new System.Collections.Generic.List<int>();
            for (int i = 0; i < n; i++)
            {
                for (int v = 0; v < 6; v++) b.baseVerts[i * 6 + v] = tpl[v] * 1.6f;
                for (int v = 0; v < 6; v += 3)
                {
                    int s = i * 6 + v;
                    tris.Add(s); tris.Add(s + 1); tris.Add(s + 2);
                    // та же плоскость, обратная обмотка — вторая сторона
                    int r = n * 6 + s;
                    tris.Add(r); tris.Add(r + 2); tris.Add(r + 1);
                }
            }
            b.mesh = new Mesh { name = "dglBirds" };
            b.mesh.vertices = b.verts;
            b.mesh.triangles = tris.ToArray();
            // Vertices are still all zero here, so the box is set by hand to cover the flight
            // area: flock centres lie 80 from (280, 280), radii add at most 55, and heights stay
            // near 46–88.
            b.mesh.bounds = new Bounds(new Vector3(280f, 60f, 280f), new Vector3(1120f, 300f, 1120f));
            o.AddComponent<MeshFilter>().sharedMesh = b.mesh;
            var mr = o.AddComponent<MeshRenderer>();
            var mat = new Material(Palette.Material) { name = "matDGLBird" };
            mat.SetTexture("_MainTex", null); // не нести материальную текстуру биома сюда
            mat.SetColor("_Color", d.title == "Мёртвые земли"
                ? new Color(0.9f, 0.85f, 1f) : new Color(0.12f, 0.12f, 0.14f)); // чёрные галки
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        private void Update()
        {
            if (birds == null) return;
            float t = Time.time;
            int n = birds.Length;
            for (int i = 0; i < n; i++)
            {
                var bd = birds[i];
                // The angle advances at speed / radius rad/s, so speed is distance per second;
                // speed 10 on radius 50 gives 0.2 rad/s, a lap in about 31 s. Max keeps the
                // divisor at least 1.
                float a = t * bd.speed / Mathf.Max(bd.radius, 1f) + bd.phase;
                // A wing beat of about 1.1 per second; the phase term keeps birds out of step.
                float flap = Mathf.Sin(t * 7f + bd.phase * 5f) * 0.55f;
                // Rotating by a turns the template's +z nose to (−sin a, cos a), the direction of
                // travel as a grows.
                float yaw = a; // тангенс круга, вершины смотрят в +z
                float cy = Mathf.Cos(yaw), sy = Mathf.Sin(yaw);
                var pos = bd.home + new Vector3(
                    Mathf.Cos(a) * bd.radius, bd.height + Mathf.Sin(a * 3f) * 2f, Mathf.Sin(a) * bd.radius);
                for (int v = 0; v < 6; v++)
                {
                    Vector3 p = baseVerts[i * 6 + v];
                    // Lift grows with distance from the body line, so centre vertices stay put and
                    // wingtips at |x| 1.76 move up to about 0.97.
                    p.y += Mathf.Abs(p.x) * flap; // крыло поднимается целиком
                    Vector3 local = new Vector3(p.x * cy - p.z * sy, p.y, p.x * sy + p.z * cy);
                    verts[i * 6 + v] = verts[n * 6 + i * 6 + v] = pos + local; // обе стороны
                }
            }
            mesh.vertices = verts;
        }
    }
}
