/*
 * Holds one generated location: a square grid of per-cell terrain data plus paths, bridges,
 * tunnels, sites, cliff chains and spawn points. LoadOracle reads a "<location>_<seed>" file set
 * from a folder, including required binary grids, optional grids and a JSON metadata file.
 * ApplyMeta fills the scalar and list fields from the JSON. HeightAt and Index map world x/z in
 * metres onto the grid. F, V2 and Col turn JSON values into floats, vectors and colours with fixed
 * fallbacks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using SimpleJSON;
using UnityEngine;

namespace DeadGodLocations
{
    /// Сгенерированный оракулом мир: ландшафт из высот, пути и мосты,
    /// объекты, которые мод расставит сам.
    public class WorldData
    {
        /// <summary>
        /// Cells sit Step metres apart, so (N-1)*Step = 280*2 = 560 = Size. A cell's flat index is
        /// j*N+i, where i runs along x and j along z.
        /// </summary>
        public const int N = 281;
        public const float Step = 2f;
        public const float Size = 560f;
        public const float Scale = 1.4f;

        public string title;
        public object built;
        public int location, seed, runSeed, biomeList;

        /// <summary>
        /// LoadOracle replaces heights, blocked and deck with the file contents, so their length
        /// follows the files; deckH is replaced only when its file has exactly N*N values.
        /// </summary>
        public float[] heights = new float[N * N];
        public Color[] colors = new Color[N * N];
        public byte[] blocked = new byte[N * N];
        public byte[] deck = new byte[N * N];
        public float[] deckH = new float[N * N];   // высота настила

        public byte[] cliffCells;
        public float[] pathDist;     // расстояние от клетки до пути (м)
        public string liquid = "water";
        public float liquidLevel;
        public float liquidExtent = 3000f;
        public bool voidBelow;

        public Vector2 spawn, altar;
        public string god = "";
        public Color rockColor, groundColor, farColor;
        public List<Site> sites = new List<Site>();
        public class Site { public string kind; public Vector2 pos; public float radius; public JSONNode raw; }
        public List<Vector2[]> paths = new List<Vector2[]>();
        public class Bridge { public Vector2 pos, along; public JSONNode raw; public Vector2 from, to; public float fromH, toH; public bool wooden; }
        public List<Bridge> bridges = new List<Bridge>();
        public List<Tunnel> tunnels = new List<Tunnel>();
        public class Tunnel { public Vector2[] line; public float floor, top, half; public JSONNode raw; }
        public List<(Vector2 a, Vector2 b, float width)> ramps = new List<(Vector2, Vector2, float)>();
        public List<Vector3> floorSpots = new List<Vector3>();
        public List<Falls.Fall> falls = new List<Falls.Fall>();
        public List<float[]> cliffPoints = new List<float[]>();
        /// Цепочки точек из cliff_chains.
        public List<List<float[]>> cliffChains = new List<List<float[]>>();

        public float HeightAt(float x, float z)
        {
            // The clamp to N-1.001 keeps i+1 and j+1 inside the grid. x=3, z=5 gives i=1, j=2 and
            // fx=fz=0.5, which blends four neighbouring heights equally. Points outside the grid
            // take the edge heights.
            float fi = Mathf.Clamp(x / Step, 0, N - 1.001f), fj = Mathf.Clamp(z / Step, 0, N - 1.001f);
            int i = (int)fi, j = (int)fj;
            float fx = fi - i, fz = fj - j;
            float a = Mathf.Lerp(heights[j * N + i], heights[j * N + i + 1], fx);
            float b = Mathf.Lerp(heights[(j + 1) * N + i], heights[(j + 1) * N + i + 1], fx);
            return Mathf.Lerp(a, b, fz);
        }

        /// <summary>
        /// Any liquid value other than exactly "none" counts as liquid.
        /// </summary>
        public bool HasLiquid { get { return liquid != "none"; } }

        public int Index(float x, float z)
        {
            // Finds the nearest cell rather than interpolating. RoundToInt rounds halves to even,
            // so x=5 (2.5) maps to column 2 and x=3 (1.5) maps to column 2.
            int i = Mathf.Clamp(Mathf.RoundToInt(x / Step), 0, N - 1);
            int j = Mathf.Clamp(Mathf.RoundToInt(z / Step), 0, N - 1);
            return j * N + i;
        }

        /// <summary>
        /// Without a path-distance file every point reports 99 m.
        /// </summary>
        public float PathDistanceAt(float x, float z) { return pathDist == null ? 99f : pathDist[Index(x, z)]; }

        /// Точки из giant_spots по ключу.
        public Dictionary<string, List<float[]>> giantSpots = new Dictionary<string, List<float[]>>();

        public static WorldData LoadOracle(string dir, int location, int seed)
        {
            string stem = Path.Combine(dir, location + "_" + seed);
            // Only the JSON file's existence is checked. The heights, colours, blocked, deck and
            // deckh files are then read directly, so if one is missing File.ReadAllBytes throws.
            if (!File.Exists(stem + ".json")) return null;
            var d = new WorldData { location = location, seed = seed };
            d.heights = F32(stem + ".heights.f32");
            float[] col = F32(stem + ".colors.f32");
            // The colour file holds four floats per cell; the fourth is skipped, so every colour
            // gets alpha 1.
            for (int i = 0; i < N * N; i++)
                d.colors[i] = new Color(col[i * 4], col[i * 4 + 1], col[i * 4 + 2]);
            d.blocked = File.ReadAllBytes(stem + ".blocked.u8");
            d.deck = File.ReadAllBytes(stem + ".deck.u8");
            float[] dh = F32(stem + ".deckh.f32");
            if (dh.Length == N * N) d.deckH = dh;
            if (File.Exists(stem + ".cliffcells.u8"))
                d.cliffCells = File.ReadAllBytes(stem + ".cliffcells.u8");
            if (File.Exists(stem + ".pathdist.f32"))
                d.pathDist = F32(stem + ".pathdist.f32");
            // The metadata is applied after all grids are loaded.
            var j = JSON.Parse(File.ReadAllText(stem + ".json"));
            d.ApplyMeta(j);
            return d;
        }

        public void ApplyMeta(JSONNode j)
        {
            // The lists are appended to, not cleared, so calling this twice on one instance
            // duplicates sites, paths, bridges, tunnels, floor spots and chains. giantSpots keys
            // are overwritten.
            title = (string)j["title"];
            // Numeric seeds go through F and are truncated to int.
            runSeed = (int)F(j["run_seed"]); biomeList = (int)F(j["biome"]);
            liquid = (string)j["liquid"]; liquidLevel = F(j["liquid_level"]);
            liquidExtent = F(j["liquid_extent"]);
            voidBelow = j["void_below"].AsBool;
            spawn = V2(j["spawn"]); altar = V2(j["altar"]); god = (string)j["god"];
            rockColor = Col(j["rock_color"]); groundColor = Col(j["ground_color"]); farColor = Col(j["far_color"]);
            foreach (var s in j["sites"].AsArray)
                sites.Add(new Site { kind = (string)s["kind"], pos = V2(s["pos"]), radius = F(s["radius"]), raw = s });
            foreach (var path in j["paths"].AsArray)
            {
                var pts = new Vector2[path.Count];
                for (int i = 0; i < path.Count; i++) pts[i] = V2(path[i]);
                paths.Add(pts);
            }
            foreach (var b in j["bridges"].AsArray)
                bridges.Add(new Bridge { pos = V2(b["pos"]), along = V2(b["along"]), raw = b });
            foreach (var t in j["tunnels"].AsArray)
            {
                var ln = t["line"];
                var pts = new Vector2[ln.Count];
                for (int i = 0; i < ln.Count; i++) pts[i] = V2(ln[i]);
                tunnels.Add(new Tunnel { line = pts, floor = F(t["floor"]), top = F(t["top"]), half = F(t["half"]), raw = t });
            }
            foreach (var f in j["floor_spots"].AsArray)
                floorSpots.Add(new Vector3(F(f[0]), F(f[1]), F(f[2])));
            foreach (var chain in j["cliff_chains"].AsArray)
            {
                var pts = new List<float[]>();
                foreach (var p in chain.AsArray)
                {
                    // Chain points keep however many numbers the JSON gives, with no fixed length.
                    var arr = new float[p.Count];
                    for (int i = 0; i < p.Count; i++) arr[i] = F(p[i]);
                    pts.Add(arr);
                }
                cliffChains.Add(pts);
            }
            var gs = j["giant_spots"].AsObject;
            if (gs != null)
                foreach (var key in gs.Keys)
                {
                    var kv = new KeyValuePair<string, JSONNode>(key, gs[key]);
                    var pts = new List<float[]>();
                    foreach (var p in kv.Value.AsArray)
                    {
                        // Each giant spot entry starts with a two-number pair followed by three
                        // numbers, flattened into one five-float array.
                        pts.Add(new[] { F(p[0][0]), F(p[0][1]), F(p[1]), F(p[2]), F(p[3]) });
                    }
                    giantSpots[key] = pts;
                }
        }

        public static float F(JSONNode n)
        {
            // A null node gives 0, the text "nan" gives NaN and unparsable text gives 0. The
            // invariant culture makes "1.5" parse the same on every system locale.
            if (n == null) return 0f;
            string s = n.Value;
            if (s == "nan") return float.NaN;
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0f;
        }

        /// <summary>
        /// Fewer than two elements gives Vector2.zero; Col below falls back to gray with fewer than
        /// three.
        /// </summary>
        static Vector2 V2(JSONNode n) { return n == null || n.Count < 2 ? Vector2.zero : new Vector2(F(n[0]), F(n[1])); }
        static Color Col(JSONNode n) { return n == null || n.Count < 3 ? Color.gray : new Color(F(n[0]), F(n[1]), F(n[2])); }

        static float[] F32(string path)
        {
            byte[] b = File.ReadAllBytes(path);
            // The bytes are reinterpreted as floats in the machine's byte order, and any leftover
            // bytes beyond a multiple of four are dropped.
            var f = new float[b.Length / 4];
            Buffer.BlockCopy(b, 0, f, 0, f.Length * 4);
            return f;
        }
    }
}
