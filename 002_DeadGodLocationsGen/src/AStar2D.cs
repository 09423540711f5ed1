/*
 * Finds shortest paths over a graph of weighted 2D points kept in an array indexed by point id.
 * AddPoint, ConnectPoints and SetPointDisabled build the graph, and GetIdPath runs the search
 * through Solve. Solve keeps a binary heap of open points, ordered by Worse and maintained by
 * PushHeap, AdjustHeap and PopHeap. Each search raises the _pass counter, and points compare their
 * open and closed stamps with it, so no per-point state has to be cleared between searches.
 */
using System;
using System.Collections.Generic;
using static DeadGodLocations.Gen.GD;

namespace DeadGodLocations.Gen;

public sealed class AStar2D
{
    private sealed class Point
    {
        public int id;
        public V2 pos;
        public float weight;
        public bool enabled = true;
        public List<int> neighbors = new List<int>(8);
        public Point prev;
        public ulong openPass, closedPass;
        public float g, f, absG, absF; public int heapIdx;
    }
    /// <summary>
    /// Slots are addressed directly by id, so ids that were never added stay null.
    /// </summary>
    private Point[] _points = new Point[16];
    /// <summary>
    /// A point counts as open or closed only while its stamp equals this value, so increasing it
    /// once resets every point for the next search.
    /// </summary>
    private ulong _pass = 1;
    private readonly List<Point> _open = new List<Point>(1024);

    public void ReserveSpace(int n)
    {
        if (_points.Length < n) Array.Resize(ref _points, n);
    }

    public void AddPoint(int id, V2 pos, double weight)
    {
        // The array at least doubles, so with length 16 and id 40 it grows to 41, and with id 20
        // it grows to 32.
        if (id >= _points.Length) Array.Resize(ref _points, Math.Max(id + 1, _points.Length * 2));
        Point p = _points[id];
        // Adding an existing id only moves it and reweights it, keeping its neighbors and enabled
        // flag.
        if (p == null) _points[id] = new Point { id = id, pos = pos, weight = (float)weight };
        else { p.pos = pos; p.weight = (float)weight; }
    }

    public void SetPointDisabled(int id, bool disabled) => _points[id].enabled = !disabled;

    public V2 GetPointPosition(int id) => _points[id].pos;

    public void ConnectPoints(int a, int b)
    {
        Point pa = _points[a], pb = _points[b];
        // Links are stored on both ends and never duplicated.
        if (!pa.neighbors.Contains(b)) pa.neighbors.Add(b);
        if (!pb.neighbors.Contains(a)) pb.neighbors.Add(a);
    }

    public bool ArePointsConnected(int a, int b) => _points[a].neighbors.Contains(b);

    /// <summary>
    /// Callers get a copy, so editing it does not change the graph.
    /// </summary>
    public List<int> Connections(int id) => new List<int>(_points[id].neighbors);

    // Sqrt(dx*dx + dy*dy + 0.0f) in single precision.
    private static float Dist(V2 a, V2 b)
    {
        float dx = b.x - a.x, dy = b.y - a.y;
        float tx = dx * dx, ty = dy * dy;
        return Sqrtf(tx + ty + 0.0f);
    }

    /// <summary>
    /// Orders by f first, and on equal f the point with the larger g ranks better. With A.f=B.f=10,
    /// A.g=4 and B.g=6, A is worse, so B rises above it.
    /// </summary>
    private static bool Worse(Point A, Point B)
    {
        if (A.f > B.f) return true;
        if (A.f < B.f) return false;
        return A.g < B.g;
    }

    private static void Set(List<Point> arr, int i, Point v) { arr[i] = v; v.heapIdx = i; }

    /// <summary>
    /// Sifts value up from hole toward top, moving each worse parent down. Hole 5 has parent 2.
    /// </summary>
    private static void PushHeap(int first, int hole, int top, Point value, List<Point> arr)
    {
        int parent = (hole - 1) / 2;
        while (hole > top && Worse(arr[first + parent], value))
        {
            Set(arr, first + hole, arr[first + parent]);
            hole = parent;
            parent = (hole - 1) / 2;
        }
        Set(arr, first + hole, value);
    }

