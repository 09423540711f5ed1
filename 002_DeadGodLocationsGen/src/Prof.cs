/*
 * While On is set, adds up elapsed milliseconds for each named section. Each Mark closes the open
 * section and opens the next one, and Mark(null) only closes. Mark only ever adds to the totals.
 */
using System.Diagnostics;
using System.Collections.Generic;

namespace DeadGodLocations.Gen
{
    public static class Prof
    {
        public static bool On;
        public static readonly Dictionary<string, double> Ms = new Dictionary<string, double>();
        static readonly Stopwatch Sw = Stopwatch.StartNew();
        static string _cur;
        static double _t0;
        public static void Mark(string name)
        {
            if (!On) return;
            double now = Sw.Elapsed.TotalMilliseconds;
            if (_cur != null) { double prev; Ms.TryGetValue(_cur, out prev); Ms[_cur] = prev + now - _t0; }
            _cur = name; _t0 = now;
        }
    }
}
