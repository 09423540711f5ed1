/*
 * Declares what one generated location hands to rendering. That is a square heightmap with colour,
 * blocking, deck and path-distance layers, plus lists of sites, paths, bridges, falls, tunnels and
 * ramps. The grid layers are flat row-major arrays of N·N cells, reached through IndexOf and
 * HeightAt. Fingerprint folds most of this into one hash so that two runs can be compared.
 */
using System;
using System.Collections.Generic;
using static DeadGodLocations.Gen.GD;

namespace DeadGodLocations.Gen
{
    public sealed class Site
    {
        public string Kind;
        public V2 Pos;
        public double Radius;
        // air, cave, toward[V2]
        public readonly Dictionary<string, object> Extra = new Dictionary<string, object>();

        /// <summary>
        /// Flags are read from Extra. A missing key reads as false or null, but a stored value of
        /// another type throws on the cast.
        /// </summary>
        public bool Air { get { object v; return Extra.TryGetValue("air", out v) && (bool)v; } }
        public bool Cave { get { object v; return Extra.TryGetValue("cave", out v) && (bool)v; } }
        public V2? Toward { get { object v; return Extra.TryGetValue("toward", out v) ? (V2?)(V2)v : null; } }
    }

    /// <summary>A bridge between two points.</summary>
    public sealed class Bridge
    {
        public V2 From, To;
        public bool Link;
        public bool Arch;
        public bool Stone;
        public bool Sky;
        public double FromH, ToH;
    }

    /// <summary>A waterfall.</summary>
    public sealed class Fall
    {
        public V3 Top;
        public V2 Out;
        public double Width, Drop;
        public bool Carved;
        public V3 Spring;
        public V2 SpringDir;
        public V3 Pool;
        public double PoolR;
        public double Reach;
        public bool Lava;
        public List<V3> Upper = new List<V3>();
        public List<V3> Lower = new List<V3>();
        /// <summary>
        /// Pond starts at V3.INF rather than at zero.
        /// </summary>
        public V3 Pond = V3.INF;
        public List<(V3 at, V2 dir)> Crossings = new List<(V3, V2)>();
    }

    public sealed class Tunnel
    {
        public V2 A, B;
        public double Floor, Top, Half;
        public bool OpenStart, OpenEnd;
        public Col Color;
        /// <summary>
        /// Room starts at V2.INF, which V2.IsInf recognises.
        /// </summary>
        public V2 Room = V2.INF;
    }

    /// <summary>Everything render needs.</summary>
    public sealed class LocationData
    {
        // heightmap: 281×281 каждые 2 м, span 560 м
        public const double SCALE = 1.4;
        public const double SIZE_M = 560.0;
        public const double STEP_M = 2.0;
        /// <summary>
        /// With a sample every 2 m, 281 samples span (281 − 1)·2 = 560 m, which matches SIZE_M.
        /// </summary>
        public const int N = 281;

        public int RunSeed;
        public int Biome;
        public string Title = "";
        /// <summary>
        /// Row-major layout: sample (ix, iz) sits at iz·N + ix.
        /// </summary>
        public float[] Heights = new float[N * N];
        public Col[] Colors = new Col[N * N];
        public byte[] Blocked = new byte[N * N];
        public byte[] Deck = new byte[N * N];
        /// <summary>
        /// Starts empty rather than at N·N cells like the other layers.
        /// </summary>
        public float[] DeckH = new float[0];
        /// <summary>
        /// The constructor fills every cell with 99.
        /// </summary>
        public float[] PathDist = new float[N * N];

        public string Liquid = "water";      // water | lava | clouds | none
        public double LiquidLevel;
        public double LiquidExtent = 3000;

        public V2 Spawn = V2.ZERO, Altar = V2.ZERO;
        public string God = "";

        public List<Site> Sites = new List<Site>();
        public List<V2[]> Paths = new List<V2[]>();
        public List<bool> PathIsTrail = new List<bool>();
        public List<Bridge> Bridges = new List<Bridge>();
        public double PlantDensity = 1.0;
        public bool VoidBelow;
        public List<Fall> Falls = new List<Fall>();
        public List<Tunnel> Tunnels = new List<Tunnel>();
        public List<(V2 go, V2 back, double height)> Ramps = new List<(V2, V2, double)>();

