using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;

namespace DeadGodLocations;

public static partial class Shaft
{
	private static void Fruit(List<Vector3> v, List<Color> c, Vector3 anchor, float drop, float size, System.Random rng)
	{
		Vector3 vector = anchor + Vector3.down * drop;
		// The stem ends at the lantern's top vertex, size * 0.9 above the centre, so stem and body
		// meet.
		Cavern.Tube(v, c, anchor, vector + Vector3.up * size * 0.9f, 0.16f, 0.12f, Hex("4f8a5c"), 4);
		float num = (float)rng.NextDouble() * 6.28f;
		float size2 = 0.9f + 0.2f * (float)rng.NextDouble();
		// The model path needs the game scene, a root and the loaded asset. Otherwise a placed
		// model is tried, then a hand-built six-wedge lantern.
		if (!Capture && SmoothRoot != null && Smooth.Has("fruit_s"))
		{
			Smooth.Spawn(SmoothRoot, "fruit_s", vector, new Vector3(Mathf.Cos(num), 0f, Mathf.Sin(num)), new Vector3(size, size, size) * 1.25f, LayerIndex.world.intVal);
			Cavern.Light(SmoothRoot, vector, Lantern, 13f + size * 2f, 1.7f);
			SoftGlow.Halo(vector + Vector3.down * (size * 0.1f), size * 3.4f, new Color(1f, 0.66f, 0.32f, 0.34f));
		}
		else if (!Models.Place(v, c, "fruit", vector, size, num, size2))
		{
			Vector3 vector2 = vector + Vector3.up * size * 0.9f;
			Vector3 vector3 = vector + Vector3.down * size * 1.1f;
			for (int i = 0; i < 6; i++)
			{
				float num2 = num + (float)i / 6f * 6.2832f;
				float num3 = num + (float)(i + 1) / 6f * 6.2832f;
				Vector3 vector4 = new Vector3(Mathf.Cos(num2), 0f, Mathf.Sin(num2));
				Vector3 vector5 = new Vector3(Mathf.Cos(num3), 0f, Mathf.Sin(num3));
				Vector3 vector6 = vector + vector4 * size * 0.55f + Vector3.up * size * 0.45f;
				Vector3 vector7 = vector + vector5 * size * 0.55f + Vector3.up * size * 0.45f;
				Vector3 vector8 = vector + vector4 * size * 0.72f + Vector3.down * size * 0.25f;
				Vector3 vector9 = vector + vector5 * size * 0.72f + Vector3.down * size * 0.25f;
				// Alternate wedges are darkened to 0.88 so the six faces read as facets.
				float num4 = ((i % 2 == 0) ? 1f : 0.88f);
				Color color = Hex("4f8a5c") * 0.9f;
				color.a = 1f;
				Tri(vector, v, c, vector2, vector6, vector7, color);
				Tri(vector, v, c, vector6, vector8, vector9, Palette.Glowing(Lantern * num4));
				Tri(vector, v, c, vector6, vector9, vector7, Palette.Glowing(Lantern * num4));
				Tri(vector, v, c, vector8, vector3, vector9, Palette.Glowing(new Color(1f, 0.55f, 0.22f) * num4));
			}
		}
	}

