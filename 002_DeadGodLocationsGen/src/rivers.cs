using System.Collections.Generic;
using System;

namespace DeadGodLocations.Gen;

public static class Rivers
{
	private const double GRAVITY = 9.8;
	private const double THROW = 1.8;
	/// <summary>
	/// The height grid is N by N cells set 2 units apart, so cell i sits at i*2 and the map spans 0
	/// to 560.
	/// </summary>
	private const int N = 281;
	private const double STEP = 2d;

	/// <summary>Rounds to nearest, halves away from zero.</summary>
	private static int RoundI(double v) => (int)Math.Round(v, MidpointRounding.AwayFromZero);

	/// <summary>
	/// The spot must keep clear of spawn, altar, every site, tunnel and other
	/// fall, and the ground behind it must stay in bounds, off the deck and
	/// close to highH.
	/// </summary>
	public static bool Fits(LocationData data, V2 spot, V2 o, double highH)
	{
		if (spot.DistanceTo(data.Spawn) < 36.0 || spot.DistanceTo(data.Altar) < 45.0) return false;
		foreach (Site b in data.Sites) if (spot.DistanceTo(b.Pos) < b.Radius + 24.0) return false;
		foreach (Tunnel t in data.Tunnels)
			if (Geometry2D.ClosestPointToSegment(spot, t.A, t.B).DistanceTo(spot) < t.Half + 18.0) return false;
		foreach (Fall other in data.Falls)
			if (spot.DistanceTo(new V2(other.Top.x, other.Top.z)) < 50.0) return false;
		// Samples the ground 6, 8, ... 20 units behind the spot, and each sample must lie between
		// 1 below and 2 above highH.
		for (int i = 6; i < 22; i += 2)
		{
			V2 p = spot - o * (double)i;
			if (p.x < 8.0 || p.y < 8.0 || p.x > 552.0 || p.y > 552.0) return false;
			double rise = data.HeightAt(p.x, p.y) - highH;
			if (rise > 2.0 || rise < -1.0 || data.Deck[LocationData.IndexOf(p.x, p.y)] == 1) return false;
		}
		return true;
	}

