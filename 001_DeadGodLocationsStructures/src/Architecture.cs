/*
 * Plain data holders for generated structure geometry: mesh pieces with collision flags, oriented
 * solid boxes, shared meshes with a list of placements, a point and color soup, and a Built result
 * that gathers all of these into lists. They hold no logic beyond defaults and read-through
 * properties.
 */
using DeadGodLocations.Gen;

namespace DeadGodLocations.Structures
{
    /// <summary>
    /// A new Piece starts with VisualOnly true and Body -1, which agree with each other's
    /// documented meaning; changing one without the other leaves them out of step.
    /// </summary>
    public sealed class Piece
    {
        public string Kind;
        public Vec3 Origin;
        public Vec3[] Vertices;
        public Col[] Colors;
        public int[] Indices;
        /// <summary>No collision. The default.</summary>
        public bool VisualOnly = true;
        /// <summary>Collision body index; -1 for visual-only pieces.</summary>
        public int Body = -1;
        public string Name = "";
    }

    public struct SolidBox
    {
        public string Kind;
        public int Body;
        public Vec3 Size;
        public Basis Basis;    // X/Y/Z views below
        public Vec3 Origin;

        /// <summary>
        /// The axis properties read straight from Basis with no separate storage, so they always
        /// match it; since SolidBox is a struct, they read the copy in hand.
        /// </summary>
        public Vec3 X { get { return Basis.X; } }
        public Vec3 Y { get { return Basis.Y; } }
        public Vec3 Z { get { return Basis.Z; } }
    }

    public sealed class GiantSet
    {
        public string Name;
        public Vec3[] Vertices;
        public Col[] Colors;
        public int[] Indices;
        /// <summary>
        /// Instances starts as an empty list, so callers can add to it without a null check.
        /// </summary>
        public System.Collections.Generic.List<Xf> Instances = new System.Collections.Generic.List<Xf>();
    }

    public sealed class Built
    {
        public int GiantCount;
        public int FloorCount;
        /// <summary>
        /// NextBody is internal, so only code in this assembly can change it.
        /// </summary>
        internal int NextBody;
        /// <summary>
        /// These lists are readonly, so the references can't be replaced, but their contents can
        /// still be added to or cleared.
        /// </summary>
        public readonly System.Collections.Generic.List<Piece> Pieces = new System.Collections.Generic.List<Piece>();
        public readonly System.Collections.Generic.List<SolidBox> Solids = new System.Collections.Generic.List<SolidBox>();
        public readonly System.Collections.Generic.List<SolidBox> ExtraSolids = new System.Collections.Generic.List<SolidBox>();
        public readonly System.Collections.Generic.List<SolidCylinder> Cylinders = new System.Collections.Generic.List<SolidCylinder>();
        public readonly System.Collections.Generic.List<V3> Smokes = new System.Collections.Generic.List<V3>();
        public readonly System.Collections.Generic.List<GiantSet> Giants = new System.Collections.Generic.List<GiantSet>();
        public readonly System.Collections.Generic.List<Geyser> Geysers = new System.Collections.Generic.List<Geyser>();
        public readonly System.Collections.Generic.List<GodMarker> Gods = new System.Collections.Generic.List<GodMarker>();
    }

    public sealed class Soup
    {
        public readonly System.Collections.Generic.List<Vec3> P = new System.Collections.Generic.List<Vec3>();
        public readonly System.Collections.Generic.List<Col> C = new System.Collections.Generic.List<Col>();
        /// <summary>
        /// Empty checks P alone, so a soup with colors in C but no points in P still counts as
        /// empty.
        /// </summary>
        public bool Empty { get { return P.Count == 0; } }
    }
}