	private static int Fruits(Transform parent, System.Random rng)
	{
		float Rnd() => (float)rng.NextDouble();
		List<Vector3> list = new List<Vector3>();
		List<Color> list2 = new List<Color>();
		int num = 0;
		for (int i = 0; i < giantTops.Count; i++)
		{
			Vector3 vector = giantTops[i];
			float num2 = giantRad[i];
			for (int j = 0; j < 3; j++)
			{
				// Fruits on one top are about 2.09 rad (120°) apart, and each top is turned 1.3
				// rad from the one before.
				float num3 = (float)i * 1.3f + (float)j * 2.09f + Rnd() * 0.5f;
				Vector3 anchor = vector + new Vector3(Mathf.Cos(num3), 0f, Mathf.Sin(num3)) * (num2 * 0.72f) + Vector3.down * (Lip(num2) + 0.05f * num2);
				float size = 6f + 7f * Rnd();
				float size2 = 1.9f + 0.9f * Rnd();
				Fruit(list, list2, anchor, size, size2, rng);
				num++;
				// One light per top, 1 unit below the centre of its first fruit.
				if (j == 0)
				{
					Cavern.Light(parent, anchor + Vector3.down * (size + 1f), Lantern, 20f, 1.3f);
				}
			}
		}
		// Ledges must hold at least 20 entries. Big ledges get no fruit, even-index ledges get two
		// and odd ones get one.
		for (int k = 0; k < 20; k++)
		{
			Ledge ledge = Ledges[k];
			if (ledge.big)
			{
				continue;
			}
			int num4 = ((k % 2 == 0) ? 2 : 1);
			for (int l = 0; l < num4; l++)
			{
				// The two fruits sit at -0.22 and +0.25 of the ledge span, each jittered by ±0.05.
				float num5 = ((l == 0) ? (-0.22f) : 0.25f) + (Rnd() - 0.5f) * 0.1f;
				Vector3 vector2 = P(ledge.a + num5 * ledge.span, 90f - ledge.depth * 0.62f, ledge.y - Lip(ledge.depth) - 0.06f * ledge.depth);
				Fruit(list, list2, vector2, 5f + 7f * Rnd(), 1.5f + 0.8f * Rnd(), rng);
				num++;
			}
		}
		// Eight wall fruits about π/4 apart at heights 402–432; only m = 0 and m = 4 get a light.
		for (int m = 0; m < 8; m++)
		{
			Vector3 anchor2 = WallPoint((float)m * 0.785f + Rnd() * 0.4f, 402f + 30f * Rnd(), 4f);
			float drop = 14f + 16f * Rnd();
			Fruit(list, list2, anchor2, drop, 2.2f + 1.2f * Rnd(), rng);
			num++;
			if (m % 4 == 0)
			{
				Cavern.Light(parent, anchor2 + Vector3.down * (drop + 1f), Lantern, 24f, 1.3f);
			}
		}
		Emit(parent, "Fruit Lanterns", list, list2);
		return num;
	}