	/// <summary>
	/// Carves a spring channel leading to the lip, a plunge pool below it and a
	/// stream running on downhill from the pool until it reaches water or ends
	/// in a pond. Path crossings are recorded, the ground it touches is marked
	/// in Blocked, and the fall is filled in with the result.
	/// </summary>
	public static void Carve(LocationData data, Fall fall, GodotRng rng)
	{
		V2 o = fall.Out;
		V2 s = o.Orthogonal();
		V2 top = new(fall.Top.x, fall.Top.z);
		double highH = fall.Top.y;
		double mouthH = fall.Top.y - fall.Drop;
		bool lava = data.Liquid == "lava";

		var start = top - o * 8.0;
		// Slides the start forward in 0.5 steps, at most 20 units, while the ground stays within
		// 1.5 of highH, so it stops at the edge of the drop.
		for (int i = 0; i < 40; i++)
		{
			var q = start + o * 0.5;
			if (data.HeightAt(q.x, q.y) < highH - 1.5) break;
			start = q;
		}

		// A short, gently bent channel leading up to the lip.
		double len = rng.RandfRange(14.0, 20.0), bend = rng.RandfRange(-3.5, 3.5);
		var curve = Tools.SmoothLine(new[] {
			start - o * len + s * bend * 0.4, start - o * len * 0.66 + s * bend,
			start - o * len * 0.33 - s * bend * 0.5, start - o * 1.5, start + o * 0.1 }, 3);
		var upper = Tools.Samples(curve, 1.0);

		// The channel sinks from highH-0.7 at the spring to 0.85 below highH at the lip.
		double lipH = highH - 0.85;
		var upperPts = new List<V3>();
		for (int i = 0; i < upper.Count; i++)
		{
			double t = (double)i / Math.Max(upper.Count - 1, 1);
			double h = GD.lerpf(highH - 0.7, lipH, t);
			upperPts.Add(new V3(upper[i].x, h, upper[i].y));
		}
		CarveLine(data, upperPts, 0.5, 1.2, 4.2, highH - 2.5);

		double streak = lipH - (mouthH - 0.35);
		// This is the throw distance over the fall time sqrt(2h/g). For a streak of 4.9 the time
		// is 1, so reach = 0.6 + 1.8 = 2.4. Streaks under 1 count as 1.
		double reach = 0.6 + THROW * Math.Sqrt(2.0 * Math.Max(streak, 1.0) / GRAVITY);
		// A mouth within 0.4 of the liquid surface falls straight into it, so no basin is dug,
		// width is 0 and the water height is the liquid level.
		bool shore = data.Liquid != "none" && mouthH < data.LiquidLevel + 0.4;
		double width = shore ? 0.0 : Math.Max(fall.Width * 0.85, 4.5);
		var basin = start + o * (reach + width * 0.55);
		double waterH = shore ? data.LiquidLevel : mouthH - 0.35;
		if (!shore) CarvePool(data, basin, width, waterH, mouthH + 1.5);

		var mainPts = new List<V3>();
		V3 pool = V3.INF;
		if (!shore)
		{
			var q = basin + o * width * 0.8;
			var heading = o;
			double bankH = waterH;
			mainPts.Add(new V3(basin.x, bankH, basin.y));
			bool held = false;
			var centre = new V2(560, 560) * 0.5;
			var fromCentre = basin - centre;
			// fromOld keeps the first direction away from the map centre, so every step is nudged
			// outward.
			var fromOld = fromCentre.Normalized();
			var angles = new[] { -0.6, -0.3, 0.0, 0.3, 0.6 };
			// A greedy walk of up to 45 steps of 2 units tries five headings within 0.6 rad of the
			// last step. Low ground, straight steps and small noise lower the cost.
			for (int k = 0; k < 45; k++)
			{
				V2 best = V2.INF;
				double bestCost = 1e9;
				foreach (double a in angles)
				{
					var p = q + heading.Rotated(a) * 2.0;
					if (p.x < 4.0 || p.y < 4.0 || p.x > 556.0 || p.y > 556.0) continue;
					double cost = data.HeightAt(p.x, p.y) + Math.Abs(a) * 0.25 + rng.Randf() * 0.08;
					cost -= 0.25 * heading.Rotated(a).Dot(fromOld);
					if (data.Deck[LocationData.IndexOf(p.x, p.y)] == 1) cost += 100.0;
					foreach (Site b in data.Sites) if (p.DistanceTo(b.Pos) < b.Radius + 6.0) cost += 100.0;
					if (p.DistanceTo(data.Spawn) < 10.0 || p.DistanceTo(data.Altar) < 25.0) cost += 100.0;
					if (cost < bestCost) { bestCost = cost; best = p; }
				}
				// Deck, site, spawn and altar hits each add 100, so a best cost over 50 means
				// every heading was blocked.
				if (best.IsInf || bestCost > 50.0) break;

				double ground = data.HeightAt(best.x, best.y);
				bool inBasin = best.DistanceTo(basin) < width + 3.5;
				// Outside the basin, the stream stops where the ground rises more than 1.2 above
				// its surface or falls more than 2.6 below it.
				if (!inBasin && (ground > bankH + 1.2 || ground < bankH - 2.6)) break;

				// Heading follows the step just taken.
				fromCentre = best - q;
				heading = fromCentre.Normalized();
				q = best;
				if (!inBasin) //allow pooling
				{
					// The surface only ever drops, staying 0.45 below the ground it crosses.
					bankH = Math.Min(bankH, ground - 0.45);
				}
				if (data.Liquid == "water" && ground < data.LiquidLevel + 0.1)
				{
					mainPts.Add(new V3(q.x, Math.Max(bankH, data.LiquidLevel), q.y));
					held = true;
					break;
				}
				mainPts.Add(new V3(q.x, bankH, q.y));
			}
			// The first point is the basin centre, which is already dug, and -1e9 lifts the floor
			// limit.
			if (mainPts.Count > 1) CarveLine(data, mainPts.GetRange(1, mainPts.Count - 1), 0.5, 0.7, 3.2, -1e9);
			// A stream that never reaches water ends in a small pond at its last point, which is
			// the basin centre when no step was taken.
			if (!held)
			{
				pool = mainPts[mainPts.Count - 1];
				CarvePool(data, new V2(pool.x, pool.z), 2.8, pool.y, pool.y + 2.0);
			}
		}

		// Where a chute crosses a path, note the point and the path's heading,
		// skipping points close to one already found.
		var crossings = new List<(V3 p, V2 d)>();
		foreach (var chute in new[] { upperPts, mainPts })
			foreach (var path in data.Paths)
				for (int k = 1; k < chute.Count; k++)
					for (int i = 0; i < path.Length - 1; i++)
					{
						var a0 = new V2(chute[k - 1].x, chute[k - 1].z);
						var a1 = new V2(chute[k].x, chute[k].z);
						if (!Geometry2D.SegmentIntersectsSegment(a0, a1, path[i], path[i + 1], out V2 x)) continue;
						bool dup = false;
						foreach (var c in crossings)
						{
							var cp = c.p;
							if (new V2(cp.x, cp.z).DistanceTo(x) < 6.0)
							{
								dup = true;
							}
						}
						if (!dup)
						{
							crossings.Add((new V3(x.x, chute[k].y, x.y), (path[i + 1] - path[i]).Normalized()));
						}
					}

		// Block the ground along both chutes, around the basin and the pond,
		// and at the spring.
		var cleared = new List<(V2, double)>();
		foreach (V3 p in upperPts) cleared.Add((new V2(p.x, p.z), 3.5));
		foreach (V3 p in mainPts) cleared.Add((new V2(p.x, p.z), 2.8));
		if (!shore) cleared.Add((basin, width + 2.5));
		if (pool != V3.INF) cleared.Add((new V2(pool.x, pool.z), 4.5));
		cleared.Add((curve[0], 5.0)); // the spring
		// Blocked cells are only set here, never cleared.
		foreach (var (at, r) in cleared) Mark(data, at, r);

		// The lip moves to the found start, and the drop is measured from it to the water surface.
		fall.Top = new V3(start.x, lipH, start.y);
		fall.Drop = lipH - waterH;
		fall.Spring = new V3(curve[0].x, highH, curve[0].y);
		fall.SpringDir = (curve[1] - curve[0]).Normalized();
		fall.Upper = upperPts;
		fall.Pool = new V3(basin.x, waterH, basin.y);
		fall.PoolR = width;
		fall.Lower = mainPts;
		fall.Pond = pool;
		fall.Crossings = crossings;
		fall.Reach = reach;
		fall.Lava = lava;
		fall.Carved = true;
	}

