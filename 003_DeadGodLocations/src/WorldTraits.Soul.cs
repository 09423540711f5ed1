using RoR2;
using UnityEngine;

namespace DeadGodLocations
{
    public static partial class WorldTraits
    {
        // душа павшего: огонёк над убитым врагом; игрок, подобравший его, бегает быстрее
        static class Soul
        {
            public static void Make(Transform parent, Vector3 at)
            {
                var go = new GameObject("Soul") { layer = LayerIndex.pickups.intVal };
                go.transform.SetParent(parent, false);
                go.transform.position = at;
                // The kinematic body lets the trigger report players without physics moving it.
                go.AddComponent<Rigidbody>().isKinematic = true;
                var col = go.AddComponent<SphereCollider>();
                col.isTrigger = true;
                col.radius = 1.5f;
                Cavern.Light(go.transform, at, new Color(0.8f, 0.65f, 1f), 6f, 2f);
                go.AddComponent<Wisp>();
            }

            class Wisp : MonoBehaviour
            {
                float life = 30f;

                void Update()
                {
                    if ((life -= Time.deltaTime) <= 0f) Destroy(gameObject);
                }

                void OnTriggerEnter(Collider other)
                {
                    var body = other.GetComponent<CharacterBody>();
                    if (!body || !body.isPlayerControlled) return;
                    // Each wisp adds a tenth to the world's acceleration factor, up to double;
                    // the runner resets it when the stage ends.
                    accelMul = Mathf.Min(accelMul + 0.1f, 2f);
                    body.MarkAllStatsDirty();
                    Destroy(gameObject);
                }
            }
        }
    }
}