    /// <summary>
    /// Moves the hole down to a leaf by always promoting the better child, including a lone left
    /// child when second equals len, then sifts value back up from that leaf.
    /// </summary>
    private static void AdjustHeap(int first, int hole, int len, Point value, List<Point> arr)
    {
        int top = hole, second = 2 * hole + 2;
        while (second < len)
        {
            if (Worse(arr[first + second], arr[first + (second - 1)])) second--;
            Set(arr, first + hole, arr[first + second]);
            hole = second;
            second = 2 * (second + 1);
        }
        if (second == len)
        {
            Set(arr, first + hole, arr[first + (second - 1)]);
            hole = second - 1;
        }
        PushHeap(first, hole, top, value, arr);
    }

    /// <summary>
    /// Swaps the best point into the last slot and rebuilds the heap over the shorter range, so the
    /// caller must remove that last slot afterwards.
    /// </summary>
    private static void PopHeap(int first, int last, List<Point> arr)
    {
        Point value = arr[last - 1];
        arr[last - 1] = arr[first];
        AdjustHeap(first, 0, last - 1 - first, value, arr);
    }

    private bool Solve(Point begin, Point end)
    {
        _pass++;
        if (!end.enabled) return false;
        bool found = false;
        List<Point> o = _open;
        o.Clear();
        begin.g = 0;
        begin.f = Dist(begin.pos, end.pos);
        begin.absG = 0;
        begin.absF = Dist(begin.pos, end.pos);
        o.Add(begin);
        begin.heapIdx = 0;

        while (o.Count > 0)
        {
            Point p = o[0];
            // The goal is only accepted once it reaches the top of the heap, not when it is first
            // reached.
            if (ReferenceEquals(p, end)) { found = true; break; }
            PopHeap(0, o.Count, o);
            o.RemoveAt(o.Count - 1);
            p.closedPass = _pass;
            List<int> nb = p.neighbors;
            for (int e = 0; e < nb.Count; e++)
            {
                Point x = _points[nb[e]];
                // Closed points are never reopened in this pass.
                if (!x.enabled || x.closedPass == _pass) continue;
                // The cost of a step combines its length, the weight of the point being entered
                // and p.g. The heuristic added below stays unweighted.
                float g = FmaF(Dist(p.pos, x.pos), x.weight, p.g);
                bool inOpen = false;
                // A newly opened point is appended at the end of the heap. An already open point
                // is updated only when its g strictly improves.
                if (x.openPass != _pass) { x.openPass = _pass; o.Add(x); x.heapIdx = o.Count - 1; inOpen = true; }
                else if (g >= x.g) continue;
                x.prev = p;
                x.g = g;
                x.f = x.g + Dist(x.pos, end.pos);
                x.absG = g;
                x.absF = x.f - x.g;
                // An improved g only lowers f, so sifting up from the current position is enough.
                if (inOpen) PushHeap(0, o.Count - 1, 0, x, o);
                else PushHeap(0, x.heapIdx, 0, x, o);
            }
        }
        return found;
    }

    public List<int> GetIdPath(int from, int to)
    {
        Point fromPoint = _points[from], toPoint = _points[to];
        List<int> path = new List<int>();
        // A path from a point to itself has that single id, whether or not the point is disabled.
        if (ReferenceEquals(fromPoint, toPoint)) { path.Add(fromPoint.id); return path; }
        if (!fromPoint.enabled) return path;
        bool found = Solve(fromPoint, toPoint);
        if (!found) return path;
        Point p = toPoint;
        // The prev links run from the goal back to the start, so the ids are reversed at the end.
        while (!ReferenceEquals(p, fromPoint))
        {
            path.Add(p.id);
            p = p.prev;
        }
        path.Add(fromPoint.id);
        path.Reverse();
        return path;
    }
}