	/// <summary>Tints the ground under each carved chute towards a wet colour,
	/// strongest right under the line.</summary>
	public static void Paint(LocationData data)
	{
		foreach (Fall fall in data.Falls)
		{
			if (!fall.Carved) continue;
			Col muck = data.Liquid == "lava" ? Col.Html("1c1615") : Col.Html("4c4a42");

			foreach (var pts in new[] { fall.Upper, fall.Lower })
				foreach (V3 p in pts)
					for (int dy = -2; dy < 3; dy++)
						for (int dx = -2; dx < 3; dx++)
						{
							// The point rounds to its nearest cell, and the 5 by 5 cells around
							// that cell are tinted.
							int i = RoundI(p.x / 2.0) + dx, k = RoundI(p.z / 2.0) + dy;
							if (i < 0 || k < 0 || i >= N || k >= N) continue;
							double d = new V2(i * 2.0, k * 2.0).DistanceTo(new V2(p.x, p.z));
							// A cell is fully wet within 1 unit and dry past 4, and it moves at
							// most halfway to muck for each point.
							double wet = 1.0 - GD.smoothstep(1.0, 4.0, d);
							int j = k * N + i;
							data.Colors[j] = data.Colors[j].Lerp(muck, 0.5 * wet);
						}
		}
	}

