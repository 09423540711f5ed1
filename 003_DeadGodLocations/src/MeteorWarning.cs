/*
 * Draws a red ground ring under each meteor a storm controller has queued, sized to the blast
 * radius and pulsing faster as impact nears. Track reads the controller's private meteor list by
 * reflection and records each meteor in a shared set so it gets one warning. For each new meteor,
 * Make notifies OnWarning subscribers and then spawns a quad carrying this component. The mesh,
 * material and ring texture are built once and shared by every warning; each instance sets only
 * its own tint and destroys itself shortly after its lifetime.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using RoR2;
using UnityEngine;

namespace DeadGodLocations
{
    public class MeteorWarning : MonoBehaviour
    {
		public static void Track(MeteorStormController ms)
		{
			if (listField == null)
				listField = typeof(MeteorStormController).GetField("meteorList", BindingFlags.Instance | BindingFlags.NonPublic);
			var list = listField?.GetValue(ms) as System.Collections.IList;
			if (list == null) return;
			foreach (object o in list)
			{
				// Meteors already in seen are skipped, so each entry gets one warning however
				// often Track runs.
				if (o == null || seen.Contains(o)) continue;
				seen.Add(o);
				// The position field is looked up on the first meteor's runtime type and cached;
				// if it is missing, Track returns with no warnings.
				if (posField == null) posField = o.GetType().GetField("impactPosition");
				if (posField == null) return;
				Make((Vector3)posField.GetValue(o), ms.blastRadius, ms.impactDelay);
			}
			// Clearing past 500 entries bounds memory; meteors still in the list after a clear are
			// warned again on the next call.
			if (seen.Count > 500) seen.Clear();
		}

		public static System.Action<Vector3, float> OnWarning;

		private static void Make(Vector3 at, float radius, float life)
		{
			// Subscribers are called before the material check, so they hear of every meteor even
			// when no visual can be made.
			try { OnWarning?.Invoke(at, life); } catch (Exception e) { Plugin.Log.LogWarning("[DGL] метеор из кратера: " + e.Message); }
			if (!mat)
			{
				mat = Heaven.GlowParticles("matDGLMeteorWarning");
				if (mat) mat.SetTexture("_MainTex", Ring());
			}
			if (!mat) return;

			if (!quad)
			{
				quad = new Mesh { name = "dglWarnQuad" };
				// A flat square from -1 to 1 on X and Z, so a local scale of s covers 2s metres
				// across.
				quad.vertices = new[] { new Vector3(-1f, 0, -1f), new Vector3(-1f, 0, 1f), new Vector3(1f, 0, 1f), new Vector3(1f, 0, -1f) };
				quad.uv = new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
				quad.colors = new[] { Color.white, Color.white, Color.white, Color.white };
				quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
				quad.RecalculateBounds();
			}
			var go = new GameObject("Meteor Warning") { transform = { position = at + Vector3.up * 0.15f } };
			go.AddComponent<MeshFilter>().sharedMesh = quad;
			MeshRenderer r = go.AddComponent<MeshRenderer>();
			r.sharedMaterial = mat;
			r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			var w = go.AddComponent<MeteorWarning>();
			// Dividing by 0.86 puts the texture's bright band exactly at the blast radius: radius
			// 5 gives scale 5.81, and 0.86 × 5.81 = 5 m; radii under 3 are raised to 3.
			w.radius = Mathf.Max(radius, 3f) / 0.86f;
			w.life = Mathf.Max(life, 0.5f);
			w.r = r;
		}

		private static Texture2D Ring()
		{
			if (ring) return ring;
			const int N = 128;
			ring = new Texture2D(N, N, TextureFormat.RGBA32, true, true) { name = "texDGLWarnRing", wrapMode = TextureWrapMode.Clamp };
			var px = new Color[N * N];
			for (int y = 0; y < N; y++)
				for (int x = 0; x < N; x++)
				{
					// по разметке меша квадрат 2x2 м, центр пятна в середине текстуры
					float u = (x + 0.5f) / N * 2f - 1f, v = (y + 0.5f) / N * 2f - 1f;
					float d = Mathf.Sqrt(u * u + v * v);
					// A narrow Gaussian band peaks at distance 0.86, a faint core fills the
					// inside, and the last factor fades alpha to zero over the outer 0.06; for
					// example d = 0.97 halves the alpha and the square's corners stay clear.
					float band = Mathf.Exp(-Mathf.Pow((d - 0.86f) / 0.045f, 2f));
					float core = d < 0.86f ? 0.05f + 0.07f * d * d : 0f;
					float a   = Mathf.Clamp01(band + core) * Mathf.Clamp01((1f - d) / 0.06f);
					px[y * N + x] = new Color(a, a, a, a);
				}
			ring.SetPixels(px);
			// Mipmaps are regenerated and the CPU copy is released, so the pixels cannot be read
			// back afterwards.
			ring.Apply(true, true);
			return ring;
		}

		private void Update()
		{
			t += Time.deltaTime;
			float pulsePhase = Mathf.Clamp01(t / life);
			// The extra 0.2 s keeps the marker visible a moment past the impact delay.
			if (t > life + 0.2f) { UnityEngine.Object.Destroy(gameObject); return; }
			// As pulsePhase goes from 0 to 1 the throb speeds up from 6 to 26 radians per second,
			// and brightness rises from 0.35 to 1.3 times the red.
			float throb = 0.75f + 0.25f * Mathf.Sin(t * (6f + 20f * pulsePhase));
			transform.localScale = new Vector3(radius, 1f, radius);
			// A per-instance property block changes the tint without altering the shared material.
			block ??= new MaterialPropertyBlock();
			block.SetColor("_TintColor", new Color(1f, 0.18f, 0.05f) * (0.35f + 0.95f * pulsePhase) * throb);
			r.SetPropertyBlock(block);
		}

		private static readonly HashSet<object> seen = new HashSet<object>();
		private static FieldInfo listField;
		private static FieldInfo posField;
		private static Mesh quad;
		private static Material mat;
		private static Texture2D ring;

		private float radius;
		private float life;
		private float t;
		private MeshRenderer r;
		private MaterialPropertyBlock block;
	}
}
