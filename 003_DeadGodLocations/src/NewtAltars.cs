/*
 * Places shrine statues on a generated stage, on the server only. Spawn picks candidate points
 * from the world's sites, shifts each by a seeded random offset so one run seed always gives the
 * same layout, and builds a statue with Make at each accepted point. Place puts a single statue at
 * a given point, preferring the game's statue prefab loaded by address and falling back to Make.
 * Make assembles the statue in code: a vertex-coloured column with a box collider, a glowing
 * sphere, a highlight, a purchase interaction costing one lunar coin, and a portal behaviour
 * triggered on purchase, then spawns it on the network.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace DeadGodLocations
{
    // Статуи тритона у алтарей: встроенный PortalStatueBehavior даёт вход
    // в Скрытое царство после телепорта.
    public static class NewtAltars
    {
        public static int Spawn(WorldData d)
        {
            // Clients return 0, so networked objects are created only on the server.
            if (!NetworkServer.active) return 0;
            // Места: площадки-алтари, а если их нет - любые, кроме поселений, не ближе 30 м
            // к главному алтарю. Не больше двух статуй, под жидкость не ставятся.
            var spots = new List<Vector2>();
            foreach (WorldData.Site s in d.sites)
                if (s.kind == "алтарь") spots.Add(s.pos);
            if (spots.Count == 0)
                foreach (WorldData.Site s in d.sites)
                    if (s.kind != "поселение" && Vector2.Distance(s.pos, d.altar) > 30f) spots.Add(s.pos);

            int n = 0;
            // The generator is seeded from the run seed, so offsets and yaws repeat for the same
            // seed.
            var rng = new GRng(d.runSeed * 31 + 17);
            foreach (Vector2 place in spots)
            {
                if (n >= 2) break;
                // Each spot is shifted by up to 3 m on both axes; the 2D point (x, y) maps to
                // world (x, height, y).
                Vector2 q = new Vector2(place.x + rng.Range(-3f, 3f), place.y + rng.Range(-3f, 3f));
                float ty = StageBuilder.GroundY(q.x, q.y, d);
                // With a liquid level of 10, ground at 10.2 is skipped and 10.4 is used; a skipped
                // spot does not count toward the limit, so the next one is tried.
                if (d.HasLiquid && ty < d.liquidLevel + 0.3f) continue;
                // Next01 is scaled by 360 because Make passes yaw to Quaternion.Euler, which takes
                // degrees.
                Make(new Vector3(q.x, ty, q.y), rng.Next01() * 360f);
                n++;
            }
            Plugin.Log.LogInfo($"[DGL] статуй тритона: {n}");
            return n;
        }

        // одна статуя в данной точке: префаб игры, а без него - своя
        public static bool Place(Vector3 pos, float yaw)
        {
            if (!NetworkServer.active) return false;
            // The prefab is loaded synchronously and cached; if loading fails, the field stays
            // null and the load is retried on the next call.
            if (!prefab) prefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Interactables/NewtStatue/NewtStatue.prefab").WaitForCompletion();
            // Either branch spawns a statue, so the method returns true whenever it runs on the
            // server.
            if (prefab) NetworkServer.Spawn(UnityEngine.Object.Instantiate(prefab, pos, Quaternion.Euler(0f, yaw, 0f)));
            else Make(pos, yaw);
            return true;
        }

        private static GameObject prefab;

        // свой колонный постамент со светящимся шаром
        private static void Make(Vector3 pos, float yaw)
        {
            var root = new GameObject("DGL NewtStatue");
            // The root stays inactive while components are added, so their Awake and OnEnable run
            // only after every field is set.
            root.SetActive(false);
            root.transform.position = pos;
            root.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            // NetworkServer.Spawn requires a NetworkIdentity on the root.
            root.AddComponent<NetworkIdentity>();

            var body = new GameObject("mdlStatue") { layer = LayerIndex.world.intVal };
            body.transform.SetParent(root.transform, false);
            var v = new List<Vector3>();
            var col = new List<Color>();
            // A column tapering from 0.8 m to 0.6 m radius over 2.4 m, topped by a 0.25 m slab of
            // 0.75 m radius; the orb sits 0.7 m above the slab's base.
            Column(v, col, Vector3.zero, 0.8f, 0.6f, 2.4f, 8, new Color(0.55f, 0.56f, 0.62f));
            Column(v, col, new Vector3(0f, 2.4f, 0f), 0.75f, 0.75f, 0.25f, 8, new Color(0.42f, 0.43f, 0.5f));
            Mesh mesh = Palette.Build("dglNewtStatue", v, col);
            body.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = body.AddComponent<MeshRenderer>();
            r.sharedMaterial = Palette.Material;
            var box = body.AddComponent<BoxCollider>();
            // The box spans heights 0 to 2.8 m and 1.6 m across, matching the 0.8 m base radius.
            box.center = new Vector3(0f, 1.4f, 0f);
            box.size = new Vector3(1.6f, 2.8f, 1.6f);
            // Points the collider's object to the root, where the purchase interaction lives.
            body.AddComponent<EntityLocator>().entity = root;

            var orb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The sphere's collider is removed so the orb does not block movement or interaction
            // with the column.
            Object.Destroy(orb.GetComponent<Collider>());
            orb.transform.SetParent(root.transform, false);
            orb.transform.localPosition = new Vector3(0f, 2.4f + 0.7f, 0f);
            orb.transform.localScale = Vector3.one * 0.7f;
            // The orb gets its own copy of the shared material, so recolouring it leaves the
            // column untouched.
            Material golden = new Material(Palette.Material) { name = "matDGLNewtOrb" };
            golden.SetTexture("_MainTex", null);
            golden.SetColor("_Color", new Color(0.3f, 0.6f, 1f));
            golden.SetColor("_EmColor", new Color(0.35f, 0.65f, 1f));
            golden.SetFloat("_EmPower", 3f);
            golden.EnableKeyword("EMISSION");
            orb.GetComponent<MeshRenderer>().sharedMaterial = golden;

            var hl = root.AddComponent<Highlight>();
            hl.targetRenderer = r;
            hl.strength = 1f;
            hl.highlightColor = Highlight.HighlightColor.interactive;

            var pi = root.AddComponent<PurchaseInteraction>();
            pi.displayNameToken = "NEWT_STATUE_NAME";
            pi.contextToken = "NEWT_STATUE_CONTEXT";
            pi.costType = CostTypeIndex.LunarCoin;
            pi.cost = 1;
            pi.available = true;
            pi.isShrine = true;
            pi.setUnavailableOnTeleporterActivated = true;
            pi.purchaseStatNames = new string[0];
            pi.onPurchase = new PurchaseEvent();
            pi.onDetailedPurchaseServer = new DetailedPurchaseEvent();
            pi.onSetAvailable = new PurchaseAvailabilityEvent();
            pi.onSetUnavailable = new PurchaseAvailabilityEvent();
            var statue = root.AddComponent<PortalStatueBehavior>();
            statue.portalType = PortalStatueBehavior.PortalType.Shop;
            // The listener grants portal entry and then makes the statue unavailable, so it can be
            // bought only once.
            pi.onPurchase.AddListener(_ => { statue.GrantPortalEntry(); pi.SetAvailable(false); Plugin.Log.LogInfo("[DGL] статуя тритона: портал в Скрытое царство откроется после телепорта"); });

            root.SetActive(true);
            NetworkServer.Spawn(root);
        }

        /// <summary>
        /// For each of the sides segments, appends two side triangles and one top-cap triangle,
        /// with no bottom: 8 sides give 24 triangles, or 72 vertices.
        /// </summary>
        private static void Column(List<Vector3> v, List<Color> c, Vector3 at, float r0, float r1, float h, int sides, Color col)
        {
            for (int i = 0; i < sides; i++)
            {
                float a0 = Mathf.PI * 2f * i / sides, a1 = Mathf.PI * 2f * (i + 1) / sides;
                Vector3 p0 = at + new Vector3(Mathf.Cos(a0) * r0, 0f, Mathf.Sin(a0) * r0);
                Vector3 p1 = at + new Vector3(Mathf.Cos(a1) * r0, 0f, Mathf.Sin(a1) * r0);
                Vector3 t0 = at + new Vector3(Mathf.Cos(a0) * r1, h, Mathf.Sin(a0) * r1);
                Vector3 t1 = at + new Vector3(Mathf.Cos(a1) * r1, h, Mathf.Sin(a1) * r1);
                // Brightness varies with the angle from 0.7 to 1.0 times col, while the cap uses
                // 1.05 times col.
                Color cc = col * (0.85f + 0.15f * Mathf.Cos(a0));
                v.Add(p0); v.Add(t0); v.Add(p1); c.Add(cc); c.Add(cc); c.Add(cc);
                v.Add(p1); v.Add(t0); v.Add(t1); c.Add(cc); c.Add(cc); c.Add(cc);
                Vector3 cap = at + new Vector3(0f, h, 0f);
                v.Add(cap); v.Add(t1); v.Add(t0); c.Add(col * 1.05f); c.Add(col * 1.05f); c.Add(col * 1.05f);
            }
        }
    }
}
