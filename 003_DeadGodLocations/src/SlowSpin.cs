/*
 * Turns an object slowly about the world vertical while it bobs up and down around where it stood
 * at start.
 */
using System;
using UnityEngine;

namespace DeadGodLocations
{
    // Slowly spins and bobs around the spot it started at.
    public class SlowSpin : MonoBehaviour
    {
        private Vector3 home;
        private float phase;
        /// <summary>
        /// Random phase up to about 2π, so copies bob out of step.
        /// </summary>
        private void Start() { home = transform.position; phase = UnityEngine.Random.value * 6.28f; }
        private void Update()
        {
            transform.Rotate(0f, 14f * Time.deltaTime, 0f, Space.World);
            transform.position = home + Vector3.up * (0.35f * Mathf.Sin(Time.time * 0.8f + phase));
        }
    }
}
