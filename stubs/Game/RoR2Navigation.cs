// Stand-in for the game's (RoR2) navigation (not the game): a node graph that stores the nodes and links it is
// given, finds the closest node and tells whether a path exists (breadth-first over the links a hull may use).
using System.Collections.Generic;
using RoR2.Navigation;
using UnityEngine;

namespace RoR2.Navigation
{
    [System.Flags] public enum NodeFlags : byte { None = 0, NoCeiling = 1, TeleporterOK = 2, NoChestSpawn = 4 }
    [System.Flags] public enum HullMask { None = 0, Human = 1, Golem = 2 }
    public enum HullClassification { Human, Golem }
    public class MapNodeGroup : MonoBehaviour { public enum GraphType { Ground, Air } }
    public class PathTask { public bool wasReachable; }

    public class NodeGraph : ScriptableObject
    {
        public struct NodeIndex { public int nodeIndex; public NodeIndex(int i) { nodeIndex = i; } }
        public struct LinkListIndex { public int index, size; }
        public struct Node
        {
            public Vector3 position;
            public LinkListIndex linkListIndex;
            public HullMask forbiddenHulls;
            public NodeFlags flags;
        }
        public struct Link
        {
            public NodeIndex nodeIndexA, nodeIndexB;
            public float distanceScore, minJumpHeight;
            public int hullMask;
        }
        public struct PathRequestPosition
        {
            public NodeIndex? nodeIndex;
            public Vector3? position;
            public static explicit operator PathRequestPosition(NodeIndex i) => new PathRequestPosition { nodeIndex = i };
            public static explicit operator PathRequestPosition(Vector3 p) => new PathRequestPosition { position = p };
        }
        public class PathRequest
        {
            public Path path;
            public PathRequestPosition startPos, endPos;
            public HullClassification hullClassification;
            public float maxJumpHeight, maxSlope, maxSpeed;
        }

        public Node[] nodes = new Node[0];
        public Link[] links = new Link[0];

        public NodeIndex FindClosestNode(Vector3 position, HullClassification hull, float maxDistance = float.PositiveInfinity)
        {
            int best = -1; float bestD = maxDistance;
            for (int i = 0; i < nodes.Length; i++)
            {
                if (((int)nodes[i].forbiddenHulls & (1 << (int)hull)) != 0) continue;
                float d = Vector3.Distance(nodes[i].position, position);
                if (d <= bestD) { best = i; bestD = d; }
            }
            return new NodeIndex(best);
        }

        public bool GetNodePosition(NodeIndex i, out Vector3 position)
        {
            bool ok = i.nodeIndex >= 0 && i.nodeIndex < nodes.Length;
            position = ok ? nodes[i.nodeIndex].position : Vector3.zero;
            return ok;
        }

        NodeIndex Resolve(PathRequestPosition p, HullClassification hull) => p.nodeIndex ?? FindClosestNode(p.position ?? Vector3.zero, hull);

        /// <summary>
        /// This stub only checks reachability, breadth-first over links open to the hull and within
        /// maxJumpHeight. It ignores maxSlope, maxSpeed and distance scores and never fills r.path,
        /// while the game's ComputePath builds the path into it.
        /// </summary>
        public PathTask ComputePath(PathRequest r)
        {
            int from = Resolve(r.startPos, r.hullClassification).nodeIndex, to = Resolve(r.endPos, r.hullClassification).nodeIndex;
            var task = new PathTask();
            if (from < 0 || to < 0) return task;
            var seen = new bool[nodes.Length];
            var queue = new Queue<int>();
            seen[from] = true; queue.Enqueue(from);
            while (queue.Count > 0)
            {
                Node n = nodes[queue.Dequeue()];
                for (int k = 0; k < n.linkListIndex.size; k++)
                {
                    Link l = links[n.linkListIndex.index + k];
                    int b = l.nodeIndexB.nodeIndex;
                    if ((l.hullMask & (1 << (int)r.hullClassification)) == 0 || l.minJumpHeight > r.maxJumpHeight || seen[b]) continue;
                    seen[b] = true; queue.Enqueue(b);
                }
            }
            task.wasReachable = seen[to];
            return task;
        }
    }
}

namespace RoR2
{
    public class Path
    {
        public readonly NodeGraph nodeGraph;
        public Path(NodeGraph graph) { nodeGraph = graph; }
    }
}