        public bool TwoRoutes = true;
        public string ExtraInfo = "";

        // palette
        public Col RockColor = Col.Html("8d8676");
        public Col GroundColor = Col.Html("788440");
        public Col FarColor = Col.Html("6d665c");

        public byte[] CliffCells = new byte[0];
        public List<List<double[]>> CliffChains = new List<List<double[]>>();

        public LocationData()
        {
            for (int i = 0; i < PathDist.Length; i++) PathDist[i] = 99f;
        }

        /// <summary>
        /// Samples bilinearly in metres. Coordinates are divided by STEP_M and clamped to [0, N −
        /// 1.001], so ix + 1 and iz + 1 stay inside the grid. For x = 3, z = 0, fx = 1.5, so the
        /// result is the mean of samples 1 and 2 in row 0. Points outside the map read the edge
        /// height.
        /// </summary>
        public double HeightAt(double x, double z)
        {
            double fx = clampf(x / STEP_M, 0, N - 1.001);
            double fz = clampf(z / STEP_M, 0, N - 1.001);
            int ix = (int)fx, iz = (int)fz;
            double tx = fx - ix, tz = fz - iz;
            double h00 = lerpf(Heights[iz * N + ix], Heights[iz * N + ix + 1], tx);
            double h10 = lerpf(Heights[(iz + 1) * N + ix], Heights[(iz + 1) * N + ix + 1], tx);
            return lerpf(h00, h10, tz);
        }

        /// <summary>
        /// Picks the nearest sample, rounding halves away from zero and clamping to the grid. For
        /// example, x = 3 m maps to column 2, and negative or oversized coordinates land on the
        /// border.
        /// </summary>
        public static int IndexOf(double x, double z)
        {
            long gx = clampi(roundi(x / STEP_M), 0, N - 1);
            long gz = clampi(roundi(z / STEP_M), 0, N - 1);
            return (int)(gz * N + gx);
        }

        public double PathDistanceAt(double x, double z) { return PathDist[IndexOf(x, z)]; }

        /// <summary>
        /// FNV-1a over the generated data — for determinism tests.
        /// </summary>
        public ulong Fingerprint()
        {
            // Hashes the raw float bits, so 0 and −0 hash differently even though == treats them
            // as equal.
            uint Fb(float t) { return (uint)BitConverter.SingleToInt32Bits(t); }
            ulong h = 14695981039346656037UL;
            // Feeds every value as four little-endian bytes. Values from Blocked, Deck and
            // CliffCells therefore each add three zero bytes.
            void B(uint v) { for (int i = 0; i < 4; i++) { h ^= (v >> (8 * i)) & 0xFF; h *= 1099511628211UL; } }
            foreach (float v in Heights) B(Fb(v));
            foreach (var c in Colors) { B(Fb(c.r)); B(Fb(c.g)); B(Fb(c.b)); B(Fb(c.a)); }
            foreach (byte v in Blocked) B(v);
            foreach (byte v in Deck) B(v);
            foreach (float v in DeckH) B(Fb(v));
            foreach (float v in PathDist) B(Fb(v));
            foreach (byte v in CliffCells) B(v);
            B(Fb(Spawn.x)); B(Fb(Spawn.y)); B(Fb(Altar.x)); B(Fb(Altar.y));
            // Sites add only their position and the length of Kind, so two kinds of equal length
            // hash alike. Radius, Paths, Bridges, Falls, Tunnels, Ramps and the palette colours
            // are not hashed.
            foreach (var s in Sites) { B(Fb(s.Pos.x)); B(Fb(s.Pos.y)); B((uint)s.Kind.Length); }
            // Retries is part of the hash, so identical terrain from a different attempt gives a
            // different fingerprint.
            B((uint)Retries);
            return h;
        }

        /// <summary>
        /// Index of the attempt the result comes from.
        /// </summary>
        public int Retries;

        /// <summary>
        /// Only the value 1 counts as blocked; any other byte reads as open.
        /// </summary>
        public bool IsBlocked(double x, double z) { return Blocked[IndexOf(x, z)] == 1; }

        public Dictionary<string, List<object[]>> GiantSpots = new Dictionary<string, List<object[]>>();

        public List<V3> FloorSpots = new List<V3>();
    }
}
