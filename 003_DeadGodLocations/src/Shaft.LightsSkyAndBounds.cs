/*
 * Builds the light sources, glow effects, hanging lanterns, wall alcoves, the sky opening, wall
 * props and play boundaries of a tall cylindrical shaft stage, plus its spawn points and a grid of
 * open-air points. Most mesh builders collect triangles into parallel vertex and colour lists and
 * hand them to Emit once at the end. A Capture flag picks the path: when it is false, prefabs,
 * lights and soft glows are spawned; when it is true, only plain mesh data is written. Several
 * methods seed their own Random with a constant, so their layout stays the same however much of
 * the caller's rng has been used. AirPoints tests overlaps against world colliders, so it gives
 * useful results only after the geometry exists.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;

namespace DeadGodLocations;

public static partial class Shaft
{
	/// <summary>
	/// Hangs one lantern whose top is a stem tube from anchor, with its centre drop units below.
	/// Yaw and shade are drawn from rng before the branch, so every path takes exactly two draws
	/// and the fruits placed after this one get the same numbers either way.
	/// </summary>
	private static void Fruit(List<Vector3> v, List<Color> c, Vector3 anchor, float drop, float size, System.Random rng)
	{
		Vector3 centre = anchor + Vector3.down * drop;
		Cavern.Tube(v, c, anchor, centre + Vector3.up * size * 0.9f, 0.16f, 0.12f, Hex("4f8a5c"), 4);
		float yaw = (float)rng.NextDouble() * 6.28f;
		float shade = 0.9f + 0.2f * (float)rng.NextDouble();
		// In game mode with the fruit_s prefab, the fruit is a prefab scaled to 1.25 times size,
		// with a light whose range grows with size and a warm halo just below the centre.
		// Otherwise Models.Place may add the mesh, and the hand-built facets are used only if it
		// returns false.
		if (!Capture && SmoothRoot != null && Smooth.Has("fruit_s"))
		{
			Smooth.Spawn(SmoothRoot, "fruit_s", centre, new Vector3(Mathf.Cos(yaw), 0f, Mathf.Sin(yaw)), new Vector3(size, size, size) * 1.25f, LayerIndex.world.intVal);
			Cavern.Light(SmoothRoot, centre, Lantern, 13f + size * 2f, 1.7f);
			SoftGlow.Halo(centre + Vector3.down * (size * 0.1f), size * 3.4f, new Color(1f, 0.66f, 0.32f, 0.34f));
		}
		else if (!Models.Place(v, c, "fruit", centre, size, yaw, shade))
		{
			// Fallback lantern with six sectors, four triangles each: a green cap, two glowing
			// side faces and an orange base. For size 2 the tip sits 1.8 above the centre and the
			// base 2.2 below it.
			Vector3 top = centre + Vector3.up * size * 0.9f;
			Vector3 bottom = centre + Vector3.down * size * 1.1f;
			for (int i = 0; i < 6; i++)
			{
				float a0 = yaw + i / 6f * 6.2832f;
				float a1 = yaw + (i + 1) / 6f * 6.2832f;
				Vector3 dir0 = new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0));
				Vector3 dir1 = new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1));
				Vector3 upper0 = centre + dir0 * size * 0.55f + Vector3.up * size * 0.45f;
				Vector3 upper1 = centre + dir1 * size * 0.55f + Vector3.up * size * 0.45f;
				Vector3 lower0 = centre + dir0 * size * 0.72f + Vector3.down * size * 0.25f;
				Vector3 lower1 = centre + dir1 * size * 0.72f + Vector3.down * size * 0.25f;
				// Alternate sectors are dimmed to 0.88 so neighbouring faces read as separate
				// facets.
				float tone = ((i % 2 == 0) ? 1f : 0.88f);
				Color color = Hex("4f8a5c") * 0.9f;
				color.a = 1f;
				Tri(centre, v, c, top, upper0, upper1, color);
				Tri(centre, v, c, upper0, lower0, lower1, Palette.Glowing(Lantern * tone));
				Tri(centre, v, c, upper0, lower1, upper1, Palette.Glowing(Lantern * tone));
				Tri(centre, v, c, lower0, bottom, lower1, Palette.Glowing(new Color(1f, 0.55f, 0.22f) * tone));
			}
		}
	}

	/// <summary>
	/// Places fruit in three groups and returns how many it placed: three per giant top, one or two
	/// per small ledge, and eight high on the wall. All the fruit goes into a single emitted mesh.
	/// </summary>
	private static int Fruits(Transform parent, System.Random rng)
	{
		float Rnd() => (float)rng.NextDouble();
		List<Vector3> v = new List<Vector3>();
		List<Color> c = new List<Color>();
		int count = 0;
		for (int i = 0; i < giantTops.Count; i++)
		{
			Vector3 top = giantTops[i];
			float rad = giantRad[i];
			for (int j = 0; j < 3; j++)
			{
				// Adding 2.09 rad per fruit spreads each trio about a third of a turn apart, and
				// i*1.3 rotates the trio from one giant to the next. Each fruit hangs from 0.72 of
				// the cap radius, just under the cap lip.
				float angle = i * 1.3f + j * 2.09f + Rnd() * 0.5f;
				Vector3 anchor = top + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (rad * 0.72f) + Vector3.down * (Lip(rad) + 0.05f * rad);
				float drop = 6f + 7f * Rnd();
				float size = 1.9f + 0.9f * Rnd();
				Fruit(v, c, anchor, drop, size, rng);
				count++;
				// Only the first fruit of each trio gets a real light, to keep the light count
				// down.
				if (j == 0)
				{
					Cavern.Light(parent, anchor + Vector3.down * (drop + 1f), Lantern, 20f, 1.3f);
				}
			}
		}
		// Reads Ledges[0..19], so Ledges must hold at least 20 entries. Big ledges are skipped,
		// and even-indexed ledges get two fruit while odd ones get one.
		for (int k = 0; k < 20; k++)
		{
			Ledge ledge = Ledges[k];
			if (ledge.big)
			{
				continue;
			}
			int perLedge = ((k % 2 == 0) ? 2 : 1);
			for (int l = 0; l < perLedge; l++)
			{
				// The first fruit sits at -0.22 of the ledge span and the second at +0.25, each
				// moved by up to ±0.05.
				float t = ((l == 0) ? (-0.22f) : 0.25f) + (Rnd() - 0.5f) * 0.1f;
				Vector3 anchor = P(ledge.a + t * ledge.span, 90f - ledge.depth * 0.62f, ledge.y - Lip(ledge.depth) - 0.06f * ledge.depth);
				Fruit(v, c, anchor, 5f + 7f * Rnd(), 1.5f + 0.8f * Rnd(), rng);
				count++;
			}
		}
		for (int m = 0; m < 8; m++)
		{
			// Steps of 0.785 rad put the eight wall fruit roughly an eighth of a turn apart,
			// between heights 402 and 432, with longer drops of 14 to 30.
			Vector3 anchor = WallPoint(m * 0.785f + Rnd() * 0.4f, 402f + 30f * Rnd(), 4f);
			float drop = 14f + 16f * Rnd();
			Fruit(v, c, anchor, drop, 2.2f + 1.2f * Rnd(), rng);
			count++;
			if (m % 4 == 0)
			{
				Cavern.Light(parent, anchor + Vector3.down * (drop + 1f), Lantern, 24f, 1.3f);
			}
		}
		Emit(parent, "Fruit Lanterns", v, c);
		return count;
	}

	/// <summary>
	/// Tries up to 200 spots to carve at most nine arched niches into the wall, and returns how
	/// many it made. If too many random spots are rejected, the result is below nine.
	/// </summary>
	private static int Alcoves(Transform parent, System.Random rng)
	{
		float Rnd() => (float)rng.NextDouble();
		List<Vector3> v = new List<Vector3>();
		List<Color> c = new List<Color>();
		int count = 0;
		for (int i = 0; i < 200 && count < 9; i++)
		{
			float y = 30f + Rnd() * 270f;
			float angle = Rnd() * MathF.PI * 2f;
			// The first four attempts are fixed: two low ones beside the first ledge and two on
			// the opposite side near spawn height. These never go through the ledge test and are
			// made larger and glowing further down.
			if (i == 0)
			{
				angle = Ledges[0].a - 0.47f;
				y = 5f;
			}
			else if (i == 1)
			{
				angle = Ledges[0].a + 0.52f;
				y = 11f;
			}
			else if (i == 2)
			{
				angle = Ledges[0].a + MathF.PI - 0.62f;
				y = Spawn.y + 14f;
			}
			else if (i == 3)
			{
				angle = Ledges[0].a + MathF.PI + 0.58f;
				y = Spawn.y + 9f;
			}
			bool blocked = false;
			if (i > 3)
			{
				foreach (Ledge ledge in Ledges)
				{
					// Atan2 of sin and cos wraps the angle difference into [-π, π]. For example,
					// ledge.a 0.1 against angle 6.2 gives -6.1, which wraps to about 0.18 rad, so
					// both sides of the seam count as near.
					float dist = Mathf.Abs(Mathf.Atan2(Mathf.Sin(ledge.a - angle), Mathf.Cos(ledge.a - angle)));
					// A random spot is rejected if it lies within 20 units of height of a point 6
					// above a ledge and inside that ledge's half-span plus 0.5 rad.
					if (Mathf.Abs(ledge.y + 6f - y) < 20f && dist < ledge.span * 0.5f + 0.5f)
					{
						blocked = true;
						break;
					}
				}
			}
			if (blocked)
			{
				continue;
			}
			Vector3 back = WallPoint(angle, y, 0.2f);
			// inw is the horizontal direction from the wall toward the shaft axis, and side is
			// perpendicular to it. At(side, up, in) builds each point from these two axes and the
			// vertical, starting at the wall point.
			Vector3 inw = Axis(y) - back;
			inw.y = 0f;
			inw.Normalize();
			Vector3 side = new Vector3(0f - inw.z, 0f, inw.x);
			Vector3 At(float @as, float at, float by) => back + side * @as + Vector3.up * at + inw * by;
			Color color = Color.Lerp(RockDark, new Color(0.42f, 0.28f, 0.16f), 0.45f);
			float width = 3.2f + 1.6f * Rnd();
			float height = 4.5f + 2f * Rnd();
			if (i < 2)
			{
				width *= 1.5f;
				height *= 1.45f;
			}
			else if (i < 4)
			{
				width *= 2.1f;
				height *= 2f;
			}
			if (i < 4)
			{
				color = Palette.Glowing(new Color(0.5f, 0.27f, 0.11f) * 0.7f);
			}
			// Every triangle of this alcove is given the same reference point, 20 units into the
			// shaft at mid-height.
			Vector3 toward = back + inw * 20f + Vector3.up * height * 0.5f;
			// The arch runs over half a turn in seven steps, from -width to +width. It has three
			// rings: an inner edge 0.9 in, a lip 1.45×/1.4× wider that juts 1.9–2.5 in, and an
			// outer rim 1.8×/1.7× wider set 0.5 back into the wall. A fan from the base centre
			// fills the back.
			for (int j = 0; j < 7; j++)
			{
				float a0 = MathF.PI * j / 7f;
				float a1 = MathF.PI * (j + 1) / 7f;
				Vector3 in0 = At(0f - Mathf.Cos(a0) * width, Mathf.Sin(a0) * height, 0.9f);
				Vector3 in1 = At(0f - Mathf.Cos(a1) * width, Mathf.Sin(a1) * height, 0.9f);
				Vector3 mid0 = At(0f - Mathf.Cos(a0) * width * 1.45f, Mathf.Sin(a0) * height * 1.4f, 1.9f + 0.6f * Rnd());
				Vector3 mid1 = At(0f - Mathf.Cos(a1) * width * 1.45f, Mathf.Sin(a1) * height * 1.4f, 1.9f + 0.6f * Rnd());
				Vector3 out0 = At(0f - Mathf.Cos(a0) * width * 1.8f, Mathf.Sin(a0) * height * 1.7f, -0.5f);
				Vector3 out1 = At(0f - Mathf.Cos(a1) * width * 1.8f, Mathf.Sin(a1) * height * 1.7f, -0.5f);
				float shade = 0.85f + 0.25f * Rnd();
				TriTo(toward, v, c, At(0f, 0f, 0.9f), in0, in1, color * (0.8f + 0.3f * Mathf.Sin(a0)));
				TriTo(toward, v, c, in0, mid0, mid1, Color.Lerp(Rock, LedgeHigh, 0.3f) * shade);
				TriTo(toward, v, c, in0, mid1, in1, Color.Lerp(Rock, LedgeHigh, 0.3f) * shade * 0.93f);
				TriTo(toward, v, c, mid0, out0, out1, Rock * shade);
				TriTo(toward, v, c, mid0, out1, mid1, Rock * shade * 0.9f);
			}
			// The last triangle forms the floor ledge under the opening.
			TriTo(toward, v, c, At(0f - width * 1.45f, 0f, 2.2f), At(width * 1.45f, 0f, 2.2f), At(0f, -2.5f, -0.5f), Under);
			// A small fruit hangs near the crown of the arch, and its light sits at mid-height
			// just inside the opening.
			Fruit(v, c, At(0f, height * 0.92f, 1.3f), 0.9f, 0.55f, rng);
			Cavern.Light(parent, At(0f, height * 0.5f, 2.2f), Lantern, (i < 4) ? 26 : 15, (i < 4) ? 2.4f : 1.6f);
			count++;
		}
		Emit(parent, "Wall Alcoves", v, c);
		return count;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static void SoftGlowGame(Transform root)
	{
		// A tall pale glow column drops from the opening, centred on the arena's x and z. A
		// narrower column rises above the first giant top.
		SoftGlow.Shaft(new Vector3(Arena.x, 460.4f, Arena.z), 17f, 300f, 60f, new Color(0.9f, 0.97f, 1f, 0.3f));
		if (giantTops.Count > 0)
		{
			Vector3 top = giantTops[0];
			float rad = giantRad[0];
			SoftGlow.Shaft(top + Vector3.up * (0.32f * rad) + Vector3.up * 108f, 9f, 108f, 0.8f * rad, new Color(0.8f, 0.95f, 1f, 0.42f));
			// Seven faint halos are stacked down the side of the first giant that faces away from
			// spawn.
			Vector3 away = top - Spawn;
			away.y = 0f;
			away.Normalize();
			for (int i = 0; i < 7; i++)
			{
				SoftGlow.Halo(top + away * (rad + 9f) + Vector3.down * (4f + 6.5f * i), 9f + 4f * Mathf.Abs(Mathf.Sin(i * 1.3f)), new Color(0.81f, 0.9f, 0.93f, 0.07f + 0.03f * (i % 2)));
			}
		}
		System.Random random = new System.Random(4411);
		Vector3 axis = Axis(-50f);
		for (int layer = 0; layer < 3; layer++)
		{
			for (int k = 0; k < 26; k++)
			{
				float angle = (float)random.NextDouble() * 6.283f;
				// Taking the square root of a uniform number spreads points evenly over the area
				// of a disc of radius 94.5, not bunched at its centre. Three layers of 26 halos
				// each form a mist between heights of about -44 and -58.
				float radius = 94.49999f * Mathf.Sqrt((float)random.NextDouble());
				SoftGlow.Halo(new Vector3(axis.x + Mathf.Cos(angle) * radius, -44f - 7f * layer + 3f * ((float)random.NextDouble() - 0.5f), axis.z + Mathf.Sin(angle) * radius), 26f + 16f * (float)random.NextDouble(), new Color(0.62f, 0.86f, 0.84f, 0.085f + 0.03f * layer));
			}
		}
		SoftGlow.Flush(root, LayerIndex.world.intVal);
	}

	private static void SkyHole(Transform parent, System.Random rng)
	{
		List<Vector3> v = new List<Vector3>();
		List<Color> c = new List<Color>();
		float holeY = 460.64f;
		// The centre takes its height from the axis at H, moved to 460.64, while x and z are
		// replaced with the arena's. Eleven ring points are then placed 19 to 25 units from the
		// centre.
		Vector3 centre = Axis(H) + Vector3.up * (holeY - H);
		centre.x = Arena.x;
		centre.z = Arena.z;
		Vector3[] ring = new Vector3[11];
		for (int i = 0; i < 11; i++)
		{
			float angle = i / 11f * 6.2832f;
			ring[i] = centre + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (19f + 6f * (float)rng.NextDouble());
		}
		Vector3 below = centre + Vector3.down * 30f;
		// sr has its own seed, so the rim shade jitter does not use up rng. rng is used only for
		// the ring radii and the lip drops.
		System.Random sr = new System.Random(9127);
		float SR() => (float)sr.NextDouble();
		Color sky = Palette.Glowing(new Color(0.42f, 0.66f, 0.92f) * 0.8f);
		Color skyDeep = Palette.Glowing(new Color(0.3f, 0.52f, 0.86f) * 0.75f);
		Color white = Palette.Glowing(new Color(0.98f, 0.99f, 1f));
		Color pale = Palette.Glowing(new Color(0.7f, 0.78f, 0.9f) * 0.9f);
		// The disc radius of 25.6 reaches past the largest ring radius of 25, so the prefab disc
		// covers the whole opening. Without it, an 11-triangle fan 1.5 units up fills the opening
		// in alternating blues.
		if (!Capture && Smooth.Has("sky_disc"))
		{
			SkyDisc(parent, centre + Vector3.up * 1.6f, 25.6f);
		}
		else
		{
			Vector3 discMid = centre + Vector3.up * 1.5f;
			for (int j = 0; j < 11; j++)
			{
				TriTo(below, v, c, discMid, ring[j] + Vector3.up * 1.5f, ring[(j + 1) % 11] + Vector3.up * 1.5f, (j % 2 == 0) ? sky : skyDeep);
			}
			if (white.a < 0f || pale.a < 0f || SR() < -1f)
			{
				return;
			}
		}
		Color rim = Color.Lerp(Rock, new Color(0.75f, 0.86f, 0.88f), 0.55f);
		// For each ring edge, two triangles form a 1.5-unit vertical band. Four more make a rock
		// overhang whose lip lies 3 units outward from the edge midpoint and 4 to 11 units down,
		// with outer points 7 units out.
		for (int k = 0; k < 11; k++)
		{
			Vector3 p0 = ring[k];
			Vector3 p1 = ring[(k + 1) % 11];
			TriTo(below, v, c, p0 + Vector3.up * 1.5f, p1 + Vector3.up * 1.5f, p0, rim * (0.9f + 0.2f * SR()));
			TriTo(below, v, c, p1 + Vector3.up * 1.5f, p1, p0, rim * (0.8f + 0.2f * SR()));
			Vector3 lip = Vector3.Lerp(p0, p1, 0.5f) + (Vector3.Lerp(p0, p1, 0.5f) - centre).normalized * 3f + Vector3.down * (4f + 7f * (float)rng.NextDouble());
			Vector3 out0 = p0 + (p0 - centre).normalized * 7f + Vector3.up * 1.5f;
			Vector3 out1 = p1 + (p1 - centre).normalized * 7f + Vector3.up * 1.5f;
			Vector3 anchor = (p0 + p1 + out0 + out1) * 0.25f + Vector3.up * 2f;
			Tri(anchor, v, c, p0, p1, lip, Color.Lerp(RockDark, rim, 0.35f));
			Tri(anchor, v, c, p0, lip, out0, RockDark * 0.95f);
			Tri(anchor, v, c, p1, out1, lip, RockDark * 0.9f);
			Tri(anchor, v, c, out0, lip, out1, Rock * 0.8f);
		}
		Emit(parent, "Sky Hole", v, c);
		// Vines hang from the same ring points, and only in game mode.
		if (!Capture)
		{
			SkyHoleVines(parent, centre, ring);
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static void WallBits(Transform parent)
	{
		// The fixed seed 7717 keeps moss and shelf placement the same on every build. The moss
		// scale is drawn inside the moss_s check, so whether that prefab exists changes the
		// numbers the shelf loop receives.
		System.Random r = new System.Random(7717);
		float RN() => (float)r.NextDouble();
		for (int k = 0; k < 40; k++)
		{
			float angle = RN() * 6.283f;
			float y = -5f + RN() * 360f;
			Vector3 pos = WallPoint(angle, y, 0.4f);
			Vector3 inw = Axis(y) - pos;
			inw.y = 0f;
			inw.Normalize();
			if (Smooth.Has("moss_s"))
			{
				// Each moss patch faces sideways along the wall, and its normal is tilted upward
				// from the inward direction.
				Smooth.Spawn(parent, "moss_s", pos, new Vector3(0f - inw.z, 0f, inw.x), new Vector3(1.8f, 1f, 1.8f) * (0.8f + 0.7f * RN()), LayerIndex.world.intVal, false, (inw + Vector3.up * 0.6f).normalized);
			}
		}
		for (int i = 0; i < 22; i++)
		{
			float angle = RN() * 6.283f;
			float baseY = 5f + RN() * 345f;
			// Each of the 22 shelf stacks has 2 or 3 pieces spaced 1.1 to 1.6 units apart, with a
			// jitter of about ±0.015 rad. The prefab name cycles through the first three
			// ShelfNames.
			int stack = 2 + r.Next(2);
			for (int j = 0; j < stack; j++)
			{
				float y = baseY + j * (1.1f + 0.5f * RN());
				Vector3 pos = WallPoint(angle + (RN() - 0.5f) * 0.03f, y, 0.2f);
				Vector3 inw = Axis(y) - pos;
				inw.y = 0f;
				inw.Normalize();
				float scale = 1.3f + 1.3f * RN();
				string name = ShelfNames[(i + j) % 3];
				if (Smooth.Has(name))
				{
					Smooth.Spawn(parent, name, pos, inw, new Vector3(scale, scale, scale), LayerIndex.world.intVal);
				}
			}
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static void SkyDisc(Transform parent, Vector3 at, float radius)
	{
		GameObject gameObject = Smooth.Spawn(parent, "sky_disc", at, Vector3.right, new Vector3(radius, 1f, radius), LayerIndex.world.intVal);
		if (!gameObject)
		{
			return;
		}
		// Reading renderer.material makes a material instance for each renderer, so the emission
		// change touches only this disc.
		foreach (MeshRenderer renderer in gameObject.GetComponentsInChildren<MeshRenderer>(includeInactive: true))
		{
			renderer.material.SetFloat("_EmPower", 0.7f);
			renderer.receiveShadows = false;
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static void SkyHoleVines(Transform parent, Vector3 mid, Vector3[] ring)
	{
		// Does nothing if there is no rope texture. Otherwise it builds 14 seeded vines as tapered
		// tubes in one batch.
		if (!Smooth.HasTex("rope"))
		{
			return;
		}
		Smooth.Tubes tubes = new Smooth.Tubes();
		System.Random random = new System.Random(5531);
		for (int i = 0; i < 14; i++)
		{
			int edge = random.Next(ring.Length);
			Vector3 start = Vector3.Lerp(ring[edge], ring[(edge + 1) % ring.Length], (float)random.NextDouble());
			Vector3 inw = mid - start;
			inw.y = 0f;
			inw.Normalize();
			Vector3 side = new Vector3(0f - inw.z, 0f, inw.x);
			float len = 6f + 12f * (float)random.NextDouble();
			float radius = 0.22f + 0.3f * (float)random.NextDouble();
			float phase = (float)random.NextDouble() * 6.28f;
			List<Vector3> path = new List<Vector3>();
			List<float> radii = new List<float>();
			for (int j = 0; j <= 10; j++)
			{
				float t = j / 10f;
				// Each vine starts 1.2 above a random point on a ring edge and bows inward by
				// 1.6·sin(1.4t). It sways sideways and falls len·t²(0.4+0.6t)+0.5t. For len 12 at
				// t=0.5, the drop is 12·0.25·0.7+0.25 = 2.35, and at t=1 it is 12.5.
				path.Add(start + Vector3.up * (1.2f * (1f - t)) + inw * (1.6f * Mathf.Sin(t * 1.4f)) + side * (0.9f * t * Mathf.Sin(t * 5f + phase)) + Vector3.down * (len * t * t * (0.4f + 0.6f * t) + 0.5f * t));
				// The radius tapers to a quarter of its start value at the tip.
				radii.Add(radius * (1f - 0.75f * t));
			}
			tubes.Add(path, radii, 6, 2.2f);
			// Every third vine (i = 0, 3, 6, 9, 12) gets moss at its fourth path point. The
			// negative Y scale flips that patch upside down.
			if (i % 3 == 0)
			{
				Smooth.Spawn(parent, "moss_s", path[3], side, new Vector3(1.6f, -1.1f, 1.6f), LayerIndex.world.intVal);
			}
		}
		tubes.Build(parent, "SkyVines", "rope", LayerIndex.world.intVal);
	}

	private static void Fireflies(Transform parent, Vector3 at, System.Random rng)
	{
		List<Vector3> v = new List<Vector3>();
		List<Color> c = new List<Color>();
		// Twelve double three-sided pyramids, built around the origin, with every third one warm
		// yellow. The tips lie 1.6·size above and below each one.
		for (int i = 0; i < 12; i++)
		{
			float angle = (float)rng.NextDouble() * 6.2832f;
			float dist = 1.5f + 3.5f * (float)rng.NextDouble();
			float size = 0.09f + 0.06f * (float)rng.NextDouble();
			Vector3 pos = new Vector3(Mathf.Cos(angle) * dist, 1.5f + 4.5f * (float)rng.NextDouble(), Mathf.Sin(angle) * dist);
			Color color = Palette.Glowing((i % 3 == 0) ? new Color(1f, 0.9f, 0.55f) : new Color(0.75f, 1f, 0.8f));
			Vector3 top = pos + Vector3.up * size * 1.6f;
			Vector3 bottom = pos + Vector3.down * size * 1.6f;
			for (int j = 0; j < 3; j++)
			{
				float a0 = j * 2.094f;
				float a1 = (j + 1) * 2.094f;
				Vector3 p0 = pos + new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0)) * size;
				Vector3 p1 = pos + new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1)) * size;
				Tri(v, c, top, p0, p1, color);
				Tri(v, c, bottom, p1, p0, color);
			}
		}
		// Capture mode shifts each vertex by at into world space. Game mode instead puts a parent
		// object at at and keeps the vertices local.
		if (Capture)
		{
			for (int k = 0; k < v.Count; k++)
			{
				v[k] += at;
			}
			Palette.Sink("Fireflies", v, c);
		}
		else
		{
			FirefliesGame(parent, at, v, c);
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static void FirefliesGame(Transform parent, Vector3 at, List<Vector3> v, List<Color> c)
	{
		GameObject gameObject = new GameObject("Fireflies");
		// The parent is set first, so the world position given afterwards is what the object ends
		// up with.
		gameObject.transform.SetParent(parent, worldPositionStays: false);
		gameObject.transform.position = at;
		Palette.Emit(gameObject.transform, "Fireflies", v, c, true, -1);
		gameObject.AddComponent<SlowSpin>();
	}

	private static void Lights(Transform parent)
	{
		for (int i = 0; i < 20; i++)
		{
			Ledge ledge = Ledges[i];
			// Each of the 20 ledges gets a teal light 7 units above its centre, with range 44 for
			// big ledges and 34 otherwise.
			Cavern.Light(parent, ledge.c + Vector3.up * 7f, GlowTeal, ledge.big ? 44 : 34, 1.3f);
		}
		// Axis lights at heights 20, 65, …, 335: eight in total.
		for (float y = 20f; y < 340f; y += 45f)
		{
			Cavern.Light(parent, Axis(y), new Color(0.72f, 0.88f, 0.88f), 120f, 0.8f);
		}
		Cavern.Light(parent, Arena + Vector3.up * 45f, new Color(0.9f, 0.97f, 1f), 190f, 1.3f);
		Cavern.Light(parent, Arena + Vector3.up * 8f, GlowTeal, 60f, 1f);
	}

	public static void Bounds(Transform parent)
	{
		// The zone box runs from y = -63 (bottom minus 15) to 760, so its centre is at 348.5 and
		// it is 823 units tall. With TriggerExit, leaving the box counts as out of bounds.
		float bottom = -48f;
		float top = 760f;
		GameObject zone = new GameObject("OOB Zone")
		{
			layer = LayerIndex.collideWithCharacterHullOnly.intVal
		};
		zone.transform.SetParent(parent, worldPositionStays: false);
		zone.transform.position = new Vector3(280f, (bottom - 15f + top) / 2f, 280f);
		BoxCollider zoneBox = zone.AddComponent<BoxCollider>();
		zoneBox.isTrigger = true;
		zoneBox.size = new Vector3(680f, top - (bottom - 15f), 680f);
		MapZone zoneMap = zone.AddComponent<MapZone>();
		zoneMap.zoneType = MapZone.ZoneType.OutOfBounds;
		zoneMap.triggerType = MapZone.TriggerType.TriggerExit;
		GameObject fall = new GameObject("OOB Fall")
		{
			layer = LayerIndex.collideWithCharacterHullOnly.intVal
		};
		fall.transform.SetParent(parent, worldPositionStays: false);
		// The fall box spans y = -108 to -50 and is 760 wide. Its top lies above the zone's bottom
		// at -63, so a falling body enters it before it leaves the zone. TriggerEnter fires on
		// that entry.
		float fallTop = -50f;
		float fallBottom = bottom - 60f;
		fall.transform.position = new Vector3(280f, (fallTop + fallBottom) / 2f, 280f);
		BoxCollider fallBox = fall.AddComponent<BoxCollider>();
		fallBox.isTrigger = true;
		fallBox.size = new Vector3(760f, fallTop - fallBottom, 760f);
		MapZone fallMap = fall.AddComponent<MapZone>();
		fallMap.zoneType = MapZone.ZoneType.OutOfBounds;
		fallMap.triggerType = MapZone.TriggerType.TriggerEnter;
	}

	public static void SpawnPoints()
	{
		GameObject group = new GameObject("Spawn Points");
		// Four points on a radius-3 circle around Spawn, a quarter turn apart. The group object is
		// created with no parent.
		for (int i = 0; i < 4; i++)
		{
			float angle = i * MathF.PI / 2f;
			Vector3 pos = Spawn + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 3f;
			float groundY = StageBuilder.GroundY(pos.x, pos.z, StageBuilder.Current);
			// Ground heights outside [-5, 12] are treated as wrong hits and replaced with Spawn.y.
			// The point is then raised 0.5 units above the ground.
			if (groundY < -5f || groundY > 12f)
			{
				groundY = Spawn.y;
			}
			GameObject point = new GameObject("SpawnPoint " + i);
			point.transform.SetParent(group.transform, worldPositionStays: false);
			point.transform.position = new Vector3(pos.x, groundY + 0.5f, pos.z);
			point.transform.rotation = Quaternion.Euler(0f, SpawnYaw, 0f);
			point.AddComponent<SpawnPoint>();
		}
	}

	public static List<Vector3> AirPoints()
	{
		List<Vector3> points = new List<Vector3>();
		int mask = LayerIndex.world.mask;
		// Layers every 14 units from 12 to 404 (29 layers), with rings every 22 units out to 14
		// short of the wall.
		for (float y = 12f; y < 410f; y += 14f)
		{
			float maxR = WallR(y) - 14f;
			for (float radius = 0f; radius <= maxR; radius += 22f)
			{
				// The centre ring holds one point; other rings hold about one point per 22 units
				// of circumference, and at least 6. For example, radius 44 gives round(12.56) = 13
				// points.
				int count = ((radius < 1f) ? 1 : Mathf.Max(6, Mathf.RoundToInt(radius * 6.28f / 22f)));
				for (int i = 0; i < count; i++)
				{
					// Adding y·0.05 turns each layer so the points do not line up vertically.
					Vector3 pos = P(i * MathF.PI * 2f / count + y * 0.05f, radius, y);
					// A point is kept only if a 3-unit sphere there touches no world collider,
					// with triggers ignored.
					if (!Physics.CheckSphere(pos, 3f, mask, QueryTriggerInteraction.Ignore))
					{
						points.Add(pos);
					}
				}
			}
		}
		return points;
	}
}