	/// <summary>
	/// Lowers the ground to depth below a line of points: flat within "flat" of
	/// it and easing back to the ground by "bank". Ground below floorH and deck
	/// cells are left alone.
	/// </summary>
	private static void CarveLine(LocationData data, List<V3> pts,
		double depth, double flat, double bank, double floorH)
	{
		var done = new HashSet<int>();
		// This is the number of cells to scan on each side. A bank of 4.2 gives ceil(2.1)+1 = 4
		// cells, which is 8 units.
		int band = (int)Math.Ceiling(bank / 2.0) + 1;
		for (int k = 0; k < pts.Count; k++)
			for (int dz = -band; dz <= band; dz++)
				for (int dx = -band; dx <= band; dx++)
				{
					int i = RoundI(pts[k].x / 2.0) + dx, jj = RoundI(pts[k].z / 2.0) + dz;
					// The outer ring of cells is never carved.
					if (i < 1 || jj < 1 || i >= 280 || jj >= 280) continue;
					int j = jj * N + i;
					var p = new V2(i * 2.0, jj * 2.0);
					double d = 1e9, want = 0.0;
					// Only segments within three points of k are searched for the nearest one.
					for (int s = Math.Max(k - 3, 0); s < Math.Min(k + 4, pts.Count); s++)
					{
						var q = pts[s];
						var q2 = pts[Math.Min(s + 1, pts.Count - 1)];
						var c = Geometry2D.ClosestPointToSegment(p, new V2(q.x, q.z), new V2(q2.x, q2.z));
						double dd = p.DistanceTo(c);
						// The bed sits depth below the lower end of the nearest segment.
						if (dd < d) { d = dd; want = Math.Min(q.y, q2.y) - depth; }
					}
					if (d > bank) continue;
					double cur = data.Heights[j];
					if (cur < floorH || data.Deck[j] == 1) continue;
					// The cut is full depth within flat and eases back to the current ground at
					// bank.
					double s1 = GD.lerpf(want, Math.Max(cur, want), GD.smoothstep(flat, bank, d));
					// Ground is only lowered, and where lines overlap the deeper cut wins.
					if (!done.Contains(j) || s1 < data.Heights[j]) { data.Heights[j] = (float)Math.Min(cur, s1); done.Add(j); }
				}
	}

	/// <summary>
	/// Digs a bowl under a water surface: deepest at the centre, easing back to
	/// the ground past the radius. Ground above topH and deck cells are left.
	/// </summary>
	private static void CarvePool(LocationData data, V2 center, double radius, double water, double topH)
	{
		// The scan covers radius+3, where the shelf meets the ground again.
		int r = (int)Math.Ceiling((radius + 3.0) / 2.0);
		for (int dz = -r; dz <= r; dz++)
			for (int dx = -r; dx <= r; dx++)
			{
				int i = RoundI(center.x / 2.0) + dx, jj = RoundI(center.y / 2.0) + dz;
				if (i < 1 || jj < 1 || i >= 280 || jj >= 280) continue;
				int j = jj * N + i;
				double cur = data.Heights[j];
				if (cur > topH || data.Deck[j] == 1) continue;
				double d = new V2(i * 2.0, jj * 2.0).DistanceTo(center);
				// The floor rises from water-1.35 at the centre to water-0.25 at the radius.
				double inside = water - 1.1 * (1.0 - GD.smoothstep(0.0, radius, d)) - 0.25;
				double shelf = GD.lerpf(inside, Math.Max(cur, inside),
					GD.smoothstep(radius * 0.7, radius + 3.0, d));
				// The pool only lowers ground, never raises it.
				data.Heights[j] = (float)Math.Min(cur, shelf);
			}
	}

	private static void Mark(LocationData data, V2 at, double radius)
	{
		int r = (int)Math.Ceiling(radius / 2.0);
		for (int dz = -r; dz <= r; dz++)
			for (int dx = -r; dx <= r; dx++)
			{
				int i = RoundI(at.x / 2.0) + dx, k = RoundI(at.y / 2.0) + dz;
				if (i < 0 || k < 0 || i >= N || k >= N) continue;
				if (new V2(i * 2.0, k * 2.0).DistanceTo(at) <= radius) data.Blocked[k * N + i] = 1;
			}
	}
}
