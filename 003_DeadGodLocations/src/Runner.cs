using System.Collections;
using UnityEngine;

namespace DeadGodLocations;

/// <summary>Живущий между сценами объект для запуска корутин из статического кода.</summary>
public class Runner : MonoBehaviour
{
    private static Runner instance;

    public static void Run(IEnumerator routine)
    {
        // Created on first use. DontDestroyOnLoad keeps it alive while Op.Load unloads every
        // scene.
        if (!instance)
        {
            var go = new GameObject("DGL Runner");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<Runner>();
        }
        instance.StartCoroutine(routine);
    }
}