	private static int Alcoves(Transform parent, System.Random rng)
	{
		float Rnd() => (float)rng.NextDouble();
		List<Vector3> list = new List<Vector3>();
		List<Color> list2 = new List<Color>();
		int num = 0;
		// Stops after 9 alcoves or 200 tries; if most candidates collide, fewer than 9 are built.
		for (int i = 0; i < 200 && num < 9; i++)
		{
			float num2 = 30f + Rnd() * 270f;
			float num3 = Rnd() * MathF.PI * 2f;
			// The first four tries are fixed spots beside Ledges[0] and near Spawn height; they
			// skip the overlap test, are scaled up, tinted to glow and get a brighter light.
			if (i == 0)
			{
				num3 = Ledges[0].a - 0.47f;
				num2 = 5f;
			}
			else if (i == 1)
			{
				num3 = Ledges[0].a + 0.52f;
				num2 = 11f;
			}
			else if (i == 2)
			{
				num3 = Ledges[0].a + MathF.PI - 0.62f;
				num2 = Spawn.y + 14f;
			}
			else if (i == 3)
			{
				num3 = Ledges[0].a + MathF.PI + 0.58f;
				num2 = Spawn.y + 9f;
			}
			bool flag = false;
			if (i > 3)
			{
				foreach (Ledge ledge in Ledges)
				{
					// Atan2 of sin and cos wraps the angle difference into [-π, π]; its absolute
					// value is the shortest angular distance to the ledge.
					float num4 = Mathf.Abs(Mathf.Atan2(Mathf.Sin(ledge.a - num3), Mathf.Cos(ledge.a - num3)));
					// A random alcove is rejected when it is within 20 height units of a point 6
					// above the ledge and inside half the ledge's angular span plus 0.5 rad.
					if (Mathf.Abs(ledge.y + 6f - num2) < 20f && num4 < ledge.span * 0.5f + 0.5f)
					{
						flag = true;
						break;
					}
				}
			}
			if (flag)
			{
				continue;
			}
			Vector3 back = WallPoint(num3, num2, 0.2f);
			// Flattened to the horizontal, so inw points from the wall toward the axis and side is
			// inw turned 90° in the XZ plane.
			Vector3 inw = Axis(num2) - back;
			inw.y = 0f;
			inw.Normalize();
			Vector3 side = new Vector3(0f - inw.z, 0f, inw.x);
			Vector3 At(float @as, float at, float by) => back + side * @as + Vector3.up * at + inw * by;
			Color color = Color.Lerp(RockDark, new Color(0.42f, 0.28f, 0.16f), 0.45f);
			float num5 = 3.2f + 1.6f * Rnd();
			float num6 = 4.5f + 2f * Rnd();
			if (i < 2)
			{
				num5 *= 1.5f;
				num6 *= 1.45f;
			}
			else if (i < 4)
			{
				num5 *= 2.1f;
				num6 *= 2f;
			}
			if (i < 4)
			{
				color = Palette.Glowing(new Color(0.5f, 0.27f, 0.11f) * 0.7f);
			}
			Vector3 vector = back + inw * 20f + Vector3.up * num6 * 0.5f;
			for (int j = 0; j < 7; j++)
			{
				// Seven steps over 0..π trace a half-ellipse arch from -width to +width. The
				// inner, middle and outer bands sit at depths 0.9, about 1.9–2.5 and -0.5.
				float num7 = MathF.PI * (float)j / 7f;
				float num8 = MathF.PI * (float)(j + 1) / 7f;
				Vector3 vector2 = At(0f - Mathf.Cos(num7) * num5, Mathf.Sin(num7) * num6, 0.9f);
				Vector3 vector3 = At(0f - Mathf.Cos(num8) * num5, Mathf.Sin(num8) * num6, 0.9f);
				Vector3 vector4 = At(0f - Mathf.Cos(num7) * num5 * 1.45f, Mathf.Sin(num7) * num6 * 1.4f, 1.9f + 0.6f * Rnd());
				Vector3 vector5 = At(0f - Mathf.Cos(num8) * num5 * 1.45f, Mathf.Sin(num8) * num6 * 1.4f, 1.9f + 0.6f * Rnd());
				Vector3 vector6 = At(0f - Mathf.Cos(num7) * num5 * 1.8f, Mathf.Sin(num7) * num6 * 1.7f, -0.5f);
				Vector3 vector7 = At(0f - Mathf.Cos(num8) * num5 * 1.8f, Mathf.Sin(num8) * num6 * 1.7f, -0.5f);
				float num9 = 0.85f + 0.25f * Rnd();
				TriTo(vector, list, list2, At(0f, 0f, 0.9f), vector2, vector3, color * (0.8f + 0.3f * Mathf.Sin(num7)));
				TriTo(vector, list, list2, vector2, vector4, vector5, Color.Lerp(Rock, LedgeHigh, 0.3f) * num9);
				TriTo(vector, list, list2, vector2, vector5, vector3, Color.Lerp(Rock, LedgeHigh, 0.3f) * num9 * 0.93f);
				TriTo(vector, list, list2, vector4, vector6, vector7, Rock * num9);
				TriTo(vector, list, list2, vector4, vector7, vector5, Rock * num9 * 0.9f);
			}
			TriTo(vector, list, list2, At(0f - num5 * 1.45f, 0f, 2.2f), At(num5 * 1.45f, 0f, 2.2f), At(0f, -2.5f, -0.5f), Under);
			Fruit(list, list2, At(0f, num6 * 0.92f, 1.3f), 0.9f, 0.55f, rng);
			Cavern.Light(parent, At(0f, num6 * 0.5f, 2.2f), Lantern, (i < 4) ? 26 : 15, (i < 4) ? 2.4f : 1.6f);
			num++;
		}
		Emit(parent, "Wall Alcoves", list, list2);
		return num;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static void SoftGlowGame(Transform root)
	{
		SoftGlow.Shaft(new Vector3(Arena.x, 460.4f, Arena.z), 17f, 300f, 60f, new Color(0.9f, 0.97f, 1f, 0.3f));
		if (giantTops.Count > 0)
		{
			Vector3 vector = giantTops[0];
			float num = giantRad[0];
			SoftGlow.Shaft(vector + Vector3.up * (0.32f * num) + Vector3.up * 108f, 9f, 108f, 0.8f * num, new Color(0.8f, 0.95f, 1f, 0.42f));
			// The horizontal direction from Spawn to the first top; seven halos stack on the far
			// side of that top, from 4 to 43 units down.
			Vector3 vector2 = vector - Spawn;
			vector2.y = 0f;
			vector2.Normalize();
			for (int num2 = 0; num2 < 7; num2++)
			{
				SoftGlow.Halo(vector + vector2 * (num + 9f) + Vector3.down * (4f + 6.5f * (float)num2), 9f + 4f * Mathf.Abs(Mathf.Sin((float)num2 * 1.3f)), new Color(0.81f, 0.9f, 0.93f, 0.07f + 0.03f * (float)(num2 % 2)));
			}
		}
		// A fixed seed keeps the fog layout identical on every build, whatever the stage rng has
		// consumed.
		System.Random random = new System.Random(4411);
		Vector3 vector3 = Axis(-50f);
		for (int num3 = 0; num3 < 3; num3++)
		{
			for (int num4 = 0; num4 < 26; num4++)
			{
				float f = (float)random.NextDouble() * 6.283f;
				// Taking the square root of a uniform value spreads halos evenly over the disc
				// area of radius 94.5, not bunched at the centre.
				float num5 = 94.49999f * Mathf.Sqrt((float)random.NextDouble());
				// Three layers at y -44, -51 and -58, with alpha 0.085, 0.115 and 0.145.
				SoftGlow.Halo(new Vector3(vector3.x + Mathf.Cos(f) * num5, -44f - 7f * (float)num3 + 3f * ((float)random.NextDouble() - 0.5f), vector3.z + Mathf.Sin(f) * num5), 26f + 16f * (float)random.NextDouble(), new Color(0.62f, 0.86f, 0.84f, 0.085f + 0.03f * (float)num3));
			}
		}
		SoftGlow.Flush(root, LayerIndex.world.intVal);
	}

	private static void SkyHole(Transform parent, System.Random rng)
	{
		List<Vector3> list = new List<Vector3>();
		List<Color> list2 = new List<Color>();
		float num = 460.64f;
		Vector3 vector = Axis(H) + Vector3.up * (num - H);
		vector.x = Arena.x;
		vector.z = Arena.z;
		Vector3[] array = new Vector3[11];
		for (int i = 0; i < 11; i++)
		{
			float num2 = (float)i / 11f * 6.2832f;
			array[i] = vector + new Vector3(Mathf.Cos(num2), 0f, Mathf.Sin(num2)) * (19f + 6f * (float)rng.NextDouble());
		}
		Vector3 v = vector + Vector3.down * 30f;
		// A separately seeded generator for shading, so rock tints do not shift when rng use
		// changes.
		System.Random sr = new System.Random(9127);
		float SR() => (float)sr.NextDouble();
		Color color = Palette.Glowing(new Color(0.42f, 0.66f, 0.92f) * 0.8f);
		Color color2 = Palette.Glowing(new Color(0.3f, 0.52f, 0.86f) * 0.75f);
		Color color4 = Palette.Glowing(new Color(0.98f, 0.99f, 1f));
		Color color5 = Palette.Glowing(new Color(0.7f, 0.78f, 0.9f) * 0.9f);
		if (!Capture && Smooth.Has("sky_disc"))
		{
			// A radius of 25.6 covers the widest ring vertex, 19 + 6 = 25.
			SkyDisc(parent, vector + Vector3.up * 1.6f, 25.6f);
		}
		else
		{
			Vector3 vector2 = vector + Vector3.up * 1.5f;
			for (int j = 0; j < 11; j++)
			{
				TriTo(v, list, list2, vector2, array[j] + Vector3.up * 1.5f, array[(j + 1) % 11] + Vector3.up * 1.5f, (j % 2 == 0) ? color : color2);
			}
			if (color4.a < 0f || color5.a < 0f || SR() < -1f)
			{
				return;
			}
		}
		Color color3 = Color.Lerp(Rock, new Color(0.75f, 0.86f, 0.88f), 0.55f);
		for (int k = 0; k < 11; k++)
		{
			Vector3 vector3 = array[k];
			// The index wraps with % 11 so the last segment closes the ring.
			Vector3 vector4 = array[(k + 1) % 11];
			TriTo(v, list, list2, vector3 + Vector3.up * 1.5f, vector4 + Vector3.up * 1.5f, vector3, color3 * (0.9f + 0.2f * SR()));
			TriTo(v, list, list2, vector4 + Vector3.up * 1.5f, vector4, vector3, color3 * (0.8f + 0.2f * SR()));
			// The lip point hangs 4–11 units below the segment midpoint and 3 units outward.
			Vector3 vector6 = Vector3.Lerp(vector3, vector4, 0.5f) + (Vector3.Lerp(vector3, vector4, 0.5f) - vector).normalized * 3f + Vector3.down * (4f + 7f * (float)rng.NextDouble());
			Vector3 vector7 = vector3 + (vector3 - vector).normalized * 7f + Vector3.up * 1.5f;
			Vector3 vector8 = vector4 + (vector4 - vector).normalized * 7f + Vector3.up * 1.5f;
			Vector3 anchor = (vector3 + vector4 + vector7 + vector8) * 0.25f + Vector3.up * 2f;
			Tri(anchor, list, list2, vector3, vector4, vector6, Color.Lerp(RockDark, color3, 0.35f));
			Tri(anchor, list, list2, vector3, vector6, vector7, RockDark * 0.95f);
			Tri(anchor, list, list2, vector4, vector8, vector6, RockDark * 0.9f);
			Tri(anchor, list, list2, vector7, vector6, vector8, Rock * 0.8f);
		}
		Emit(parent, "Sky Hole", list, list2);
		if (!Capture)
		{
			SkyHoleVines(parent, vector, array);
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static void WallBits(Transform parent)
	{
		System.Random r = new System.Random(7717);
		float RN() => (float)r.NextDouble();
		for (int num = 0; num < 40; num++)
		{
			float num2 = RN() * 6.283f;
			float y = -5f + RN() * 360f;
			Vector3 vector = WallPoint(num2, y, 0.4f);
			Vector3 vector2 = Axis(y) - vector;
			vector2.y = 0f;
			vector2.Normalize();
			if (Smooth.Has("moss_s"))
			{
				Smooth.Spawn(parent, "moss_s", vector, new Vector3(0f - vector2.z, 0f, vector2.x), new Vector3(1.8f, 1f, 1.8f) * (0.8f + 0.7f * RN()), LayerIndex.world.intVal, false, (vector2 + Vector3.up * 0.6f).normalized);
			}
		}
		for (int i = 0; i < 22; i++)
		{
			float num3 = RN() * 6.283f;
			float num4 = 5f + RN() * 345f;
			// Two or three shelves are stacked in each cluster. ShelfNames must hold at least
			// three names.
			int num5 = 2 + r.Next(2);
			for (int j = 0; j < num5; j++)
			{
				float y2 = num4 + (float)j * (1.1f + 0.5f * RN());
				Vector3 vector3 = WallPoint(num3 + (RN() - 0.5f) * 0.03f, y2, 0.2f);
				Vector3 vector4 = Axis(y2) - vector3;
				vector4.y = 0f;
				vector4.Normalize();
				float num6 = 1.3f + 1.3f * RN();
				string name = ShelfNames[(i + j) % 3];
				if (Smooth.Has(name))
				{
					Smooth.Spawn(parent, name, vector3, vector4, new Vector3(num6, num6, num6), LayerIndex.world.intVal);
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
		MeshRenderer[] componentsInChildren = gameObject.GetComponentsInChildren<MeshRenderer>(includeInactive: true);
		foreach (MeshRenderer meshRenderer in componentsInChildren)
		{
			Renderer renderer = meshRenderer;
			// Reading renderer.material gives each renderer its own material instance, so the
			// emission change stays on this disc.
			renderer.material.SetFloat("_EmPower", 0.7f);
			renderer.receiveShadows = false;
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static void SkyHoleVines(Transform parent, Vector3 mid, Vector3[] ring)
	{
		if (!Smooth.HasTex("rope"))
		{
			return;
		}
		Smooth.Tubes tubes = new Smooth.Tubes();
		System.Random random = new System.Random(5531);
		for (int i = 0; i < 14; i++)
		{
			// Each vine starts at a random point along a random ring edge.
			int num = random.Next(ring.Length);
			Vector3 vector = Vector3.Lerp(ring[num], ring[(num + 1) % ring.Length], (float)random.NextDouble());
			Vector3 vector2 = mid - vector;
			vector2.y = 0f;
			vector2.Normalize();
			Vector3 vector3 = new Vector3(0f - vector2.z, 0f, vector2.x);
			float num2 = 6f + 12f * (float)random.NextDouble();
			float num3 = 0.22f + 0.3f * (float)random.NextDouble();
			float num4 = (float)random.NextDouble() * 6.28f;
			List<Vector3> list = new List<Vector3>();
			List<float> list2 = new List<float>();
			for (int j = 0; j <= 10; j++)
			{
				float num5 = (float)j / 10f;
				// Per vine, the drop at t is len * t² * (0.4 + 0.6t) + 0.5t, so the tip ends len +
				// 0.5 below (6.5–18.5) and the fall steepens toward the end.
				list.Add(vector + Vector3.up * (1.2f * (1f - num5)) + vector2 * (1.6f * Mathf.Sin(num5 * 1.4f)) + vector3 * (0.9f * num5 * Mathf.Sin(num5 * 5f + num4)) + Vector3.down * (num2 * num5 * num5 * (0.4f + 0.6f * num5) + 0.5f * num5));
				// The radius tapers to a quarter of its start at the tip.
				list2.Add(num3 * (1f - 0.75f * num5));
			}
			tubes.Add(list, list2, 6, 2.2f);
			if (i % 3 == 0)
			{
				// Moss goes on every third vine (5 of 14), and the negative Y scale flips it.
				Smooth.Spawn(parent, "moss_s", list[3], vector3, new Vector3(1.6f, -1.1f, 1.6f), LayerIndex.world.intVal);
			}
		}
		tubes.Build(parent, "SkyVines", "rope", LayerIndex.world.intVal);
	}

	private static void Fireflies(Transform parent, Vector3 at, System.Random rng)
	{
		List<Vector3> list = new List<Vector3>();
		List<Color> list2 = new List<Color>();
		for (int i = 0; i < 12; i++)
		{
			float num = (float)rng.NextDouble() * 6.2832f;
			float num2 = 1.5f + 3.5f * (float)rng.NextDouble();
			float num3 = 0.09f + 0.06f * (float)rng.NextDouble();
			Vector3 vector = new Vector3(Mathf.Cos(num) * num2, 1.5f + 4.5f * (float)rng.NextDouble(), Mathf.Sin(num) * num2);
			// Every third firefly (4 of 12) is warm; the rest are green.
			Color color = Palette.Glowing((i % 3 == 0) ? new Color(1f, 0.9f, 0.55f) : new Color(0.75f, 1f, 0.8f));
			Vector3 vector2 = vector + Vector3.up * num3 * 1.6f;
			Vector3 vector3 = vector + Vector3.down * num3 * 1.6f;
			for (int j = 0; j < 3; j++)
			{
				float num4 = (float)j * 2.094f;
				float num5 = (float)(j + 1) * 2.094f;
				Vector3 vector4 = vector + new Vector3(Mathf.Cos(num4), 0f, Mathf.Sin(num4)) * num3;
				Vector3 vector5 = vector + new Vector3(Mathf.Cos(num5), 0f, Mathf.Sin(num5)) * num3;
				Tri(list, list2, vector2, vector4, vector5, color);
				Tri(list, list2, vector3, vector5, vector4, color);
			}
		}
		// The vertices are built around the origin. Capture shifts them to the spot; the game path
		// instead places the parent object there, so the spin turns about that spot.
		if (Capture)
		{
			for (int k = 0; k < list.Count; k++)
			{
				list[k] += at;
			}
			Palette.Sink("Fireflies", list, list2);
		}
		else
		{
			FirefliesGame(parent, at, list, list2);
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static void FirefliesGame(Transform parent, Vector3 at, List<Vector3> v, List<Color> c)
	{
		GameObject gameObject = new GameObject("Fireflies");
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
			Cavern.Light(parent, ledge.c + Vector3.up * 7f, GlowTeal, ledge.big ? 44 : 34, 1.3f);
		}
		// Eight axis lights, at heights 20, 65 … 335.
		for (float num = 20f; num < 340f; num += 45f)
		{
			Cavern.Light(parent, Axis(num), new Color(0.72f, 0.88f, 0.88f), 120f, 0.8f);
		}
		Cavern.Light(parent, Arena + Vector3.up * 45f, new Color(0.9f, 0.97f, 1f), 190f, 1.3f);
		Cavern.Light(parent, Arena + Vector3.up * 8f, GlowTeal, 60f, 1f);
	}

	public static void Bounds(Transform parent)
	{
		float num = -48f;
		float num2 = 760f;
		GameObject gameObject = new GameObject("OOB Zone")
		{
			layer = LayerIndex.collideWithCharacterHullOnly.intVal
		};
		gameObject.transform.SetParent(parent, worldPositionStays: false);
		gameObject.transform.position = new Vector3(280f, (num - 15f + num2) / 2f, 280f);
		BoxCollider obj = gameObject.AddComponent<BoxCollider>();
		((Collider)obj).isTrigger = true;
		// The main zone spans y from -63 to 760 (height 823, centre 348.5) and fires on exit, so
		// anything leaving this box counts as out of bounds.
		obj.size = new Vector3(680f, num2 - (num - 15f), 680f);
		MapZone obj2 = gameObject.AddComponent<MapZone>();
		obj2.zoneType = MapZone.ZoneType.OutOfBounds;
		obj2.triggerType = MapZone.TriggerType.TriggerExit;
		GameObject gameObject2 = new GameObject("OOB Fall")
		{
			layer = LayerIndex.collideWithCharacterHullOnly.intVal
		};
		gameObject2.transform.SetParent(parent, worldPositionStays: false);
		float num3 = -50f;
		float num4 = num - 60f;
		gameObject2.transform.position = new Vector3(280f, (num3 + num4) / 2f, 280f);
		BoxCollider obj3 = gameObject2.AddComponent<BoxCollider>();
		((Collider)obj3).isTrigger = true;
		// The fall zone spans y from -108 to -50 and fires on enter; its top lies 13 units above
		// the main zone's floor, so a falling body enters it before it exits the main box.
		obj3.size = new Vector3(760f, num3 - num4, 760f);
		MapZone obj4 = gameObject2.AddComponent<MapZone>();
		obj4.zoneType = MapZone.ZoneType.OutOfBounds;
		obj4.triggerType = MapZone.TriggerType.TriggerEnter;
	}

	public static void SpawnPoints()
	{
		GameObject gameObject = new GameObject("Spawn Points");
		for (int i = 0; i < 4; i++)
		{
			// Four points 90° apart, 3 units from Spawn.
			float num = (float)i * MathF.PI / 2f;
			Vector3 vector = Spawn + new Vector3(Mathf.Cos(num), 0f, Mathf.Sin(num)) * 3f;
			float num2 = StageBuilder.GroundY(vector.x, vector.z, StageBuilder.Current);
			// A ground height outside -5..12 falls back to Spawn.y.
			if (num2 < -5f || num2 > 12f)
			{
				num2 = Spawn.y;
			}
			GameObject gameObject2 = new GameObject("SpawnPoint " + i);
			gameObject2.transform.SetParent(gameObject.transform, worldPositionStays: false);
			gameObject2.transform.position = new Vector3(vector.x, num2 + 0.5f, vector.z);
			gameObject2.transform.rotation = Quaternion.Euler(0f, SpawnYaw, 0f);
			gameObject2.AddComponent<SpawnPoint>();
		}
	}

	public static List<Vector3> AirPoints()
	{
		List<Vector3> list = new List<Vector3>();
		int mask = LayerIndex.world.mask;
		for (float num = 12f; num < 410f; num += 14f)
		{
			// Rings stop 14 short of the wall radius and advance in steps of 22; heights run 12,
			// 26 … 404.
			float num2 = WallR(num) - 14f;
			for (float num3 = 0f; num3 <= num2; num3 += 22f)
			{
				// The centre ring holds one point; other rings hold about circumference / 22
				// points, at least 6. At radius 44: 44 * 6.28 / 22 = 12.56, rounded to 13.
				int num4 = ((num3 < 1f) ? 1 : Mathf.Max(6, Mathf.RoundToInt(num3 * 6.28f / 22f)));
				for (int i = 0; i < num4; i++)
				{
					// Adding height * 0.05 to the angle turns each level's ring a little, so
					// points do not stack in vertical columns.
					Vector3 vector = P((float)i * MathF.PI * 2f / (float)num4 + num * 0.05f, num3, num);
					// Ignoring triggers keeps the out-of-bounds boxes from rejecting every air
					// point; only world geometry within 3 units blocks a point.
					if (!Physics.CheckSphere(vector, 3f, mask, QueryTriggerInteraction.Ignore))
					{
						list.Add(vector);
					}
				}
			}
		}
		return list;
	}
}
