using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace DeadGodLocations
{
    /// <summary>
    /// What a bounce pad stands on: its cap, and for a step of a chain the cap it launches to.
    /// NodeGraphBuilder turns the steps into links.
    /// </summary>
    public class ShroomInfo : MonoBehaviour
    {
        public Vector3 cap;
        public float top, r;
        public bool step;
        public Vector3 target;
        public float targetTop, targetR;
    }

    /// <summary>Keeps the meteor storm's darkening post-processing volumes off.</summary>
    public class MeteorNoDarken : MonoBehaviour
    {
        void LateUpdate()
        {
            foreach (var v in GetComponentsInChildren<PostProcessVolume>(true))
                if (v.enabled) v.enabled = false;
        }
    }
}
